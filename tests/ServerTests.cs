/*
 * Exercises the backup server through the Config settings store, SyncEngine.FetchRemoteDirs and
 * the server object's listing, deletion, deletion-log and undo methods. Each server test opens a
 * Loopback with the named top-level folders inside a using block, seeds files straight under
 * lb.Root, and checks what the server reports. Deletion tests check two things: the .backup_trash
 * folder beside the deleted entry, and the records from LoadDeletions, where field 1 is the kind
 * letter and field 2 the backslash path relative to the storage root.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ShortcutToolkit.Tools.BackupTool;
using Xunit;

namespace BackupTool.Tests
{
    public class ServerTests
    {
        [Fact]
        public void ServerSettingsAreSavedAndReadBack()
        {
            // The ini sits beside the running program, so the finally deletes it and later runs
            // start without these values.
            string ini = Path.Combine(Application.StartupPath, "BackupServer.ini");
            try
            {
                Config.SaveServer("/srv/store", 9911, "secret-123", true);
                // The secret must not appear as plain text in the file, yet LoadServer below must
                // recover it exactly.
                Assert.DoesNotContain("secret-123", File.ReadAllText(ini));
                string folder, secret; int port; bool startup;
                Config.LoadServer(out folder, out port, out secret, out startup);
                // Comparing tuples checks all four loaded values in one assert and shows each of
                // them if it fails.
                Assert.Equal(Tuple.Create("/srv/store", 9911, "secret-123", true), Tuple.Create(folder, port, secret, startup));
            }
            finally { File.Delete(ini); }
        }

        [Fact]
        public void ConnectListsTheFoldersAndAWrongSecretFails()
        {
            using (var lb = new Loopback("docs", "pics"))
            {
                var dirs = SyncEngine.FetchRemoteDirs("127.0.0.1", lb.Port, Loopback.Secret);
                Assert.Equal(new[] { "docs", "pics" }, dirs.OrderBy(d => d).ToArray());
                // ThrowsAny accepts any exception type; only the message text is pinned by the
                // next assert.
                var ex = Assert.ThrowsAny<Exception>(() => SyncEngine.FetchRemoteDirs("127.0.0.1", lb.Port, "wrong-secret"));
                Assert.Contains("认证失败", ex.Message);
            }
        }

        [Fact]
        public void DeleteManagerMovesAFolderAndAFileToTheTrash()
        {
            using (var lb = new Loopback("docs"))
            {
                File.WriteAllText(Path.Combine(lb.Root, "docs", "f.txt"), "f");
                Directory.CreateDirectory(Path.Combine(lb.Root, "docs", "old"));
                File.WriteAllText(Path.Combine(lb.Root, "docs", "old", "g.txt"), "g");
                // ListEntries prefixes each entry with D: or F: and gives backslash paths relative
                // to the root; within docs the directory is listed before the file.
                Assert.Equal(new[] { "D:docs" }, lb.Server.ListEntries("").ToArray());
                Assert.Equal(new[] { "D:docs\\old", "F:docs\\f.txt" }, lb.Server.ListEntries("docs").ToArray());

                // The second argument marks whether the path is a directory, so the folder below
                // is deleted with true.
                lb.Server.DeleteEntry("docs\\f.txt", false);
                lb.Server.DeleteEntry("docs\\old", true);
                // The trash folder now inside docs is left out of ListEntries, so the listing is
                // empty.
                Assert.Empty(lb.Server.ListEntries("docs"));
                string trash = Path.Combine(lb.Root, "docs", ".backup_trash");
                // Trashed items keep their name plus a suffix, which the wildcard matches whatever
                // the suffix is.
                Assert.Single(Directory.GetFiles(trash, "f.txt.*"));
                Assert.Single(Directory.GetDirectories(trash, "old.*"));
                // Records come back in the order the deletions were made.
                Assert.Equal(new[] { "F|docs\\f.txt", "D|docs\\old" }, lb.Server.LoadDeletions().Select(r => r[1] + "|" + r[2]).ToArray());
            }
        }

        [Fact]
        public void DeletionLogTakesAManualRecordAndUndoesOne()
        {
            using (var lb = new Loopback("docs"))
            {
                string a = Loopback.NewDir();
                lb.Server.AddManualDeletion("docs\\gone", true);
                lb.Server.AddManualDeletion("docs\\x.txt", false);
                Assert.Equal(new[] { "D|docs\\gone", "F|docs\\x.txt" }, lb.Server.LoadDeletions().Select(r => r[1] + "|" + r[2]).ToArray());

                // UndoDeletionAt takes a zero-based index in LoadDeletions order, so 1 is x.txt;
                // an index past the end returns false rather than throwing.
                Assert.True(lb.Server.UndoDeletionAt(1));
                Assert.False(lb.Server.UndoDeletionAt(5));
                Assert.Equal(new[] { "D|docs\\gone" }, lb.Server.LoadDeletions().Select(r => r[1] + "|" + r[2]).ToArray());
                // With its record undone, x.txt uploads again.
                File.WriteAllText(Path.Combine(a, "x.txt"), "x");
                // The upload succeeding shows the path is no longer refused once its record is
                // gone.
                lb.Pass(false, new SyncTask(a, "docs"));
                Assert.True(File.Exists(Path.Combine(lb.Root, "docs", "x.txt")));

                // Undoing while records and tombs are added does not deadlock.
                var add = new Thread(() => { for (int i = 0; i < 1000; i++) lb.Server.AddManualDeletion("docs\\n" + i + ".txt", false); }) { IsBackground = true };
                // Index 0 always names whichever record is currently first, so this loop races the
                // adder for the same log.
                var undo = new Thread(() => { for (int i = 0; i < 1000; i++) lb.Server.UndoDeletionAt(0); }) { IsBackground = true };
                add.Start(); undo.Start();
                // The 30-second joins bound the wait; background threads keep a hung thread from
                // holding the test process open.
                Assert.True(add.Join(30000) && undo.Join(30000));
            }
        }

        [Fact]
        public void AFileDeletedByHandBecomesATombAfterThePatrol()
        {
            using (var lb = new Loopback("docs"))
            {
                File.WriteAllText(Path.Combine(lb.Root, "docs", "hand.txt"), "h");
                string a = Loopback.NewDir();
                // This pass brings hand.txt down, so the client holds a copy before the
                // server-side deletion.
                lb.Pass(false, new SyncTask(a, "docs"));
                Assert.True(File.Exists(Path.Combine(a, "hand.txt")));

                File.Delete(Path.Combine(lb.Root, "docs", "hand.txt"));
                string tombs = Path.Combine(lb.Root, "docs", ".backup_tombs.dat");
                // Polls up to 100 times at 100 ms, about 10 seconds, for the server to write the
                // tombs file on its own.
                for (int i = 0; i < 100 && !File.Exists(tombs); i++) Thread.Sleep(100);
                // A tomb line starts with the path relative to docs followed by a pipe.
                Assert.Contains("hand.txt|", File.ReadAllText(tombs));
                lb.Pass(false, new SyncTask(a, "docs"));
                // The pass applies the tomb by removing the local copy instead of uploading it
                // again.
                Assert.False(File.Exists(Path.Combine(a, "hand.txt")));
            }
        }
    }
}
