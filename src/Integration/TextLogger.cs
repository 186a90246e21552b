using System;
using System.IO;
using WebPMS.Classes.Database;
using WebPMS.Config;

namespace WebPMS.Classes
{
    public static class TextLogger
    {
        private static readonly object writeLock = new object();

        public static void StoreAuditLogs(string application, DBLogger.eLogType logType, string action, string subAction, string message)
        {
            try
            {
                lock (writeLock)
                {
                    Directory.CreateDirectory(TextLog.LogFolder);
                    File.AppendAllText(Path.Combine(TextLog.LogFolder, string.Format("audit_{0:yyyyMMdd}.log", DateTime.Now)),
                        string.Format("{0:yyyy-MM-dd HH:mm:ss.fff}|{1}|{2}|{3}|{4}|{5}{6}", DateTime.Now, application, logType, action, subAction, message, Environment.NewLine));
                }
            }
            catch (Exception ex)
            {
                TextLog.Error("", "garronor", "Message::" + ex.Message + "::StackTrace::" + ex.StackTrace);
            }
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
