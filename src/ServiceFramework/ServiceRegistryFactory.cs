/*
 * Hands out one UserServiceRegistry per factory, created lazily under a lock on the first
 * GetServiceRegistry call; later calls ignore their dataSource.
 */
namespace Welrano.Net.ServiceFramework
{
	public class ServiceRegistryFactory : IServiceRegistryFactory 
	{
		#region IServiceRegistryFactory Members

		
		IServiceRegistry _svcRegistry;

		
		
		#region IServiceRegistryFactory Members

		public IServiceRegistry GetServiceRegistry(string dataSource)
		{
			if (_svcRegistry == null)
			{
				lock (this)
				{
					if (_svcRegistry == null)
					{
						_svcRegistry = 
							new UserServiceRegistry(dataSource);
					}
				}
			}
			return _svcRegistry;
		}

		#endregion



		#endregion
	}
}
