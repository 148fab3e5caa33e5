/*
 * Covers Store: URL normalizing, Load's clamps and defaults, a Save then Load round trip and the
 * deployment server from server.txt. Store reads GALVARIA_HOME once, when the type is first
 * touched, so a module initializer points it at a temp folder before any test runs; after
 * each test the settings go back to plain defaults and the file is removed.
 */
using System;
using System.IO;
using Xunit;

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// The C# compiler recognizes [ModuleInitializer] by this full name, so declaring it here lets
    /// the attribute compile on a framework that does not ship it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    sealed class ModuleInitializerAttribute : Attribute { }
}

namespace Galvaria.Tests
{
    static class TestHome
    {
        /// <summary>
        /// Runs when the test assembly loads, before any test touches Store, so Store's one-time
        /// read of GALVARIA_HOME already sees this folder.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Set()
        {
            // A fixed folder under temp, shared by every run; CreateDirectory does nothing if it
            // already exists.
            var dir = Path.Combine(Path.GetTempPath(), "galvaria-tests");
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("GALVARIA_HOME", dir);
        }
    }

    public class StoreTests : IDisposable
    {
        /// <summary>
        /// Test Save_ThenLoad finds this file directly under GALVARIA_HOME, so SettingsDir is that
        /// folder.
        /// </summary>
        static string SettingsFile => Path.Combine(Store.SettingsDir, "settings.json");

        static void Write(string json) { Directory.CreateDirectory(Store.SettingsDir); File.WriteAllText(SettingsFile, json); }

        public void Dispose()
        {
            // Loading "{}" resets Store.Current to plain defaults for the next test; only then is
            // the file deleted.
            Write("{}");
            Store.Load();
            File.Delete(SettingsFile);
        }

        [Fact]
        public void NormalizeUrl_AddsScheme_KeepsOriginOnly()
        {
            // Surrounding whitespace and the path are dropped, and localhost gets http.
            Assert.Equal("http://localhost:8080", Store.NormalizeUrl(" localhost:8080/api "));
            Assert.Equal("http://192.168.1.5", Store.NormalizeUrl("192.168.1.5"));
            // A named host without a scheme gets https, while localhost and a bare IP get http.
            Assert.Equal("https://pickup.example", Store.NormalizeUrl("pickup.example/path?q=1"));
            // The default port 443 is dropped for https.
            Assert.Equal("https://pickup.example", Store.NormalizeUrl("https://pickup.example:443/x"));
            // An explicit http scheme is kept, the scheme and host are lowercased, and a
            // non-default port stays.
            Assert.Equal("http://pickup.example:8443", Store.NormalizeUrl("HTTP://Pickup.Example:8443"));
            // A non-http scheme, a scheme with no host, blank input and null all give null.
            Assert.Null(Store.NormalizeUrl("ftp://pickup.example"));
            Assert.Null(Store.NormalizeUrl("https://"));
            Assert.Null(Store.NormalizeUrl("  "));
            Assert.Null(Store.NormalizeUrl(null));
        }

        [Fact]
        public void Load_ClampsAndDefaults()
        {
            // Every field is either out of range or null.
            Write("{\"Lang\":\"xx\",\"Paper\":57,\"LabelCopies\":9,\"Volume\":0,\"ServerUrl\":\"pickup.example/x\",\"Printer\":null,\"Token\":null,\"VenueId\":null}");
            Store.Load();
            var s = Store.Current;
            // An unknown language falls back to ru, paper 57 to 80, 9 label copies to 3 and volume
            // 0 to 1; the server URL is normalized, and nulls become "".
            Assert.Equal("ru", s.Lang);
            Assert.Equal(80, s.Paper);
            Assert.Equal(3, s.LabelCopies);
            Assert.Equal(1, s.Volume);
            Assert.Equal("https://pickup.example", s.ServerUrl);
            Assert.Equal(("", "", ""), (s.Printer, s.Token, s.VenueId));

            Write("{\"Lang\":\"uz\",\"Paper\":58}");
            Store.Load();
            Assert.Equal("uz", Store.Current.Lang);
            Assert.Equal(58, Store.Current.Paper);
            // Sound is missing from the file and defaults to true.
            Assert.True(Store.Current.Sound);

            // a broken file gives fresh defaults
            Write("{not json");
            // Unparseable JSON does not throw; Load starts over from defaults.
            Store.Load();
            Assert.Equal(80, Store.Current.Paper);
            Assert.Equal("ru", Store.Current.Lang);
        }

        [Fact]
        public void Save_ThenLoad_RoundTrips_AndRaisesChanged()
        {
            // Counts Changed events: after two saves and one load the count must be 2.
            int changed = 0;
            Action count = () => changed++;
            Store.Changed += count;
            try
            {
                var s = Store.Current;
                s.Lang = "uz"; s.Paper = 58; s.Bounds = new[] { 10, 20, 800, 600 };
                Store.Save();
                s.Printer = "XP-80"; s.LabelAuto = true;
                Store.Save(); // second save replaces the file
                // These edits come after the last save, so Load has to discard them.
                s.Printer = ""; s.Paper = 80; s.Lang = "ru";
                Store.Load();
                s = Store.Current;
                Assert.Equal(("uz", 58, "XP-80", true), (s.Lang, s.Paper, s.Printer, s.LabelAuto));
                Assert.Equal(new[] { 10, 20, 800, 600 }, s.Bounds);
                var home = Environment.GetEnvironmentVariable("GALVARIA_HOME");
                Assert.True(File.Exists(Path.Combine(home, "settings.json")));
                // No settings.json.tmp is left behind after saving.
                Assert.False(File.Exists(Path.Combine(home, "settings.json.tmp")));
                Assert.Equal(2, changed);
            }
            finally { Store.Changed -= count; }
        }

        [Fact]
        public void DefaultServer_ReadsServerTxt_SavedSettingWins()
        {
            // server.txt sits next to the test binaries, where Store looks for the deployment
            // default.
            var p = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "server.txt");
            try
            {
                // With no saved ServerUrl, Store.Server falls back to DefaultServer.
                Store.Current.ServerUrl = "";
                Assert.Equal("", Store.DefaultServer);
                // The file's contents are trimmed and normalized like user input; DefaultServer
                // reflects each rewrite, so it rereads the file on every access.
                File.WriteAllText(p, " pickup.example/desk\n");
                Assert.Equal("https://pickup.example", Store.DefaultServer);
                Assert.Equal("https://pickup.example", Store.Server);
                // A saved setting takes precedence over server.txt.
                Store.Current.ServerUrl = "http://localhost:5000";
                Assert.Equal("http://localhost:5000", Store.Server);
                // An unusable URL in the file gives "" rather than the raw text.
                File.WriteAllText(p, "ftp://nowhere");
                Assert.Equal("", Store.DefaultServer);
            }
            finally { File.Delete(p); }
        }
    }
}
