/*
 * Drives SyncEngine against a Loopback server and checks the files left on both sides after each
 * pass. Most tests call lb.Pass with a SyncTask that pairs a fresh folder from Loopback.NewDir
 * with a server folder name, or <ROOT> for the whole storage tree. They then assert contents,
 * mtimes, trash entries and deletion records. Files are written with fixed mtimes, so the test,
 * not the clock, decides which side is newer. Resume tests plant partial files on either side
 * before a pass, and one test runs an engine through Start and Stop directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using ShortcutToolkit.Tools.BackupTool;
using Xunit;

namespace BackupTool.Tests
{
    public class SyncEngineTests
    {
        /// <summary>
        /// T2 is 3600 seconds after T1, so a file stamped T2 is the newer side in any comparison.
        /// </summary>
        const double T1 = 1600000000, T2 = 1600003600;

        [Fact]
        public void NewFilesCopyBothWaysWithTheirMtimes()
        {
            using (var lb = new Loopback("docs"))
            {
                Loopback.Write(Path.Combine(lb.Root, "docs", "s.txt"), "server", T1);
                string a = Loopback.NewDir(), whole = Loopback.NewDir();
                Loopback.Write(Path.Combine(a, "sub", "l.txt"), "local", T2);

                lb.Pass(false, new SyncTask(a, "docs"));
                Assert.Equal("server", File.ReadAllText(Path.Combine(a, "s.txt")));
                // Precision 3 requires the copied mtime to match to the millisecond.
                Assert.Equal(T1, Loopback.MTime(Path.Combine(a, "s.txt")), 3);
                Assert.Equal("local", File.ReadAllText(Path.Combine(lb.Root, "docs", "sub", "l.txt")));
                Assert.Equal(T2, Loopback.MTime(Path.Combine(lb.Root, "docs", "sub", "l.txt")), 3);

                // A <ROOT> task maps the whole storage root, so server folders appear as
                // subfolders of the local one.
                lb.Pass(false, new SyncTask(whole, "<ROOT>"));
                Assert.Equal("local", File.ReadAllText(Path.Combine(whole, "docs", "sub", "l.txt")));
                Assert.Equal("server", File.ReadAllText(Path.Combine(whole, "docs", "s.txt")));
                // The server's .objects store is not copied down to a whole-tree client.
                Assert.False(Directory.Exists(Path.Combine(whole, ".objects")));
            }
        }

        [Fact]
        public void ChangedFileTravelsTheWayItChanged()
        {
            using (var lb = new Loopback("docs"))
            {
                string a = Loopback.NewDir(), b = Loopback.NewDir();
                Loopback.Write(Path.Combine(a, "f.txt"), "v1", T1);
                lb.Pass(false, new SyncTask(a, "docs"));
                // Both clients and the server now hold v1, so each later change has a common
                // starting state.
                lb.Pass(false, new SyncTask(b, "docs"));

                Loopback.Write(Path.Combine(a, "f.txt"), "v2 from a", T2);
                // a's copy carries the newer mtime T2, so its edit goes up; b's pass then brings
                // it down.
                lb.Pass(false, new SyncTask(a, "docs"));
                lb.Pass(false, new SyncTask(b, "docs"));
                Assert.Equal("v2 from a", File.ReadAllText(Path.Combine(b, "f.txt")));

                // T2 + 60 is newer than the server's T2 copy, so b's edit wins and reaches both a
                // and the server.
                Loopback.Write(Path.Combine(b, "f.txt"), "v3 from b", T2 + 60);
                lb.Pass(false, new SyncTask(b, "docs"));
                lb.Pass(false, new SyncTask(a, "docs"));
                Assert.Equal("v3 from b", File.ReadAllText(Path.Combine(a, "f.txt")));
                Assert.Equal("v3 from b", File.ReadAllText(Path.Combine(lb.Root, "docs", "f.txt")));
            }
        }

        [Fact]
        public void SameContentUnderASecondNameIsLinked()
        {
            using (var lb = new Loopback("docs"))
            {
                // The Guid in both the name and the content keeps the bytes unique to this run, so
                // the matched log line can only come from this test.
                string a = Loopback.NewDir(), name = "copy_" + Guid.NewGuid().ToString("N") + ".txt";
                Loopback.Write(Path.Combine(a, "orig.txt"), "same bytes " + name, T1);
                lb.Pass(false, new SyncTask(a, "docs"));
                File.Copy(Path.Combine(a, "orig.txt"), Path.Combine(a, name));
                // The second pass sends the copy while the server already holds those bytes, and
                // the log checked below records it as a linked transfer.
                lb.Pass(false, new SyncTask(a, "docs"));

                Assert.Equal("same bytes " + name, File.ReadAllText(Path.Combine(lb.Root, "docs", name)));
                // The log is one file per day under the program's startup folder, named with
                // today's date.
                string log = File.ReadAllText(Path.Combine(Application.StartupPath, "backup_" + DateTime.Now.ToString("yyyy-MM-dd") + ".log"));
                Assert.Contains("秒传: " + name, log);
            }
        }

        [Fact]
        public void DeletionsInTheDeleteManagerReachTheClient()
        {
            using (var lb = new Loopback("docs"))
            {
                string a = Loopback.NewDir();
                Loopback.Write(Path.Combine(a, "f.txt"), "f", T1);
                Loopback.Write(Path.Combine(a, "sub", "g.txt"), "g", T1);
                Loopback.Write(Path.Combine(a, "keep.txt"), "k", T1);
                lb.Pass(false, new SyncTask(a, "docs"));

                // Deletions made through the server's delete manager, one file and one folder.
                lb.Server.DeleteEntry("docs\\f.txt", false);
                lb.Server.DeleteEntry("docs\\sub", true);
                // This pass removes f.txt and sub locally, while keep.txt stays.
                lb.Pass(false, new SyncTask(a, "docs"));

                Assert.False(File.Exists(Path.Combine(a, "f.txt")));
                Assert.False(Directory.Exists(Path.Combine(a, "sub")));
                Assert.True(File.Exists(Path.Combine(a, "keep.txt")));
                Assert.False(File.Exists(Path.Combine(lb.Root, "docs", "f.txt")));
            }
        }

        [Fact]
        public void LocalDeletionGoesToTheServerOnlyWithDeleteSync()
        {
            using (var lb = new Loopback("docs"))
            {
                string a = Loopback.NewDir();
                Loopback.Write(Path.Combine(a, "gone.txt"), "x", T1);
                Loopback.Write(Path.Combine(a, "back.txt"), "y", T1);
                // The first argument turns delete sync on for this pass, which uploads both files.
                lb.Pass(true, new SyncTask(a, "docs"));

                File.Delete(Path.Combine(a, "gone.txt"));
                // With delete sync on, the local deletion moves the server copy to trash and logs
                // an F record.
                lb.Pass(true, new SyncTask(a, "docs"));
                Assert.False(File.Exists(Path.Combine(lb.Root, "docs", "gone.txt")));
                Assert.Single(Directory.GetFiles(Path.Combine(lb.Root, "docs", ".backup_trash"), "gone.txt.*"));
                Assert.Contains(lb.Server.LoadDeletions(), r => r[1] == "F" && r[2] == "docs\\gone.txt");

                File.Delete(Path.Combine(a, "back.txt"));
                // With delete sync off, the missing local file counts as absent on the client
                // only, so it is downloaded again.
                lb.Pass(false, new SyncTask(a, "docs"));
                Assert.Equal("y", File.ReadAllText(Path.Combine(a, "back.txt")));

                // A whole-tree client's deletion is logged relative to the storage root.
                string whole = Loopback.NewDir();
                // The first whole-tree pass pulls docs down so the later deletion starts from a
                // synced state.
                lb.Pass(true, new SyncTask(whole, "<ROOT>"));
                File.Delete(Path.Combine(whole, "docs", "back.txt"));
                lb.Pass(true, new SyncTask(whole, "<ROOT>"));
                // The record carries the docs prefix, because the path is taken from the storage
                // root rather than the task folder.
                Assert.Contains(lb.Server.LoadDeletions(), r => r[1] == "F" && r[2] == "docs\\back.txt");
            }
        }

        [Fact]
        public void APathInTheDeletionLogIsDeletedOnTheClientNotUploaded()
        {
            using (var lb = new Loopback("docs"))
            {
                string a = Loopback.NewDir();
                Loopback.Write(Path.Combine(a, "m.txt"), "m", T1);
                // The record is added before anything was uploaded, so the pass must delete m.txt
                // locally rather than send it.
                lb.Server.AddManualDeletion("docs\\m.txt", false);
                lb.Pass(false, new SyncTask(a, "docs"));
                Assert.False(File.Exists(Path.Combine(a, "m.txt")));
                Assert.False(File.Exists(Path.Combine(lb.Root, "docs", "m.txt")));
            }
        }

        [Fact]
        public void AnUploadRefusedAsDeletedLeavesTheLocalFile()
        {
            using (var lb = new Loopback("docs"))
            {
                // A hand deletion seen by the server's watcher refuses that path for a while.
                string srv = Path.Combine(lb.Root, "docs", "r.txt");
                Loopback.Write(srv, "old", T1);
                // Fixed sleeps give the server's watcher time to see the file created, then
                // deleted; nothing is polled here.
                Thread.Sleep(500);
                File.Delete(srv);
                Thread.Sleep(4000);
                string a = Loopback.NewDir();
                Loopback.Write(Path.Combine(a, "r.txt"), "mine", T2);
                // The server refuses the upload, and the pass keeps the local file rather than
                // deleting it.
                lb.Pass(false, new SyncTask(a, "docs"));
                Assert.Equal("mine", File.ReadAllText(Path.Combine(a, "r.txt")));
                Assert.False(File.Exists(srv));
            }
        }

        [Fact]
        public void StopEndsTheLoopAndItsWatchers()
        {
            using (var lb = new Loopback("docs"))
            {
                string a = Loopback.NewDir();
                var status = new System.Collections.Concurrent.BlockingCollection<string>();
                // Only the status callback is used; it feeds a BlockingCollection so the test can
                // wait for the loop to report.
                var engine = new SyncEngine("127.0.0.1", lb.Port, Loopback.Secret, 1, false, 2, new System.Collections.Generic.List<SyncTask> { new SyncTask(a, "docs") },
                    s => status.Add(s), (d, t) => { }, (l, n) => { });
                engine.Start();
                Loopback.Write(Path.Combine(a, "first.txt"), "1", T1);
                // Any status within 10 seconds shows the loop is running.
                string s0; Assert.True(status.TryTake(out s0, 10000));
                // Polls up to 50 times at 100 ms, about 5 seconds, for the watcher-driven upload.
                for (int i = 0; i < 50 && !File.Exists(Path.Combine(lb.Root, "docs", "first.txt")); i++) Thread.Sleep(100);
                Assert.True(File.Exists(Path.Combine(lb.Root, "docs", "first.txt")));

                // After Stop and a 500 ms settle, a new local file must not reach the server
                // within 3 seconds.
                engine.Stop();
                Thread.Sleep(500);
                Loopback.Write(Path.Combine(a, "after.txt"), "2", T1);
                Thread.Sleep(3000);
                Assert.False(File.Exists(Path.Combine(lb.Root, "docs", "after.txt")));
            }
        }

        [Fact]
        public void DownloadResumesFromItsPartialFileAndDropsABadOne()
        {
            using (var lb = new Loopback("docs"))
            {
                // Random seeded with 1 gives the same 300000 bytes each run; a's partial holds
                // their first 100000.
                byte[] data = new byte[300000]; new Random(1).NextBytes(data);
                File.WriteAllBytes(Path.Combine(lb.Root, "docs", "big.bin"), data);
                string a = Loopback.NewDir(), b = Loopback.NewDir();
                File.WriteAllBytes(Path.Combine(a, "big.bin.backup_tmp"), data.Take(100000).ToArray());
                lb.Pass(false, new SyncTask(a, "docs"));
                // The download completes against the matching partial, and the .backup_tmp file is
                // gone afterward.
                Assert.Equal(data, File.ReadAllBytes(Path.Combine(a, "big.bin")));
                Assert.False(File.Exists(Path.Combine(a, "big.bin.backup_tmp")));

                // b's partial is 100000 zero bytes, which does not match the start of the real
                // data.
                File.WriteAllBytes(Path.Combine(b, "big.bin.backup_tmp"), new byte[100000]);
                lb.Pass(false, new SyncTask(b, "docs"));
                // The pass with the bad partial leaves neither file; the next pass downloads the
                // file whole.
                Assert.False(File.Exists(Path.Combine(b, "big.bin")));
                Assert.False(File.Exists(Path.Combine(b, "big.bin.backup_tmp")));
                lb.Pass(false, new SyncTask(b, "docs"));
                Assert.Equal(data, File.ReadAllBytes(Path.Combine(b, "big.bin")));
            }
        }

        [Fact]
        public void UploadResumesFromTheServersPartialObjectOrStagingFile()
        {
            byte[] data = new byte[300000]; new Random(2).NextBytes(data);
            string hash;
            // The hex SHA-256 of the data names the object files planted below.
            using (SHA256 h = SHA256.Create()) hash = Util.Hex(h.ComputeHash(data));
            using (var lb = new Loopback("docs"))
            {
                // DEDUP answers NEED with the length of the object's .part.
                string objects = Path.Combine(lb.Root, ".objects");
                Directory.CreateDirectory(objects);
                // The .part holds the first 120000 bytes, and its .meta holds the hash, a pipe and
                // the full length.
                File.WriteAllBytes(Path.Combine(objects, hash + ".part"), data.Take(120000).ToArray());
                File.WriteAllText(Path.Combine(objects, hash + ".part.meta"), hash + "|" + data.Length);
                string a = Loopback.NewDir();
                File.WriteAllBytes(Path.Combine(a, "u.bin"), data);
                lb.Pass(false, new SyncTask(a, "docs"));
                Assert.Equal(data, File.ReadAllBytes(Path.Combine(lb.Root, "docs", "u.bin")));
            }
            using (var lb = new Loopback("docs"))
            {
                // DEDUP fails (.objects can't be made), so UPLOAD resumes from the staging file.
                File.WriteAllText(Path.Combine(lb.Root, ".objects"), "");
                // The staging file holds the first 120000 bytes for UPLOAD to resume from.
                File.WriteAllBytes(Path.Combine(lb.Root, "docs", "u.bin.backup_srv"), data.Take(120000).ToArray());
                string a = Loopback.NewDir();
                File.WriteAllBytes(Path.Combine(a, "u.bin"), data);
                lb.Pass(false, new SyncTask(a, "docs"));
                Assert.Equal(data, File.ReadAllBytes(Path.Combine(lb.Root, "docs", "u.bin")));
                // The staging file is consumed once the upload finishes.
                Assert.False(File.Exists(Path.Combine(lb.Root, "docs", "u.bin.backup_srv")));
            }
        }

        [Fact]
        public void MtimesWithinASecondCountAsUnchanged()
        {
            using (var lb = new Loopback("docs"))
            {
                string a = Loopback.NewDir(), f = Path.Combine(a, "t.txt");
                Loopback.Write(f, "v1", T1);
                lb.Pass(false, new SyncTask(a, "docs"));

                // Half a second newer counts as unchanged, so the server keeps v1.
                Loopback.Write(f, "v2", T1 + 0.5);
                lb.Pass(false, new SyncTask(a, "docs"));
                Assert.Equal("v1", File.ReadAllText(Path.Combine(lb.Root, "docs", "t.txt")));

                // Three seconds newer counts as a change, so v3 goes up.
                Loopback.Write(f, "v3", T1 + 3);
                lb.Pass(false, new SyncTask(a, "docs"));
                Assert.Equal("v3", File.ReadAllText(Path.Combine(lb.Root, "docs", "t.txt")));
            }
        }

        [Fact]
        public void AWholeTaskTombEmptiesTheLocalFolder()
        {
            using (var lb = new Loopback("docs", "pics"))
            {
                string a = Loopback.NewDir();
                Loopback.Write(Path.Combine(a, "x.txt"), "x", T1);
                Loopback.Write(Path.Combine(a, "d", "y.txt"), "y", T1);
                lb.Pass(false, new SyncTask(a, "docs"));

                // Deleting the task's own server folder makes a tomb for the whole task.
                lb.Server.DeleteEntry("docs", true);
                lb.Pass(false, new SyncTask(a, "docs"));
                // Only dot-prefixed entries may remain locally; every synced file and folder is
                // removed.
                Assert.DoesNotContain(Directory.GetFileSystemEntries(a), p => !Path.GetFileName(p).StartsWith("."));
                Assert.False(Directory.Exists(Path.Combine(lb.Root, "docs")));

                // A task folder deleted before the server ever listed it is not made again.
                lb.Server.DeleteEntry("pics", true);
                // pics was deleted before any client listed it, and this first pass must not
                // create it again.
                lb.Pass(false, new SyncTask(Loopback.NewDir(), "pics"));
                Assert.False(Directory.Exists(Path.Combine(lb.Root, "pics")));
            }
        }
    }
}
