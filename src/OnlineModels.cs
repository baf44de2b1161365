namespace ShortcutToolkit.Tools.BackupTool
{
    /// <summary>
    /// One entry of the manifest's ads, as OnlineService.Load fills it.
    /// </summary>
    internal class AdInfo
    {
        public string Title;
        public string Summary;
        public string ImageUrl;
        public string LinkUrl;
        public string Placement;
        public bool HasText { get { return !Net35.IsWhite(Title); } }
        public bool HasImage { get { return !Net35.IsWhite(ImageUrl); } }
    }

    /// <summary>
    /// One entry of the manifest's contacts.
    /// </summary>
    internal class ContactInfo
    {
        public string Type;
        public string Label;
        public string Value;
        public string LinkUrl;
        public string QrcodeUrl;
    }
}
