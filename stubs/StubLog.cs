// Shared by the stand-ins: appends lines to files in the log folder (appSetting LOG_PATH, default "logs" under the app root).
using System;
using System.Configuration;
using System.IO;

namespace Stubs
{
    internal static class StubLog
    {
        private static readonly object writeLock = new object();

        internal static string Folder
        {
            get
            {
                string folder = ConfigurationManager.AppSettings["LOG_PATH"];
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, string.IsNullOrEmpty(folder) ? "logs" : folder);
            }
        }

        internal static void Append(string fileName, string line)
        {
            try
            {
                lock (writeLock)
                {
                    Directory.CreateDirectory(Folder);
                    File.AppendAllText(Path.Combine(Folder, fileName), line + Environment.NewLine);
                }
            }
            catch
            {
            }
        }

        internal static string Stamp(string text)
        {
            return string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1}", DateTime.Now, text);
        }
    }
}
