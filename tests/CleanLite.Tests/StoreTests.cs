/*
 * Tests for the software store. They match catalog keywords against installed-app names from the
 * per-user Uninstall registry key, check the shipped catalog, resolve an installer link by
 * scraping a download page with a fallback, and download with size and cancellation checks. A
 * small HttpListener site on a loopback port serves fixed bytes per path, so scraping and
 * downloading work without outside network access.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace CleanLite.Tests
{
    [Collection("Rules")]
    public class StoreTests
    {
        /// <summary>
        /// A per-user Uninstall entry that the installed-apps check sees; DeleteSubKeyTree with
        /// false removes it without throwing if it is already gone.
        /// </summary>
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\CleanLiteStoreTest";

        [Fact]
        public void CheckInstalledStatusMatchesKeywordsAgainstInstalledApps()
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(UninstallKey))
            {
                k.SetValue("DisplayName", "StoreTestZed Player 2.1 (x64)");
            }
            try
            {
                // The first keyword fails and the second, in lower case, matches the start of the
                // display name, so any one matching keyword is enough and case doesn't matter.
                var found = new OfficialAppItem { name = "Zed", matchInstalledKeywords = new List<string> { "nothing-like-it", "storetestzed player" } };
                var missing = new OfficialAppItem { name = "Other", matchInstalledKeywords = new List<string> { "StoreTestNoSuchApp" } };
                // An empty keyword would match every name; it must be skipped.
                var emptyKw = new OfficialAppItem { name = "Empty", matchInstalledKeywords = new List<string> { "" } };
                // With no keyword list set, the app must end as not installed without an
                // exception.
                var noKw = new OfficialAppItem { name = "None" };
                var catalog = new List<OfficialAppItem> { found, missing, emptyKw, noKw };

                // CheckInstalledStatus sets IsInstalled, StatusChecked and ActionStatus on each
                // catalog entry in place, using the SoftwareManagerEngine passed in.
                new SoftwareStoreEngine().CheckInstalledStatus(catalog, new SoftwareManagerEngine());

                Assert.True(found.IsInstalled);
                Assert.Equal("已安装", found.ActionStatus);
                foreach (var a in new[] { missing, emptyKw, noKw })
                {
                    Assert.True(a.StatusChecked);
                    Assert.False(a.IsInstalled, a.name);
                    Assert.Equal("未安装", a.ActionStatus);
                }
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
            }
        }

        [Fact]
        public void ShippedCatalogCoversThePageCategoriesWithWorkingPatterns()
        {
            List<OfficialAppItem> catalog = new SoftwareStoreEngine().LoadCatalog();
            Assert.True(catalog.Count >= 10, "catalog has " + catalog.Count);
            // Every category on the store page must have at least one entry.
            foreach (string cat in new[] { "实用工具", "浏览器", "聊天办公", "输入法", "影音图像", "安全与系统" })
                Assert.Contains(catalog, a => a.category == cat);
            foreach (OfficialAppItem a in catalog)
            {
                // The page pattern must at least match the installer link the catalog knows.
                if (!string.IsNullOrEmpty(a.directDownloadUrl))
                    Assert.True(Regex.IsMatch(a.directDownloadUrl, a.directUrlPattern, RegexOptions.IgnoreCase), a.id);
                // An entry without keywords could never show as installed.
                Assert.NotEmpty(a.matchInstalledKeywords);
            }
        }

        [Fact]
        public void ResolveScrapesTheInstallerLinkOrFallsBack()
        {
            using (var server = new TestSite())
            {
                // The page holds a relative href for x64 and an absolute one for arm64, so both
                // kinds of link are exercised.
                server.Files["/dl/page.html"] = Encoding.UTF8.GetBytes("<a href=\"files/zed-2.1-x64.exe\">x64</a> <a href=\"" + server.Root + "abs/zed-2.1-arm64.exe\">arm</a>");
                var engine = new SoftwareStoreEngine();
                string explain;

                var relative = new OfficialAppItem { name = "Zed", downloadPageUrl = server.Root + "dl/page.html", directUrlPattern = @"files/zed-[\d.]+-x64\.exe", directDownloadUrl = server.Root + "direct.exe" };
                // A relative match is resolved against the page URL: dl/page.html with
                // files/zed-2.1-x64.exe gives dl/files/zed-2.1-x64.exe, and explain reports that
                // the link was scraped.
                Assert.Equal(server.Root + "dl/files/zed-2.1-x64.exe", engine.ResolveOfficialDownloadUrl(relative, out explain));
                Assert.Contains("抓取", explain);

                // This pattern includes the scheme, so the absolute link is returned as it stands.
                var absolute = new OfficialAppItem { name = "Zed", downloadPageUrl = server.Root + "dl/page.html", directUrlPattern = @"http://[^""]+-arm64\.exe" };
                Assert.Equal(server.Root + "abs/zed-2.1-arm64.exe", engine.ResolveOfficialDownloadUrl(absolute, out explain));

                // No match on the page (or a page that is missing) falls back to the direct link.
                var noMatch = new OfficialAppItem { name = "Zed", downloadPageUrl = server.Root + "dl/page.html", directUrlPattern = @"nomatch\.exe", directDownloadUrl = server.Root + "direct.exe" };
                Assert.Equal(server.Root + "direct.exe", engine.ResolveOfficialDownloadUrl(noMatch, out explain));
                // gone.html isn't in Files, so the site answers 404.
                var missingPage = new OfficialAppItem { name = "Zed", downloadPageUrl = server.Root + "gone.html", directUrlPattern = @"x", directDownloadUrl = server.Root + "direct.exe" };
                Assert.Equal(server.Root + "direct.exe", engine.ResolveOfficialDownloadUrl(missingPage, out explain));

                // With no match and no direct link the result is an empty string, and explain
                // points the user to Winget.
                noMatch.directDownloadUrl = "";
                Assert.Equal("", engine.ResolveOfficialDownloadUrl(noMatch, out explain));
                Assert.Contains("Winget", explain);
            }
        }

        [Fact]
        public void DownloadKeepsInstallersAndRefusesSmallOrCancelled()
        {
            using (var server = new TestSite())
            {
                // 200 KiB passes the size check and 2000 bytes fails it, so the minimum lies
                // somewhere between the two.
                server.Files["/files/zed-setup.exe"] = new byte[200 * 1024];
                server.Files["/files/tiny.exe"] = new byte[2000];
                var engine = new SoftwareStoreEngine();
                var app = new OfficialAppItem { id = "zedtest", name = "Zed" };
                string path, error;

                Assert.True(engine.DownloadFromOfficial(app, server.Root + "files/zed-setup.exe", CancellationToken.None, null, out path, out error), error);
                try
                {
                    // The installer is kept under DownloadDir with the file name taken from the
                    // URL path.
                    Assert.Equal(Path.Combine(SoftwareStoreEngine.DownloadDir, "zed-setup.exe"), path);
                    Assert.Equal(200 * 1024, new FileInfo(path).Length);
                }
                finally { File.Delete(path); }

                Assert.False(engine.DownloadFromOfficial(app, server.Root + "files/tiny.exe", CancellationToken.None, null, out path, out error));
                Assert.Contains("体积异常", error);
                // The refused download must leave no .downloading partial file behind.
                Assert.False(File.Exists(Path.Combine(SoftwareStoreEngine.DownloadDir, "tiny.exe.downloading")));

                var cts = new CancellationTokenSource();
                // With a token cancelled before the call, the download fails with the cancel
                // message and leaves no zed-setup.exe file or partial file.
                cts.Cancel();
                Assert.False(engine.DownloadFromOfficial(app, server.Root + "files/zed-setup.exe", cts.Token, null, out path, out error));
                Assert.Equal("已取消下载", error);
                Assert.Empty(Directory.GetFiles(SoftwareStoreEngine.DownloadDir, "zed-setup.exe*"));
            }
        }

        // Serves Files by path from an HttpListener on 127.0.0.1; other paths answer 404.
        private sealed class TestSite : IDisposable
        {
            public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
            public readonly string Root;
            private readonly HttpListener _listener = new HttpListener();

            public TestSite()
            {
                // Binding port 0 lets the OS choose a free port; the probe is stopped so
                // HttpListener can take that port.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                Root = "http://127.0.0.1:" + port + "/";
                _listener.Prefixes.Add(Root);
                _listener.Start();
                // A background thread can't keep the test process alive after the tests finish.
                new Thread(Serve) { IsBackground = true }.Start();
            }

            private void Serve()
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext ctx;
                    // GetContext throws once Dispose closes the listener, which ends the thread.
                    try { ctx = _listener.GetContext(); } catch { return; }
                    byte[] body;
                    // Lookup uses the absolute path, which starts with "/", hence keys such as
                    // "/dl/page.html".
                    if (Files.TryGetValue(ctx.Request.Url.AbsolutePath, out body))
                    {
                        ctx.Response.ContentLength64 = body.Length;
                        // Write errors, such as a client that has already disconnected, are
                        // ignored so the loop keeps serving.
                        try { ctx.Response.OutputStream.Write(body, 0, body.Length); } catch { }
                    }
                    else ctx.Response.StatusCode = 404;
                    try { ctx.Response.Close(); } catch { }
                }
            }

            public void Dispose() { _listener.Close(); }
        }
    }
}
