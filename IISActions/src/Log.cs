/*
 * Holds one static logger shared by all callers. Messages are dropped while no logger is set.
 */
using System;

namespace IIS.Actions
{
    internal static class Log
    {
        private static ILogger _logger;

        public static void SendMessage(LogLevel level, string message)
        {
            if (_logger != null)
                _logger.SendMessage(message, level);
        }

        public static void SendMessage(LogLevel level, string format, params object[] args)
        {
            // The message is formatted before the logger check, so invalid formats throw even
            // without a logger.
            SendMessage(level, String.Format(format, args));
        }

        public static void SetLogger(ILogger logger)
        {
            _logger = logger;
        }
    }
}
