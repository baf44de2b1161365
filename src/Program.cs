using System;
using System.Windows.Forms;

namespace ShortcutToolkit.Tools.BackupTool
{
    internal static class Program
    {
        /// <summary>
        /// "--server" opens the server window; anything else opens the client. The login-start
        /// entries pass "--server" or "--client".
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(Array.IndexOf(args, "--server") >= 0 ? (Form)new ServerForm() : new ClientForm());
        }
    }
}
