/*
 * Holds small configuration helpers. ConfigHandler reads appSettings values, MessageProp carries
 * one entry of the message catalogue, and TextLog appends timestamped, level-tagged lines to daily
 * files, one file for each log name. TextLog rebuilds its folder from LOG_PATH on every write and
 * sends all three public levels through one private writer, so every line has the same layout.
 */
using System;
using System.Configuration;
using System.IO;

namespace ELLERIXChat.Classes
{
    public static class ConfigHandler
    {
        public static string GetConfigValue(string key)
        {
            // A missing key yields an empty string rather than null, so callers comparing against
            // a value such as "Y" need no null check.
            return ConfigurationManager.AppSettings[key] ?? string.Empty;
        }
    }

    /// <summary>
    /// An entry of the message catalogue.
    /// </summary>
    public class MessageProp
    {
        public int MessageCode { get; set; }
        public int HttpStatusCode { get; set; }
        public string Message { get; set; }
        public string MessageKey { get; set; }
    }
}

namespace WebPMS.Config
{
    public enum LogTypes
    {
        garronor
    }

    /// <summary>
    /// Writes log lines to one file a log name and day, in the folder of the LOG_PATH setting.
    /// </summary>
    public static class TextLog
    {
        /// <summary>
        /// Serializes writes from threads of this process so appended lines do not interleave; it
        /// does not coordinate with other processes.
        /// </summary>
        private static readonly object writeLock = new object();

        private static string LogFolder
        {
            get
            {
                string folder = ConfigurationManager.AppSettings["LOG_PATH"];
                // Path.Combine returns the setting unchanged when LOG_PATH is absolute; a relative
                // setting lands under the application base directory, and an empty one means its
                // logs folder.
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, string.IsNullOrEmpty(folder) ? "logs" : folder);
            }
        }

        public static void Info(string workspaceId, string logName, string message)
        {
            Write(logName, "INFO", message);
        }

        public static void Error(string workspaceId, string logName, string message)
        {
            Write(logName, "ERROR", message);
        }

        public static void DBError(string workspaceId, string logName, string message)
        {
            Write(logName, "DBERROR", message);
        }

        private static void Write(string logName, string level, string message)
        {
            try
            {
                lock (writeLock)
                {
                    Directory.CreateDirectory(LogFolder);
                    // A call such as Write("garronor", "ERROR", "x") appends a line of the form
                    // time [ERROR] x to a file named garronor_ plus the current yyyyMMdd plus
                    // .log; any failure, such as a missing permission, is swallowed, so callers
                    // never see an exception from logging.
                    File.AppendAllText(Path.Combine(LogFolder, string.Format("{0}_{1:yyyyMMdd}.log", logName, DateTime.Now)),
                        string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}", DateTime.Now, level, message, Environment.NewLine));
                }
            }
            catch
            {
            }
        }
    }
}
