/*
 * Writes one audit line to the text log: application, log type name, action, sub-action and
 * message, separated by pipes. DBLogger only supplies the log type enum.
 */
using WebPMS.Classes.Database;
using WebPMS.Config;

namespace WebPMS.Classes
{
    public static class TextLogger
    {
        public static void StoreAuditLogs(string application, DBLogger.eLogType logType, string action, string subAction, string message)
        {
            TextLog.Info("", "audit", string.Join("|", application, logType, action, subAction, message));
        }
    }
}

namespace WebPMS.Classes.Database
{
    public class DBLogger
    {
        public enum eLogType
        {
            API
        }
    }
}
