using System;
using System.IO;
using System.Linq;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Xunit;
using static WelsaRio.Tests.App;

namespace WelsaRio.Tests
{
    /// <summary>The page's extension requests, posted from its start page.</summary>
    public class ExtensionTests : IDisposable
    {
        /// <summary>
        /// Status fields when no copy is installed; the bundled version is 1.0.0.
        /// </summary>
        const string Nothing = "\"installed\":null,\"edition\":null,\"bundled\":\"1.0.0\"";
        /// <summary>
        /// Status fields once the bundled copy is installed.
        /// </summary>
        const string Bundled = "\"installed\":\"1.0.0\",\"edition\":\"lite\",\"bundled\":\"1.0.0\"";
        static readonly string Adobe = Folder(Environment.SpecialFolder.ApplicationData, "Adobe");
        static readonly string Dest = Path.Combine(Adobe, "CEP", "extensions", "com.welsario.presetapplicator");
        readonly MainForm form;
        readonly CoreWebView2 core;

        public ExtensionTests() {
            // Each test starts with no Adobe folder and no Adobe key, so status begins as Nothing
            // with "ae" false. Passing false lets the key deletion pass when the key is absent.
            if (Directory.Exists(Adobe)) Directory.Delete(Adobe, true);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Adobe", false);
            form = Show();
            core = Core(form);
        }

        public void Dispose() { form.Dispose(); }

        /// <summary>The reply that the page received, or null where none came.</summary>
        string Post(object message, string source = "https://site.example/") {
            // Counting first means a message with no reply returns null, not an earlier reply.
            int before = core.PageReceived.Count;
            core.PagePostsMessage(source, message);
            return core.PageReceived.Count > before ? core.PageReceived.Last() : null;
        }

        /// <summary>
        /// Writes an edition.js with the given version and edition, plus an empty old.js. old.js
        /// only survives if install leaves the folder as it was.
        /// </summary>
        static void Installed(string version, string edition, string dir = null) {
            Directory.CreateDirectory(dir ?? Dest);
            File.WriteAllText(Path.Combine(dir ?? Dest, "edition.js"), "var VERSION = \"" + version + "\";\nvar EDITION = \"" + edition + "\";\n");
            File.WriteAllText(Path.Combine(dir ?? Dest, "old.js"), "");
        }

        [Fact]
        public void StatusReportsTheBundleAndAfterEffects() {
            Assert.Equal("{\"type\":\"ext\"," + Nothing + ",\"ae\":false,\"error\":null}", Post("ext-status"));
            Directory.CreateDirectory(Path.Combine(Adobe, "After Effects"));
            Assert.Contains("\"ae\":true", Post("ext-status"));
        }

        [Fact]
        public void InstallCopiesTheBundleAndSetsTheDebugKeys() {
            // A copy under the ".lite" folder name must be gone after install.
            Installed("0.5.0", "lite", Dest + ".lite");
            Assert.Contains(Bundled + ",\"ae\":false,\"error\":null", Post("ext-install"));
            Assert.True(File.Exists(Path.Combine(Dest, "edition.js")));
            Assert.False(Directory.Exists(Dest + ".lite"));
            // Every CSXS key from 8 through 14 gets PlayerDebugMode "1".
            for (int v = 8; v <= 14; v++)
                Assert.Equal("1", Registry.GetValue(@"HKEY_CURRENT_USER\Software\Adobe\CSXS." + v, "PlayerDebugMode", null));
        }

        [Fact]
        public void InstallReplacesOnlyAnOlderLiteInstall() {
            // An older lite copy is replaced. A newer lite copy or any pro copy is kept and
            // reported as installed.
            Installed("0.9.0", "lite");
            Assert.Contains(Bundled, Post("ext-install"));
            Assert.False(File.Exists(Path.Combine(Dest, "old.js")));
            Installed("2.0.0", "lite");
            Assert.Contains("\"installed\":\"2.0.0\",\"edition\":\"lite\"", Post("ext-install"));
            Installed("0.1.0", "pro");
            Assert.Contains("\"installed\":\"0.1.0\",\"edition\":\"pro\"", Post("ext-install"));
            // A version written as "2" makes install report an error, and the copy stays
            // installed.
            Installed("2", "lite");
            Assert.DoesNotContain("\"error\":null", Post("ext-install"));
            Assert.Contains("\"installed\":\"2\"", Post("ext-status"));
        }

        [Fact]
        public void RemoveDeletesTheInstalledCopy() {
            Post("ext-install");
            Assert.Contains(Nothing + ",\"ae\":false,\"error\":null", Post("ext-remove"));
            Assert.False(Directory.Exists(Dest));
            // Removing when nothing is installed still reports no error.
            Assert.EndsWith("\"error\":null}", Post("ext-remove"));
        }

        [Fact]
        public void OtherMessagesGetNoReply() {
            // Only string messages with a known name, from the site's origin, get a reply.
            Assert.Null(Post("ext-status", "https://elsewhere.example/"));
            Assert.Null(Post("ext-install", "data:text/html,<p>x</p>"));
            Assert.Null(Post(42));
            Assert.Null(Post("ext-reinstall"));
        }
    }
}
