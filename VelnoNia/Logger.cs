/*
 * Sends each trace call to up to two sinks: a platform log provider, which gets every call, and an
 * optional custom ILogger, which is filtered by a minimum level. Each constructor sets the level
 * and the sinks it takes; any sink it does not take stays null, and the trace methods skip it.
 * EventLogger is one ILogger: it checks at construction that its source exists, then formats each
 * message with string.Format before writing it to the Windows event log.
 */
using Citrix.ManagedMachineAPI;
using System;

namespace VelnoNia
{
    public class Logger
    {
        private Citrix.ManagedMachineAPI.ILogProvider citrixLogger;
        private ILogger customLogger;
        /// <summary>
        /// Threshold for the custom logger only: errors pass when it is at or below ERROR, while
        /// messages and entry/exit traces pass when it is at or below DEBUG. The platform provider
        /// is never filtered.
        /// </summary>
        private LoggingLevels level;

        public Logger(Citrix.ManagedMachineAPI.ILogProvider citrixLogger, ILogger customLogger, LoggingLevels loggingLevel)
        {
            level = loggingLevel;
            this.citrixLogger = citrixLogger;
            this.customLogger = customLogger;
        }

        public Logger(Citrix.ManagedMachineAPI.ILogProvider citrixLogger, LoggingLevels loggingLevel)
        {
            level = loggingLevel;
            this.citrixLogger = citrixLogger;
        }

        public Logger(ILogger customLogger, LoggingLevels loggingLevel)
        {
            level = loggingLevel;
            this.customLogger = customLogger;
        }

        public void TraceErr(string message, params object[] args)
        {
            if (citrixLogger != null)
            {
                citrixLogger.TraceErr(message, args);
            }

            if (level <= LoggingLevels.ERROR)
            {
                if (customLogger != null)
                {
                    customLogger.Error(message, args);
                }
            }
        }

        public void TraceMsg(string message, params object[] args)
        {
            if (citrixLogger != null)
            {
                citrixLogger.TraceMsg(message, args);
            }

            if (level <= LoggingLevels.DEBUG)
            {
                if (customLogger != null)
                {
                    customLogger.Information(message, args);
                }
            }
        }

        /// <summary>
        /// Entry/exit traces reach the custom logger as Information entries, the same as TraceMsg.
        /// </summary>
        public void TraceEntryExit(string message, params object[] args)
        {
            if (citrixLogger != null)
            {
                citrixLogger.TraceEntryExit(message, args);
            }

            if (level <= LoggingLevels.DEBUG)
            {
                if (customLogger != null)
                {
                    customLogger.Information(message, args);
                }
            }
        }
    }

    public class EventLogger : ILogger
    {
        private const int INFO_EVENT = 1;
        private const int ERROR_EVENT = 2;

        private string source;

        /// <summary>
        /// Throws when the source is not registered, so every EventLogger that is built holds an
        /// existing source.
        /// </summary>
        public EventLogger(string eventSource)
        {
            bool sourceExists = System.Diagnostics.EventLog.SourceExists(eventSource);
            if (sourceExists == true)
            {
                this.source = eventSource;
            }
            else
            {
                throw new Exception(string.Format("Event source {0} not found.", eventSource));
            }
        }

        private void WriteLog(string message, System.Diagnostics.EventLogEntryType entryType, int eventId)
        {
            System.Diagnostics.EventLog.WriteEntry(source, message, entryType, eventId);
        }

        public void Error(string traceMessage, params object[] args)
        {
            // string.Format throws FormatException when the message has placeholders beyond the
            // arguments given, for example "{1}" with only one argument.
            WriteLog(string.Format(traceMessage, args), System.Diagnostics.EventLogEntryType.Error, ERROR_EVENT);
        }

        public void Information(string traceMessage, params object[] args)
        {
            WriteLog(string.Format(traceMessage, args), System.Diagnostics.EventLogEntryType.Information, INFO_EVENT);
        }
    }
}
