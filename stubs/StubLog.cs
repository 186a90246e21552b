// Shared by the stand-ins: appends lines to files in the log folder (appSetting LOG_PATH, under the app root).
using System;
using System.Configuration;
using System.IO;

namespace Stubs
{
    internal static class StubLog
    {
        private static readonly object writeLock = new object();

        internal static void Append(string fileName, string line)
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["LOG_PATH"]);
            lock (writeLock)
            {
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, fileName), line + Environment.NewLine);
            }
        }

        internal static string Stamp(string text)
        {
            return string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1}", DateTime.Now, text);
        }
    }
}
