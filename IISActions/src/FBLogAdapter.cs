/*
 * Adapts the `ILogger` interface to the custom action context, so messages from `Log` appear in
 * the step's log. Each `LogLevel` becomes a context `StatusType`.
 */
using RentaRel.CustomActionApi;
using RentaRel.CustomActionApi.Interop;

namespace IIS.Actions
{
    internal sealed class FBLogAdapter : ILogger
    {
        private readonly ICustomActionExecuteContext _context;

        public FBLogAdapter(ICustomActionExecuteContext context)
        {
            _context = context;
        }

        #region ILogger Members

        public void SendMessage(string message, LogLevel level)
        {
            // With a null context the message is silently dropped.
            if (_context != null)
            {
                StatusType status;
                switch (level)
                {
                    case LogLevel.Warning:
                        status = StatusType.warning;
                        break;
                    case LogLevel.Error:
                        status = StatusType.error;
                        break;
                    // `Warning` and `Error` map directly, and every other level is reported as
                    // info.
                    default:
                        status = StatusType.info;
                        break;
                }
                _context.SendLogMessage(message, status);
            }
        }

        #endregion
    }
}
