/*
 * Declares three log severities and a contract for sending messages.
 */
namespace IIS.Actions
{
    internal enum LogLevel
    {
        Information,
        Warning,
        Error
    }

    internal interface ILogger
    {
        void SendMessage(string message, LogLevel level);
    }
}
