/*
 * Keeps per-user settings in one JSON file, exposed through the static Store. Load should run
 * before Current is used: it reads the file, then clamps or defaults every value that has a fixed
 * range. Callers change Current and call Save, which writes through a temp file and raises
 * Changed. Around this sit helpers for the DPAPI-protected login token, the server address with
 * its deployment fallback, URL normalizing, generic JSON parsing and the Windows Run key used for
 * autostart.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace Galvaria
{
    /// <summary>
    /// JavaScriptSerializer fills these public fields by name, so keys missing from the saved file
    /// keep the initial values given here.
    /// </summary>
    public class AppSettings
    {
        public string ServerUrl = "";
        public string Lang = "";
        public string Token = "";      // DPAPI-encrypted
        public bool Remember = true;
        public string VenueId = "";
        public bool CloseToTray = true;
        public bool Maximized = true;
        public bool Fullscreen;
        public int[] Bounds;           // normal-state x,y,w,h
        public string Printer = "";
        public int Paper = 80;
        public bool TrayHintShown;
        public bool PrinterGuessed;    // first-run auto-pick done
        public int LabelCopies = 1;
        public bool LabelAuto;         // print pickup labels for new active orders
        public bool LabelQr;
        public bool LabelName = true;
        public bool LabelPrice = true;
        public bool Sound = true;
        public int Volume = 2;
        public bool SoundRepeat;
    }

    public static class Store
    {
        public const string Version = "1.4.0";
        public const string RunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
        public const string RunName = "Galvaria";

        /// <summary>
        /// Raises the serializer's length limit to 64 MB for settings and for any JSON passed
        /// through ParseJson and ToJson.
        /// </summary>
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 };
        public static AppSettings Current { get; private set; } = new AppSettings();

        // GALVARIA_HOME: own settings dir, so the test
        // instance can run next to a real install without touching its state
        static readonly string Home = Environment.GetEnvironmentVariable("GALVARIA_HOME");
        public static bool TestRun => Home != null;

        /// <summary>
        /// When GALVARIA_HOME is unset, settings live in a Galvaria folder under the user's roaming
        /// AppData.
        /// </summary>
        public static string SettingsDir => Home
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), RunName);
        static string SettingsFile => Path.Combine(SettingsDir, "settings.json");
        public static string AppDir => AppDomain.CurrentDomain.BaseDirectory;

        public static event Action Changed;

        public static void Load()
        {
            try
            {
                // A missing file keeps the defaults already in Current, while an unreadable or
                // malformed file is replaced by fresh defaults instead of failing startup.
                if (File.Exists(SettingsFile))
                    Current = Json.Deserialize<AppSettings>(File.ReadAllText(SettingsFile, Encoding.UTF8)) ?? new AppSettings();
            }
            catch { Current = new AppSettings(); }
            var s = Current;
            // Lang becomes ru or uz, and uz is picked only when the stored value is invalid and
            // the UI culture is Uzbek; Paper values other than 58 become 80, and LabelCopies and
            // Volume are clamped to 1..3, so a stored Volume of 7 loads as 3 and 0 loads as 1.
            if (s.Lang != "ru" && s.Lang != "uz")
                s.Lang = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "uz" ? "uz" : "ru";
            if (s.Paper != 58) s.Paper = 80;
            s.LabelCopies = Math.Max(1, Math.Min(3, s.LabelCopies));
            s.Volume = Math.Max(1, Math.Min(3, s.Volume));
            s.ServerUrl = NormalizeUrl(s.ServerUrl) ?? "";
            if (s.Printer == null) s.Printer = "";
            if (s.Token == null) s.Token = "";
            if (s.VenueId == null) s.VenueId = "";
        }

        public static void Save()
        {
            try
            {
                Directory.CreateDirectory(SettingsDir);
                // Writing a temp file and then swapping it in leaves the old settings intact if
                // the write fails partway; File.Replace needs an existing target, which is why the
                // first save uses Move.
                var tmp = SettingsFile + ".tmp";
                File.WriteAllText(tmp, Json.Serialize(Current), Encoding.UTF8);
                if (File.Exists(SettingsFile)) File.Replace(tmp, SettingsFile, null);
                else File.Move(tmp, SettingsFile);
            }
            catch { }
            // Errors are swallowed before this point, so listeners run even when nothing reached
            // disk.
            Changed?.Invoke();
        }

        // Token at rest is encrypted for the current Windows user
        public static string Token
        {
            // Returns the plain token decrypted with DPAPI for the current Windows user; an empty
            // value, bad Base64 or data protected under another account all yield the empty
            // string.
            get
            {
                var b64 = Current.Token;
                if (string.IsNullOrEmpty(b64)) return "";
                try
                {
                    var raw = System.Security.Cryptography.ProtectedData.Unprotect(
                        Convert.FromBase64String(b64), null,
                        System.Security.Cryptography.DataProtectionScope.CurrentUser);
                    return Encoding.UTF8.GetString(raw);
                }
                catch { return ""; }
            }
            set
            {
                try
                {
                    // Null or empty clears the stored token, and a failed Protect also clears it
                    // rather than keeping the old value.
                    Current.Token = string.IsNullOrEmpty(value) ? "" :
                        Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(
                            Encoding.UTF8.GetBytes(value), null,
                            System.Security.Cryptography.DataProtectionScope.CurrentUser));
                }
                catch { Current.Token = ""; }
            }
        }

        /// <summary>Server from server.txt next to the exe (deployment-set).</summary>
        public static string DefaultServer
        {
            get
            {
                try
                {
                    var p = Path.Combine(AppDir, "server.txt");
                    // An unusable address in server.txt normalizes to null and comes back as the
                    // empty string, the same as a missing file.
                    return File.Exists(p) ? NormalizeUrl(File.ReadAllText(p)) ?? "" : "";
                }
                catch { return ""; }
            }
        }

        /// <summary>Effective server: saved setting wins over the file default.</summary>
        public static string Server => !string.IsNullOrEmpty(Current.ServerUrl) ? Current.ServerUrl : DefaultServer;

        /// <summary>Normalizes a hand-typed address: adds scheme, strips path. Null if unusable.</summary>
        public static string NormalizeUrl(string raw)
        {
            var s = (raw ?? "").Trim();
            if (s.Length == 0) return null;
            // Without a scheme, localhost and addresses starting with 127., 192.168. or 10. get
            // http and everything else gets https; only http and https pass, and the result keeps
            // just scheme, host and any non-default port, so a typed path or query is dropped.
            if (s.IndexOf("://", StringComparison.Ordinal) < 0)
                s = (s.StartsWith("localhost", StringComparison.OrdinalIgnoreCase) ||
                     s.StartsWith("127.") || s.StartsWith("192.168.") || s.StartsWith("10.")
                        ? "http://" : "https://") + s;
            Uri u;
            if (!Uri.TryCreate(s, UriKind.Absolute, out u)) return null;
            if (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps) return null;
            if (string.IsNullOrEmpty(u.Host)) return null;
            return u.GetLeftPart(UriPartial.Authority); // origin only
        }

        /// <summary>
        /// JSON objects come back as Dictionary&lt;string, object&gt; and arrays as object[], the
        /// generic shapes JavaScriptSerializer produces.
        /// </summary>
        public static object ParseJson(string json) { return Json.DeserializeObject(json); }
        public static string ToJson(object value) { return Json.Serialize(value); }

        public static bool Autostart
        {
            get
            {
                try
                {
                    // Autostart reads as on only when the Run value exists and is a string; any
                    // registry error reads as off.
                    using (var k = Registry.CurrentUser.OpenSubKey(RunKey))
                        return k?.GetValue(RunName) is string;
                }
                catch { return false; }
            }
            set
            {
                try
                {
                    using (var k = Registry.CurrentUser.CreateSubKey(RunKey))
                    {
                        // The path is quoted so a location containing spaces is read as one
                        // program; DeleteValue is passed false so a missing value is not an error.
                        if (value) k.SetValue(RunName, "\"" + Assembly.GetExecutingAssembly().Location + "\"");
                        else k.DeleteValue(RunName, false);
                    }
                }
                catch { }
            }
        }
    }
}
