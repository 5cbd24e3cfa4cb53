/*
 * Declares the logging levels DEBUG, ERROR and NONE, and a logger contract whose methods take
 * format arguments.
 */
namespace VelnoNia
{
    public enum LoggingLevels
    {
        DEBUG = 0,
        ERROR = 1,
        NONE = 2
    }

    public interface ILogger
    {
        void Error(string traceMessage, params object[] args);
        void Information(string traceMessage, params object[] args);
    }
}
