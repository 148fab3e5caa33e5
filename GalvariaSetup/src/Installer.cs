/*
 * Installs the desk app for the current Windows user, with no admin rights: the payload is the
 * folder the setup itself runs from, the desk app's build beside it, and its own files, the setup
 * included, are copied into the user's local programs folder, where the setup stays as the
 * uninstaller. Install and Uninstall run on a worker thread and report a share of the work and the
 * step's name; the window's labels read the same thresholds. Whatever goes wrong leaves as a
 * SetupException, whose Kind chooses the window's error text. The Run value is the one
 * Store.Autostart reads, and the saved language and settings folder are Store's own.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace Galvaria.Setup
{
    public enum Failure { Generic, NoPayload, Busy, Disk }

    public class SetupException : Exception
    {
        public readonly Failure Kind;

        public SetupException(Failure kind, Exception inner = null) : base(kind.ToString(), inner) { Kind = kind; }
    }

    public class InstallOptions
    {
        public bool DesktopIcon, Autostart;
        public string Lang;
    }

    /// <summary>Share runs from 0 to 1; Step is "close", "copy", "icons", "finish" or "remove".</summary>
    public class Progress
    {
        public double Share;
        public string Step;
    }

    public static class Installer
    {
        const string UninstallKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Galvaria";

        public static readonly string InstallDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Galvaria");

        /// <summary>Built together with the desk app, so this is the payload's version.</summary>
        public static string Version { get { return Store.Version; } }

        static string SetupPath { get { return typeof(Installer).Assembly.Location; } }
        static string AppPath { get { return Path.Combine(InstallDir, "Galvaria.exe"); } }
        static string DesktopLink
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Galvaria.lnk"); }
        }
        static string MenuLink
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Galvaria.lnk"); }
        }

        public static string InstalledVersion
        {
            get
            {
                using (var k = Registry.CurrentUser.OpenSubKey(UninstallKey))
                    return k?.GetValue("DisplayVersion") as string;
            }
        }

        public static bool IsInstalled { get { return InstalledVersion != null; } }
        public static bool HasDesktopIcon { get { return File.Exists(DesktopLink); } }
        /// <summary>
        /// The Run value Store.Autostart reads, read here with Store's constants alone, so the
        /// window can start without Galvaria.exe.
        /// </summary>
        public static bool AutostartOn
        {
            get
            {
                using (var k = Registry.CurrentUser.OpenSubKey(Store.RunKey))
                    return k?.GetValue(Store.RunName) is string;
            }
        }
        /// <summary>The desk app's build beside the setup; without it Store can't be loaded either.</summary>
        public static bool HasPayload { get { return File.Exists(Path.Combine(Path.GetDirectoryName(SetupPath), "Galvaria.exe")); } }
        /// <summary>"C:" for an install under C:\.</summary>
        public static string DiskName { get { return Path.GetPathRoot(InstallDir).TrimEnd('\\'); } }

        public static void Launch() { Process.Start(AppPath); }

        public static void Install(InstallOptions options, IProgress<Progress> progress)
        {
            // Checked before the work, whose first call would load Store from the missing payload.
            if (!HasPayload) throw new SetupException(Failure.NoPayload);
            Run(() =>
            {
                string from = Path.GetDirectoryName(SetupPath);
                Close(progress, 0);

                // Run again from the installed copy, the files are already where they belong.
                bool inPlace = string.Equals(from, InstallDir, StringComparison.OrdinalIgnoreCase);
                // The build puts the payload flat beside the setup; a folder such as Downloads or a
                // drive root holds other folders that are not the app's.
                var files = Directory.GetFiles(from, "*", SearchOption.TopDirectoryOnly);
                for (int i = 0; i < files.Length; i++)
                {
                    string to = Path.Combine(InstallDir, files[i].Substring(from.TrimEnd('\\').Length + 1));
                    if (!inPlace)
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(to));
                        File.Copy(files[i], to, true);
                    }
                    Report(progress, 0.06 + 0.78 * (i + 1) / files.Length, "copy");
                }

                Report(progress, 0.84, "icons");
                // An update that drops the desktop icon takes the old one away.
                if (options.DesktopIcon) Shortcut(DesktopLink);
                else File.Delete(DesktopLink);
                Shortcut(MenuLink);

                Report(progress, 0.93, "finish");
                using (var run = Registry.CurrentUser.CreateSubKey(Store.RunKey))
                {
                    if (options.Autostart) run.SetValue(Store.RunName, "\"" + AppPath + "\"");
                    else run.DeleteValue(Store.RunName, false);
                }
                using (var entry = Registry.CurrentUser.CreateSubKey(UninstallKey))
                {
                    entry.SetValue("DisplayName", "Galvaria");
                    entry.SetValue("DisplayVersion", Version);
                    entry.SetValue("InstallLocation", InstallDir);
                    entry.SetValue("UninstallString",
                        "\"" + Path.Combine(InstallDir, Path.GetFileName(SetupPath)) + "\" /uninstall");
                }
                // The desk app opens in the language the setup was run in.
                // Read again: the desk app saved its own settings as it quit.
                Store.Load();
                Store.Current.Lang = options.Lang;
                Store.Save();
            });
        }

        public static void Uninstall(bool removeData, IProgress<Progress> progress)
        {
            Run(() =>
            {
                Close(progress, 1);

                Report(progress, 0.85, "remove");
                File.Delete(DesktopLink);
                File.Delete(MenuLink);
                Store.Autostart = false;
                Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);

                // The running uninstaller stays, and so does the Galvaria.exe it reads Store from,
                // since both are loaded; the start removes the folder once this process has ended.
                var loaded = new[] { SetupPath, typeof(Store).Assembly.Location };
                var files = Directory.Exists(InstallDir)
                    ? Directory.GetFiles(InstallDir, "*", SearchOption.AllDirectories) : new string[0];
                for (int i = 0; i < files.Length; i++)
                {
                    if (!loaded.Contains(files[i], StringComparer.OrdinalIgnoreCase)) File.Delete(files[i]);
                    Report(progress, 0.85 * (files.Length - i - 1) / files.Length, "remove");
                }

                if (removeData && Directory.Exists(Store.SettingsDir)) Directory.Delete(Store.SettingsDir, true);
                Report(progress, 0, "remove");
            });
        }

        /// <summary>
        /// Asks a running desk app to quit and waits for it; one that is still running afterwards
        /// keeps its files locked.
        /// </summary>
        static void Close(IProgress<Progress> progress, double share)
        {
            Report(progress, share, "close");
            if (Running().Length == 0) return;

            Native.PostMessage((IntPtr)Native.HWND_BROADCAST, Native.WM_QUITME, IntPtr.Zero, IntPtr.Zero);
            foreach (var p in Running()) p.WaitForExit(10000);
            if (Running().Length > 0) throw new SetupException(Failure.Busy);
        }

        /// <summary>Only this Windows session: another user's copy neither hears the message nor holds these files.</summary>
        static Process[] Running()
        {
            int session = Process.GetCurrentProcess().SessionId;
            return Process.GetProcessesByName("Galvaria").Where(p => p.SessionId == session).ToArray();
        }

        static void Shortcut(string link)
        {
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            var lnk = shell.CreateShortcut(link);
            lnk.TargetPath = AppPath;
            lnk.WorkingDirectory = InstallDir;
            lnk.Save();
        }

        static void Report(IProgress<Progress> progress, double share, string step)
        {
            progress.Report(new Progress { Share = share, Step = step });
        }

        static void Run(Action work)
        {
            try { work(); }
            catch (Exception e) when (!(e is SetupException)) { throw new SetupException(Kind(e), e); }
        }

        /// <summary>
        /// A full disk is ERROR_DISK_FULL or ERROR_HANDLE_DISK_FULL; a locked file is a sharing or
        /// lock violation, or access denied on a file still in use.
        /// </summary>
        internal static Failure Kind(Exception e)
        {
            int code = e.HResult & 0xFFFF;
            if (e is IOException && (code == 112 || code == 39)) return Failure.Disk;
            if (e is IOException && (code == 32 || code == 33) || e is UnauthorizedAccessException) return Failure.Busy;
            return Failure.Generic;
        }
    }
}
