using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static WelsaRio.Tests.App;

namespace WelsaRio.Tests
{
    public class ViewTests
    {
        [Fact]
        public void StartShowsTheSiteWithTheAppsSettings() {
            using (var form = Show()) {
                var core = Core(form);
                Assert.Equal("JW Vault", form.Text);
                Assert.Equal(Home, View(form).Source);
                Assert.False(core.Settings.AreDevToolsEnabled);
                Assert.False(core.Settings.IsStatusBarEnabled);
                Assert.EndsWith(" WelsaRioApp/1.0", core.Settings.UserAgent);
                // The WebView2 profile folder sits under LocalApplicationData.
                Assert.True(Directory.Exists(Folder(Environment.SpecialFolder.LocalApplicationData, "JW Vault", "WebView2")));
            }
        }

        [Fact]
        public void NavigationStaysOnTheSite() {
            using (var form = Show()) {
                var core = Core(form);
                // Another host and plain http both leave the view on Home.
                core.Navigate("https://elsewhere.example/page");
                core.Navigate("http://site.example/page");
                Assert.Equal(Home, View(form).Source);
                // A window opened to the site loads in the same view. One opened to another host
                // is ignored.
                core.PageOpensWindow("https://site.example/presets");
                core.PageOpensWindow("https://elsewhere.example/");
                Assert.Equal(new Uri("https://site.example/presets"), View(form).Source);
            }
        }

        [Fact]
        public void WindowFollowsThePageTitle() {
            using (var form = Show()) {
                Core(form).PageSetsTitle("Presets");
                Assert.Equal("Presets", form.Text);
                // An empty title falls back to the app name.
                Core(form).PageSetsTitle("");
                Assert.Equal("JW Vault", form.Text);
            }
        }

        [Fact]
        public void MissingRuntimeOffersTheDownloadAndNoCloses() {
            // A file where the WebView2 folder's parent should be makes the folder impossible.
            string blocker = Folder(Environment.SpecialFolder.LocalApplicationData, "JW Vault");
            // The folder is deleted so a file can take its name.
            if (Directory.Exists(blocker)) Directory.Delete(blocker, true);
            File.WriteAllText(blocker, "");
            string[] buttons = null;
            // This timer ticks inside the message loop while the box is up. It finds the box by
            // title, not counting the main form, records its buttons, then clicks No.
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) => {
                var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !(f is MainForm) && f.Text == "JW Vault");
                if (box == null) return;
                timer.Stop();
                buttons = box.Controls.OfType<Button>().Select(b => b.Text).ToArray();
                box.Controls.OfType<Button>().First(b => b.Text == "No").PerformClick();
            };
            try {
                timer.Start();
                var form = Show();
                // Choosing No must close the main form.
                Pump(() => form.IsDisposed);
                Assert.Equal(new[] { "Yes", "No" }, buttons);
                Assert.True(form.IsDisposed);
            } finally { timer.Dispose(); File.Delete(blocker); }
        }
    }
}
