using System;
using System.IO;
using System.Windows.Forms;
using ShortcutToolkit.Tools.BackupTool;
using Xunit;

namespace BackupTool.Tests
{
    public class OnlineServiceTests
    {
        // Load reads online-services.json and tool-version.json beside the program and keeps
        // online-bootstrap.json there; the manifest is a file of the test's own.
        static OnlineService.OnlineData Load(string manifest)
        {
            // The manifest lives in a new folder and is reached as a file URI.
            string dir = Loopback.NewDir(), api = Path.Combine(dir, "api");
            Directory.CreateDirectory(api);
            File.WriteAllText(Path.Combine(api, "manifest.json"), manifest);
            string[] beside = { "online-services.json", "tool-version.json", "online-bootstrap.json" };
            try
            {
                File.WriteAllText(Path.Combine(Application.StartupPath, beside[0]), "{ \"manifest_url\": \"" + new Uri(Path.Combine(api, "manifest.json")).AbsoluteUri + "\" }");
                File.WriteAllText(Path.Combine(Application.StartupPath, beside[1]), "{ \"version\": \"1.1\" }");
                var data = OnlineService.Load();
                // Load keeps the exact text it read in online-bootstrap.json.
                Assert.Equal(manifest, File.ReadAllText(Path.Combine(Application.StartupPath, beside[2])));
                return data;
            }
            finally { foreach (string f in beside) File.Delete(Path.Combine(Application.StartupPath, f)); }
        }

        [Fact]
        public void LoadReadsTheManifest()
        {
            // The text ad placed "banner" becomes "title：summary" and the "center" image ad gives
            // the image fields. Only the sync-backup slug counts. 1.2.0 is above the written 1.1,
            // so a notice appears; "mandatory" sets IsMandatory.
            var d = Load(@"{ ""ads"": [
                { ""image_url"": ""http://ads/x.png"", ""link_url"": ""http://ads/x"", ""placement"": ""center"" },
                { ""title"": ""标题"", ""summary"": ""摘要"", ""link_url"": ""http://ads/t"", ""placement"": ""banner"" } ],
              ""contacts"": [ { ""type"": ""qq"", ""label"": ""QQ"", ""value"": ""42"", ""link_url"": ""http://qq"", ""qrcode_url"": ""http://qr"" } ],
              ""tools"": [ { ""slug"": ""other"", ""latest_version"": { ""version"": ""9.0"" } },
                { ""slug"": ""official.sync-backup"", ""latest_version"": { ""version"": ""1.2.0"", ""download_api_url"": ""/dl"", ""update_mode"": ""mandatory"", ""release_notes"": ""notes"", ""sha256"": ""ab"" } } ] }");
            Assert.Equal("标题：摘要", d.BannerText);
            Assert.Equal("http://ads/t", d.BannerLink);
            Assert.Equal("http://ads/x.png", d.ImageAdUrl);
            Assert.Equal("http://ads/x", d.ImageAdLink);
            Assert.Equal("42", Assert.Single(d.Contacts).Value);
            Assert.Equal("1.2.0", d.Update.Version);
            Assert.Equal("/dl", d.Update.DownloadUrl);
            Assert.True(d.Update.IsMandatory);
            Assert.Contains("1.2.0", d.VersionNotice);
        }

        [Fact]
        public void LoadFallsBackWhereTheManifestIsSilent()
        {
            // A text ad placed "center" is no banner; no contacts give the defaults; an equal
            // version gives no notice.
            var d = Load(@"{ ""ads"": [ { ""title"": ""居中"", ""placement"": ""center"" }, { ""image_url"": ""http://ads/y.png"", ""placement"": ""banner"" } ],
              ""contacts"": [],
              ""tools"": [ { ""slug"": ""official.sync-backup"", ""latest_version"": { ""version"": ""1.1"" } } ] }");
            // A text ad placed "center" leaves the banner at its default. An image ad with no
            // link_url gets a default link.
            Assert.Equal(OnlineService.DefaultAdText, d.BannerText);
            Assert.Equal("http://ads/y.png", d.ImageAdUrl);
            Assert.Equal("https://www.vendor-home.example", d.ImageAdLink);
            // An empty contacts array yields the defaults.
            Assert.Equal(OnlineService.DefaultContacts().Count, d.Contacts.Count);
            Assert.NotNull(d.Update);
            // The manifest version equals tool-version.json's 1.1, so Update exists but there is
            // no notice.
            Assert.Null(d.VersionNotice);
        }
    }
}
