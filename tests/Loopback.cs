using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ShortcutToolkit.Tools.BackupTool;

namespace BackupTool.Tests
{
    /// <summary>
    /// A ServerEngine on a free loopback port over a new storage folder, and clients for it.
    /// </summary>
    internal sealed class Loopback : IDisposable
    {
        public const string Secret = "loopback-secret";
        public readonly string Root = NewDir();
        public readonly ServerEngine Server;
        public readonly int Port;

        public Loopback(params string[] folders)
        {
            foreach (string f in folders) Directory.CreateDirectory(Path.Combine(Root, f));
            // Port 0 lets the OS choose a free port, released again for the server to bind.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0); l.Start(); Port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            Server = new ServerEngine(Root, Port, Secret, s => { });
            Server.Start();
            // Retries until the server answers auth, about 5 s (51 tries 100 ms apart), then
            // rethrows.
            for (int i = 0; ; i++)
            {
                try { SyncEngine.FetchRemoteDirs("127.0.0.1", Port, Secret); return; }
                catch { if (i > 50) throw; Thread.Sleep(100); }
            }
        }

        public static string NewDir()
        {
            string d = Path.Combine(Path.GetTempPath(), "bkt_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        public SyncEngine Client(bool deleteSync, params SyncTask[] tasks)
        {
            // A one-hour interval and two workers. Callbacks are discarded; SyncAll is called
            // directly rather than Start.
            return new SyncEngine("127.0.0.1", Port, Secret, 3600, deleteSync, 2, new List<SyncTask>(tasks), s => { }, (d, t) => { }, (l, n) => { });
        }

        /// <summary>
        /// One pass of a new client, as the sync loop runs it.
        /// </summary>
        public void Pass(bool deleteSync, params SyncTask[] tasks) { Client(deleteSync, tasks).SyncAll(); }

        public static void Write(string path, string text, double mtime)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            // The mtime is set after writing, since the write itself updates it. Values are Unix
            // seconds.
            File.SetLastWriteTimeUtc(path, Util.FromUnix(mtime));
        }

        public static double MTime(string path) { return Util.Unix(File.GetLastWriteTimeUtc(path)); }

        public void Dispose() { Server.Stop(); }
    }
}
