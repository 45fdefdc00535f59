/*
 * Flags enum of log severities, one bit each except Stop, which is zero.
 */
using System;

namespace Welrano.Net.LoggingFramework
{
    [Flags]
    public enum LogMessageSeverity : byte
    {
        Stop = 0,
        Start = 1,
        Error = 2,
        Warning = 4,
        Info = 8,
        Trace = 16,
        SystemDebug = 32
    }
}
