using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ShortcutToolkit.Tools.BackupTool
{
    /// <summary>
    /// Shims for what .NET 3.5 lacked.
    /// </summary>
    internal static class Net35
    {
        public static string Combine(params string[] parts) { return Path.Combine(parts); }
        public static bool IsWhite(string s) { return string.IsNullOrWhiteSpace(s); }
        public static string Join(string sep, string[] values) { return string.Join(sep, values); }
        public static string Join(string sep, string[] values, int start, int count) { return string.Join(sep, values, start, count); }
        public static void WriteAllLines(string path, List<string> lines) { File.WriteAllLines(path, lines.ToArray()); }
        public static void AppendAllLines(string path, string[] lines) { File.AppendAllLines(path, lines); }
        // Where the family is missing, GDI+ substitutes the default font.
        public static Font UIFont(float size) { return UIFont(size, FontStyle.Regular); }
        public static Font UIFont(float size, FontStyle style) { return new Font("Microsoft YaHei UI", size, style); }

        /// <summary>
        /// Shrinks a form that is bigger than the working area and moves it onto the screen.
        /// </summary>
        public static void FitFormToScreen(Form form)
        {
            Rectangle wa = Screen.FromControl(form).WorkingArea;
            if (form.Width <= wa.Width && form.Height <= wa.Height) return;
            form.Size = new Size(Math.Min(form.Width, wa.Width), Math.Min(form.Height, wa.Height));
            form.Location = wa.Location;
        }
    }
}
