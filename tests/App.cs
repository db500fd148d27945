using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using WelsaRio;
using Xunit;

// The tests share the process's environment variables, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelsaRio.Tests
{
    static class App
    {
        public static readonly Uri Home = new Uri("https://site.example/");

        // Mono puts ApplicationData and LocalApplicationData under these.
        static App() {
            foreach (var name in new[] { "XDG_CONFIG_HOME", "XDG_DATA_HOME" }) {
                string dir = Path.Combine(Path.GetTempPath(), "jwvault-tests-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(dir);
                Environment.SetEnvironmentVariable(name, dir);
            }
        }

        public static string Folder(Environment.SpecialFolder folder, params string[] parts) {
            return Path.Combine(Environment.GetFolderPath(folder), Path.Combine(parts));
        }

        /// <summary>Creates the window and shows it, as Main does.</summary>
        public static MainForm Show() { var form = new MainForm(); form.Show(); return form; }

        public static WebView2 View(MainForm form) { return (WebView2)form.Controls[0]; }

        public static CoreWebView2 Core(MainForm form) { return View(form).CoreWebView2; }

        /// <summary>Runs the window's messages until done() holds or the time is up.</summary>
        public static void Pump(Func<bool> done, int milliseconds = 5000) {
            var until = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (!done() && DateTime.UtcNow < until) { Application.DoEvents(); Thread.Sleep(10); }
        }
    }
}
