using System;
using System.IO;
using System.Windows.Forms;

namespace ShortcutToolkit.Tools.BackupTool
{
    /// <summary>
    /// Appends to backup_yyyy-MM-dd.log in the program folder, the file 查看日志 opens, and never
    /// throws.
    /// </summary>
    internal static class Logger
    {
        private static readonly object Lock = new object();

        public static void Info(string msg) { Write("INFO", msg); }
        public static void Warn(string msg) { Write("WARN", msg); }
        public static void Error(string msg) { Write("ERROR", msg); }
        public static void Error(string msg, Exception ex) { Write("ERROR", msg + "：" + (ex == null ? "" : ex.Message)); }

        private static void Write(string level, string msg)
        {
            try
            {
                DateTime now = DateTime.Now;
                // The date is taken per write, so entries after midnight land in the next day's
                // file.
                string path = Net35.Combine(Application.StartupPath, "backup_" + now.ToString("yyyy-MM-dd") + ".log");
                // The lock keeps lines from this process's threads from interleaving. The catch
                // swallows every failure, so logging can never abort a sync.
                lock (Lock) File.AppendAllText(path, now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + level + "] " + msg + "\r\n");
            }
            catch { }
        }
    }
}
