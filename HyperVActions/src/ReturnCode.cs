/*
 * Turns the integer return codes of the Msvm WMI methods into readable text for messages. Code 0
 * means the call completed, and 4096 means it started a job whose end the caller still has to wait
 * for, as Utility.JobCompleted does by following the Job path. Each code from 32768 to 32778 has
 * its own text.
 */
namespace HyperVActions
{
    /// <summary>
    /// Texts of the return codes of the Msvm methods.
    /// </summary>
    internal static class ReturnCode
    {
        public static string GetReason(int returnCode)
        {
            switch (returnCode)
            {
                case 0:
                    return "Completed";
                case 4096:
                    return "Job Started";
                case 32768:
                    return "Failed";
                case 32769:
                    return "Access Denied";
                case 32770:
                    return "Not Supported";
                case 32771:
                    return "Status is unknown";
                case 32772:
                    return "Timeout";
                case 32773:
                    return "Invalid parameter";
                case 32774:
                    return "System is in use";
                case 32775:
                    return "Invalid state for this operation";
                case 32776:
                    return "Incorrect data type";
                case 32777:
                    return "System is not available";
                case 32778:
                    return "Out of memory";
                // Any other code keeps its number in the text, so 5 gives "Unknown (Return Code:
                // 5)".
                default:
                    return string.Format("Unknown (Return Code: {0})", returnCode);
            }
        }
    }
}
