namespace Welrano.Net.Utilities
{
	using System;
	
	/// <summary>
	/// Gets the Date/Time string in a Concatenated Format
	/// </summary>
	public sealed class DateTimeString
	{
		public static string NowDateTime
		{
			get
			{
				DateTime current = DateTime.Now;
				
				// Uses local time and the culture's month abbreviation; hour, minute and second
				// are not zero-padded.
				string concatDateTime = string.Format("{0}.{1}.{2}.{3}.{4}.{5}",
					current.Date.ToString("MMM.dd.yyyy"),
					current.Hour,
					current.Minute,
					current.Second,
					current.Millisecond,
					current.Ticks);

				return concatDateTime;
			}
		}
	}
}
