/*
 * Tests for the update check and the rules update against a manifest served by a local
 * HttpListener. Each check runs UpdateEngine in a fresh AppDomain whose config file names the
 * manifest URL, and its results come back as a dictionary of plain values. The tests change _body
 * between checks to steer the answer, and the rules test snapshots and restores the rules folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

namespace CleanLite.Tests
{
    [Collection("Rules")]
    public class UpdateTests
    {
        /// <summary>
        /// The test thread writes this and the server thread reads it on each request; volatile
        /// makes each new manifest visible to the next request.
        /// </summary>
        private volatile string _body;

        // Serves _body on a free 127.0.0.1 port and returns the manifest address.
        private string Serve(out HttpListener listener)
        {
            // Port 0 makes the OS pick a free port, which is released again for the HttpListener.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string prefix = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            HttpListener server = listener = new HttpListener();
            server.Prefixes.Add(prefix);
            server.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        // Every request, whatever its path, gets the current _body with the
                        // default 200 status.
                        HttpListenerContext ctx = server.GetContext();
                        byte[] b = Encoding.UTF8.GetBytes(_body);
                        ctx.Response.OutputStream.Write(b, 0, b.Length);
                        ctx.Response.Close();
                    }
                }
                catch { } // the listener was stopped
            }) { IsBackground = true }.Start();
            return prefix + "version.json";
        }

        // UpdateEngine reads VersionUrl from its AppDomain's config file, which is read once per domain
        // (the test host has read its own already): each check runs in a new domain whose config file
        // points at url. With apply, ApplyRulesUpdate follows on the manifest.
        private static Dictionary<string, object> Check(string url, bool apply = false)
        {
            string cfg = Path.GetTempFileName();
            File.WriteAllText(cfg, "<configuration><appSettings><add key=\"VersionUrl\" value=\"" + url + "\" /></appSettings></configuration>");
            // Sharing ApplicationBase lets the new domain load the same assemblies and rules
            // folder as the test host.
            AppDomain d = AppDomain.CreateDomain("update", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = cfg });
            try
            {
                // The flag travels as domain data because the callback uses no local variables, so
                // no closure object has to be passed into the other domain.
                d.SetData("apply", apply);
                d.DoCallBack(() =>
                {
                    var engine = new UpdateEngine();
                    UpdateCheckResult res = engine.CheckForUpdates();
                    // Only booleans and strings go in, so the dictionary can cross back to the
                    // test domain; Junk is true when the manifest carries junk_rules.
                    var r = new Dictionary<string, object> { ["Success"] = res.Success, ["Error"] = res.ErrorMessage, ["NewApp"] = res.HasNewApp, ["NewRules"] = res.HasNewRules,
                        ["LocalApp"] = res.LocalAppVersion, ["LocalRules"] = res.LocalRulesVersion, ["Junk"] = res.Manifest?.junk_rules != null };
                    int files;
                    string message;
                    if ((bool)AppDomain.CurrentDomain.GetData("apply"))
                    {
                        r["Applied"] = engine.ApplyRulesUpdate(res.Manifest, out files, out message);
                        r["Files"] = files;
                    }
                    AppDomain.CurrentDomain.SetData("r", r);
                });
                // The result is read before the finally block unloads the domain.
                return (Dictionary<string, object>)d.GetData("r");
            }
            finally
            {
                AppDomain.Unload(d);
                File.Delete(cfg);
            }
        }

        [Fact]
        public void CheckForUpdatesComparesManifestWithLocalVersions()
        {
            HttpListener listener;
            string url = Serve(out listener);
            try
            {
                // Versions far above any local one must report both kinds of update and the junk
                // rules.
                _body = "{\"appVersion\":\"999.0\",\"rulesVersion\":\"999.0\",\"exeUrl\":\"http://127.0.0.1/new.zip\",\"junk_rules\":{\"rules\":[]}}";
                var r = Check(url);
                Assert.True((bool)r["Success"], (string)r["Error"]);
                Assert.True((bool)r["NewApp"] && (bool)r["NewRules"] && (bool)r["Junk"]);

                // Echoing the local versions back must report nothing new, and without junk_rules
                // Junk is false.
                _body = "{\"appVersion\":\"" + r["LocalApp"] + "\",\"rulesVersion\":\"" + r["LocalRules"] + "\"}";
                r = Check(url);
                Assert.True((bool)r["Success"], (string)r["Error"]);
                Assert.False((bool)r["NewApp"] || (bool)r["NewRules"] || (bool)r["Junk"]);

                _body = "{not json";
                r = Check(url);
                Assert.False((bool)r["Success"]);
                Assert.False(string.IsNullOrEmpty((string)r["Error"]));

                // Stopping the listener makes the request fail and covers the network error path;
                // Close in finally still runs.
                listener.Stop();
                r = Check(url);
                Assert.False((bool)r["Success"]);
                Assert.False(string.IsNullOrEmpty((string)r["Error"]));
            }
            finally
            {
                listener.Close();
            }
        }

        [Fact]
        public void ApplyRulesUpdateWritesOnlyTheCarriedSetsAndTheVersion()
        {
            // This is the rules folder next to the test assemblies, the same one the new domains
            // see through ApplicationBase.
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "rules");
            string[] files = { "junk_rules.json", "rogue_rules.json", "software_store.json", "user_rules.json", "rules_version.txt" };
            Func<string, byte[]> read = f => File.Exists(Path.Combine(dir, f)) ? File.ReadAllBytes(Path.Combine(dir, f)) : null;
            var before = new Dictionary<string, byte[]>();
            // null marks a file that didn't exist, so cleanup deletes it rather than restoring it.
            foreach (string f in files) before[f] = read(f);
            HttpListener listener;
            string url = Serve(out listener);
            try
            {
                string userRules = "{\"customRogueApps\":[\"mine\"],\"trustedApps\":[]}";
                // A user rules file with real content checks that applying an update leaves it
                // untouched.
                File.WriteAllText(Path.Combine(dir, "user_rules.json"), userRules);
                // The junk set is the shipped one, so tests that scan at the same time see the same rules.
                string junk = File.ReadAllText(Path.Combine(dir, "junk_rules.json"));
                // appVersion 0.1 keeps the app itself from counting as new; only junk_rules is
                // carried.
                _body = "{\"appVersion\":\"0.1\",\"rulesVersion\":\"999.1\",\"junk_rules\":" + junk + "}";
                var r = Check(url, true);
                Assert.True((bool)r["Success"] && (bool)r["NewRules"], (string)r["Error"]);
                Assert.True((bool)r["Applied"]);
                // Files counts the rule files written: 1 for the single set carried.
                Assert.Equal(1, r["Files"]);
                var ser = new JavaScriptSerializer();
                // The junk file must equal the set re-serialized by JavaScriptSerializer, not the
                // served text byte for byte.
                Assert.Equal(ser.Serialize(ser.Deserialize<JunkRuleConfig>(junk)), File.ReadAllText(Path.Combine(dir, "junk_rules.json")));
                Assert.Equal(before["rogue_rules.json"], read("rogue_rules.json"));
                Assert.Equal(before["software_store.json"], read("software_store.json"));
                Assert.Equal(userRules, File.ReadAllText(Path.Combine(dir, "user_rules.json")));

                // rules_version.txt now holds 999.1, so a second check of the same manifest
                // reports no new rules.
                r = Check(url);
                Assert.Equal("999.1", r["LocalRules"]);
                Assert.False((bool)r["NewRules"]);
            }
            finally
            {
                listener.Close();
                // Each file gets its original bytes back, or is deleted if it didn't exist before.
                foreach (string f in files)
                {
                    if (before[f] != null) File.WriteAllBytes(Path.Combine(dir, f), before[f]);
                    else File.Delete(Path.Combine(dir, f));
                }
            }
        }
    }
}
