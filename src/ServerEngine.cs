/*
 * Runs a TCP backup server over one root folder: a listener thread accepts clients and gives each
 * its own thread, which reads newline-terminated commands after an HMAC nonce handshake and a USE
 * that selects a task folder under the root. Uploads either stream into a staging file beside the
 * target or go through a content store under root\.objects named by SHA-256, from which files are
 * hard-linked or copied into tasks. A per-task in-memory index caches scans for 300 seconds, and
 * each rescan compares old and new entries to record tombstones in the task's tomb file, while
 * explicit deletions are also appended to one deletions log at the root. Tomb files and that log
 * together answer TOMBS and refuse re-uploads of deleted paths. A FileSystemWatcher and a patrol
 * thread force rescans and keep a short list of recently deleted paths. Start must run before
 * clients are served, and Stop clears the shared running flag that every loop checks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace ShortcutToolkit.Tools.BackupTool
{
    /// <summary>
    /// State here is shared by all connection threads, the listener and the patrol thread: the
    /// index dictionaries are guarded by indexLock, tomb files by tombLock, the root deletions log
    /// by deletionLock, the per-hash lock table by objLock, and the watcher dictionaries by
    /// pendLock and recentLock.
    /// </summary>
    internal class ServerEngine
    {
        /// <summary>
        /// Chunk size for streaming upload bodies in and download bodies out: 131072 bytes per read
        /// or write.
        /// </summary>
        private const int BufferSize = 128 * 1024;
        /// <summary>
        /// Read appends each byte as one char, so this limit counts bytes of the line; at 1048576
        /// of them without a newline it throws and the connection ends.
        /// </summary>
        private const int MaxLineLength = 1024 * 1024; // 单行命令上限（Base64 编码的最长 Windows 路径远小于此值）
        /// <summary>
        /// Root of everything the server stores: the task folders, the .objects content store and
        /// the shared deletions log all sit directly inside it.
        /// </summary>
        private readonly string root;
        /// <summary>
        /// Key for Util.Hmac in Auth; a client must compute the same value from the nonce to get
        /// past the handshake.
        /// </summary>
        private readonly string secret;
        private readonly int port;
        /// <summary>
        /// Callback given human-readable state text when listening starts, when startup fails and
        /// when Stop runs.
        /// </summary>
        private readonly Action<string> status;
        // 每任务的文件清单索引：避免每次 LIST 都全盘扫描
        private readonly Dictionary<string, Dictionary<string, Tuple<long, double>>> fileIndex =
            new Dictionary<string, Dictionary<string, Tuple<long, double>>>();
        /// <summary>
        /// Time of each task's last scan, taken from local DateTime.Now and compared with
        /// IndexRefreshSeconds in GetList.
        /// </summary>
        private readonly Dictionary<string, DateTime> indexTime = new Dictionary<string, DateTime>();
        /// <summary>
        /// A cached listing older than this many seconds (five minutes) is rebuilt by a fresh scan
        /// on the next LIST.
        /// </summary>
        private const double IndexRefreshSeconds = 300;
        /// <summary>
        /// Guards fileIndex and indexTime; GetList holds it through a whole scan and its TombScan,
        /// so UpdateIndex and RemoveIndex calls from other threads wait until the scan ends.
        /// </summary>
        private readonly object indexLock = new object();
        /// <summary>
        /// Volatile so the listener, every connection loop and the patrol loop see Stop's write
        /// without extra locking.
        /// </summary>
        private volatile bool running;
        private TcpListener listener;
        private Thread listenThread;

        /// <summary>
        /// Only stores the settings; no folder, thread or socket exists until Start is called.
        /// </summary>
        public ServerEngine(string r, int p, string key, Action<string> s)
        {
            root = r;
            port = p;
            secret = key;
            status = s;
        }

        /// <summary>
        /// Returns true for names that must never be listed or watched: names starting with "." or
        /// "~$", or whose extension or ending matches Excluded, ignoring case. Example:
        /// "Report.LOG" gives extension ".log" and is skipped; "a.backup_srv" is skipped, which
        /// keeps Receive's staging files out of listings.
        /// </summary>
        internal static bool Skip(string path)
        {
            string n = Path.GetFileName(path);
            if (n.StartsWith(".")) return true;
            if (n.StartsWith("~$")) return true;
            string ext = Path.GetExtension(n).ToLowerInvariant();
            foreach (string x in Excluded) if (ext == x || n.EndsWith(x, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Turns a client-supplied relative path into backslash form with leading separators
        /// stripped, or returns null when it is empty, holds a NUL, is rooted, or uses "." or ".."
        /// to step out. Example: "/a/b.txt" becomes "a\b.txt"; "../x", "a\..\b" and "a\.." all
        /// return null, and so does "..name" because of the prefix test.
        /// </summary>
        private static string Safe(string path)
        {
            if (string.IsNullOrEmpty(path) || path.IndexOf('\0') >= 0) return null;
            // Stripping leading separators first means "\a\b" is taken as the relative "a\b" and
            // is not rejected as rooted below.
            string normalized = path.Replace('/', '\\').TrimStart('\\');
            // A path that makes IsPathRooted throw, such as one with characters it rejects, is
            // refused like a rooted one.
            try { if (Path.IsPathRooted(normalized)) return null; } catch { return null; }
            if (normalized == "." || normalized.StartsWith("..") || normalized.Contains(@"\..\") || normalized.EndsWith(@"\..")) return null;
            return normalized;
        }

        /// <summary>
        /// Maps a USE task name to an absolute folder inside root, or null when it would land
        /// outside; "&lt;ROOT&gt;" selects the root folder itself, so that task sees the whole
        /// tree.
        /// </summary>
        private string TaskRoot(string task)
        {
            if (task == "<ROOT>") return Path.GetFullPath(root);
            string safe = Safe(task);
            if (safe == null) return null;
            // GetFullPath settles any remaining relative pieces so the prefix test below compares
            // real absolute paths.
            string full = Path.GetFullPath(Net35.Combine(root, safe));
            // The trailing separator stops a sibling from passing the prefix test: with root
            // C:\bk, the path C:\bk2\x does not start with "C:\bk\".
            string basePath = Path.GetFullPath(root).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            return full.StartsWith(basePath, StringComparison.OrdinalIgnoreCase) ? full : null;
        }

        /// <summary>
        /// Writes one UTF-8 line ending in "\n" straight to the stream; every reply in the protocol
        /// is one such line unless a raw byte body follows.
        /// </summary>
        internal static void Send(NetworkStream s, string t) { byte[] b = Encoding.UTF8.GetBytes(t + "\n"); s.Write(b, 0, b.Length); }

        /// <summary>
        /// Reads one command line a byte at a time, so no bytes of a following upload body are
        /// consumed, and returns it without a trailing "\r". End of stream throws IOException,
        /// which ends the connection in Handle.
        /// </summary>
        internal static string Read(NetworkStream s)
        {
            StringBuilder sb = new StringBuilder();
            // Bytes are appended as chars without UTF-8 decoding, so commands carry paths and
            // names through Util.UnB64 and not as raw text.
            while (true) { int x = s.ReadByte(); if (x < 0) throw new IOException("连接已关闭"); if (x == '\n') return sb.ToString().TrimEnd('\r'); if (sb.Length >= MaxLineLength) throw new IOException("命令行过长"); sb.Append((char)x); }
        }

        /// <summary>
        /// Lists every file under folder recursively as "B64(relative path)|size|mtime", with mtime
        /// in Unix seconds from Util.Unix. Files Skip rejects and any path with a segment starting
        /// with "." are left out, so "sub\.git\x" and the .backup_trash folders never appear.
        /// </summary>
        private string[] Scan(string folder)
        {
            List<string> list = new List<string>();
            // A missing folder is listed as empty and not created, so a task folder deleted on
            // purpose stays deleted.
            if (!Directory.Exists(folder)) return list.ToArray();
            try
            {
                foreach (string p in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                {
                    // The relative path is the full path with the folder prefix cut off, then put
                    // in backslash form without a leading separator, e.g. "C:\bk\Docs\a\b.txt"
                    // under "C:\bk\Docs" gives "a\b.txt".
                    string rel = p.Substring(folder.Length).Replace('/', '\\').TrimStart('\\');
                    if (Skip(p) || rel.StartsWith(".") || rel.IndexOf("\\.") >= 0) continue;
                    FileInfo fi = new FileInfo(p);
                    double mt = Util.Unix(fi.LastWriteTimeUtc);
                    // The "R" format round-trips the double, so GetList parses back exactly the
                    // mtime written here.
                    list.Add(Util.B64(rel) + "|" + fi.Length.ToString(CultureInfo.InvariantCulture) + "|" + mt.ToString("R", CultureInfo.InvariantCulture));
                }
            }
            // A scan broken off partway is not the folder's state: it fails, so the index and
            // the tombs stay as they were.
            catch (Exception ex) { throw new InvalidOperationException("目录扫描失败: " + folder, ex); }
            return list.ToArray();
        }

        private string[] GetList(string task) { return GetList(task, false); }
        /// <summary>
        /// Returns the task's listing in Scan's line format, scanning when force is set, when the
        /// task has no index or time, or when the last scan is over 300 seconds old; otherwise it
        /// rebuilds lines from the cached dictionary. A scan replaces the index and passes the old
        /// and new entries to TombScan, so tombLock is taken while indexLock is already held.
        /// </summary>
        private string[] GetList(string task, bool force)
        {
            Dictionary<string, Tuple<long, double>> entries;
            DateTime lastScan;
            lock (indexLock)
            {
                entries = null;
                lastScan = DateTime.MinValue;
                // The out arguments are overwritten by failed lookups, so entries is null whenever
                // the task was never indexed and the scan branch is taken.
                bool need = force
                    || !fileIndex.TryGetValue(task, out entries)
                    || !indexTime.TryGetValue(task, out lastScan)
                    || (DateTime.Now - lastScan).TotalSeconds > IndexRefreshSeconds;
                if (need)
                {
                    // 扫描前先保留当前索引做墓碑对比：否则扫描路径会把“曾有但现已不存在”的文件直接抹掉，永远不进入墓碑（删除同步失效）
                    Dictionary<string, Tuple<long, double>> oldEntries;
                    // The old dictionary is taken before the assignment below replaces it; without
                    // it TombScan would have nothing to compare against.
                    fileIndex.TryGetValue(task, out oldEntries);
                    // Scan throws on a broken walk; the exception leaves this method before the
                    // index, its time or the tombs change.
                    string[] scanned = Scan(task);
                    entries = new Dictionary<string, Tuple<long, double>>();
                    foreach (string x in scanned)
                    {
                        string[] fields = x.Split('|');
                        // Lines that do not split into exactly three fields, or whose numbers do
                        // not parse, are left out of the index but still appear in the returned
                        // scan array.
                        if (fields.Length != 3) continue;
                        string rel = Util.UnB64(fields[0]);
                        long size; double mt;
                        if (long.TryParse(fields[1], NumberStyles.None, CultureInfo.InvariantCulture, out size)
                            && double.TryParse(fields[2], NumberStyles.Float, CultureInfo.InvariantCulture, out mt))
                            entries[rel] = Tuple.Create(size, mt);
                    }
                    fileIndex[task] = entries; indexTime[task] = DateTime.Now;
                    // An empty or missing previous index records nothing, so the first scan of a
                    // task after Start never creates tombs. Example: old index {a.txt, b.txt}, new
                    // scan {a.txt}, so b.txt is passed to TombScan as missing.
                    if (oldEntries != null && oldEntries.Count > 0) TombScan(task, oldEntries, entries);
                    // The fresh scan array is returned as is; the cached branch below rebuilds
                    // lines from the dictionary, whose order may differ.
                    return scanned;
                }
                List<string> list = new List<string>();
                if (entries != null) foreach (var kv in entries) list.Add(Util.B64(kv.Key) + "|" + kv.Value.Item1.ToString(CultureInfo.InvariantCulture) + "|" + kv.Value.Item2.ToString("R", CultureInfo.InvariantCulture));
                return list.ToArray();
            }
        }

        /// <summary>
        /// Records an uploaded file's size and mtime only when the task already has an index; an
        /// unindexed task is scanned in full on its next LIST anyway.
        /// </summary>
        private void UpdateIndex(string task, string rel, long size, double mt)
        {
            lock (indexLock)
            {
                Dictionary<string, Tuple<long, double>> entries;
                if (fileIndex.TryGetValue(task, out entries)) entries[rel] = Tuple.Create(size, mt);
            }
        }

        /// <summary>
        /// Drops one file entry when the task is indexed; folder removals go through
        /// RemoveIndexDir.
        /// </summary>
        private void RemoveIndex(string task, string rel)
        {
            lock (indexLock)
            {
                Dictionary<string, Tuple<long, double>> entries;
                if (fileIndex.TryGetValue(task, out entries)) entries.Remove(rel);
            }
        }

        /// <summary>
        /// Challenge-response handshake: sends "NONCE n" and expects "AUTH x mac" where mac equals
        /// Util.Hmac(secret, n + "|" + x), compared with Util.ConstEqual. A missing part or wrong
        /// value gets ERROR AUTH_FAILED and false, after which Handle closes the connection.
        /// </summary>
        private bool Auth(NetworkStream s)
        {
            string nonce = Util.Nonce(); Send(s, "NONCE " + nonce);
            // Splitting into at most three parts keeps any further spaces inside the third field.
            string[] p = Read(s).Split(new[] { ' ' }, 3);
            if (p.Length != 3 || p[0] != "AUTH" || !Util.ConstEqual(Util.Hmac(secret, nonce + "|" + p[1]), p[2])) { Send(s, "ERROR AUTH_FAILED"); return false; }
            Send(s, "OK AUTH"); return true;
        }

        // 客户端协议：先发 DEDUP 试秒传（服务端已有同内容对象则直接登记文件名，完全跳过数据传输），未命中再 UPLOAD 推送数据。
        internal static string FileHash(string path)
        {
            // Hashes the file's contents with SHA-256 into hex through Util.Hex, opening it with
            // FileShare.ReadWrite so a file other processes still hold open can be read; any
            // failure returns null, which callers treat as no hash or a mismatch.
            try { using (SHA256 h = SHA256.Create()) using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) return Util.Hex(h.ComputeHash(fs)); }
            catch { return null; }
        }

        /// <summary>
        /// A valid hash is exactly 64 hex characters in either case, the length of a SHA-256 hex
        /// string; e.g. 63 characters or one "g" fails.
        /// </summary>
        private static bool IsValidHash(string h) { if (h == null || h.Length != 64) return false; foreach (char c in h) if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'))) return false; return true; }
        /// <summary>
        /// The hash is lowercased, so a client's upper- and lower-case forms of one hash name the
        /// same object file.
        /// </summary>
        private string ObjectsPath(string hash) { return Net35.Combine(root, ".objects", hash.ToLowerInvariant()); } // 内容对象存储：.objects/{sha256}
        /// <summary>
        /// Guards objLocks so two threads asking for the same new hash get one shared lock object.
        /// </summary>
        private readonly object objLock = new object();
        private readonly Dictionary<string, object> objLocks = new Dictionary<string, object>();

        // 内容对象锁：并发 DEDUP 相同内容时串行化，避免 .part 竞态与对象不完整
        private object GetObjLock(string hash)
        {
            lock (objLock)
            {
                object o;
                if (!objLocks.TryGetValue(hash, out o)) { o = new object(); objLocks[hash] = o; }
                return o;
            }
        }

        // 完整性校验：对象文件在且内容哈希一致，才视为有效（.ok 标记；损坏则删除重收）
        private bool ObjectIntact(string hash)
        {
            string p = ObjectsPath(hash), okp = ObjectOkFile(hash);
            if (!File.Exists(p)) return false;
            if (File.Exists(okp)) return true; // 已校验通过
            if (string.Equals(FileHash(p), hash, StringComparison.OrdinalIgnoreCase)) { try { File.WriteAllText(okp, "ok"); } catch { } return true; }
            // FileHash returns null when the file can't be opened, so a second hash 50 ms later is
            // taken before the object is deleted.
            Thread.Sleep(50);
            if (string.Equals(FileHash(p), hash, StringComparison.OrdinalIgnoreCase)) { try { File.WriteAllText(okp, "ok"); } catch { } return true; }
            Logger.Warn("内容对象损坏，已删除并等待重新接收: " + hash);
            try { File.Delete(p); } catch { }
            try { if (File.Exists(PartFile(hash))) File.Delete(PartFile(hash)); } catch { }
            try { if (File.Exists(PartMetaFile(hash))) File.Delete(PartMetaFile(hash)); } catch { }
            return false;
        }

        private string PartFile(string hash) { return ObjectsPath(hash) + ".part"; }
        /// <summary>
        /// The .part.meta file holds "hash|totalSize" so ResumeOffset can tell whether a leftover
        /// .part belongs to the same upload.
        /// </summary>
        private string PartMetaFile(string hash) { return ObjectsPath(hash) + ".part.meta"; } // hash|totalSize

        private string ObjectOkFile(string hash) { return ObjectsPath(hash) + ".ok"; } // 内容对象校验完成标记（避免每次秒传都重算 SHA256）

        // 断点续传：校验已有 .part 与请求一致则续传，否则清除
        private long ResumeOffset(string hash, long size)
        {
            string part = PartFile(hash), meta = PartMetaFile(hash);
            try
            {
                // A .part without its meta can't be matched to a size, so it is deleted and the
                // upload restarts at 0.
                if (!File.Exists(part) || !File.Exists(meta)) { if (File.Exists(part)) File.Delete(part); return 0; }
                string[] mp = File.ReadAllText(meta).Split('|');
                long ms; if (mp.Length != 2 || !string.Equals(mp[0], hash, StringComparison.OrdinalIgnoreCase) || !long.TryParse(mp[1], NumberStyles.None, CultureInfo.InvariantCulture, out ms) || ms != size) { File.Delete(part); File.Delete(meta); return 0; }
                long cur = new FileInfo(part).Length;
                if (cur > size) { File.Delete(part); File.Delete(meta); return 0; }
                return cur;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Binds the Win32 CreateHardLinkW call; its first argument is the new link's name and the
        /// second the existing file.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "CreateHardLinkW", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        private static extern bool CreateHardLink(string lpFileName, string lpExistingFileName, IntPtr lpSecurityAttributes);

        // 用 NTFS 硬链接把去重命中的对象“接入”到备份任务目录，失败则回退为复制
        private bool LinkObject(string src, string target)
        {
            try
            {
                string dir = Path.GetDirectoryName(target);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                if (File.Exists(target)) File.Delete(target);
                return CreateHardLink(target, src, IntPtr.Zero);
            }
            catch { return false; }
        }

        /// <summary>
        /// Serves one DEDUP request: with a matching intact object it links or copies it into place
        /// and replies LINK; otherwise it replies "NEED offset", reads exactly size - offset raw
        /// bytes into the .part, verifies the SHA-256, moves it into .objects and places the
        /// target, replying OK or ERROR HASH_MISMATCH. The per-hash lock is held for the whole
        /// transfer, so a second client sending the same content waits and then takes the LINK
        /// path.
        /// </summary>
        private void DedupUpload(NetworkStream s, string task, string rel, string hash, long size, double mt)
        {
            if (!IsValidHash(hash)) { Send(s, "ERROR BAD_HASH"); return; }
            string objRoot = Net35.Combine(root, ".objects");
            string obj = ObjectsPath(hash);
            // rel has already passed Safe and task came from TaskRoot, so the target lies inside
            // the task folder.
            string target = Net35.Combine(task, rel);
            try { if (!Directory.Exists(objRoot)) Directory.CreateDirectory(objRoot); }
            catch { Send(s, "ERROR IO"); return; } // 磁盘满/目录异常：明确报错
            // 内容对象锁：保证“创建 .part → 写入 → 校验 → 移动到 .objects”不被同内容的并发请求打断
            lock (GetObjLock(hash))
            {
                // 命中对象池：硬链接进目录，并登记索引，然后秒传
                if (File.Exists(obj) && new FileInfo(obj).Length == size && ObjectIntact(hash))
                {
                    // If both link and copy fail, the client gets ERROR IO and the index and tombs
                    // are untouched. Hard links share one timestamp, so a file whose time differs
                    // from the object's gets a copy of its own.
                    bool ownTime = File.GetLastWriteTimeUtc(obj) != Util.FromUnix(mt);
                    // LinkObject runs first in every case; when the times differ, the fresh link
                    // is removed and replaced by a copy, so setting the time below can't change
                    // the shared object's timestamp.
                    if (!LinkObject(obj, target) || ownTime) { try { if (ownTime) File.Delete(target); File.Copy(obj, target, true); } catch { Send(s, "ERROR IO"); return; } }
                    File.SetLastWriteTimeUtc(target, Util.FromUnix(mt));
                    UpdateIndex(task, rel, size, mt);
                    // ClearTomb also drops "D:" tombs of every parent folder of rel.
                    ClearTomb(task, rel); // 客户端有了本文件，墓碑作废
                    Logger.Info("去重命中（秒传）: " + rel + " (" + size + "B)");
                    Send(s, "LINK"); return;
                }
                // 对象不存在：告知是否可续传并接收数据
                string part = PartFile(hash);
                // Taken under the per-hash lock, so no other upload of this content can grow the
                // .part between this check and the write below.
                long offset = ResumeOffset(hash, size);
                // The meta is written before NEED so a transfer cut off partway leaves a matching
                // meta for the next attempt; if it can't be written, the next ResumeOffset deletes
                // the part and the upload restarts at 0.
                try { File.WriteAllText(PartMetaFile(hash), hash + "|" + size.ToString(CultureInfo.InvariantCulture)); } catch { }
                // After NEED the client must send exactly size - offset raw bytes. Example: size
                // 1000 with 400 kept gives "NEED 400" and 600 bytes follow.
                Send(s, "NEED " + offset.ToString(CultureInfo.InvariantCulture));
                long remaining = size - offset;
                try
                {
                    // Append keeps the bytes kept by ResumeOffset; Create truncates any leftover
                    // part.
                    FileMode fm = offset > 0 ? FileMode.Append : FileMode.Create;
                    using (FileStream f = new FileStream(part, fm, FileAccess.Write, FileShare.None))
                    {
                        byte[] buf = new byte[BufferSize];
                        // Each read asks for at most the remaining count, so bytes of the client's
                        // next command line are never consumed; end of stream throws IOException.
                        while (remaining > 0) { int n = (int)Math.Min(buf.Length, remaining); int r = s.Read(buf, 0, n); if (r <= 0) throw new IOException("文件传输中断"); f.Write(buf, 0, r); remaining -= r; }
                    }
                    // The hash covers the whole .part, kept prefix included, so a bad leftover
                    // from an earlier attempt is caught here too.
                    string got = FileHash(part);
                    if (!string.Equals(got, hash, StringComparison.OrdinalIgnoreCase))
                    {
                        Logger.Error("接收内容校验失败，已丢弃（客户端文件可能正在被写入或连接异常）: " + rel + " 期望=" + hash + " 实际=" + (got ?? "null"));
                        try { if (File.Exists(part)) File.Delete(part); } catch { }
                        try { if (File.Exists(PartMetaFile(hash))) File.Delete(PartMetaFile(hash)); } catch { }
                        Send(s, "ERROR HASH_MISMATCH");
                        return;
                    }
                    if (File.Exists(obj)) File.Delete(obj);
                    // File.Move fails when the destination exists, hence the delete just before
                    // it.
                    File.Move(part, obj);
                    try { File.WriteAllText(ObjectOkFile(hash), "ok"); } catch { }
                    try { if (File.Exists(PartMetaFile(hash))) File.Delete(PartMetaFile(hash)); } catch { }
                    // If the copy fallback throws, the exception reaches the catch below like any
                    // other failure after the move.
                    if (!LinkObject(obj, target)) File.Copy(obj, target, true);
                    File.SetLastWriteTimeUtc(target, Util.FromUnix(mt));
                    UpdateIndex(task, rel, size, mt);
                    ClearTomb(task, rel); // 客户端重传同名文件，墓碑作废
                    Logger.Info("服务端接收文件(去重): " + rel + " (" + size + "B)");
                    Send(s, "OK"); return;
                }
                // A dropped connection keeps the .part so the next DEDUP resumes from it; the hash
                // check above catches a bad one.
                catch (Exception ex) { if (!(ex is IOException)) { try { if (File.Exists(part)) File.Delete(part); } catch { } } throw; }
            }
        }

        /// <summary>
        /// Receives length raw bytes into target + ".backup_srv" and then moves the staging file
        /// over the target; an earlier staging file is appended to only when offset is positive and
        /// its length equals offset, otherwise it is replaced. Any failure, a dropped connection
        /// included, deletes the staging file and rethrows.
        /// </summary>
        private void Receive(NetworkStream s, string target, long offset, long length)
        {
            string dir = Path.GetDirectoryName(target); if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            string temp = target + ".backup_srv";
            try
            {
                // Example: offset 4096 with a 4096-byte staging file appends; with a 2000-byte
                // file it is deleted and writing starts at 0.
                if (offset <= 0 || !File.Exists(temp) || new FileInfo(temp).Length != offset) { offset = 0; if (File.Exists(temp)) File.Delete(temp); }
                FileMode mode = offset > 0 ? FileMode.Append : FileMode.Create;
                using (FileStream f = new FileStream(temp, mode, FileAccess.Write, FileShare.None))
                {
                    byte[] buf = new byte[BufferSize]; long remaining = length;
                    while (remaining > 0) { int n = (int)Math.Min(buf.Length, remaining); int read = s.Read(buf, 0, n); if (read <= 0) throw new IOException("文件传输中断"); f.Write(buf, 0, read); remaining -= read; }
                }
                // File.Move fails when the destination exists, so the old target is deleted first.
                if (File.Exists(target)) File.Delete(target); File.Move(temp, target);
            }
            catch { try { if (File.Exists(temp)) File.Delete(temp); } catch { } throw; }
        }

        /// <summary>
        /// Streams the file from offset to its current end with FileShare.ReadWrite, after the
        /// caller has sent the FILE header with the length taken before this call.
        /// </summary>
        private void SendFile(NetworkStream s, string path, long offset)
        {
            using (FileStream f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                if (offset > 0) f.Seek(offset, SeekOrigin.Begin);
                byte[] buf = new byte[BufferSize];
                int n;
                while ((n = f.Read(buf, 0, buf.Length)) > 0) s.Write(buf, 0, n);
                s.Flush();
            }
        }

        // 墓碑（软删除标记）：记录被删文件及精确时间，随备份同步给客户端
        private const string TombsFile = ".backup_tombs.dat";
        /// <summary>
        /// Tombs and deletion-log entries older than 30 days (2592000 seconds) are ignored;
        /// LoadTombs drops them and the next SaveTombs removes them from the file.
        /// </summary>
        private const int TombDays = 30;
        private readonly object tombLock = new object();
        private const int TombDiffLimit = 2000; // 单次扫描散落消失超过此数则不记文件级墓碑（防误删）；目录级批量仍自动记录
        private const string DeletionsFile = ".backup_deletions.dat"; // 删除记录（可查看/撤销）
        /// <summary>
        /// Guards reads, appends and rewrites of the root deletions log shared by every task.
        /// </summary>
        private readonly object deletionLock = new object();

        /// <summary>
        /// Reads the task's tomb file of "key|unixTime" lines into a case-insensitive dictionary,
        /// keeping only entries within 30 days; a missing file gives an empty result and a failure
        /// returns what was read up to that point.
        /// </summary>
        private Dictionary<string, double> LoadTombs(string task)
        {
            Dictionary<string, double> d = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string f = Net35.Combine(task, TombsFile); if (!File.Exists(f)) return d;
                double now = Util.Unix(DateTime.UtcNow);
                foreach (string line in File.ReadAllLines(f))
                {
                    // The split is at the last '|'; lines without one or with an empty key are
                    // skipped.
                    int idx = line.LastIndexOf('|'); if (idx <= 0) continue;
                    string rel = line.Substring(0, idx);
                    double t; if (!double.TryParse(line.Substring(idx + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out t)) continue;
                    if (now - t > TombDays * 86400.0) continue; // 超过保留期即清理
                    d[rel] = t;
                }
            }
            catch { }
            return d;
        }
        /// <summary>
        /// Rewrites the whole tomb file from the dictionary, or deletes it when no tombs are left;
        /// failures are ignored, so callers go on as if the save worked.
        /// </summary>
        private void SaveTombs(string task, Dictionary<string, double> tombs)
        {
            try
            {
                string f = Net35.Combine(task, TombsFile);
                if (tombs.Count == 0) { if (File.Exists(f)) File.Delete(f); return; }
                List<string> lines = new List<string>();
                foreach (var kv in tombs) lines.Add(kv.Key + "|" + kv.Value.ToString("R", CultureInfo.InvariantCulture));
                Net35.WriteAllLines(f, lines);
            }
            catch { }
        }
        /// <summary>
        /// Load, stamp and save happen under tombLock so two deletes in one task can't overwrite
        /// each other's tombs; the same key also goes to the root deletions log.
        /// </summary>
        private void AddTomb(string task, string rel) { lock (tombLock) { var t = LoadTombs(task); t[rel] = Util.Unix(DateTime.UtcNow); SaveTombs(task, t); LogDeletion(rel, task); } }
        /// <summary>
        /// Removes the tomb for rel and any "D:" tomb of each parent folder. Example: "a\b\c.txt"
        /// removes "a\b\c.txt", "D:a\b" and "D:a". A whole-task "D:" tomb stays, as the loop stops
        /// before an empty name; the file is rewritten only when something was removed.
        /// </summary>
        private void ClearTomb(string task, string rel) { lock (tombLock) { var t = LoadTombs(task); bool removed = t.Remove(rel); for (string q = Path.GetDirectoryName(rel); !string.IsNullOrEmpty(q); q = Path.GetDirectoryName(q)) if (t.Remove("D:" + q)) removed = true; if (removed) SaveTombs(task, t); } }
        // 任务根即服务端整个备份根目录（<ROOT>）时为真
        private bool IsWholeTree(string task) { try { return string.Equals((task ?? "").TrimEnd('\\', '/'), Path.GetFullPath(root).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase); } catch { return false; } }
        // 墓碑 + 删除记录合并视图：客户端回退删除时，无论本机是否拿到过墓碑文件都能执行
        private List<string> GetTombs(string task)
        {
            lock (tombLock)
            {
                List<string> res = new List<string>(LoadTombs(task).Keys);
                try
                {
                    bool whole = IsWholeTree(task);
                    string prefix = Path.GetFileName(task.TrimEnd('\\', '/')) + "\\";
                    double now = Util.Unix(DateTime.UtcNow);
                    foreach (string[] p in LoadDeletions())
                    {
                        DateTime t;
                        // The log's time is parsed back with DateTime.TryParse; lines that do not
                        // parse or have fewer than three fields are skipped.
                        if (p.Length < 3 || !DateTime.TryParse(p[0], out t)) continue;
                        double d = Util.Unix(t);
                        if (now - d > TombDays * 86400.0) continue;
                        string rel = p[2];
                        string local;
                        // For the root task every logged path is already relative to it; for a
                        // named task only paths beginning with its folder name and a backslash are
                        // kept, with that prefix removed.
                        if (whole) local = rel; else { if (!rel.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue; local = rel.Substring(prefix.Length); }
                        string key = p[1] == "D" ? "D:" + local : local;
                        // A file entry whose task-relative path is empty gives an empty key and is
                        // skipped, while a folder entry keeps at least "D:".
                        if (string.IsNullOrEmpty(key)) continue;
                        bool dup = false; for (int qi = 0; qi < res.Count; qi++) if (string.Equals(res[qi], key, StringComparison.OrdinalIgnoreCase)) { dup = true; break; }
                        if (!dup) res.Add(key);
                    }
                }
                catch { }
                return res;
            }
        }

        // 消失检测：对比两次扫描，本该存在的条目消失了 -> 记墓碑（只记不删；散落过多视为异常并告警跳过）
        private void TombScan(string task, Dictionary<string, Tuple<long, double>> old, Dictionary<string, Tuple<long, double>> cur)
        {
            lock (tombLock)
            {
                var tombs = LoadTombs(task);
                double now = Util.Unix(DateTime.UtcNow);
                List<string> missing = new List<string>();
                foreach (var kv in old) if (!cur.ContainsKey(kv.Key)) missing.Add(kv.Key);
                // Nothing is saved when no entry vanished.
                if (missing.Count == 0) return;
                HashSet<string> existDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Folders count as existing only when a current file lies under them, so a folder
                // that remains on disk but holds no file any more is treated as gone.
                foreach (var key in cur.Keys) { string dkey = Path.GetDirectoryName(key); while (!string.IsNullOrEmpty(dkey)) { existDirs.Add(dkey); dkey = Path.GetDirectoryName(dkey); } }
                // 按目录聚合：整个消失的目录折叠为“一个目录级墓碑”，其下的文件不再逐条记录
                HashSet<string> parents = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Walking up from each missing file's parent, the first folder not in existDirs is
                // taken, which is the deepest vanished folder on its path; files directly in the
                // task root add nothing.
                foreach (var m in missing) { string pp = Path.GetDirectoryName(m); while (!string.IsNullOrEmpty(pp)) { if (!existDirs.Contains(pp)) { parents.Add(pp); break; } pp = Path.GetDirectoryName(pp); } }
                HashSet<string> topLevel = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Keeps only vanished folders not inside another vanished folder, so one tomb
                // stands for the whole gone subtree.
                foreach (string pp in parents) { bool contained = false; foreach (string q in parents) { if (q == pp) continue; if (pp.StartsWith(q + "\\", StringComparison.OrdinalIgnoreCase)) { contained = true; break; } } if (!contained) topLevel.Add(pp); }
                HashSet<string> collapsed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string td in topLevel) foreach (string m in missing) if (m.StartsWith(td + "\\", StringComparison.OrdinalIgnoreCase)) collapsed.Add(m);
                List<string> rest = new List<string>();
                foreach (string m in missing) if (!collapsed.Contains(m)) rest.Add(m);
                // Over 2000 loose files skips only the file tombs; folder tombs are still recorded
                // below.
                bool tooMany = rest.Count > TombDiffLimit;
                int recFiles = 0;
                if (!tooMany) { foreach (string m in rest) { tombs[m] = now; recFiles++; } }
                int recDirs = topLevel.Count;
                foreach (string td in topLevel) tombs["D:" + td] = now;
                if (recDirs == 0 && recFiles == 0) return;
                SaveTombs(task, tombs);
                Logger.Info("服务端消失检测: " + recDirs + " 个目录 + " + recFiles + " 个文件记入墓碑（将广播所有客户端跟随删除）");
                if (tooMany) Logger.Warn("另有 " + rest.Count + " 个散落文件一次消失，超过阈值 " + TombDiffLimit + "，已跳过文件级墓碑（防误删）；如确属删除，请用「删除记录 → 手动补记」按目录补记。");
            }
        }

        // 软删除：移到所在目录下名为 .backup_trash 的目录（带时间戳，用于撤销删除）
        private void DeleteToTrash(string path)
        {
            // Moves the file into a .backup_trash folder beside it instead of deleting it; if the
            // file no longer exists nothing moves but the log line is still written.
            try
            {
                string trashDir = Net35.Combine(Path.GetDirectoryName(path), ".backup_trash");
                if (!Directory.Exists(trashDir)) Directory.CreateDirectory(trashDir);
                // The suffix has one-second resolution; deleting the same name twice within one
                // second makes the move fail, which is logged and passed to the caller. The trash
                // folder starts with "." so Scan skips it.
                string dest = Path.GetFileName(path) + "." + DateTime.Now.ToString("yyyyMMddHHmmss");
                string destPath = Net35.Combine(trashDir, dest);
                if (File.Exists(path)) File.Move(path, destPath);
                Logger.Info("服务端删除到回收站: " + path);
            }
            catch (Exception ex) { Logger.Error("服务端删除失败: " + path, ex); throw; }
        }
        private void DeleteToTrashDir(string path)
        {
            // Folder version of DeleteToTrash; the trash folder is made in the parent, so deleting
            // a whole task folder moves it into root\.backup_trash, which DIRS and PatrolOnce
            // skip.
            try
            {
                string trashDir = Net35.Combine(Path.GetDirectoryName(path), ".backup_trash");
                if (!Directory.Exists(trashDir)) Directory.CreateDirectory(trashDir);
                // Trailing separators are trimmed so Path.GetFileName returns the folder's name
                // and not an empty string.
                string dest = Path.GetFileName(path.TrimEnd('\\', '/')) + "." + DateTime.Now.ToString("yyyyMMddHHmmss");
                string destPath = Net35.Combine(trashDir, dest);
                if (Directory.Exists(path)) Directory.Move(path, destPath);
                Logger.Info("服务端目录删除到回收站: " + path);
            }
            catch (Exception ex) { Logger.Error("服务端目录删除失败: " + path, ex); throw; }
        }

        // ===== 删除记录（让客户端删除可被发现/撤销/手动补记）=====
        private void LogDeletion(string rel, string task)
        {
            try
            {
                // Keys from AddTomb carry "D:" for folders; the log stores the kind in its own F
                // or D field and keeps only the path.
                if (rel == null) return;
                bool isDir = rel.StartsWith("D:");
                string body = isDir ? rel.Substring(2) : rel;
                string prefix = string.IsNullOrEmpty(task) || IsWholeTree(task) ? "" : Path.GetFileName(task.TrimEnd('\\', '/')) + "\\";
                // Local time in a form DateTime.TryParse reads back. The path gets the task folder
                // name as prefix so one root log serves every task (the whole tree's paths are
                // already relative to the root), and "D:" with an empty body becomes "name\".
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "|" + (isDir ? "D" : "F") + "|" + prefix + body;
                // Appends under deletionLock; any failure is swallowed so a log problem never
                // fails the delete that called it.
                lock (deletionLock) Net35.AppendAllLines(Net35.Combine(root, DeletionsFile), new[] { line });
            }
            catch { }
        }
        /// <summary>
        /// Returns each log line split on '|' that has at least three fields: local time, "F" or
        /// "D", and the path relative to the root. UndoDeletionAt counts lines by the same rule, so
        /// its index matches positions in this list.
        /// </summary>
        public List<string[]> LoadDeletions()
        {
            List<string[]> list = new List<string[]>();
            try
            {
                string f = Net35.Combine(root, DeletionsFile); if (!File.Exists(f)) return list;
                // The lock covers only the read, so the returned arrays can be used freely
                // afterwards.
                lock (deletionLock) foreach (string l in File.ReadAllLines(f)) { string[] p = l.Split('|'); if (p.Length >= 3) list.Add(p); }
            }
            catch { }
            return list;
        }
        /// <summary>
        /// Builds the root deletions log from the tomb files of the folders directly under root
        /// when the log does not exist yet, converting each Unix time with Util.FromUnix to the
        /// log's text form and prefixing the folder name; whole-task "D:" entries have an empty
        /// path and are not copied.
        /// </summary>
        private void MigrateLegacyTombs()
        {
            try
            {
                lock (deletionLock)
                {
                    string marker = Net35.Combine(root, DeletionsFile);
                    // An existing log counts as already migrated, so this runs at most until a log
                    // file exists.
                    if (File.Exists(marker)) return; // 已迁移
                    List<string> lines = new List<string>();
                    foreach (string dir in Directory.GetDirectories(root))
                    {
                        if (Path.GetFileName(dir).StartsWith(".")) continue;
                        string tf = Net35.Combine(dir, TombsFile);
                        if (!File.Exists(tf)) continue;
                        string pfx = Path.GetFileName(dir) + "\\";
                        foreach (string x in File.ReadAllLines(tf))
                        {
                            int idx = x.LastIndexOf('|'); if (idx <= 0) continue;
                            string rel = x.Substring(0, idx);
                            double mt; if (!double.TryParse(x.Substring(idx + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out mt)) continue;
                            DateTime t = Util.FromUnix(mt);
                            bool isDir = rel.StartsWith("D:");
                            string body = isDir ? rel.Substring(2) : rel;
                            if (string.IsNullOrEmpty(body)) continue;
                            lines.Add(t.ToString("yyyy-MM-dd HH:mm:ss") + "|" + (isDir ? "D" : "F") + "|" + pfx + body);
                        }
                    }
                    // With no lines no file is written, so the next Start looks again.
                    if (lines.Count > 0) Net35.WriteAllLines(marker, lines);
                }
            }
            catch { }
        }

        // ===== 客户端连接处理 =====
        private void Handle(TcpClient c)
        {
            try
            {
                // Disposing the client and stream on every way out of the loop closes the
                // connection.
                using (c)
                using (NetworkStream s = c.GetStream())
                {
                    // A read or write waiting over 60 seconds throws IOException, which ends the
                    // connection without a log entry through the outer catch.
                    s.ReadTimeout = 60000;
                    s.WriteTimeout = 60000;
                    if (!Auth(s)) return;
                    // task stays null until a USE succeeds; every task command before that gets
                    // ERROR TASK_REQUIRED.
                    string task = null;
                    // running is checked only between commands, so after Stop an open connection
                    // ends once its next command is handled.
                    while (running)
                    {
                        string line = Read(s);
                        if (line.StartsWith("USE "))
                        {
                            // The task name arrives through Util.UnB64; a decoding exception is
                            // logged and leaves task null.
                            try { task = TaskRoot(Util.UnB64(line.Substring(4))); }
                            catch (Exception ex) { Logger.Error("USE TaskRoot 异常", ex); task = null; }
                            if (task == null) Send(s, "ERROR INVALID_TASK");
                            else
                            {
                                if (!Directory.Exists(task))
                                {
                                    // 已被未过期的目录删除记录覆盖则跳过建目录，否则客户端删除会因目录复活失效
                                    bool skip = false;
                                    string tname = Path.GetFileName(task.TrimEnd('\\', '/'));
                                    double tnow = Util.Unix(DateTime.UtcNow);
                                    // Only "D" entries within 30 days whose path, without a
                                    // trailing backslash, equals the task folder's name block the
                                    // folder's creation. Example: deleting the whole Docs task
                                    // logs "D|Docs\", so a later "USE Docs" does not recreate
                                    // C:\bk\Docs. OK is sent either way.
                                    try { foreach (string[] p in LoadDeletions()) { DateTime pt; if (p.Length < 3 || !DateTime.TryParse(p[0], out pt)) continue; if (tnow - Util.Unix(pt) > TombDays * 86400.0) continue; if (p[1] == "D" && string.Equals(p[2].TrimEnd('\\'), tname, StringComparison.OrdinalIgnoreCase)) { skip = true; break; } } } catch { }
                                    if (!skip) Directory.CreateDirectory(task);
                                }
                                Send(s, "OK");
                            }
                        }
                        else if (line.StartsWith("HASH "))
                        {
                            // Replies with the SHA-256 of the server's copy or ERROR NOT_FOUND,
                            // which also covers an invalid path or a file that can't be read.
                            if (task == null) { Send(s, "ERROR TASK_REQUIRED"); continue; }
                            string rel = null; try { rel = Safe(Util.UnB64(line.Substring(5))); } catch { }
                            string tp = rel == null ? null : Net35.Combine(task, rel);
                            string h = (tp != null && File.Exists(tp)) ? FileHash(tp) : null;
                            Send(s, h == null ? "ERROR NOT_FOUND" : "HASH " + h);
                        }
                        else if (line.StartsWith("CHECK "))
                        {
                            // Reports how many bytes of the file's .backup_srv staging copy exist,
                            // 0 when none or the path is invalid, which a client can pass as the
                            // UPLOAD offset.
                            if (task == null) { Send(s, "ERROR TASK_REQUIRED"); continue; }
                            string rel = null; try { rel = Safe(Util.UnB64(line.Substring(6))); } catch { }
                            string tp = rel == null ? null : Net35.Combine(task, rel) + ".backup_srv";
                            long v = (tp != null && File.Exists(tp)) ? new FileInfo(tp).Length : 0;
                            Send(s, "SIZE " + v.ToString(CultureInfo.InvariantCulture));
                        }
                        else if (line == "DIRS")
                        {
                            // 服务器侧枚举备份任务目录
                            try
                            {
                                // Reply is a count line, one Util.B64 name per folder directly
                                // under root, then OK.
                                string[] dirs = new string[0];
                                if (Directory.Exists(root)) dirs = Directory.GetDirectories(root);
                                List<string> names = new List<string>();
                                foreach (string d in dirs)
                                {
                                    string n = Path.GetFileName(d);
                                    if (n.StartsWith(".")) continue; // 服务端内部目录（.objects/.backup_trash 等）不是备份任务
                                    names.Add(n);
                                }
                                Send(s, names.Count.ToString()); foreach (string n in names) Send(s, Util.B64(n)); Send(s, "OK");
                            }
                            catch { Send(s, "ERROR"); }
                        }
                        else if (line == "LIST")
                        {
                            if (task == null) { Send(s, "ERROR TASK_REQUIRED"); continue; }
                            // Reply is a count line, one "B64(path)|size|mtime" line per file,
                            // then OK; this may run a scan and record tombs, and a failed scan
                            // throws past this branch, is logged and closes the connection.
                            string[] files = GetList(task);
                            Send(s, files.Length.ToString());
                            foreach (string x in files) Send(s, x);
                            Send(s, "OK");
                        }
                        else if (line.StartsWith("DEDUP "))
                        {
                            if (task == null) { Send(s, "ERROR TASK_REQUIRED"); continue; }
                            // Expects "DEDUP b64path hash size mtime", exactly five fields; a
                            // parse failure leaves rel null or size negative, and a bad path, size
                            // or hash all get ERROR INVALID_PATH.
                            string[] p = line.Split(' ');
                            string rel = null; long size = -1; double mt = 0; string hash = null;
                            try
                            {
                                if (p.Length == 5) { rel = Safe(Util.UnB64(p[1])); hash = p[2]; size = long.Parse(p[3], CultureInfo.InvariantCulture); mt = double.Parse(p[4], CultureInfo.InvariantCulture); }
                            }
                            catch { }
                            if (rel == null || size < 0 || !IsValidHash(hash)) Send(s, "ERROR INVALID_PATH");
                            else
                            {
                                // Checked before any reply that asks for data, so a deleted path
                                // gets ERROR DELETED and nothing is transferred.
                                if (DeletionBlocks(task, rel)) { Logger.Warn("拒绝接收已被删除的文件（删除记录拦截）: " + rel); Send(s, "ERROR DELETED"); continue; }
                                // An IOException ends the connection; other errors reply ERROR and
                                // the loop goes on.
                                try { DedupUpload(s, task, rel, hash, size, mt); }
                                catch (IOException) { throw; }
                                catch (Exception ex) { Logger.Error("去重接收异常: " + rel, ex); Send(s, "ERROR"); }
                            }
                        }
                        else if (line.StartsWith("UPLOAD "))
                        {
                            if (task == null) { Send(s, "ERROR TASK_REQUIRED"); continue; }
                            // Expects "UPLOAD b64path offset size mtime", exactly five fields;
                            // mtime is Unix seconds applied to the stored file.
                            string[] p = line.Split(' ');
                            string rel = null; long offset = 0, size = -1; double mt = 0;
                            try
                            {
                                if (p.Length == 5) { rel = Safe(Util.UnB64(p[1])); offset = long.Parse(p[2], CultureInfo.InvariantCulture); size = long.Parse(p[3], CultureInfo.InvariantCulture); mt = double.Parse(p[4], CultureInfo.InvariantCulture); }
                            }
                            catch { }
                            if (rel == null || size < 0) Send(s, "ERROR INVALID_PATH");
                            else
                            {
                                // A blocked upload also moves any server copy of that path to the
                                // trash and drops it from the index before replying ERROR DELETED.
                                if (DeletionBlocks(task, rel)) { string del = Net35.Combine(task, rel); if (File.Exists(del)) { try { DeleteToTrash(del); RemoveIndex(task, rel); } catch { } } Logger.Warn("拒绝接收已被删除的文件（删除记录拦截）: " + rel); Send(s, "ERROR DELETED"); continue; }
                                string temp = Net35.Combine(task, rel) + ".backup_srv";
                                // The client's offset is accepted only when the staging file is
                                // exactly that long. Example: offset 4096 with a 4096-byte staging
                                // file gives "READY 4096" and size - 4096 bytes follow; with a
                                // 2000-byte file it gives "READY 0" and all bytes follow.
                                long ro = (offset > 0 && File.Exists(temp) && new FileInfo(temp).Length == offset) ? offset : 0;
                                Send(s, "READY " + ro.ToString(CultureInfo.InvariantCulture));
                                string target = Net35.Combine(task, rel);
                                // Exceptions from Receive are not caught here, so any failure
                                // during the transfer ends the connection.
                                Receive(s, target, ro, size - ro);
                                File.SetLastWriteTimeUtc(target, Util.FromUnix(mt));
                                UpdateIndex(task, rel, size, mt);
                                ClearTomb(task, rel); // 客户端重传同名文件，墓碑作废
                                Logger.Info("服务端接收文件: " + rel + " (" + size + "B)");
                                Send(s, "OK");
                            }
                        }
                        else if (line.StartsWith("BADHASH "))
                        {
                            // 客户端报告：文件 hash 与清单不符（已损坏）。
                            // 若服务端副本确实损坏（hash != 期望）则清除，让客户端 LIST 差异时重新下载；
                            // 若服务端副本是好的（hash == 期望），回复 NOT_CORRUPT。
                            if (task == null) { Send(s, "ERROR TASK_REQUIRED"); continue; }
                            // Expects "BADHASH b64path [expected hash]"; a missing path field or a
                            // file not on the server just gets OK.
                            string[] p = line.Split(' ');
                            string rel = null; string expected = null;
                            try { rel = Safe(Util.UnB64(p[1])); if (p.Length >= 3) expected = p[2]; } catch { }
                            string fp = rel == null ? null : Net35.Combine(task, rel);
                            if (fp == null || !File.Exists(fp)) { Send(s, "OK"); continue; }
                            string cur = FileHash(fp);
                            // When an expected hash is given and matches the server copy, the copy
                            // is kept and NOT_CORRUPT returned; otherwise it is treated as
                            // damaged.
                            if (!Net35.IsWhite(expected) && string.Equals(cur, expected, StringComparison.OrdinalIgnoreCase)) { Send(s, "ERROR NOT_CORRUPT"); continue; }
                            // 副本损坏或无从验证：软删除（保留证据）+ 清索引 -> 客户端下次 LIST 会重新下载
                            DeleteToTrash(fp);
                            RemoveIndex(task, rel);
                            // 对应内容对象若自身内容也与其 hash 不符，则一并清除
                            if (!Net35.IsWhite(cur)) { string badObj = ObjectsPath(cur); if (File.Exists(badObj) && !string.Equals(FileHash(badObj), cur, StringComparison.OrdinalIgnoreCase)) { try { File.Delete(badObj); } catch { } try { if (File.Exists(ObjectOkFile(cur))) File.Delete(ObjectOkFile(cur)); } catch { } } }
                            Logger.Warn("收到损坏报告，已清除服务端副本（已移入回收站）: " + rel);
                            Send(s, "OK");
                        }
                        else if (line.StartsWith("DOWNLOAD "))
                        {
                            // Expects "DOWNLOAD b64path [offset]" and replies "FILE length offset
                            // mtime" followed by the raw bytes from that offset to the end.
                            if (task == null) { Send(s, "ERROR TASK_REQUIRED"); continue; }
                            string[] p = line.Split(' ');
                            string rel = null; long offset = 0;
                            try
                            {
                                rel = Safe(Util.UnB64(p[1])); if (p.Length >= 3) offset = long.Parse(p[2], CultureInfo.InvariantCulture);
                            }
                            catch { }
                            string path = rel == null ? null : Net35.Combine(task, rel);
                            if (path == null || !File.Exists(path)) Send(s, "ERROR NOT_FOUND");
                            else
                            {
                                FileInfo fi = new FileInfo(path); double mt = Util.Unix(fi.LastWriteTimeUtc);
                                // The offset is capped at the file length. Example: offset 5000 on
                                // a 3000-byte file sends "FILE 3000 3000 …" and no body bytes.
                                long o = Math.Min(offset, fi.Length);
                                Send(s, "FILE " + fi.Length.ToString(CultureInfo.InvariantCulture) + " " + o.ToString(CultureInfo.InvariantCulture) + " " + mt.ToString("R", CultureInfo.InvariantCulture));
                                SendFile(s, path, o);
                                Logger.Info("服务端发送文件: " + rel + " (offset=" + o + ")");
                            }
                        }
                        else if (line.StartsWith("DELETE "))
                        {
                            // A file goes to the trash with a file tomb, a folder to the trash
                            // with a "D:" tomb and its index entries removed; a path that exists
                            // as neither, or is invalid, still gets OK, so repeating a delete is
                            // harmless for the client.
                            if (task == null) { Send(s, "ERROR TASK_REQUIRED"); continue; }
                            string rel = null; try { rel = Safe(Util.UnB64(line.Substring(7))); } catch { }
                            string path = rel == null ? null : Net35.Combine(task, rel);
                            if (path != null && File.Exists(path)) { DeleteToTrash(path); RemoveIndex(task, rel); AddTomb(task, rel); Send(s, "OK"); }
                            else if (path != null && Directory.Exists(path)) { DeleteToTrashDir(path); RemoveIndexDir(task, rel); AddTomb(task, "D:" + rel); Send(s, "OK"); }
                            else Send(s, "OK");
                        }
                        else if (line == "TOMBS")
                        {
                            // 墓碑同步：合并墓碑文件与删除记录，供客户端跟随删除
                            if (task == null) { Send(s, "ERROR TASK_REQUIRED"); continue; }
                            // Reply is a count line, one Util.B64 key per tomb ("D:" prefix for
                            // folders), then OK.
                            List<string> tl = GetTombs(task);
                            Send(s, tl.Count.ToString());
                            foreach (string x in tl) Send(s, Util.B64(x));
                            Send(s, "OK");
                        }
                        else if (line == "QUIT") break;
                        else Send(s, "ERROR UNKNOWN");
                    }
                }
            }
            catch (IOException) { }
            catch (Exception ex) { Logger.Error("服务端处理异常", ex); }
        }

        /// <summary>
        /// Listens on every local address at the configured port and gives each accepted client its
        /// own background thread. A SocketException after Stop has cleared running ends the loop
        /// quietly; while running it is rethrown, reported through status as a start failure, and
        /// the listener is stopped.
        /// </summary>
        private void Listen()
        {
            try
            {
                listener = new TcpListener(IPAddress.Any, port);
                listener.Start();
                status.Invoke("服务运行中，监听端口 " + port);
                Logger.Info("服务端启动，端口 " + port + "，根目录 " + root);
                while (running)
                {
                    try
                    {
                        TcpClient c = listener.AcceptTcpClient();
                        // c is declared inside the loop, so each thread's lambda gets its own
                        // client.
                        new Thread(() => Handle(c)) { IsBackground = true }.Start();
                    }
                    catch (SocketException) { if (running) throw; }
                }
            }
            catch (Exception ex) { status.Invoke("启动失败：" + ex.Message); Logger.Error("服务端启动失败", ex); }
            finally { try { if (listener != null) listener.Stop(); } catch { } }
        }

        public string RootPath { get { return root; } }
        public bool IsRunning { get { return running; } }

        // 枚举指定目录下的一级条目（D: 目录 / F: 文件）
        public List<string> ListEntries(string rel)
        {
            List<string> result = new List<string>();
            try
            {
                string p = string.IsNullOrEmpty(rel) ? root : Net35.Combine(root, Safe(rel) ?? "");
                if (!Directory.Exists(p)) return result;
                foreach (string d in Directory.GetDirectories(p))
                {
                    string n = Path.GetFileName(d);
                    if (n.StartsWith(".")) continue;
                    // Names are built from rel as passed in, not from its Safe form.
                    result.Add("D:" + (string.IsNullOrEmpty(rel) ? n : rel + "\\" + n));
                }
                foreach (string f in Directory.GetFiles(p))
                {
                    string n = Path.GetFileName(f);
                    if (n.StartsWith(".")) continue;
                    result.Add("F:" + (string.IsNullOrEmpty(rel) ? n : rel + "\\" + n));
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Deletes from the management side: the first segment of rel names the task and the rest
        /// the path inside it. Example: "Docs\sub\a.txt" maps to the Docs folder and "sub\a.txt";
        /// "Docs" alone moves the whole task folder to the trash, clears its index and records a
        /// "D:" tomb. Nothing happens when isDir does not match what exists.
        /// </summary>
        public void DeleteEntry(string rel, bool isDir)
        {
            string st = Safe(rel);
            if (st == null) return;
            string first = st.IndexOf('\\') < 0 ? st : st.Substring(0, st.IndexOf('\\'));
            string task = TaskRoot(first);
            if (task == null) return;
            string subRel = st.IndexOf('\\') < 0 ? "" : st.Substring(st.IndexOf('\\') + 1);
            string path = subRel.Length == 0 ? task : Net35.Combine(task, subRel);
            if (subRel.Length == 0) { if (Directory.Exists(path)) { DeleteToTrashDir(path); RemoveIndexDir(task, ""); AddTomb(task, "D:"); Logger.Info("删除管理界面删除整个任务目录: " + first); } return; }
            if (isDir) { if (Directory.Exists(path)) { DeleteToTrashDir(path); RemoveIndexDir(task, subRel); AddTomb(task, "D:" + subRel); Logger.Info("删除管理界面删除目录: " + st); } }
            else { if (File.Exists(path)) { DeleteToTrash(path); RemoveIndex(task, subRel); AddTomb(task, subRel); Logger.Info("删除管理界面删除文件: " + st); } }
        }

        /// <summary>
        /// Records a deletion without touching any file, through AddTomb, so it reaches the task's
        /// tombs and the root log; a task name alone records the whole-task "D:" tomb, and a file
        /// entry must name a path inside the task.
        /// </summary>
        public void AddManualDeletion(string rel, bool isDir)
        {
            string st = Safe(rel);
            if (st == null) return;
            string first = st.IndexOf('\\') < 0 ? st : st.Substring(0, st.IndexOf('\\'));
            string task = TaskRoot(first);
            if (task == null) return;
            string subRel = st.IndexOf('\\') < 0 ? "" : st.Substring(st.IndexOf('\\') + 1);
            if (string.IsNullOrEmpty(subRel) && !isDir) { Logger.Warn("手动补记拒绝操作：文件补记必须填写任务目录内的相对路径。"); return; }
            AddTomb(task, string.IsNullOrEmpty(subRel) ? "D:" : (isDir ? "D:" + subRel : subRel));
            Logger.Info("手动补记删除: " + (string.IsNullOrEmpty(subRel) ? "整个任务目录 " : (isDir ? "目录 " : "文件 ")) + st);
        }

        // 撤销删除记录：从记录文件中移除该条并清除对应墓碑，使文件可被重新同步
        public bool UndoDeletionAt(int index)
        {
            // tombLock before deletionLock, the same order as AddTomb and GetTombs.
            lock (tombLock) lock (deletionLock)
            {
                // The index counts only lines with at least three fields, as LoadDeletions does,
                // so index i removes the entry LoadDeletions returned at position i; an index past
                // the end returns false.
                try
                {
                    string f = Net35.Combine(root, DeletionsFile); if (!File.Exists(f)) return false;
                    List<string> lines = new List<string>(File.ReadAllLines(f));
                    int i = 0, target = -1;
                    for (int k = 0; k < lines.Count; k++)
                    {
                        string[] fields = lines[k].Split('|'); if (fields.Length < 3) continue;
                        if (i == index) { target = k; break; }
                        i++;
                    }
                    if (target < 0) return false;
                    string[] parts = lines[target].Split('|');
                    lines.RemoveAt(target);
                    Net35.WriteAllLines(f, lines);
                    // 清除对应墓碑（撤销删除）
                    try
                    {
                        // Fields from the third onward are rejoined with '|' so a path containing
                        // '|' comes back whole.
                        string rel = parts.Length > 3 ? Net35.Join("|", parts, 2, parts.Length - 2) : parts[2];
                        int sidx = rel.IndexOf('\\');
                        // The logged path splits at its first backslash into task name and path
                        // inside it. Example: "Docs\sub\a.txt" removes "sub\a.txt" and
                        // "D:sub\a.txt" from Docs's tombs, and "Docs\" removes "D:". A path
                        // without a backslash leaves the tombs untouched.
                        if (sidx > 0) { string prefix = rel.Substring(0, sidx); string body = rel.Substring(sidx + 1).TrimEnd('\\', '/');
                            string task = TaskRoot(prefix);
                            // tombLock is already held by this thread, and C# locks are reentrant,
                            // so this inner lock returns at once.
                            if (task != null) { lock (tombLock) { var t = LoadTombs(task); bool rm = t.Remove(body); if (t.Remove("D:" + body)) rm = true; if (rm) SaveTombs(task, t); } }
                        }
                    }
                    catch { }
                    Logger.Info("撤销删除记录: " + (parts.Length >= 3 ? parts[2] : ""));
                    return true;
                }
                catch { }
                return false;
            }
        }

        // 已删除目录的索引清理（RemoveIndex 只支持单文件）
        private void RemoveIndexDir(string task, string rel)
        {
            lock (indexLock)
            {
                Dictionary<string, Tuple<long, double>> entries;
                if (fileIndex.TryGetValue(task, out entries))
                {
                    string prefix = string.IsNullOrEmpty(rel) ? "" : rel + "\\";
                    List<string> rm = new List<string>();
                    foreach (string k in entries.Keys)
                        if (string.IsNullOrEmpty(prefix) || k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) rm.Add(k);
                    foreach (string k in rm) entries.Remove(k);
                }
            }
        }

        // ===== 删除巡检：监听服务端目录，发现未经客户端知情的手动删除（FileSystemWatcher 事件 + 兜底定时扫描）=====
        private const int PatrolIntervalSeconds = 120; // 兜底巡检间隔（监听即时触发为主）
        private Thread patrolThread;
        private FileSystemWatcher srvWatcher;
        /// <summary>
        /// Set by watcher events on the watcher's threads and cleared by PatrolLoop; volatile so
        /// the patrol thread sees the change.
        /// </summary>
        private volatile bool rescanPending;
        private const int RecentDeleteSeconds = 120; // 拒绝回传的删除强保护时长（秒）
        // 检测到删除后，还记录「最近删除」：该时窗内回传同名条目一律拒绝——
        // 防止客户端用残留的旧缓存把手动删除的文件/整个目录复活
        private readonly Dictionary<string, double> recentDeletions = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        private readonly object recentLock = new object();
        // 待确认的删除事件：全路径 -> 事件时间
        private readonly Dictionary<string, double> pendingDelete = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        private readonly object pendLock = new object();

        /// <summary>
        /// Watches file and folder names under the whole root with a 64 KB event buffer; when root
        /// is missing or setup fails it returns without a watcher and only the timed patrol finds
        /// deletions.
        /// </summary>
        private void SetupWatcher()
        {
            try
            {
                if (!Directory.Exists(root)) return;
                srvWatcher = new FileSystemWatcher(root) { IncludeSubdirectories = true, InternalBufferSize = 65536, NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName };
                srvWatcher.Deleted += OnSrvDeleted;
                srvWatcher.Renamed += OnSrvRenamed;
                srvWatcher.Error += OnSrvError;
                srvWatcher.EnableRaisingEvents = true;
                Logger.Info("服务端目录监听已启动（手动删除将被快速发现并广播给所有客户端）");
            }
            catch (Exception ex) { Logger.Warn("服务端目录监听启动失败，降级为定时巡检: " + ex.Message); }
        }

        /// <summary>
        /// Runs on a watcher thread: any deletion asks for a rescan, and a syncable path is stored
        /// by full path with the event time for ProcessPendingDeletes to confirm.
        /// </summary>
        private void OnSrvDeleted(object sender, FileSystemEventArgs e)
        {
            rescanPending = true;
            try { if (IsSyncablePath(e.FullPath)) { string np = Path.GetFullPath(e.FullPath); lock (pendLock) pendingDelete[np] = Util.Unix(DateTime.UtcNow); } } catch { }
        }
        /// <summary>
        /// Renames and watcher errors such as a buffer overflow only request a full rescan; they
        /// are not recorded as deletions.
        /// </summary>
        private void OnSrvRenamed(object sender, RenamedEventArgs e) { rescanPending = true; }
        private void OnSrvError(object sender, ErrorEventArgs e) { rescanPending = true; }

        /// <summary>
        /// False for dot-named or "~$" names, names Skip rejects, and paths inside the .objects,
        /// .backup_trash or .backup_conflict folders, matched case-insensitively by lowercasing;
        /// any exception gives false.
        /// </summary>
        private static bool IsSyncablePath(string full)
        {
            try
            {
                if (string.IsNullOrEmpty(full)) return false;
                string nm = Path.GetFileName(full);
                if (nm.StartsWith(".") || nm.StartsWith("~$")) return false;
                if (Skip(full)) return false;
                string lower = full.ToLowerInvariant();
                if (lower.IndexOf("\\.objects\\", StringComparison.Ordinal) >= 0) return false;
                if (lower.IndexOf("\\.backup_trash\\", StringComparison.Ordinal) >= 0) return false;
                if (lower.IndexOf("\\.backup_conflict\\", StringComparison.Ordinal) >= 0) return false;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Takes watcher deletions at least 1.5 seconds old and records those whose path still does
        /// not exist as recent deletions, then drops recent deletions older than 120 seconds.
        /// Example: deleted at t=100, the entry waits at t=101 and is confirmed at t=102 unless the
        /// path exists again.
        /// </summary>
        private void ProcessPendingDeletes()
        {
            try
            {
                double now = Util.Unix(DateTime.UtcNow);
                List<KeyValuePair<string, double>> ds = new List<KeyValuePair<string, double>>();
                lock (pendLock)
                {
                    foreach (var kv in pendingDelete) if (now - kv.Value >= 1.5) ds.Add(kv);
                    foreach (var kv in ds) pendingDelete.Remove(kv.Key);
                }
                foreach (var kv in ds)
                {
                    // A path that exists again, or can't be checked, is dropped without a record.
                    try { if (File.Exists(kv.Key) || Directory.Exists(kv.Key)) continue; } catch { continue; }
                    lock (recentLock) recentDeletions[kv.Key] = now;
                    Logger.Info("检测到删除（权威删除意图，期间拒绝客户端回传）: " + kv.Key);
                }
                lock (recentLock)
                {
                    List<string> expired = new List<string>();
                    foreach (var kv in recentDeletions) if (now - kv.Value > RecentDeleteSeconds) expired.Add(kv.Key);
                    foreach (string k in expired) recentDeletions.Remove(k);
                }
            }
            catch { }
        }

        /// <summary>
        /// With a pending event it waits about two seconds, so pending deletions pass the
        /// 1.5-second mark, confirms them and rescans every task; otherwise it waits up to 120
        /// seconds in one-second steps, confirming deletions each step and leaving early on a new
        /// event, then rescans.
        /// </summary>
        private void PatrolLoop()
        {
            while (running)
            {
                try
                {
                    if (rescanPending)
                    {
                        for (int i = 0; i < 20 && running; i++) Thread.Sleep(100);
                        ProcessPendingDeletes();
                        // The flag is cleared before the rescan, so an event during PatrolOnce
                        // triggers another pass.
                        rescanPending = false;
                        if (running) { try { PatrolOnce(); } catch { } }
                    }
                    else
                    {
                        for (int i = 0; i < PatrolIntervalSeconds && running; i++)
                        {
                            Thread.Sleep(1000);
                            ProcessPendingDeletes();
                            if (rescanPending) break; // 被事件唤醒，结束等待立即巡检
                        }
                        if (!running) break;
                        rescanPending = false;
                        PatrolOnce();
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Forces a rescan of each folder directly under root, so TombScan runs against the
        /// previous index; the root-wide "&lt;ROOT&gt;" task is not scanned here.
        /// </summary>
        private void PatrolOnce()
        {
            try
            {
                if (!Directory.Exists(root)) return;
                foreach (string dir in Directory.GetDirectories(root))
                {
                    if (!running) return;
                    if (Path.GetFileName(dir).StartsWith(".")) continue; // 跳过服务端内部目录（对象池/回收站/冲突）
                    // force bypasses the 300 s cache, so TombScan runs against the previous index
                    // on every patrol.
                    // A folder whose scan fails is skipped this round; the others are still scanned.
                    try { GetList(dir, true); } catch { } // 强制重扫：检测到消失即记墓碑
                }
            }
            catch { }
        }

        /// <summary>
        /// A second call while running does nothing. It creates the root, sets running before any
        /// thread starts so their loops don't exit at once, and fills the deletions log from old
        /// tomb files before the listener accepts clients. A failed bind is reported through status
        /// by Listen and does not throw from here.
        /// </summary>
        public void Start()
        {
            if (running) return;
            if (!Directory.Exists(root)) Directory.CreateDirectory(root);
            running = true;
            try { MigrateLegacyTombs(); } catch (Exception ex) { Logger.Error("迁移旧墓碑失败", ex); }
            listenThread = new Thread(Listen) { IsBackground = true }; listenThread.Start();
            try { SetupWatcher(); } catch { }
            patrolThread = new Thread(PatrolLoop) { IsBackground = true }; patrolThread.Start();
            Logger.Info("删除巡检已启动（监听即时触发 + 每 " + PatrolIntervalSeconds + " 秒兜底，用于发现手动删除并广播客户端）");
        }
        /// <summary>
        /// True when a deletion-log entry from the last 30 days covers rel in this task, or a
        /// watcher-confirmed recent deletion covers its full path. Example: logged "D|Docs\sub"
        /// blocks "sub\a.txt" in task Docs; "F|Docs\a.txt" blocks only "a.txt". Any exception gives
        /// false.
        /// </summary>
        private bool DeletionBlocks(string task, string rel)
        {
            try
            {
                bool whole = IsWholeTree(task);
                string prefix = Path.GetFileName(task.TrimEnd('\\', '/')) + "\\";
                double now = Util.Unix(DateTime.UtcNow);
                foreach (string[] p in LoadDeletions())
                {
                    DateTime t;
                    if (p.Length < 3 || !DateTime.TryParse(p[0], out t)) continue;
                    if (now - Util.Unix(t) > TombDays * 86400.0) continue;
                    string logged = p[2];
                    string local;
                    // For the root task logged paths are used whole; otherwise only entries
                    // starting with the task folder's name are compared, with that prefix removed.
                    if (whole) local = logged; else { if (!logged.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue; local = logged.Substring(prefix.Length); }
                    if (p[1] == "D")
                    {
                        string dn = (local ?? "").TrimEnd('\\', '/');
                        // An empty folder path is a whole-task deletion and blocks every path in
                        // the task.
                        if (string.IsNullOrEmpty(dn)) return true;
                        if (string.Equals(rel, dn, StringComparison.OrdinalIgnoreCase)) return true;
                        if (rel.StartsWith(dn + "\\", StringComparison.OrdinalIgnoreCase)) return true;
                    }
                    else
                    {
                        if (string.Equals(rel, local, StringComparison.OrdinalIgnoreCase)) return true;
                    }
                }
                // Watcher paths are stored as full paths, so the task path and rel are joined for
                // this comparison.
                string rpath = Net35.Combine(task, rel);
                lock (recentLock)
                {
                    foreach (var kv in recentDeletions)
                    {
                        if (string.Equals(rpath, kv.Key, StringComparison.OrdinalIgnoreCase)) return true;
                        if (rpath.StartsWith(kv.Key + "\\", StringComparison.OrdinalIgnoreCase)) return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Clears running, disposes the watcher and stops the listener, which makes AcceptTcpClient
        /// throw so Listen exits. Threads are not joined and open connections are not closed here;
        /// they end after their next command, and the patrol loop within about a second.
        /// </summary>
        public void Stop()
        {
            running = false;
            try { if (srvWatcher != null) { srvWatcher.EnableRaisingEvents = false; srvWatcher.Dispose(); srvWatcher = null; } } catch { }
            try { if (listener != null) listener.Stop(); } catch { }
            status.Invoke("服务已停止"); Logger.Info("服务端已停止");
        }

        // 服务端不备份/同步自身内部产物
        // 含 staging 扩展 .backup_tmp/.backup_srv
        private static readonly string[] Excluded = { ".tmp", ".temp", ".bak", ".log", ".ini", ".db", ".cache", ".backuptmp", ".backup_tmp", ".backup_srv", ".backupstate", ".backup_trash" };
    }
}
