/*
 * Appends timestamped lines to log.txt in the settings folder, with writes serialized by one lock
 * within the process. Once the file grows past 512 KiB it is emptied before the next line is
 * written.
 */
using System;
using System.IO;

namespace TufFanControl
{
    /// Small append only log at %APPDATA%\TufFanControl\log.txt.
    public static class Log
    {
        private static readonly object Gate = new object();

        public static string FilePath
        {
            get { return Path.Combine(Settings.Folder, "log.txt"); }
        }

        public static void Write(string message)
        {
            // Any I/O failure is swallowed, so logging never throws to callers.
            try
            {
                lock (Gate)
                {
                    Directory.CreateDirectory(Settings.Folder);
                    var info = new FileInfo(FilePath);
                    if (info.Exists && info.Length > 512 * 1024)
                        File.WriteAllText(FilePath, "");
                    File.AppendAllText(FilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + message + Environment.NewLine);
                }
            }
            catch
            {
            }
        }
    }
}
