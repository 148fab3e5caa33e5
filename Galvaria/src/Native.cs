/*
 * Wraps the user32 and shell calls the app uses to reach its own other instance and to draw
 * attention on the taskbar. Message ids are registered by name when the class is first used, so
 * every process that registers the same name gets the same id and can post it to another process's
 * window. Flash and StopFlash start and end taskbar flashing. SetBadge draws a numbered overlay
 * icon through a cached ITaskbarList3 object.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

namespace Galvaria
{
    /// <summary>Cross-process window messaging: second launch pokes the first window.</summary>
    public static partial class Native
    {
        [DllImport("user32", CharSet = CharSet.Unicode)]
        static extern int RegisterWindowMessage(string message);

        // One app copy per user session (+ per test run)
        static readonly string Scope = Store.TestRun ? ".Test" : "";
        public static readonly int WM_SHOWME = RegisterWindowMessage("Galvaria.ShowWindow" + Scope);
        public static readonly int WM_QUITME = RegisterWindowMessage("Galvaria.Quit" + Scope);
        /// <summary>The shell's own message: the taskbar button exists, and the badge may go on it.</summary>
        public static readonly int WM_TASKBARBUTTONCREATED = RegisterWindowMessage("TaskbarButtonCreated");
        /// <summary>
        /// Posting to this handle delivers the message to every top-level window, so a second
        /// launch can reach the first without knowing its handle.
        /// </summary>
        public const int HWND_BROADCAST = 0xFFFF;

        [DllImport("user32")]
        public static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam);

        [DllImport("user32")]
        public static extern bool SetForegroundWindow(IntPtr hwnd);

        /// <summary>Lets any process take the foreground; ASFW_ANY is -1.</summary>
        [DllImport("user32")]
        public static extern bool AllowSetForegroundWindow(int processId);
        public const int ASFW_ANY = -1;

        // Taskbar attention until the user notices
        [StructLayout(LayoutKind.Sequential)]
        struct FLASHWINFO
        {
            public uint cbSize;
            public IntPtr hwnd;
            public uint dwFlags;
            public uint uCount;
            public uint dwTimeout;
        }

        [DllImport("user32")]
        static extern bool FlashWindowEx(ref FLASHWINFO info);

        [DllImport("user32")]
        static extern bool DestroyIcon(IntPtr icon);

        public static void Flash(IntPtr hwnd)
        {
            // FLASHW_ALL | FLASHW_TIMERNOFG — whole taskbar button, until it's in front
            var info = new FLASHWINFO { hwnd = hwnd, dwFlags = 0xF, uCount = uint.MaxValue };
            // FlashWindowEx needs cbSize set to the struct's marshaled size, which can only be
            // measured once the struct exists, hence this separate step.
            info.cbSize = (uint)Marshal.SizeOf(info);
            FlashWindowEx(ref info);
        }

        public static void StopFlash(IntPtr hwnd)
        {
            var info = new FLASHWINFO { hwnd = hwnd, dwFlags = 0 }; // FLASHW_STOP
            info.cbSize = (uint)Marshal.SizeOf(info);
            FlashWindowEx(ref info);
        }

        /// <summary>Counter badge over the taskbar button (Win7+). Empty when 0.</summary>
        public static void SetBadge(IntPtr hwnd, int count, string description)
        {
            try
            {
                // The COM object is created and HrInit is called once, on first use, and then kept
                // in the static taskbar field for all later calls; HrInit has to run before any
                // other ITaskbarList3 method.
                if (taskbar == null)
                {
                    taskbar = (ITaskbarList3)new TaskbarInstance();
                    taskbar.HrInit();
                }
                // A zero or negative count clears the overlay by passing a null icon.
                if (count <= 0) { taskbar.SetOverlayIcon(hwnd, IntPtr.Zero, null); return; }

                using (var bmp = new Bitmap(32, 32))
                {
                    using (var g = Graphics.FromImage(bmp))
                    {
                        g.SmoothingMode = SmoothingMode.AntiAlias;
                        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                        using (var br = new SolidBrush(Color.FromArgb(0xB3, 0x26, 0x1E)))
                            g.FillEllipse(br, 1, 1, 30, 30);
                        // Counts above nine collapse to 9+, and two-character text gets the
                        // smaller 13-pixel font so it fits the circle; for example, 5 draws at 17
                        // pixels and 12 draws as 9+ at 13 pixels.
                        var text = count > 9 ? "9+" : count.ToString();
                        using (var f = new Font("Segoe UI", text.Length > 1 ? 13 : 17, FontStyle.Bold, GraphicsUnit.Pixel))
                        using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                            g.DrawString(text, f, Brushes.White, new RectangleF(0, 0, 32, 33), sf);
                    }
                    // GetHicon returns an unmanaged icon handle that the Bitmap does not own, so
                    // it is destroyed in finally once SetOverlayIcon has been called.
                    IntPtr hicon = bmp.GetHicon();
                    try { taskbar.SetOverlayIcon(hwnd, hicon, description); }
                    finally { DestroyIcon(hicon); }
                }
            }
            catch { /* non-fatal */ }
        }

        static ITaskbarList3 taskbar;

        /// <summary>The shell's TaskbarList coclass; Native.SetBadge casts it to ITaskbarList3.</summary>
        [ComImport, Guid("56FDF344-FD6D-11d0-958A-006097C9A090")]
        class TaskbarInstance { }

        /// <summary>
        /// COM calls these methods by slot position, so they must keep exactly this order,
        /// including the unused ones inherited from the earlier taskbar interfaces, or
        /// SetOverlayIcon would land on the wrong slot.
        /// </summary>
        [ComImport, Guid("ea1afb91-9e28-4b86-90e9-9e9f8a5eefaf"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface ITaskbarList3
        {
            void HrInit();
            void AddTab(IntPtr hwnd);
            void DeleteTab(IntPtr hwnd);
            void ActivateTab(IntPtr hwnd);
            void SetActiveAlt(IntPtr hwnd);
            void MarkFullscreenWindow(IntPtr hwnd, [MarshalAs(UnmanagedType.Bool)] bool fullscreen);
            void SetProgressValue(IntPtr hwnd, ulong completed, ulong total);
            void SetProgressState(IntPtr hwnd, int flags);
            void RegisterTab(IntPtr hwndTab, IntPtr hwndMdi);
            void UnregisterTab(IntPtr hwndTab);
            void SetTabOrder(IntPtr hwndTab, IntPtr hwndInsertBefore);
            void SetTabActive(IntPtr hwndTab, IntPtr hwndMdi, uint reserved);
            void ThumbBarAddButtons(IntPtr hwnd, uint count, IntPtr buttons);
            void ThumbBarUpdateButtons(IntPtr hwnd, uint count, IntPtr buttons);
            void ThumbBarSetImageList(IntPtr hwnd, IntPtr imageList);
            void SetOverlayIcon(IntPtr hwnd, IntPtr icon, [MarshalAs(UnmanagedType.LPWStr)] string description);
        }
    }
}
