namespace ShortcutToolkit.Tools.BackupTool
{
    /// <summary>
    /// A local folder kept in sync with a folder of the server's storage; RemotePath "&lt;ROOT&gt;"
    /// is the whole storage folder.
    /// </summary>
    internal class SyncTask
    {
        public string LocalPath;
        public string RemotePath;

        public SyncTask(string localPath, string remotePath) { LocalPath = localPath; RemotePath = remotePath; }

        public override string ToString() { return LocalPath + "  ↔  " + (RemotePath == "<ROOT>" ? "整个存储目录" : RemotePath); }
    }
}
