/*
 * Loads optional online content and handles self-update for the backup tool, and supplies the
 * texts and dialog for its About screen. Load reads a manifest URL from online-services.json,
 * fetches the manifest with a short timeout and caches the raw reply as online-bootstrap.json. It
 * then pulls out banner and image ads, contacts and this tool's latest version into an OnlineData.
 * CheckUpdate and ApplyUpdate use that update entry to download, verify and hand the swap to a
 * PowerShell script. AppTitle reads the "about" object from the same cache only once per process,
 * so a cache written after its first use does not change what it shows until the next run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace ShortcutToolkit.Tools.BackupTool
{
    /// <summary>
    /// BaseUrl is shared state set by Load and read by ResolveAbsolute, so Load must run before
    /// CheckUpdate for a relative download URL to become absolute.
    /// </summary>
    internal static class OnlineService
    {
        /// <summary>
        /// Sent as the tool query parameter and compared case-insensitively against each entry's
        /// slug in the manifest's tools array.
        /// </summary>
        private const string ToolSlug = "official.sync-backup";
        /// <summary>
        /// Sent as app_version and in the User-Agent, and used as the local version when the
        /// assembly reports none.
        /// </summary>
        private const string Version = "1.1";
        private const string DefaultWebsite = "https://www.vendor-home.example";
        /// <summary>
        /// Applies TimeoutMs both to the request timeout and, for HTTP requests, to the read/write
        /// timeout, so a stalled server fails after about 3000 ms instead of the WebClient default.
        /// Load and LoadImageAsync use it; ApplyUpdate uses a plain WebClient.
        /// </summary>
        private class TimeoutWebClient : WebClient
        {
            public int TimeoutMs = 3000;
            protected override WebRequest GetWebRequest(Uri address)
            {
                WebRequest request = base.GetWebRequest(address);
                if (request != null) { request.Timeout = TimeoutMs; HttpWebRequest http = request as HttpWebRequest; if (http != null) http.ReadWriteTimeout = TimeoutMs; }
                return request;
            }
        }
        public class ToolUpdate
        {
            public string Version = "";
            public string DownloadUrl = "";
            public string ReleaseNotes = "";
            public string UpdateMode = "normal";
            public string Sha256 = "";
            /// <summary>
            /// True only for "mandatory" in any letter case; any other mode, including an empty
            /// one, counts as a normal update.
            /// </summary>
            public bool IsMandatory { get { return string.Equals(UpdateMode, "mandatory", StringComparison.OrdinalIgnoreCase); } }
        }
        /// <summary>
        /// Fields stay null unless Load fills them. When Load returns early (no config file, no
        /// manifest_url), Contacts is still the empty list created here and not DefaultContacts.
        /// </summary>
        public class OnlineData
        {
            public string BannerText;
            public string BannerLink;
            public string ImageAdUrl;
            public string ImageAdLink;
            public string VersionNotice;
            public ToolUpdate Update;
            public List<ContactInfo> Contacts = new List<ContactInfo>();
        }
        /// <summary>
        /// For example, a manifest URL of the form &lt;site&gt;/api/manifest gives BaseUrl
        /// &lt;site&gt;.
        /// </summary>
        private static string BaseUrl = "";

        public static string DefaultAdText = "赤月网络科技有限公司";
        public static string DefaultAdLink = "https://www.vendor-home.example";

        private static string ConfigPath { get { return Net35.Combine(Application.StartupPath, "online-services.json"); } }

        /// <summary>
        /// Builds a new list on each call, so callers may change it freely.
        /// </summary>
        public static List<ContactInfo> DefaultContacts()
        {
            return new List<ContactInfo> {
                new ContactInfo { Type = "website", Label = "官方网站", Value = "www.vendor-home.example", LinkUrl = DefaultWebsite },
                new ContactInfo { Type = "qq", Label = "官方QQ", Value = "123456", LinkUrl = "https://qm.qq.com/q/123456" }
            };
        }

        /// <summary>
        /// Runs synchronously on the calling thread. Any exception is swallowed and the partly
        /// filled data is returned, so callers must handle nulls in every field.
        /// </summary>
        public static OnlineData Load()
        {
            OnlineData data = new OnlineData();
            try
            {
                if (!File.Exists(ConfigPath)) return data;
                string configJson = File.ReadAllText(ConfigPath, Encoding.UTF8);
                // The pattern takes the first string value of manifest_url and stops at the next
                // double quote.
                string manifestUrl = JsonHelper.Match(configJson, "\"manifest_url\"\\s*:\\s*\"([^\"]+)\"");
                if (string.IsNullOrEmpty(manifestUrl)) return data;
                int apiIndex = manifestUrl.IndexOf("/api/", StringComparison.OrdinalIgnoreCase);
                // "/api/" must appear after position 0. If it is missing or sits at the very
                // start, BaseUrl is cleared, so relative download URLs stay relative.
                BaseUrl = apiIndex > 0 ? manifestUrl.Substring(0, apiIndex) : "";
                // A manifest URL that already has a query gets the tool parameters appended with
                // "&" (for example "...?k=1&tool=..."); otherwise they start with "?".
                string separator = manifestUrl.IndexOf('?') >= 0 ? "&" : "?";
                string url = manifestUrl + separator + "tool=" + ToolSlug + "&platform=windows&app_version=" + Version;
                using (WebClient client = new TimeoutWebClient())
                {
                    client.Headers.Add("User-Agent", "CalvotoBackup/" + Version);
                    client.Encoding = Encoding.UTF8;
                    string json = client.DownloadString(url);
                    // AppTitle reads this cache on its first use. A failed write is ignored and
                    // leaves any older cache in place.
                    try { File.WriteAllText(Net35.Combine(Application.StartupPath, "online-bootstrap.json"), json, Encoding.UTF8); } catch { }
                    List<string> ads = JsonHelper.MatchArray(json, "ads");
                    AdInfo barAd = null;
                    AdInfo imageAd = null;
                    foreach (string item in ads)
                    {
                        AdInfo ad = new AdInfo();
                        ad.Title = JsonHelper.Match(item, "\"title\"\\s*:\\s*\"([^\"]+)\"");
                        ad.Summary = JsonHelper.Match(item, "\"summary\"\\s*:\\s*\"([^\"]+)\"");
                        ad.ImageUrl = JsonHelper.Match(item, "\"image_url\"\\s*:\\s*\"([^\"]+)\"");
                        ad.LinkUrl = JsonHelper.Match(item, "\"link_url\"\\s*:\\s*\"([^\"]+)\"");
                        ad.Placement = JsonHelper.Match(item, "\"placement\"\\s*:\\s*\"([^\"]+)\"");
                        // The first ad with text placed as banner, both or startup becomes the bar
                        // ad, and the first with an image placed as banner, both or center becomes
                        // the image ad. One ad can fill both slots.
                        if (barAd == null && ad.HasText && (ad.Placement == "banner" || ad.Placement == "both" || ad.Placement == "startup")) barAd = ad;
                        if (imageAd == null && ad.HasImage && (ad.Placement == "banner" || ad.Placement == "both" || ad.Placement == "center")) imageAd = ad;
                    }
                    // The bar text is the title alone when the summary is blank, otherwise title,
                    // full-width colon and summary. A blank link falls back to DefaultWebsite, and
                    // with no matching ad the default text and link are used.
                    if (barAd != null) { data.BannerText = Net35.IsWhite(barAd.Summary) ? barAd.Title : barAd.Title + "：" + barAd.Summary; data.BannerLink = Net35.IsWhite(barAd.LinkUrl) ? DefaultWebsite : barAd.LinkUrl; }
                    else { data.BannerText = DefaultAdText; data.BannerLink = DefaultAdLink; }
                    if (imageAd != null) { data.ImageAdUrl = imageAd.ImageUrl; data.ImageAdLink = Net35.IsWhite(imageAd.LinkUrl) ? DefaultWebsite : imageAd.LinkUrl; }
                    foreach (string item in JsonHelper.MatchArray(json, "contacts"))
                    {
                        ContactInfo c = new ContactInfo(); c.Type = JsonHelper.Match(item, "\"type\"\\s*:\\s*\"([^\"]+)\""); c.Label = JsonHelper.Match(item, "\"label\"\\s*:\\s*\"([^\"]+)\""); c.Value = JsonHelper.Match(item, "\"value\"\\s*:\\s*\"([^\"]+)\""); c.LinkUrl = JsonHelper.Match(item, "\"link_url\"\\s*:\\s*\"([^\"]+)\""); c.QrcodeUrl = JsonHelper.Match(item, "\"qrcode_url\"\\s*:\\s*\"([^\"]+)\"");
                        data.Contacts.Add(c);
                    }
                    // An empty or missing contacts array gives the built-in contacts.
                    if (data.Contacts.Count == 0) data.Contacts = DefaultContacts();
                    // Only the first tool entry whose slug matches is used. If its latest_version
                    // has no version, the loop stops without any update.
                    foreach (string item in JsonHelper.MatchArray(json, "tools"))
                    {
                        if (!string.Equals(JsonHelper.Match(item, "\"slug\"\\s*:\\s*\"([^\"]+)\""), ToolSlug, StringComparison.OrdinalIgnoreCase)) continue;
                        // Because of [^}]*, each field is found only if it appears inside
                        // latest_version before the first closing brace. A nested object placed
                        // earlier hides the fields after it.
                        string latest = JsonHelper.Match(item, "\"latest_version\"\\s*:\\s*\\{[^}]*\"version\"\\s*:\\s*\"([^\"]+)\"");
                        if (string.IsNullOrEmpty(latest)) break;
                        ToolUpdate update = new ToolUpdate();
                        update.Version = latest;
                        update.DownloadUrl = JsonHelper.Match(item, "\"latest_version\"\\s*:\\s*\\{[^}]*\"download_api_url\"\\s*:\\s*\"([^\"]+)\"");
                        update.UpdateMode = JsonHelper.Match(item, "\"latest_version\"\\s*:\\s*\\{[^}]*\"update_mode\"\\s*:\\s*\"([^\"]+)\"");
                        update.ReleaseNotes = JsonHelper.Match(item, "\"latest_version\"\\s*:\\s*\\{[^}]*\"release_notes\"\\s*:\\s*\"([^\"]+)\"");
                        update.Sha256 = JsonHelper.Match(item, "\"latest_version\"\\s*:\\s*\\{[^}]*\"sha256\"\\s*:\\s*\"([^\"]+)\"");
                        data.Update = update; break;
                    }
                    // The notice is set only when the running executable's hash differs from the
                    // advertised one and the remote version is higher. CheckUpdate repeats these
                    // same checks before prompting.
                    if (data.Update != null && !IsSelfLatest(data.Update) && CompareVersion(data.Update.Version, LocalVersion()) > 0) data.VersionNotice = "发现新版本 " + data.Update.Version + "，请关闭后更新。";
                }
            }
            catch { }
            return data;
        }
        /// <summary>
        /// Compares up to four dot-separated parts as integers after trimming and dropping leading
        /// v/V. Missing or non-numeric parts count as 0, and parts beyond the fourth are ignored.
        /// "v1.2" against "1.1.9" gives 1=1, then 2&gt;1, so positive; "1.1" against "1.1.0" gives
        /// 0.
        /// </summary>
        private static int CompareVersion(string a, string b)
        {
            string[] left = (a ?? "").Trim().TrimStart('v', 'V').Split('.');
            string[] right = (b ?? "").Trim().TrimStart('v', 'V').Split('.');
            for (int i = 0; i < 4; i++) { int av = 0, bv = 0; if (i < left.Length) int.TryParse(left[i], out av); if (i < right.Length) int.TryParse(right[i], out bv); if (av != bv) return av.CompareTo(bv); }
            return 0;
        }
        /// <summary>
        /// Prefers the version in tool-version.json, which the update script writes after a swap,
        /// then the assembly version, then the Version constant.
        /// </summary>
        private static string LocalVersion()
        {
            try
            {
                string path = Net35.Combine(Application.StartupPath, "tool-version.json");
                if (File.Exists(path)) { string v = JsonHelper.Match(File.ReadAllText(path, Encoding.UTF8), "\"version\"\\s*:\\s*\"([^\"]+)\""); if (!Net35.IsWhite(v)) return v; }
            }
            catch { }
            // GetEntryAssembly can be null when no managed entry point started the process, hence
            // the fallback.
            System.Reflection.Assembly assembly = System.Reflection.Assembly.GetEntryAssembly() ?? System.Reflection.Assembly.GetExecutingAssembly();
            return assembly.GetName().Version == null ? Version : assembly.GetName().Version.ToString();
        }
        /// <summary>
        /// Returns true only when the manifest gives a hash and the running executable's SHA-256
        /// matches it, ignoring case and surrounding spaces. A match suppresses the update even if
        /// the version numbers say it is newer.
        /// </summary>
        private static bool IsSelfLatest(ToolUpdate update)
        {
            if (update == null || Net35.IsWhite(update.Sha256)) return false;
            try
            {
                string path = Application.ExecutablePath;
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
                string current = Sha256Of(path);
                return !Net35.IsWhite(current) && string.Equals(current, update.Sha256.Trim(), StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }
        /// <summary>
        /// FileShare.ReadWrite | Delete lets it open the running executable or a file another
        /// handle holds. Any failure returns null, which callers treat as "no match".
        /// </summary>
        private static string Sha256Of(string path)
        {
            try { using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) using (SHA256 sha = SHA256.Create()) return Util.Hex(sha.ComputeHash(stream)); }
            catch { return null; }
        }
        /// <summary>
        /// Absolute http(s) URLs pass through unchanged. Relative ones are joined to BaseUrl with
        /// exactly one slash: "files/t.exe" and "/files/t.exe" both become
        /// &lt;site&gt;/files/t.exe. Without a BaseUrl the value is returned as given.
        /// </summary>
        private static string ResolveAbsolute(string u)
        {
            if (Net35.IsWhite(u)) return "";
            if (u.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || u.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return u;
            if (!string.IsNullOrEmpty(BaseUrl)) return BaseUrl.TrimEnd('/') + (u.StartsWith("/") ? u : "/" + u);
            return u;
        }
        /// <summary>
        /// Mandatory only changes the wording, title and icon of the prompt. Any answer other than
        /// Yes returns, and all errors are swallowed.
        /// </summary>
        public static void CheckUpdate(Form owner, OnlineData data)
        {
            try
            {
                if (data == null || data.Update == null || owner == null) return;
                if (IsSelfLatest(data.Update)) return;
                if (CompareVersion(data.Update.Version, LocalVersion()) <= 0) return;
                string notes = Net35.IsWhite(data.Update.ReleaseNotes) ? "" : "\n\n" + data.Update.ReleaseNotes;
                if (MessageBox.Show(owner, (data.Update.IsMandatory ? "检测到必须更新版本 " : "检测到新版本 ") + data.Update.Version + notes + "\n\n将自动下载新版本，下载完成后本工具会自动关闭并完成更新，稍后自动重新打开。",
                    data.Update.IsMandatory ? "重要更新提示" : "工具更新", MessageBoxButtons.YesNo, data.Update.IsMandatory ? MessageBoxIcon.Warning : MessageBoxIcon.Information) != DialogResult.Yes) return;
                ApplyUpdate(owner, data.Update);
            }
            catch { }
        }
        /// <summary>
        /// Runs on the caller's thread, so the form does not respond while the download lasts.
        /// </summary>
        private static void ApplyUpdate(Form owner, ToolUpdate update)
        {
            string currentExe = Application.ExecutablePath;
            string exeDir = Path.GetDirectoryName(currentExe) ?? Application.StartupPath;
            string tempDir = Net35.Combine(exeDir, "update-temp");
            string tempExe = "";
            try
            {
                Directory.CreateDirectory(tempDir);
                // The download goes to <exe name>.new.exe in update-temp beside the executable,
                // which the script later deletes as a whole.
                tempExe = Net35.Combine(tempDir, Path.GetFileNameWithoutExtension(currentExe) + ".new.exe");
                using (WebClient client = new WebClient()) { client.Headers.Add("User-Agent", "CalvotoBackup/" + Version); client.DownloadFile(ResolveAbsolute(update.DownloadUrl), tempExe); }
                byte[] head = new byte[2];
                // The first two bytes must be "MZ", the header of a Windows executable. The stream
                // is closed before File.Delete because FileShare does not include Delete here.
                using (FileStream fs = new FileStream(tempExe, FileMode.Open, FileAccess.Read)) { if (fs.Read(head, 0, 2) != 2 || head[0] != 0x4D || head[1] != 0x5A) { fs.Close(); try { File.Delete(tempExe); } catch { } throw new InvalidDataException("下载的文件不是有效的可执行程序。"); } }
                // The hash check runs only when the manifest supplies a hash. A mismatch deletes
                // the download, so the catch below reports a failed download rather than a manual
                // update.
                if (!Net35.IsWhite(update.Sha256))
                {
                    string downloaded = Sha256Of(tempExe);
                    if (Net35.IsWhite(downloaded) || !string.Equals(downloaded, update.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        try { File.Delete(tempExe); } catch { }
                        throw new InvalidDataException("下载的文件校验失败（SHA-256 不一致）。");
                    }
                }
                string oldExe = currentExe + ".backup";
                // PowerShell single-quoted strings escape a quote by doubling it, so each embedded
                // path and value is passed through Replace("'", "''").
                string q = "'";
                // The script waits up to 60 s for this process ID to exit and renames the old exe
                // to .backup. It then copies the new one in, records the new version in
                // tool-version.json, and tries up to three starts 2 s apart before removing the
                // backup and temp folder. On error, the backup is copied back only if the exe is
                // gone.
                string script = Net35.Join(Environment.NewLine, new[] {
                    "$ErrorActionPreference = 'Stop'", "$exe = " + q + currentExe.Replace("'", "''") + q, "$new = " + q + tempExe.Replace("'", "''") + q, "$backup = " + q + oldExe.Replace("'", "''") + q,
                    "try {", "    $proc = Get-Process -Id " + Process.GetCurrentProcess().Id + " -ErrorAction SilentlyContinue", "    if ($proc) { $proc | Wait-Process -Timeout 60 -ErrorAction SilentlyContinue }",
                    "    if (Test-Path -LiteralPath $backup) { Remove-Item -LiteralPath $backup -Force -ErrorAction SilentlyContinue }", "    Rename-Item -LiteralPath $exe -NewName " + q + Path.GetFileName(oldExe).Replace("'", "''") + q + " -Force",
                    "    Copy-Item -LiteralPath $new -Destination $exe -Force", "    $vf = Join-Path (Split-Path -Parent $exe) 'tool-version.json'", "    Set-Content -LiteralPath $vf -Value " + q + "{ \"slug\": \"official.sync-backup\", \"version\": \"" + (update.Version ?? "").Replace("'", "''") + "\" }" + q + " -Encoding ASCII -ErrorAction SilentlyContinue",
                    "    $started = $false", "    for ($i = 1; $i -le 3 -and -not $started; $i++) {", "        try { Start-Process -FilePath $exe -WorkingDirectory " + q + exeDir.Replace("'", "''") + q + " -ErrorAction Stop; $started = $true }", "        catch { Start-Sleep -Seconds 2 }", "    }", "    Start-Sleep -Seconds 2",
                    "    Remove-Item -LiteralPath $backup -Force -ErrorAction SilentlyContinue", "    Remove-Item -LiteralPath " + q + tempDir.Replace("'", "''") + q + " -Recurse -Force -ErrorAction SilentlyContinue", "}",
                    "catch {", "    if (-not (Test-Path -LiteralPath $exe) -and (Test-Path -LiteralPath $backup)) {", "        try { Copy-Item -LiteralPath $backup -Destination $exe -Force -ErrorAction Stop } catch { }", "    }", "}"
                });
                // Written with a BOM so Windows PowerShell reads non-ASCII paths as UTF-8.
                string scriptPath = Net35.Combine(tempDir, "apply-update.ps1"); File.WriteAllText(scriptPath, script, new UTF8Encoding(true));
                // Application.Exit right after the launch lets the script's Wait-Process see this
                // process end. If exiting takes longer than 60 s, the rename fails and the
                // script's catch runs.
                Process.Start(new ProcessStartInfo { FileName = "powershell.exe", Arguments = "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + scriptPath + "\"", CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, UseShellExecute = false });
                Application.Exit();
            }
            catch (Exception ex)
            {
                // When the file is still on disk, the user gets the manual-update message and
                // Explorer opens with that file selected; otherwise the tool reports a failed
                // download and keeps running.
                if (!string.IsNullOrEmpty(tempExe) && File.Exists(tempExe)) { MessageBox.Show(owner, "自动更新不可用，已打开下载目录，请关闭工具后手动替换。\n\n原因：" + ex.Message, "手动更新", MessageBoxButtons.OK, MessageBoxIcon.Information); Process.Start("explorer.exe", "/select,\"" + tempExe + "\""); }
                else MessageBox.Show(owner, "更新包下载失败，当前工具可继续使用。\n" + ex.Message, "下载失败", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        /// <summary>
        /// Returns a new 760×100 bitmap that the caller owns and must dispose.
        /// </summary>
        public static Image CreateOfflineAdImage()
        {
            Bitmap image = new Bitmap(760, 100);
            using (Graphics g = Graphics.FromImage(image))
            {
                g.Clear(Color.FromArgb(30, 64, 175));
                using (Font title = Net35.UIFont(18f, FontStyle.Bold), small = Net35.UIFont(9f))
                using (Brush white = new SolidBrush(Color.White), yellowBrush = new SolidBrush(Color.FromArgb(254, 240, 138)))
                {
                    g.DrawString("赤月网络科技有限公司", title, white, 24, 16);
                    g.DrawString("备份工具 · www.vendor-home.example", small, yellowBrush, 27, 58);
                }
            }
            return image;
        }
        /// <summary>
        /// Picks an image on a background thread in order: the downloaded URL, a banner file beside
        /// the exe, an embedded resource, then the drawn offline ad. Each source is copied into a
        /// new Bitmap so no stream or file stays open. The result is handed to the UI thread with
        /// BeginInvoke.
        /// </summary>
        public static void LoadImageAsync(string url, PictureBox target)
        {
            Thread thread = new Thread(() =>
            {
                Image image = null;
                try
                {
                    // 1) 优先用服务器下发的广告图
                    if (!Net35.IsWhite(url)) { try { using (WebClient client = new TimeoutWebClient()) { client.Headers.Add("User-Agent", "CalvotoBackup/" + Version); using (MemoryStream stream = new MemoryStream(client.DownloadData(url))) using (Image loaded = Image.FromStream(stream)) image = new Bitmap(loaded); } } catch { image = null; } }
                    // 2) 本地/离线横幅：应用目录下的「默认横幅.png」
                    if (image == null) { string bannerPath = Net35.Combine(Application.StartupPath, "默认横幅.png"); if (File.Exists(bannerPath)) { try { using (Image loaded = Image.FromFile(bannerPath)) image = new Bitmap(loaded); } catch { image = null; } } }
                    // 3) 应用内嵌的横幅资源
                    if (image == null) { try { using (Stream embedded = OpenEmbeddedBanner()) { if (embedded != null) using (Image loaded = Image.FromStream(embedded)) image = new Bitmap(loaded); } } catch { image = null; } }
                    // 4) 全部失败时绘制离线图文广告，避免出现空白
                    if (image == null) image = CreateOfflineAdImage();
                }
                catch { if (image == null) image = CreateOfflineAdImage(); }
                // The previous image is disposed before it is replaced. If the control is
                // disposed, or BeginInvoke throws (for example when no handle exists yet), the new
                // image is disposed instead of leaking.
                if (target != null && !target.IsDisposed) { try { target.BeginInvoke((Action)delegate { try { if (target.Image != null) target.Image.Dispose(); target.Image = image; target.Visible = true; } catch { try { image.Dispose(); } catch { } } }); } catch { try { image.Dispose(); } catch { } } }
                else { try { image.Dispose(); } catch { } }
            });
            // A background thread does not keep the process alive after the UI exits.
            thread.IsBackground = true;
            thread.Start();
        }
        /// <summary>从应用内嵌的横幅资源读取图片（无网络、无外部文件时的离线回退）。</summary>
        private static Stream OpenEmbeddedBanner()
        {
            try
            {
                // Resource names carry a namespace and folder prefix, so the banner is found by
                // suffix. The first match wins, and the caller must dispose the returned stream.
                System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
                string[] names = asm.GetManifestResourceNames();
                foreach (string name in names)
                {
                    if (name.EndsWith(".DefaultBanner.png", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".默认横幅.png", StringComparison.OrdinalIgnoreCase))
                        return asm.GetManifestResourceStream(name);
                }
            }
            catch { }
            return null;
        }
    }
    /// <summary>
    /// Supplies About texts that are resolved lazily once per process. ResolveOnce uses a
    /// double-checked lock, so every property getter returns values from that single read.
    /// </summary>
    internal static class AppTitle
    {
        public const string DefaultVersion = "1.1";
        public const string DefaultWebsite = "www.vendor-home.example";
        public const string DefaultContact = "QQ: 123456";
        public const string ToolName = "备份工具";
        private static readonly object SyncRoot = new object();
        private static string _version;
        private static string _website;
        private static string _title;
        private static string _content;
        private static string _copyright;
        private static string _contact;
        /// <summary>
        /// Once true, the cached fields are never read again from disk during this process.
        /// </summary>
        private static bool _resolved;
        /// <summary>将历史域名强制替换为当前官网域名，防止缓存或服务器下发的错域名被展示。</summary>
        public static string SanitizeDomain(string value)
        {
            // Blank input is returned unchanged, not trimmed.
            if (Net35.IsWhite(value)) return value;
            string v = value.Trim();
            // Values that contain either legacy "gj." subdomain are returned trimmed but otherwise
            // unchanged.
            if (v.IndexOf("gj.legacy-one.example", StringComparison.OrdinalIgnoreCase) >= 0 || v.IndexOf("gj.legacy-two.example", StringComparison.OrdinalIgnoreCase) >= 0) return v;
            v = ReplaceIgnoreCase(v, "www.legacy-one.example", DefaultWebsite);
            v = ReplaceIgnoreCase(v, "www.legacy-two.example", DefaultWebsite);
            v = ReplaceIgnoreCase(v, "legacy-one.example", "vendor-home.example");
            v = ReplaceIgnoreCase(v, "legacy-two.example", "vendor-home.example");
            return v;
        }
        /// <summary>
        /// The search restarts from the start after each replacement, so newValue must not contain
        /// oldValue and oldValue must not be empty, or the loop never ends. The four calls above
        /// meet this.
        /// </summary>
        private static string ReplaceIgnoreCase(string input, string oldValue, string newValue)
        {
            int idx;
            while ((idx = input.IndexOf(oldValue, StringComparison.OrdinalIgnoreCase)) >= 0) input = input.Remove(idx, oldValue.Length).Insert(idx, newValue);
            return input;
        }
        private static string CachePath { get { return Net35.Combine(Application.StartupPath, "online-bootstrap.json"); } }
        /// <summary>
        /// Counts braces from just after the opening "{" of "about" until depth returns to 0;
        /// braces inside string values are counted too. Unbalanced input gives "".
        /// </summary>
        private static string ExtractAboutObject(string json)
        {
            Match m = Regex.Match(json, "\"about\"\\s*:\\s*\\{", RegexOptions.Singleline);
            if (!m.Success) return "";
            int depth = 1, i = m.Index + m.Length;
            for (; i < json.Length && depth > 0; i++) { if (json[i] == '{') depth++; else if (json[i] == '}') depth--; }
            if (depth != 0) return "";
            // The result starts at the "about" key rather than at the brace. The regexes in
            // ResolveOnce search inside it, so a key with the same name in a nested object can
            // also match.
            return json.Substring(m.Index, i - m.Index);
        }
        private static void ResolveOnce()
        {
            if (_resolved) return;
            lock (SyncRoot)
            {
                if (_resolved) return;
                // These defaults stay in effect for any field the cache lacks, or when reading or
                // parsing fails.
                string version = DefaultVersion;
                string website = DefaultWebsite;
                string title = ToolName + " · 快捷工具包";
                string content = "";
                string copyright = "赤月网络 www.vendor-home.example";
                string contact = DefaultContact;
                try
                {
                    if (File.Exists(CachePath))
                    {
                        string cached = File.ReadAllText(CachePath, Encoding.UTF8);
                        string about = ExtractAboutObject(cached);
                        if (!string.IsNullOrEmpty(about))
                        {
                            string t = JsonHelper.Match(about, "\"title\"\\s*:\\s*\"([^\"]+)\"");
                            string v = JsonHelper.Match(about, "\"version\"\\s*:\\s*\"([^\"]+)\"");
                            string c = JsonHelper.Match(about, "\"content\"\\s*:\\s*\"([^\"]+)\"");
                            string cp = JsonHelper.Match(about, "\"copyright\"\\s*:\\s*\"([^\"]+)\"");
                            string w = JsonHelper.Match(about, "\"website\"\\s*:\\s*\"([^\"]+)\"");
                            string ct = JsonHelper.Match(about, "\"contact\"\\s*:\\s*\"([^\"]+)\"");
                            if (!Net35.IsWhite(t)) title = t;
                            if (!Net35.IsWhite(v))
                            {
                                // Shortened to major.minor for display: "v1.2.3" becomes "1.2",
                                // and "2" stays "2".
                                string raw = v.Trim().TrimStart('v', 'V');
                                if (raw.Length > 0)
                                {
                                    string[] parts = raw.Split('.');
                                    version = parts.Length >= 2 ? parts[0] + "." + parts[1] : raw;
                                }
                            }
                            if (!Net35.IsWhite(c)) content = c;
                            // A value that becomes blank after sanitising keeps the default.
                            if (!Net35.IsWhite(cp)) { string sanitized = SanitizeDomain(cp); if (!Net35.IsWhite(sanitized)) copyright = sanitized; }
                            if (!Net35.IsWhite(w)) { string sanitized = SanitizeDomain(w); if (!Net35.IsWhite(sanitized)) website = sanitized; }
                            if (!Net35.IsWhite(ct)) { string sanitized = SanitizeDomain(ct); if (!Net35.IsWhite(sanitized)) contact = sanitized; }
                        }
                    }
                }
                catch { }
                // Fields are assigned even after a failure, so no getter ever returns null.
                _version = version;
                _website = website;
                _title = title;
                _content = content;
                _copyright = copyright;
                _contact = contact;
                // Set last, so a reader outside the lock never sees the flag before the fields.
                _resolved = true;
            }
        }
        public static string Version { get { ResolveOnce(); return _version; } }
        public static string Website { get { ResolveOnce(); return _website; } }
        public static string Title { get { ResolveOnce(); return _title; } }
        public static string Content { get { ResolveOnce(); return _content; } }
        public static string Copyright { get { ResolveOnce(); return _copyright; } }
        public static string Contact { get { ResolveOnce(); return _contact; } }
        /// <summary>
        /// For example, Header("X") gives "X v1.2 官网:" followed by Website.
        /// </summary>
        public static string Header(string toolName) { return toolName + " v" + Version + " 官网:" + Website; }
    }
    internal static class AboutDialog
    {
        /// <summary>
        /// Builds a fixed-size modal dialog whose rows are placed by a running y offset. When the
        /// contact is blank its row is skipped, and everything below moves up 26 pixels.
        /// </summary>
        public static void Show(Form owner, Color accent, string mode)
        {
            Form form = new Form();
            form.Text = "关于 - " + AppTitle.ToolName + (string.IsNullOrEmpty(mode) ? "" : " " + mode);
            form.ClientSize = new Size(460, 400);
            form.StartPosition = FormStartPosition.CenterParent;
            form.Font = Net35.UIFont(9f);
            form.BackColor = Color.White;
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.MaximizeBox = false;
            form.MinimizeBox = false;
            try
            {
                // The icon is optional; a missing or unreadable file keeps the default icon.
                string icoPath = Net35.Combine(Application.StartupPath, "自动备份工具.ico");
                if (File.Exists(icoPath)) form.Icon = new Icon(icoPath);
            }
            catch { }

            int y = 15;
            Label title = new Label();
            title.Text = AppTitle.Title;
            title.SetBounds(15, y, 420, 28);
            title.Font = Net35.UIFont(14f, FontStyle.Bold);
            title.ForeColor = accent;
            form.Controls.Add(title);
            y += 38;

            Label v = new Label();
            v.Text = "版本：" + AppTitle.Version;
            v.SetBounds(15, y, 420, 22);
            v.ForeColor = Color.FromArgb(71, 85, 105);
            form.Controls.Add(v);
            y += 26;

            Label cp = new Label();
            cp.Text = AppTitle.Copyright;
            cp.SetBounds(15, y, 420, 22);
            cp.ForeColor = Color.FromArgb(71, 85, 105);
            form.Controls.Add(cp);
            y += 26;

            Label w = new Label();
            w.Text = "官网：" + AppTitle.Website;
            w.SetBounds(15, y, 420, 22);
            w.ForeColor = Color.FromArgb(71, 85, 105);
            form.Controls.Add(w);
            y += 26;

            if (!Net35.IsWhite(AppTitle.Contact))
            {
                Label ct = new Label();
                ct.Text = AppTitle.Contact;
                ct.SetBounds(15, y, 420, 22);
                ct.ForeColor = Color.FromArgb(71, 85, 105);
                form.Controls.Add(ct);
                y += 26;
            }
            y += 10;

            Label sep = new Label();
            // The separator is set to height 1 by SetBounds and then to 2 so the Fixed3D border
            // shows as a line.
            sep.SetBounds(15, y, 420, 1);
            sep.BorderStyle = BorderStyle.Fixed3D;
            sep.Height = 2;
            form.Controls.Add(sep);
            y += 15;

            Label statementTitle = new Label();
            statementTitle.Text = "免责声明：";
            statementTitle.SetBounds(15, y, 420, 22);
            statementTitle.Font = Net35.UIFont(10f, FontStyle.Bold);
            statementTitle.ForeColor = Color.FromArgb(220, 38, 38);
            form.Controls.Add(statementTitle);
            y += 26;

            TextBox statement = new TextBox();
            statement.SetBounds(15, y, 425, 96);
            statement.Multiline = true;
            statement.ReadOnly = true;
            statement.BorderStyle = BorderStyle.None;
            statement.BackColor = Color.White;
            statement.ForeColor = Color.FromArgb(100, 116, 139);
            statement.Font = Net35.UIFont(8.5f);
            statement.Text = "1. 本软件仅供合法用途，禁止用于任何违反法律法规的活动。\r\n2. 使用本软件即表示您同意自行承担所有风险，开发者不承担\r\n   因使用本软件产生的任何直接或间接损失。\r\n3. 文件同步功能会覆盖旧文件，请确保重要数据已备份。\r\n4. 本软件版权归赤月网络科技有限公司所有。";
            form.Controls.Add(statement);
            // 108 is the text box height of 96 plus a 12-pixel gap before the button.
            y += 108;

            Button ok = new Button();
            ok.Text = "确定";
            ok.SetBounds(180, y, 90, 30);
            ok.FlatStyle = FlatStyle.Flat;
            ok.FlatAppearance.BorderColor = Color.FromArgb(148, 163, 184);
            ok.Click += delegate { form.Close(); };
            form.Controls.Add(ok);
            form.AcceptButton = ok;
            // A form shown with ShowDialog is not disposed when it closes, so the using block
            // disposes it after the dialog returns.
            using (form) form.ShowDialog(owner);
        }
    }
}
