using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;
using static WelsaRio.Tests.App;

namespace WelsaRio.Tests
{
    /// <summary>The feed and the installer, served from an HttpListener on this machine.</summary>
    public class UpdateTests : IWebRequestCreate
    {
        static readonly List<string> asked = new List<string>();
        static string feed = "{}";
        static readonly int port;

        static UpdateTests() {
            // Port 0 makes the system pick a free port. The TCP listener is stopped so
            // HttpListener can bind that port.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start(); port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() => {
                while (true) {
                    var c = listener.GetContext();
                    lock (asked) asked.Add(c.Request.Url.PathAndQuery);
                    // Paths ending in .json get the current feed. Every other path gets the
                    // installer body.
                    byte[] body = Encoding.UTF8.GetBytes(c.Request.Url.AbsolutePath.EndsWith(".json") ? feed : "installer");
                    c.Response.OutputStream.Write(body, 0, body.Length);
                    c.Response.Close();
                }
            }) { IsBackground = true }.Start();
            // Requests to either host go to the local listener with their path and query kept.
            WebRequest.RegisterPrefix("https://site.example/", new UpdateTests());
            WebRequest.RegisterPrefix("https://downloads.example/", new UpdateTests());
        }

        public WebRequest Create(Uri uri) { return WebRequest.Create("http://127.0.0.1:" + port + uri.PathAndQuery); }

        static string[] Run(string served, Func<string[], bool> done) {
            // Clearing here makes each run see only its own requests.
            lock (asked) { asked.Clear(); feed = served; }
            using (var form = Show()) {
                Func<string[]> seen = () => { lock (asked) return asked.ToArray(); };
                Pump(() => done(seen()));
                // Another second of pumping catches late requests and checks that the form stays
                // open.
                Pump(() => false, 1000);
                Assert.False(form.IsDisposed);
                return seen();
            }
        }

        [Fact]
        public void NewerVersionWithARefusedSignatureIsNotInstalled() {
            string sig = Convert.ToBase64String(new byte[384]);
            var seen = Run("{\"version\":\"9.9.9\",\"sig\":\"" + sig + "\"}", s => s.Any(p => p.StartsWith("/apps/")));
            Assert.Contains("/apps/JW-Vault-Setup.exe?v=9.9.9", seen);
            // A refused signature leaves no updates folder behind.
            Assert.False(Directory.Exists(Folder(Environment.SpecialFolder.LocalApplicationData, "JW Vault", "updates")));
        }

        [Fact]
        public void VersionThatIsNotNewerAsksForNoInstaller() {
            var seen = Run("{\"version\":\"1.0.0\",\"sig\":\"AAAA\"}", s => s.Length > 0);
            // Only the feed is requested, with a "t" query.
            Assert.StartsWith("/updates/apps/app.json?t=", Assert.Single(seen));
        }

        [Fact]
        public void DevUrlAsksForNoFeed() {
            // The same as the default start page: MainForm reads it once for that, at its first use.
            Environment.SetEnvironmentVariable("WELSARIO_DEV_URL", "https://site.example/");
            // No request is expected, so done never returns true.
            try { Assert.Empty(Run("{}", s => false)); }
            finally { Environment.SetEnvironmentVariable("WELSARIO_DEV_URL", null); }
        }
    }
}
