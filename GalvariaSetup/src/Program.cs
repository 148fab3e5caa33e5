/*
 * The setup's start. "/uninstall" opens the window in removal mode, which is how the uninstall
 * entry runs the installed copy. The language is the desk app's saved one, which Store.Load falls
 * back to the UI culture for; without the desk app beside the setup, the UI culture's.
 * "/shot <png> <state> [progress]" paints one state into a file for render.ps1 and ends. After a
 * removal the running uninstaller still sits in the install folder, so a detached PowerShell
 * waits for this process to end and then removes the folder.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;

namespace Galvaria.Setup
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            bool uninstall = args.Contains("/uninstall", StringComparer.OrdinalIgnoreCase);

            var app = new Application();
            // Without the payload the window still opens, in the UI culture's language (Texts falls
            // back to Russian), and Install tells to unpack the whole archive.
            var window = new SetupWindow(uninstall,
                Installer.HasPayload ? SavedLang() : CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);

            int shot = Array.IndexOf(args, "/shot");
            if (shot >= 0 && args.Length > shot + 2)
            {
                double progress = args.Length > shot + 3 ? double.Parse(args[shot + 3], CultureInfo.InvariantCulture) : 0;
                window.Shot(Path.GetFullPath(args[shot + 1]), args[shot + 2], progress);
                return;
            }

            app.Run(window);

            if (window.RemoveFolderOnExit)
            {
                string dir = Installer.InstallDir.Replace("'", "''");
                Process.Start(new ProcessStartInfo("powershell.exe",
                    "-NoProfile -NonInteractive -Command \"Wait-Process -Id " + Process.GetCurrentProcess().Id +
                    " -ErrorAction SilentlyContinue; Remove-Item -LiteralPath '" + dir + "' -Recurse -Force\"")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    // Not the install folder, which a process sitting in could not be removed.
                    WorkingDirectory = Path.GetTempPath(),
                });
            }
        }

        /// <summary>
        /// Store lives in Galvaria.exe, and .NET fails a whole method that names a type it can't
        /// load, so only this method names it, and only with the payload present.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static string SavedLang()
        {
            Store.Load();
            return Store.Current.Lang;
        }
    }
}
