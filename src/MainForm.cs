/*
 * Hosts one site in a WebView2 window and keeps navigation on that site's scheme and host. Other
 * http, https and mailto links go to the shell. After the first navigation starts, a background
 * check reads a version feed, downloads a newer installer, verifies its RSA signature against the
 * embedded public key, then runs the installer silently and closes. Pages on the site post text
 * messages to install, remove or query a bundled extension folder in the per-user extensions
 * directory, and each handled message gets a JSON status reply. Failures in the updater, icon,
 * title-bar and launcher paths are swallowed.
 */
using System;
using System.IO;
using System.Net;
using System.Drawing;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace WelsaRio
{
    /// <summary>
    /// Beyond the WebView2 control, all state is static readonly and set once at type load. If
    /// WELSARIO_DEV_URL holds something that is not an absolute URI, the Uri constructor throws
    /// during that initialization, before Main runs.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// The return value is an HRESULT, where zero means success, and DarkTitleBar relies on
        /// that.
        /// </summary>
        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        // The only site users ever load.
        static readonly string Home = Environment.GetEnvironmentVariable("WELSARIO_DEV_URL") ?? "https://site.example/";
        /// <summary>
        /// Worked out once at startup, so a dev URL set through WELSARIO_DEV_URL moves the allowed
        /// host along with the start page.
        /// </summary>
        static readonly string SiteHost = new Uri(Home).Host;
        // The start page's scheme, worked out once in the same way.
        static readonly string SiteScheme = new Uri(Home).Scheme;
        /// <summary>
        /// The same folder name is used under the app's extension folder and under the per-user
        /// destination, so source and destination paths stay paired.
        /// </summary>
        private const string ExtId = "com.welsario.presetapplicator";

        // The auto-updater. app.json = {"version":"X.Y.Z","sig":"<base64 PKCS1v1.5/SHA256 RSA signature
        // over UTF8("X.Y.Z:" + exeBytes)>"}. KeyModulus/KeyExponent = the public half of the signing key.
        private const string UpdateFeed = "https://site.example/updates/apps/app.json";
        /// <summary>
        /// CheckForUpdate appends ?v= and the feed version, giving each release its own URL.
        /// </summary>
        private const string UpdateFile = "https://downloads.example/apps/JW-Vault-Setup.exe";
        /// <summary>
        /// Imported as RSAParameters.Modulus. Replacing the signing key means changing this and
        /// KeyExponent together, or every check fails and no update is applied.
        /// </summary>
        private const string KeyModulus = "l8IQBB5IJgXB25vR1E18p4t+BgUQ/Ib+Xl7DhImww5i6FgKgFvk+FbM1HNw7gpg0WCwhjiC23/KHCZD5Bel0x86diH8WfAKoor2Rceb1nl3uLZ34Hof8LNrZV9zFiX/+Vpv/yDULQx7e7OkHF8mov/eTrWkteDfeoPHrSNFbUL7RXanY8bWre/+Egy5LAvVl+COJqPJolSn8mf0whFJwSW81k5nPPgimwVzD5bcUXpqndxXlTp6qr8N5mmLI0lVXU6VqEoAAgIA2w9kH4MpKuupJnrmbw0aBinqBC36ylSjjwtQQIg2KDY31Gj/7F8afm74WQnOb8kouAqzEmgxtuM1/KHu4WZBD6INGoJinqQn7sSF5ZTBgYQgxEUhaPaFGNLsVxz56A/IRFjbMvZRI/HcKRIfDyu/6//JRnbxAKzpEAOj3FfS9N/0P3tCq3XRCykoB9rJdI6ujg4+ArSV/XpL/HgfEXr2Dm7WJ4roI0+iVYoBPfw7F47X2bAodUHAZ";
        private const string KeyExponent = "AQAB";
        readonly WebView2 web = new WebView2();

        /// <summary>
        /// The WinForms UI thread, which also hosts WebView2, must run in a single-threaded
        /// apartment.
        /// </summary>
        [STAThread]
        static void Main() {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Blocks until the form closes, so Close in Start or CheckForUpdate ends the program.
            Application.Run(new MainForm());
        }

        public MainForm() {
            Text = "JW Vault";
            // If the icon can't be extracted, the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            BackColor = Color.FromArgb(5, 5, 7);
            StartPosition = FormStartPosition.CenterScreen;
            // On a 1920x1040 work area this yields 1320x860. On a 1366x728 area it yields
            // 1286x668, leaving margins of 80 and 60 pixels.
            Size = new Size(Math.Min(1320, Screen.PrimaryScreen.WorkingArea.Width - 80), Math.Min(860, Screen.PrimaryScreen.WorkingArea.Height - 60));
            MinimumSize = new Size(420, 520);
            web.Dock = DockStyle.Fill;
            // Matching the form's BackColor keeps the area the same dark color until the page
            // paints.
            web.DefaultBackgroundColor = Color.FromArgb(5, 5, 7);
            // Uninstalling deletes the program folder, so keep WebView2's cache out of it.
            web.CreationProperties = new CoreWebView2CreationProperties {
                UserDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JW Vault", "WebView2")
            };
            Controls.Add(web);
            // Start is deferred to Load, so the control is already on the form when initialization
            // begins.
            Load += (s, e) => Start();
            // HandleCreated fires whenever the handle is created, so a recreated window gets the
            // title-bar attribute again.
            HandleCreated += (s, e) => DarkTitleBar();
        }

        async void Start() {
            // CreationProperties are read during this call, which is why the cache folder is set
            // in the constructor beforehand.
            try { await web.EnsureCoreWebView2Async(); }
            catch (Exception) {
                // Missing WebView2 Runtime — point them at Microsoft's official download.
                var ask = MessageBox.Show(this, "JW Vault needs the Microsoft Edge WebView2 Runtime, which isn't installed on this PC.\n\nOpen Microsoft's download page now?",
                    "JW Vault", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                if (ask == DialogResult.Yes) OpenOutside("https://developer.microsoft.com/microsoft-edge/webview2/");
                Close(); return;
            }
            var core = web.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            // The engine's default agent string is kept and a token is appended, which the site
            // can detect.
            core.Settings.UserAgent = core.Settings.UserAgent + " WelsaRioApp/1.0";
            // Every popup is suppressed. On-site targets load in the same view, and the rest go
            // through OpenOutside's filter.
            core.NewWindowRequested += (s, e) => { e.Handled = true; if (IsOurs(e.Uri)) core.Navigate(e.Uri); else OpenOutside(e.Uri); };
            // The handlers are attached before the first Navigate, so even the start page passes
            // this check.
            core.NavigationStarting += (s, e) => { if (!IsOurs(e.Uri)) { e.Cancel = true; OpenOutside(e.Uri); } };
            core.DocumentTitleChanged += (s, e) => Text = string.IsNullOrEmpty(core.DocumentTitle) ? "JW Vault" : core.DocumentTitle;
            core.WebMessageReceived += OnMessage;
            core.Navigate(Home);
            // Not awaited, so the page loads while the update check runs. It starts after core
            // exists because the banner runs script in it.
            CheckForUpdate();
        }

        // Silent auto-update: poll the signed feed; on a newer version, download the installer, verify the RSA
        // signature, run the installer silently and close. Any failure is silent; the next launch retries.
        async void CheckForUpdate() {
            try {
                // With a dev URL set, no update is attempted.
                if (Environment.GetEnvironmentVariable("WELSARIO_DEV_URL") != null) return;
                // The OR adds TLS 1.2 to the process-wide set without removing protocols already
                // enabled.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                string feed;
                // The tick count makes each request a distinct URL, and with the no-cache header
                // this keeps caches from serving an old feed.
                using (var wc = new WebClient()) { wc.Headers["Cache-Control"] = "no-cache"; feed = await wc.DownloadStringTaskAsync(UpdateFeed + "?t=" + DateTime.UtcNow.Ticks); }
                // Regexes read the feed: the version must be exactly three numeric parts and the
                // signature only base64 characters. A missing field gives an empty string.
                string ver = Regex.Match(feed, "\"version\"\\s*:\\s*\"([0-9]+\\.[0-9]+\\.[0-9]+)\"").Groups[1].Value;
                string sig = Regex.Match(feed, "\"sig\"\\s*:\\s*\"([A-Za-z0-9+/=]+)\"").Groups[1].Value;
                if (ver == "" || sig == "") return;
                var cur = Assembly.GetExecutingAssembly().GetName().Version;
                if (new Version(ver + ".0") <= cur) return;                        // not newer
                byte[] exe;
                using (WebClient wc = new WebClient()) exe = await wc.DownloadDataTaskAsync(UpdateFile + "?v=" + ver);
                // The payload is UTF8 of "ver:" followed by the exe bytes. For 1.2.3 the prefix
                // "1.2.3:" is 6 bytes.
                byte[] payload = new byte[Encoding.UTF8.GetByteCount(ver + ":") + exe.Length];
                // ver.Length + 1 characters is exact because ver holds only ASCII digits and dots,
                // one byte each. The returned count is where the exe copy starts.
                int off = Encoding.UTF8.GetBytes(ver + ":", 0, ver.Length + 1, payload, 0);
                Buffer.BlockCopy(exe, 0, payload, off, exe.Length);
                using (var rsa = new RSACng()) {
                    rsa.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String(KeyModulus), Exponent = Convert.FromBase64String(KeyExponent) });
                    // A mismatch returns before anything is written to disk. A malformed sig
                    // throws in FromBase64String and ends in the outer catch.
                    if (!rsa.VerifyData(payload, Convert.FromBase64String(sig), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) return;
                }
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JW Vault", "updates");
                // Clearing the folder first leaves only this version's installer in it.
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                Directory.CreateDirectory(dir);
                string exePath = Path.Combine(dir, "JW-Vault-Setup-" + ver + ".exe");
                File.WriteAllBytes(exePath, exe);
                // The banner is best effort, so a page that can't run script doesn't stop the
                // update.
                try { await web.CoreWebView2.ExecuteScriptAsync(UpdateBanner(ver)); } catch { }
                // Gives the banner time to be seen before the window closes.
                await Task.Delay(2500);
                Process.Start(new ProcessStartInfo(exePath, "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART") { UseShellExecute = false });
                Close();
            } catch { }                                                    // no network / bad feed / locked file: retry next launch
        }

        // Bottom banner JS injected into the loaded page while the updater runs.
        static string UpdateBanner(string ver) {
            return "(function(){var d=document.createElement('div');d.textContent='Updating JW Vault to v" + ver
                + "\\u2026 it reopens in a few seconds';d.style.cssText='position:fixed;left:50%;bottom:24px;transform:translateX(-50%);"
                + "z-index:99999;padding:12px 18px;border-radius:14px;background:#101017;color:#f5f5f7;border:1px solid rgba(140,120,255,.5);"
                + "font:600 13px Inter,system-ui,sans-serif;box-shadow:0 10px 40px rgba(0,0,0,.5)';document.body.appendChild(d);})();";
        }

        /// <summary>
        /// about, data and blob count as on-site. Otherwise the scheme must match exactly and the
        /// host case-insensitively. Port and path are not compared, so every port of the host is
        /// allowed.
        /// </summary>
        static bool IsOurs(string url) {
            Uri u;
            if (!Uri.TryCreate(url, UriKind.Absolute, out u)) return false;
            if (u.Scheme == "about" || u.Scheme == "data" || u.Scheme == "blob") return true;
            return u.Scheme == SiteScheme && string.Equals(u.Host, SiteHost, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only http, https and mailto reach the shell, so file paths and other schemes are
        /// dropped. AbsoluteUri passes the normalized form.
        /// </summary>
        static void OpenOutside(string url) {
            Uri u;
            if (!Uri.TryCreate(url, UriKind.Absolute, out u)) return;
            if (u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeHttp && u.Scheme != "mailto") return;
            try { Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); } catch { }
        }

        // ---- extension installer (copy, version-gated — never downgrades a newer install) ----
        void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e) {
            // Messages from frames or pages off the site, or from about, data and blob pages, are ignored.
            if (!IsOurs(e.Source) || new Uri(e.Source).Scheme != SiteScheme) return;
            string msg;
            // Non-string messages make TryGetWebMessageAsString throw, and those are ignored with
            // no reply.
            try { msg = e.TryGetWebMessageAsString(); } catch { return; }
            string err = null;
            try {
                // Unknown text returns without a reply, while ext-status falls through to the
                // reply with nothing changed. An install or remove failure still replies, carrying
                // the exception message as error.
                if (msg == "ext-install") InstallExtension();
                else if (msg == "ext-remove") RemoveExtension();
                else if (msg != "ext-status") return;
            } catch (Exception ex) { err = ex.Message; }
            // The values are read after the action, so installed and edition reflect the folder as
            // it now is. An example reply is
            // {"type":"ext","installed":"1.4.0","edition":"pro","bundled":"1.5.0","ae":true,"error":null}.
            web.CoreWebView2.PostWebMessageAsJson("{\"type\":\"ext\",\"installed\":" + Json(ExtensionVersion(ExtDest()))
                + ",\"edition\":" + Json(InstalledEdition(ExtDest())) + ",\"bundled\":" + Json(ExtensionVersion(ExtSource()))
                + ",\"ae\":" + (AfterEffectsFound() ? "true" : "false") + ",\"error\":" + Json(err) + "}");
        }

        static string Json(string s) {
            if (s == null) return "null";
            // Backslashes are escaped before quotes so the added escapes aren't doubled, and line
            // breaks become spaces.
            return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", " ").Replace("\n", " ") + "\"";
        }

        static string ExtSource() { return Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "extension", ExtId); }
        /// <summary>
        /// This is the per-user roaming extensions folder, which InstallExtension fills and
        /// RemoveExtension deletes.
        /// </summary>
        static string ExtDest() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Adobe", "CEP", "extensions", ExtId); }

        static string EditionFile(string dir, string pattern) {
            try {
                // A missing folder or file, or any read failure, yields null, which callers treat
                // as not installed or no edition.
                var m = Regex.Match(File.ReadAllText(Path.Combine(dir, "edition.js")), pattern);
                return m.Success ? m.Groups[1].Value : null;
            } catch { return null; }
        }
        static string ExtensionVersion(string dir) { return EditionFile(dir, "var VERSION = \"([0-9.]+)\""); }
        // edition.js tells which edition (lite or pro) is installed.
        static string InstalledEdition(string dir) { return EditionFile(dir, "var EDITION = \"(lite|pro)\""); }

        static bool AfterEffectsFound() {
            // The settings folder is checked first. The literal Program Files path covers a 32-bit
            // process, where ProgramFiles resolves to the x86 folder.
            if (Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Adobe", "After Effects"))) return true;
            foreach (var pf in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"C:\Program Files" }) {
                // A missing vendor folder throws, and the catch moves on to the next candidate.
                try { if (Directory.GetDirectories(Path.Combine(pf, "Adobe"), "Adobe After Effects*").Length > 0) return true; } catch { }
            }
            return false;
        }

        static void InstallExtension() {
            // Copy the bundled build whenever the installed copy isn't already a pro build and is missing or older.
            string src = ExtSource(), dest = ExtDest();
            string srcVer = ExtensionVersion(src), dstVer = ExtensionVersion(dest);
            // With no bundled version nothing can be installed, so this message reaches the page
            // as the error.
            if (srcVer == null) throw new Exception("The extension files are missing from the app folder. Reinstall JW Vault.");
            string staleLite = Path.Combine(Path.GetDirectoryName(dest), ExtId + ".lite");
            // The .lite sibling is removed on every install call, whatever edition is present.
            if (Directory.Exists(staleLite)) Directory.Delete(staleLite, true);               // old Lite folder
            // A pro install is never overwritten, even by a newer bundled build.
            if (InstalledEdition(dest) != "pro") {
                // With 1.2.0 installed and 1.10.0 bundled, Version compares numerically, so 1.2 <
                // 1.10 and the copy proceeds.
                if (dstVer == null || new Version(dstVer) < new Version(srcVer)) {
                    // Deleting first drops files the new build no longer ships, since CopyDir only
                    // adds and overwrites.
                    if (Directory.Exists(dest)) Directory.Delete(dest, true);
                    CopyDir(src, dest);
                }
            }
            // The string 1 is written under CSXS.8 through CSXS.14 on every install call, even
            // when no copy was needed.
            for (int v = 8; v <= 14; v++)
                using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Adobe\CSXS." + v))
                    k.SetValue("PlayerDebugMode", "1", Microsoft.Win32.RegistryValueKind.String);
        }

        /// <summary>
        /// Only the main destination is removed. The .lite sibling and the registry values stay.
        /// </summary>
        static void RemoveExtension() { string d = ExtDest(); if (Directory.Exists(d)) Directory.Delete(d, true); }

        /// <summary>
        /// Copies recursively and overwrites same-named files, but never removes extra files in the
        /// target.
        /// </summary>
        static void CopyDir(string from, string to) {
            Directory.CreateDirectory(to);
            foreach (string f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)), true);
            foreach (string d in Directory.GetDirectories(from)) CopyDir(d, Path.Combine(to, Path.GetFileName(d)));
        }

        void DarkTitleBar() {
            try {
                int on = 1;
                // Attribute 20 is tried first, and only a nonzero HRESULT leads to a retry with
                // 19. Interop failures are ignored and the default title bar stays.
                if (DwmSetWindowAttribute(Handle, 20, ref on, 4) != 0) DwmSetWindowAttribute(Handle, 19, ref on, 4);
            } catch { }
        }
    }
}
