using Microsoft.Win32;
using System.Windows.Forms;

namespace ShortcutToolkit.Tools.BackupTool
{
    /// <summary>
    /// The user's login-start entry: a value under HKCU's Run key holding the quoted exe path and
    /// an argument.
    /// </summary>
    internal static class Startup
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        public static bool Enabled(string name)
        {
            try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey)) return k != null && k.GetValue(name) != null; }
            catch { return false; }
        }

        public static void Set(string name, bool on, string arg)
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (on) k.SetValue(name, "\"" + Application.ExecutablePath + "\" " + arg);
                else k.DeleteValue(name, false);
            }
        }
    }
}
