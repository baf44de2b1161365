/*
 * Stores settings for a backup client and a backup server as key=value text files next to the
 * executable, and keeps a per-folder record that maps relative paths to pairs of numbers. Each
 * Load method assigns defaults first, reads the file if present, and then overrides only the keys
 * it recognises. Each Save method writes the same keys back, passing the secret through
 * Util.EncryptSecret, which the Load methods reverse with Util.DecryptSecret. StateDB reads its
 * file in the constructor; Set and Remove change only memory until Save is called.
 */
using System;
using System.Text;
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ShortcutToolkit.Tools.BackupTool {
    internal static class Config {
        private static string ClientFile => Net35.Combine(Application.StartupPath, "BackupClient.ini");

        public static void LoadClient(out string ip, out int port, out string secret,
            out int interval, out bool startup, out bool deleteSync, out int concurrency, out List<SyncTask> tasks) {
            // Defaults are assigned before the try block so that every out parameter is set on
            // every path, including a missing file or an exception partway through the read.
            ip = "127.0.0.1"; port = 8877; secret = "DEFAULT_SECRET_PLACEHOLDER"; interval = 30;
            startup = false; deleteSync = false; concurrency = 3; tasks = new List<SyncTask>();
            // Any read or parse error is swallowed, so values already read from earlier lines are
            // kept and the rest stay at their defaults.
            try {
                if (!File.Exists(ClientFile)) return;
                foreach (string line in File.ReadAllLines(ClientFile, Encoding.UTF8)) {
                    int i = line.IndexOf('=');
                    if (i < 0) continue;
                    // Only the first '=' splits, so a value may itself contain '='. Keys match
                    // case-sensitively, and for a repeated key the last line wins. A number that
                    // does not parse keeps the default.
                    string key = line.Substring(0, i), val = line.Substring(i + 1);
                    if (key == "ServerIp") ip = val;
                    else if (key == "Port") { int n; if (int.TryParse(val, out n)) port = n; }
                    else if (key == "Secret") { string s = Util.DecryptSecret(val); if (!Net35.IsWhite(s)) secret = s; }
                    else if (key == "Interval") { int n; if (int.TryParse(val, out n)) interval = n; }
                    else if (key == "Startup") startup = (val == "1");
                    else if (key == "DeleteSync") deleteSync = (val == "1");
                    else if (key == "Concurrency") { int n; if (int.TryParse(val, out n)) concurrency = n; }
                    else if (key == "Task") { string[] parts = val.Split('|'); if (parts.Length == 2) tasks.Add(new SyncTask(parts[0], parts[1])); }
                }
            } catch { }
            // These checks run after the loop, so a ServerIp line with a value that Net35.IsWhite
            // accepts is reset to the loopback default.
            if (Net35.IsWhite(ip)) ip = "127.0.0.1";
            if (Net35.IsWhite(secret)) secret = "DEFAULT_SECRET_PLACEHOLDER";
        }
        /// <summary>
        /// Writes every key in the form LoadClient reads, with CRLF line endings and booleans as
        /// "1" or "0", and replaces the whole file. Unlike the Load methods, it does not catch
        /// write errors.
        /// </summary>
        public static void SaveClient(string ip, int port, string secret, int interval, bool startup, bool deleteSync, int concurrency, List<SyncTask> tasks) {
            StringBuilder sb = new StringBuilder();
            sb.Append("ServerIp=").Append(ip).Append("\r\nPort=").Append(port)
              .Append("\r\nSecret=").Append(Util.EncryptSecret(secret)).Append("\r\nInterval=").Append(interval)
              .Append("\r\nStartup=").Append(startup ? "1" : "0")
              .Append("\r\nDeleteSync=").Append(deleteSync ? "1" : "0")
              .Append("\r\nConcurrency=").Append(concurrency).Append("\r\n");
            // Each task gets its own Task line in list order, which matches how LoadClient appends
            // tasks on reload.
            foreach (SyncTask t in tasks) sb.Append("Task=").Append(t.LocalPath).Append('|').Append(t.RemotePath).Append("\r\n");
            File.WriteAllText(ClientFile, sb.ToString(), Encoding.UTF8);
        }

        private static string ServerFile => Net35.Combine(Application.StartupPath, "BackupServer.ini");
        /// <summary>
        /// Uses the same parsing rules as LoadClient: the first '=' splits the line, keys match
        /// case-sensitively, the last occurrence of a key wins, and unparsable numbers keep their
        /// defaults.
        /// </summary>
        public static void LoadServer(out string folder, out int port, out string secret, out bool startup) {
            folder = @"D:\ServerSync"; port = 8877; secret = "DEFAULT_SECRET_PLACEHOLDER"; startup = false;
            try {
                if (!File.Exists(ServerFile)) return;
                foreach (string line in File.ReadAllLines(ServerFile, Encoding.UTF8)) {
                    int i = line.IndexOf('=');
                    if (i < 0) continue;
                    string key = line.Substring(0, i), val = line.Substring(i + 1);
                    if (key == "Folder") folder = val; else if (key == "Port") { int n; if (int.TryParse(val, out n)) port = n; }
                    else if (key == "Secret") { string s = Util.DecryptSecret(val); if (!Net35.IsWhite(s)) secret = s; }
                    else if (key == "Startup") startup = (val == "1");
                }
            } catch { }
            if (Net35.IsWhite(secret)) secret = "DEFAULT_SECRET_PLACEHOLDER";
        }
        /// <summary>
        /// Overwrites the server file with all four keys; write errors reach the caller.
        /// </summary>
        public static void SaveServer(string f, int p, string s, bool startup) { File.WriteAllText(ServerFile, "Folder=" + f + "\r\nPort=" + p + "\r\nSecret=" + Util.EncryptSecret(s) + "\r\nStartup=" + (startup ? "1" : "0") + "\r\n", Encoding.UTF8); }
    }

    /// <summary>
    /// Keeps state in ".backupstate.dat" inside the given local folder, one line per entry in the
    /// form relative|number|number. Keys use '\' as the separator, which Remove relies on.
    /// </summary>
    internal class StateDB {
        private string path; private Dictionary<string, Tuple<double, double>> states = new Dictionary<string, Tuple<double, double>>();
        public StateDB(string localPath) { 
            path = Net35.Combine(localPath, ".backupstate.dat");
            try { 
                if (File.Exists(path)) {
                    foreach (string line in File.ReadAllLines(path, Encoding.UTF8)) {
                        string[] p = line.Split('|');
                        // Lines with fewer than three fields are skipped. A number that fails to
                        // parse throws, which ends the load and keeps only the entries read before
                        // it.
                        if (p.Length >= 3) states[p[0]] = Tuple.Create(double.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture), double.Parse(p[2], System.Globalization.CultureInfo.InvariantCulture));
                    }
                }
            } catch{} 
        }
        /// <summary>
        /// Returns null when the path has no entry.
        /// </summary>
        public Tuple<double, double> Get(string rel) { return states.ContainsKey(rel) ? states[rel] : null; }
        public void Set(string rel, double lm, double rm) { states[rel] = Tuple.Create(lm, rm); }
        public bool Contains(string rel) { return states.ContainsKey(rel); }
        /// <summary>
        /// Drops rel and every path under it; an empty rel drops them all.
        /// </summary>
        public void Remove(string rel) { foreach (string k in new List<string>(states.Keys)) if (rel.Length == 0 || k == rel || k.StartsWith(rel + "\\")) states.Remove(k); }
        public void Save() { 
            try {
                StringBuilder sb = new StringBuilder();
                // The "R" format and invariant culture let double.Parse in the constructor recover
                // exactly the same value.
                foreach (KeyValuePair<string, Tuple<double, double>> kvp in states) sb.Append(kvp.Key).Append('|').Append(kvp.Value.Item1.ToString("R", System.Globalization.CultureInfo.InvariantCulture)).Append('|').Append(kvp.Value.Item2.ToString("R", System.Globalization.CultureInfo.InvariantCulture)).Append("\r\n");
                File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
            } catch{} 
        }
    }
}
