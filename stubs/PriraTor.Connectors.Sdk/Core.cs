// Stand-in for the host's connector SDK: logging types, written from the calls that src/ makes.
using System;

namespace PriraTor.Connectors.Sdk.Core
{
    public enum LogLevel
    {
        Trace,
        Debug,
        DEBUG = Debug,
        Info,
        Information = Info,
        Warning,
        Error,
        ERROR = Error,
        Critical
    }

    public interface ILogger
    {
        void LogDebugMessage(LogLevel log_level, string message, params object[] args);

        void LogException(LogLevel log_level, Exception ex, bool log_inner_exceptions = false);
    }
}
