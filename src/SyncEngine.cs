using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace ShortcutToolkit.Tools.BackupTool
{
    /// <summary>
    /// The client's two-way sync against ServerEngine: a pass over every task, then a wait of the
    /// interval that a local change cuts short. StateDB keeps each file's last synced mtimes.
    /// </summary>
    internal class SyncEngine
    {
        private const int BufferSize = 128 * 1024;
        private const double Tolerance = 1.0; // mtime 比较容差（秒），吸收文件系统时间精度差
        private readonly string ip, secret;
        private readonly int port, interval, concurrency;
        private readonly bool deleteSync;
        private readonly List<SyncTask> tasks;
        private readonly Action<string> status;
        private readonly Action<int, int> progress;
        private readonly Action<string, int> scanProgress;
        /// <summary>
        /// Auto-reset, so several watcher events before the next wait collapse into a single early
        /// pass.
        /// </summary>
        private readonly AutoResetEvent wake = new AutoResetEvent(false);
        private readonly List<FileSystemWatcher> watchers = new List<FileSystemWatcher>();
        private readonly List<TcpClient> open = new List<TcpClient>();
        private volatile bool stopped; // Stop 置位；SyncAll 不经 Start 也可单独跑一轮

        public SyncEngine(string ip, int port, string secret, int interval, bool deleteSync, int concurrency, List<SyncTask> tasks,
            Action<string> status, Action<int, int> progress, Action<string, int> scanProgress)
        {
            this.ip = ip; this.port = port; this.secret = secret; this.interval = interval; this.deleteSync = deleteSync;
            // Concurrency is at least 1. The task list is copied, so later changes to the caller's
            // list never reach a running loop.
            this.concurrency = Math.Max(1, concurrency); this.tasks = new List<SyncTask>(tasks);
            this.status = status; this.progress = progress; this.scanProgress = scanProgress;
        }

        // ===== 连接与协议 =====
        private class Conn : IDisposable
        {
            public TcpClient Client; public NetworkStream S;
            /// <summary>
            /// Each close is tried on its own, so a Conn whose S was never set (Connect failed)
            /// still closes its client.
            /// </summary>
            public void Dispose() { try { S.Dispose(); } catch { } try { Client.Close(); } catch { } }
        }

        // 行协议与服务端共用同一套收发
        private static void Send(Conn c, string t) { ServerEngine.Send(c.S, t); }
        private static string Read(Conn c) { return ServerEngine.Read(c.S); }

        /// <summary>
        /// Connects and answers the server's NONCE with an HMAC over "nonce|field"; throws with a
        /// readable message on refusal or a wrong secret.
        /// </summary>
        private static Conn Open(string ip, int port, string secret, List<TcpClient> track)
        {
            Conn c = new Conn { Client = new TcpClient() };
            try { c.Client.Connect(ip, port); }
            catch (Exception ex) { c.Dispose(); throw new IOException("无法连接服务器 " + ip + ":" + port + "（" + ex.Message + "）"); }
            // Tracking starts once connected so Stop can close the socket. FetchRemoteDirs passes
            // null and stays untracked.
            if (track != null) lock (track) track.Add(c.Client);
            try
            {
                // With 60 s timeouts, a silent server fails the read instead of holding a worker
                // forever.
                c.S = c.Client.GetStream(); c.S.ReadTimeout = 60000; c.S.WriteTimeout = 60000;
                string n = Read(c);
                if (!n.StartsWith("NONCE ")) throw new IOException("服务器应答异常：" + n);
                string field = Util.Nonce();
                // Substring(6) strips "NONCE ". The HMAC covers both sides' values, e.g. nonce
                // "abc" and field "xyz" sign "abc|xyz".
                Send(c, "AUTH " + field + " " + Util.Hmac(secret, n.Substring(6) + "|" + field));
                if (Read(c) != "OK AUTH") throw new IOException("认证失败，请检查共享密钥");
                return c;
            }
            catch { c.Dispose(); throw; }
        }

        /// <summary>
        /// QUIT is best effort; the connection is disposed even if the send fails.
        /// </summary>
        private static void Quit(Conn c) { try { Send(c, "QUIT"); } catch { } c.Dispose(); }

        /// <summary>
        /// Reads a count, that many lines, then OK.
        /// </summary>
        private static List<string> ReadList(Conn c, string cmd)
        {
            Send(c, cmd);
            // A non-numeric head, such as an ERROR reply, throws with the server's text. A count
            // of 0 gives an empty list.
            string head = Read(c); int n;
            if (!int.TryParse(head, out n)) throw new IOException(cmd + " 失败：" + head);
            List<string> list = new List<string>();
            for (int i = 0; i < n; i++) list.Add(Read(c));
            // Without the closing OK the list is rejected, so a cut-off reply is never taken as
            // complete.
            if (Read(c) != "OK") throw new IOException(cmd + " 应答不完整");
            return list;
        }

        public static List<string> FetchRemoteDirs(string ip, int port, string secret)
        {
            Conn c = Open(ip, port, secret, null);
            try
            {
                List<string> dirs = new List<string>();
                foreach (string x in ReadList(c, "DIRS")) dirs.Add(Util.UnB64(x));
                return dirs;
            }
            finally { Quit(c); }
        }

        private Conn OpenTask(SyncTask t)
        {
            Conn c = Open(ip, port, secret, open);
            // USE fixes the remote folder for every later command on this connection, so each
            // worker sends it again on its own connection.
            Send(c, "USE " + Util.B64(t.RemotePath));
            string r = Read(c);
            if (r != "OK") { Quit(c); throw new IOException("服务器拒绝任务「" + t.RemotePath + "」：" + r); }
            return c;
        }

        // ===== 启动 / 停止 =====
        public void Start()
        {
            // Reset here so an engine can be started again after Stop.
            stopped = false;
            foreach (SyncTask t in tasks)
            {
                try
                {
                    if (!Directory.Exists(t.LocalPath)) continue;
                    string root = t.LocalPath;
                    FileSystemWatcher w = new FileSystemWatcher(root) { IncludeSubdirectories = true };
                    // Events on paths the scan skips don't wake the loop.
                    FileSystemEventHandler h = (s, e) => { if (!Skipped(RelOf(root, e.FullPath))) wake.Set(); };
                    w.Changed += h; w.Created += h; w.Deleted += h;
                    // RenamedEventArgs is a FileSystemEventArgs, so the same filter runs on the
                    // new name.
                    w.Renamed += (s, e) => h(s, e);
                    w.EnableRaisingEvents = true;
                    watchers.Add(w);
                }
                catch (Exception ex) { Logger.Warn("本地目录监听启动失败，仅按间隔检查: " + t.LocalPath + " " + ex.Message); }
            }
            // A background thread, so the loop never keeps the process alive.
            new Thread(Loop) { IsBackground = true }.Start();
            Logger.Info("客户端同步已启动，共 " + tasks.Count + " 个任务");
        }

        public void Stop()
        {
            stopped = true;
            // Ends the interval wait at once, so the loop sees stopped.
            wake.Set();
            foreach (FileSystemWatcher w in watchers) { try { w.EnableRaisingEvents = false; w.Dispose(); } catch { } }
            watchers.Clear();
            // Closing the sockets ends a transfer in progress, so the loop exits at once.
            lock (open) { foreach (TcpClient c in open) { try { c.Close(); } catch { } } open.Clear(); }
            Logger.Info("客户端同步已停止");
        }

        private void Loop()
        {
            while (!stopped)
            {
                SyncAll();
                // The interval is in seconds. A local change or Stop ends the wait early.
                wake.WaitOne(interval * 1000);
            }
        }

        internal void SyncAll()
        {
            foreach (SyncTask t in tasks)
            {
                if (stopped) return;
                try { SyncOne(t); }
                catch (Exception ex)
                {
                    // Errors after Stop come from the closed sockets and go unreported.
                    if (stopped) return;
                    status("同步失败「" + t + "」：" + ex.Message);
                    Logger.Error("同步失败: " + t, ex);
                }
            }
        }

        // ===== 路径 =====
        private static string RelOf(string root, string full)
        {
            // full must start with root. Example: root C:\a and full C:\a\sub\f.txt give
            // "sub\f.txt". Keys always use '\'.
            return full.Substring(root.Length).Replace('/', '\\').TrimStart('\\');
        }

        private static string LocalOf(string root, string rel) { return Path.Combine(root, rel.Replace('\\', Path.DirectorySeparatorChar)); }

        /// <summary>
        /// What the server's scan skips: dot segments, "~$" and its excluded endings.
        /// </summary>
        private static bool Skipped(string rel) { return rel.Length == 0 || rel.StartsWith(".") || rel.IndexOf("\\.") >= 0 || ServerEngine.Skip(rel); }

        /// <summary>
        /// Example: 1600000000 and 1600000000.5 count as the same; 1600000003 does not.
        /// </summary>
        private static bool Same(double a, double b) { return Math.Abs(a - b) <= Tolerance; }

        /// <summary>
        /// "R" round-trips the double, so the server gets the exact mtime.
        /// </summary>
        private static string Num(double d) { return d.ToString("R", CultureInfo.InvariantCulture); }

        // ===== 单个任务的一轮同步 =====
        private void SyncOne(SyncTask t)
        {
            string local = t.LocalPath;
            // 本地目录缺失或不可读：跳过本任务，绝不当成删除
            if (!Directory.Exists(local)) { status("本地目录不存在，已跳过：" + local); return; }
            StateDB db = new StateDB(local);
            // Case-insensitive keys, so names differing only in case are one file.
            Dictionary<string, double> remote = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            List<string> tombs = new List<string>();
            int deleted = 0;
            Conn c = OpenTask(t);
            try
            {
                // 墓碑：服务端删除的文件/目录，本地跟随删除
                foreach (string x in ReadList(c, "TOMBS"))
                {
                    // Tomb keys are "D:" plus a path for folders, or a bare path for files.
                    // Example: "D:sub/" becomes "D:sub". An empty rest means the whole task
                    // folder.
                    string key = Util.UnB64(x).Replace('/', '\\');
                    bool dir = key.StartsWith("D:");
                    string rel = (dir ? key.Substring(2) : key).TrimEnd('\\');
                    tombs.Add(dir ? "D:" + rel : rel);
                    try
                    {
                        // A whole-task tomb empties the folder but keeps the folder and its
                        // top-level dot entries.
                        if (dir && rel.Length == 0)
                        {
                            foreach (string d in Directory.GetDirectories(local)) if (!Path.GetFileName(d).StartsWith(".")) { Directory.Delete(d, true); deleted++; }
                            foreach (string f in Directory.GetFiles(local)) if (!Path.GetFileName(f).StartsWith(".")) { File.Delete(f); deleted++; }
                        }
                        else if (dir) { string p = LocalOf(local, rel); if (Directory.Exists(p)) { Directory.Delete(p, true); deleted++; Logger.Info("跟随服务端删除目录: " + p); } }
                        else { string p = LocalOf(local, rel); if (File.Exists(p)) { File.Delete(p); deleted++; Logger.Info("跟随服务端删除文件: " + p); } }
                        // The record is dropped only when the delete didn't throw; one failed
                        // delete is logged and the rest go on.
                        db.Remove(rel);
                    }
                    catch (Exception ex) { Logger.Error("跟随删除失败: " + key, ex); }
                }
                // 服务端清单
                foreach (string x in ReadList(c, "LIST"))
                {
                    // LIST lines are "b64path|size|mtime". Lines that don't parse are left out, so
                    // such a path looks absent remotely.
                    string[] p = x.Split('|'); long size; double mt;
                    if (p.Length == 3 && long.TryParse(p[1], NumberStyles.None, CultureInfo.InvariantCulture, out size) && double.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out mt))
                        remote[Util.UnB64(p[0])] = mt;
                }
            }
            catch { Quit(c); throw; }

            // 本地扫描：出错则整个任务跳过，避免把读不到的文件当成删除
            Dictionary<string, double> mine = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // The listing connection stays open through the scan so DELETE can reuse it.
                foreach (string f in Directory.GetFiles(local, "*", SearchOption.AllDirectories))
                {
                    string rel = RelOf(local, f);
                    if (Skipped(rel)) continue;
                    mine[rel] = Util.Unix(File.GetLastWriteTimeUtc(f));
                    // Progress is reported every 200 files, then once with the final count.
                    if (mine.Count % 200 == 0) scanProgress(local, mine.Count);
                }
                scanProgress(local, mine.Count);
            }
            catch (Exception ex) { Quit(c); status("本地目录无法读取，已跳过：" + local + "（" + ex.Message + "）"); return; }

            // 逐个路径决定方向
            List<string> ups = new List<string>(), downs = new List<string>(), dels = new List<string>();
            foreach (var kv in mine)
            {
                // st holds (local, remote) mtimes at the last sync; null means never synced.
                Tuple<double, double> st = db.Get(kv.Key);
                double r;
                if (Tombed(tombs, kv.Key)) continue;
                // Tombed paths are neither sent nor fetched. A path missing on the server is
                // uploaded, because server-side deletions arrive only as tombs.
                if (!remote.TryGetValue(kv.Key, out r)) { ups.Add(kv.Key); continue; }
                // lc/rc mean changed since the last sync. Example: st=(T1,T1), local T2, remote T1
                // gives lc only, so upload. If both changed, the later mtime wins.
                bool lc = st == null || !Same(kv.Value, st.Item1), rc = st == null || !Same(r, st.Item2);
                // Equal mtimes need no transfer; the record is just refreshed.
                if (Same(kv.Value, r)) { if (lc || rc) db.Set(kv.Key, kv.Value, r); }
                else if (lc && rc) { if (kv.Value > r) ups.Add(kv.Key); else downs.Add(kv.Key); }
                else if (lc) ups.Add(kv.Key);
                else if (rc) downs.Add(kv.Key);
            }
            foreach (var kv in remote)
            {
                if (mine.ContainsKey(kv.Key) || Tombed(tombs, kv.Key)) continue;
                // 只有本机曾经同步过、现在消失的文件才算本地删除
                if (db.Contains(kv.Key) && deleteSync) dels.Add(kv.Key); else downs.Add(kv.Key);
            }
            // DELETE runs on the listing connection, which is then closed; transfers open their
            // own.
            try
            {
                // A reply other than OK keeps the record, so the DELETE is tried again next pass.
                foreach (string rel in dels)
                {
                    Send(c, "DELETE " + Util.B64(rel));
                    if (Read(c) == "OK") { db.Remove(rel); deleted++; Logger.Info("删除同步到服务端: " + rel); }
                }
            }
            finally { Quit(c); }

            // 并发传输
            List<Action<Conn>> jobs = new List<Action<Conn>>();
            int ok = 0, failed = 0, done = 0;
            // foreach gives each lambda its own rel. Jobs share db, so Upload/Download lock it.
            foreach (string rel in ups) { jobs.Add(k => { if (Upload(k, local, rel, db)) Interlocked.Increment(ref ok); else Interlocked.Increment(ref failed); }); }
            foreach (string rel in downs) { jobs.Add(k => { if (Download(k, local, rel, db)) Interlocked.Increment(ref ok); else Interlocked.Increment(ref failed); }); }
            int total = jobs.Count;
            if (total > 0) progress(0, total);
            List<Thread> workers = new List<Thread>();
            // No more workers than jobs; with no jobs none start.
            for (int w = 0; w < Math.Min(concurrency, total); w++)
            {
                Thread th = new Thread(() =>
                {
                    Conn k = null;
                    // After Stop, workers leave with jobs still queued.
                    while (!stopped)
                    {
                        Action<Conn> job;
                        // The list is the queue; the front job is taken under its lock.
                        lock (jobs) { if (jobs.Count == 0) break; job = jobs[0]; jobs.RemoveAt(0); }
                        // The connection opens lazily and is reused. After an exception it is
                        // dropped and the next job reopens. Every job adds to done exactly once.
                        try { if (k == null) k = OpenTask(t); job(k); }
                        catch (Exception ex) { Interlocked.Increment(ref failed); Logger.Error("传输失败", ex); if (k != null) { k.Dispose(); k = null; } }
                        progress(Interlocked.Increment(ref done), total);
                    }
                    if (k != null) Quit(k);
                }) { IsBackground = true };
                th.Start(); workers.Add(th);
            }
            // Save waits for every worker, and runs even after Stop, so finished transfers are
            // recorded.
            foreach (Thread th in workers) th.Join();
            db.Save();
            // After Stop no summary is shown.
            if (stopped) return;
            status(DateTime.Now.ToString("HH:mm:ss") + " 「" + t + "」同步完成：上传 " + ups.Count + "，下载 " + downs.Count + "，删除 " + deleted + "，成功 " + ok + "，失败 " + failed);
        }

        private static bool Tombed(List<string> tombs, string rel)
        {
            foreach (string k in tombs)
            {
                // A file tomb matches only its exact path.
                if (!k.StartsWith("D:")) { if (string.Equals(k, rel, StringComparison.OrdinalIgnoreCase)) return true; continue; }
                string d = k.Substring(2);
                // A folder tomb matches paths under it: "D:sub" takes "sub\g.txt" but not
                // "subway.txt". An empty one matches everything.
                if (d.Length == 0 || rel.StartsWith(d + "\\", StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// DEDUP first: LINK sends nothing, NEED n sends the bytes from n. ERROR DELETED leaves the
        /// path; another ERROR falls back to CHECK and UPLOAD.
        /// </summary>
        private bool Upload(Conn c, string local, string rel, StateDB db)
        {
            string path = LocalOf(local, rel);
            FileInfo fi = new FileInfo(path);
            // The file may have gone since the scan; this counts as a failure and is retried next
            // pass.
            if (!fi.Exists) return false;
            long size = fi.Length; double mt = Util.Unix(fi.LastWriteTimeUtc);
            string b = Util.B64(rel), hash = ServerEngine.FileHash(path);
            if (hash == null) return false;
            Send(c, "DEDUP " + b + " " + hash + " " + size.ToString(CultureInfo.InvariantCulture) + " " + Num(mt));
            string r = Read(c);
            // NEED n: the server already holds n bytes, so only the rest is sent.
            if (r.StartsWith("NEED ")) { SendBytes(c, path, long.Parse(r.Substring(5), CultureInfo.InvariantCulture), size); r = Read(c); }
            else if (r.StartsWith("ERROR") && r != "ERROR DELETED")
            {
                Send(c, "CHECK " + b);
                string sz = Read(c); long have = 0;
                // CHECK gives the size the server already holds; an unusable reply leaves 0.
                if (sz.StartsWith("SIZE ")) long.TryParse(sz.Substring(5), NumberStyles.None, CultureInfo.InvariantCulture, out have);
                // A held part longer than the local file can't be resumed, so it restarts at 0.
                // Example: have 120000, size 300000 sends from 120000.
                Send(c, "UPLOAD " + b + " " + (have <= size ? have : 0).ToString(CultureInfo.InvariantCulture) + " " + size.ToString(CultureInfo.InvariantCulture) + " " + Num(mt));
                r = Read(c);
                if (r.StartsWith("READY ")) { SendBytes(c, path, long.Parse(r.Substring(6), CultureInfo.InvariantCulture), size); r = Read(c); }
            }
            if (r == "ERROR DELETED") { Logger.Warn("服务端已删除该路径，拒绝上传，本地文件保留: " + rel); return false; }
            if (r != "OK" && r != "LINK") { Logger.Error("上传失败: " + rel + " " + r); return false; }
            // Both sides are recorded with the local mtime, which went to the server with the
            // upload.
            lock (db) db.Set(rel, mt, mt);
            Logger.Info((r == "LINK" ? "秒传: " : "上传: ") + rel + " (" + size + "B)");
            return true;
        }

        private static void SendBytes(Conn c, string path, long offset, long size)
        {
            // ReadWrite sharing lets a file still open elsewhere be read.
            using (FileStream f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                f.Seek(offset, SeekOrigin.Begin);
                byte[] buf = new byte[BufferSize]; long remaining = size - offset;
                // Exactly size - offset bytes are sent, even if the file has grown since. A
                // shorter file throws.
                while (remaining > 0) { int n = f.Read(buf, 0, (int)Math.Min(buf.Length, remaining)); if (n <= 0) throw new IOException("本地文件在上传中被改短"); c.S.Write(buf, 0, n); remaining -= n; }
            }
        }

        /// <summary>
        /// Resumes into &lt;file&gt;.backup_tmp, checks it against HASH and only then moves it into
        /// place with the server's mtime.
        /// </summary>
        private bool Download(Conn c, string local, string rel, StateDB db)
        {
            string path = LocalOf(local, rel), tmp = path + ".backup_tmp";
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // A leftover .backup_tmp gives the resume offset.
            long have = File.Exists(tmp) ? new FileInfo(tmp).Length : 0;
            Send(c, "DOWNLOAD " + Util.B64(rel) + " " + have.ToString(CultureInfo.InvariantCulture));
            string[] r = Read(c).Split(' ');
            if (r.Length != 4 || r[0] != "FILE") { Logger.Warn("下载失败: " + rel + " " + string.Join(" ", r)); return false; }
            // Reply "FILE len start mtime". start is where the server begins, which may be below
            // have.
            long len = long.Parse(r[1], CultureInfo.InvariantCulture), start = long.Parse(r[2], CultureInfo.InvariantCulture);
            double mt = double.Parse(r[3], CultureInfo.InvariantCulture);
            using (FileStream f = new FileStream(tmp, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None))
            {
                // Truncating to start drops bytes the server will resend. Example: have 100000,
                // start 100000, len 300000 appends 200000 bytes.
                f.SetLength(start); f.Seek(start, SeekOrigin.Begin);
                byte[] buf = new byte[BufferSize]; long remaining = len - start;
                while (remaining > 0) { int n = c.S.Read(buf, 0, (int)Math.Min(buf.Length, remaining)); if (n <= 0) throw new IOException("文件传输中断"); f.Write(buf, 0, n); remaining -= n; }
            }
            Send(c, "HASH " + Util.B64(rel));
            // On a hash mismatch the partial file is deleted, so the next pass starts from 0.
            if (Read(c) != "HASH " + ServerEngine.FileHash(tmp)) { File.Delete(tmp); Logger.Warn("下载校验不一致，下轮重试: " + rel); return false; }
            // File.Move won't overwrite, so the old file goes first.
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
            File.SetLastWriteTimeUtc(path, Util.FromUnix(mt));
            // The mtime is read back because the filesystem may store it rounded. That value
            // becomes the local side; the server's becomes the remote side.
            lock (db) db.Set(rel, Util.Unix(File.GetLastWriteTimeUtc(path)), mt);
            Logger.Info("下载: " + rel + " (" + len + "B)");
            return true;
        }
    }
}
