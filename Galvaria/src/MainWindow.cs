/*
 * The one window of the desk app, built in code. It holds a page host with the dialog layer and
 * the toast panel over it, and swaps whole screens into the host: the connect screen, the sign-in
 * screen or the shell. Boot decides which, from the saved server and token. The window also
 * carries what belongs to the app as a whole: the F11 fullscreen mode and the saved placement,
 * the tray icon that closing hides to, the messages a second launch or the setup posts, and the
 * hub's announcements on the taskbar (flash and badge), as toasts and, while the window is not
 * the active one, as balloons by the clock.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using Forms = System.Windows.Forms;

namespace Galvaria
{
    public class MainWindow : Window
    {
        public static MainWindow Instance { get; private set; }
        public bool IsFullscreen { get; private set; }

        readonly ContentControl page = new ContentControl { Focusable = false };
        readonly Forms.NotifyIcon tray = new Forms.NotifyIcon();
        readonly Forms.ToolStripItem trayOpen, trayExit;
        /// <summary>
        /// quitting lets Close through even with CloseToTray on. maximized is the state to go back
        /// to when fullscreen ends, and shown the state a restore from the tray returns to.
        /// </summary>
        bool quitting, maximized;
        WindowState shown = WindowState.Normal;

        IntPtr Handle => new WindowInteropHelper(this).Handle;

        public MainWindow()
        {
            Instance = this;
            Title = "Galvaria"; MinWidth = 900; MinHeight = 600;
            Background = Ui.Brush("Bg");
            var root = new Grid();
            root.Children.Add(page);
            var layer = new Grid();
            root.Children.Add(layer);
            var toasts = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(24, 0, 24, 28) };
            root.Children.Add(toasts);
            Dialogs.Attach(layer); Toasts.Attach(toasts);
            Content = root;

            // The placement of the last session: normal bounds, then maximized, then fullscreen.
            var s = Store.Current;
            if (s.Bounds != null && s.Bounds.Length == 4)
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = s.Bounds[0]; Top = s.Bounds[1]; Width = s.Bounds[2]; Height = s.Bounds[3];
            }
            else { Width = 1280; Height = 800; WindowStartupLocation = WindowStartupLocation.CenterScreen; }
            if (s.Maximized) WindowState = WindowState.Maximized;
            if (s.Fullscreen) SetFullscreen(true);
            StateChanged += (o, e) => { if (WindowState != WindowState.Minimized) shown = WindowState; };

            // The tray icon stays for the whole run; closing with CloseToTray only hides the window.
            tray.Icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Reflection.Assembly.GetEntryAssembly().Location)
                ?? System.Drawing.SystemIcons.Application;
            tray.ContextMenuStrip = new Forms.ContextMenuStrip();
            trayOpen = tray.ContextMenuStrip.Items.Add("", null, (o, e) => ShowMe());
            trayExit = tray.ContextMenuStrip.Items.Add("", null, (o, e) => Quit());
            tray.DoubleClick += (o, e) => ShowMe();
            tray.Visible = true;
            OnOrders();

            Hub.OrdersChanged += OnOrders;
            Hub.NewOrder += v =>
            {
                Toasts.Ok(L.F("pickup.newOrder", v.Code));
                if (IsActive) return;
                Native.Flash(Handle);
                tray.ShowBalloonTip(5000, "Galvaria", L.F("pickup.newOrder", v.Code), Forms.ToolTipIcon.Info);
            };
            // The event comes before the list holds the lateness, so the list is reloaded first.
            Hub.Late += async code =>
            {
                await Hub.Reload();
                var v = Hub.Waiting.FirstOrDefault(x => x.Code == code);
                if (v == null || !v.Late) return;
                Toasts.Ok(L.F("pickup.lateToast", code));
                if (!IsActive) tray.ShowBalloonTip(5000, L.F("pickup.lateToast", code), L.T("pickup.lateBalloon"), Forms.ToolTipIcon.Info);
            };
            // Printing may run on any thread; toasts live on this one.
            LabelPrinter.Failed += text => Dispatcher.BeginInvoke(new Action(() => Toasts.Error(text)));
            Api.Unauthorized += () => Dispatcher.Invoke(Expired);
            GuessPrinter();
        }

        /// <summary>
        /// Picks the screen from what is saved: no server asks for one, a server that does not
        /// answer gets the failed connect screen (which retries by itself), no token or a refused
        /// one the sign-in screen, and a valid token the shell.
        /// </summary>
        public async void Boot()
        {
            var server = Store.Server;
            // This run's token belongs to the server it was issued by.
            if (Api.Base != server) Api.Token = "";
            Api.Base = server;
            if (server.Length == 0) { Show(new ConnectView("")); return; }
            Show(new ConnectView(server, checking: true));
            if (!await Api.Probe(server)) { Show(new ConnectView(server, failed: true)); return; }
            // Without Remember the token lives only in Api.Token, for this run.
            var token = Store.Current.Remember ? Store.Token : Api.Token;
            if (token.Length == 0) { Show(new LoginView()); return; }
            Api.Token = token; Api.VenueId = Store.Current.VenueId;
            try { SignedIn(User.From(await Api.Get("/api/auth/me"))); }
            // Api.Unauthorized has already dropped the token and shown the sign-in screen.
            catch (ApiException e) when (e.Code == "unauthorized") { }
            catch (ApiException e) when (e.IsNetwork) { Show(new ConnectView(server, failed: true)); }
            catch (ApiException) { Show(new LoginView()); }
        }

        /// <summary>Api.Token and Api.VenueId are set: the hub starts and the shell opens.</summary>
        public void SignedIn(User user)
        {
            Hub.Start(user);
            Show(new ShellView());
        }

        void Show(FrameworkElement screen) { page.Content = screen; }

        /// <summary>
        /// A 401 on a signed-in call: the session is over. Several calls in flight may each report
        /// it; the sign-in screen is built once.
        /// </summary>
        void Expired()
        {
            Hub.Stop();
            Store.Token = ""; Api.Token = ""; Store.Save();
            if (!(page.Content is LoginView)) Show(new LoginView(expired: true));
        }

        /// <summary>Saves the language and redraws the screen shown now in it.</summary>
        public void SetLang(string code)
        {
            Store.Current.Lang = code; Store.Save();
            switch (page.Content)
            {
                case ConnectView c: Show(c.Clone()); break;
                case LoginView l: Show(l.Clone()); break;
                case ShellView shell: Show(new ShellView(shell.Page)); break;
            }
            OnOrders();
        }

        /// <summary>
        /// Fullscreen is the maximized window without its frame, which covers the taskbar too.
        /// The state is reset to normal first so the new frame takes effect on maximizing.
        /// </summary>
        public void SetFullscreen(bool on)
        {
            if (!IsFullscreen) maximized = WindowState == WindowState.Maximized;
            IsFullscreen = on;
            WindowState = WindowState.Normal;
            WindowStyle = on ? WindowStyle.None : WindowStyle.SingleBorderWindow;
            ResizeMode = on ? ResizeMode.NoResize : ResizeMode.CanResize;
            WindowState = on || maximized ? WindowState.Maximized : WindowState.Normal;
            Store.Current.Fullscreen = on; Store.Save();
        }

        /// <summary>
        /// Escape closes the top dialog, Ctrl+Z runs the pending toast action and F11 toggles
        /// fullscreen. Bubbling, so a view or text box that handles the key keeps it.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Handled) return;
            if (e.Key == Key.Escape) e.Handled = Dialogs.Escape();
            else if (e.Key == Key.Z && Keyboard.Modifiers == ModifierKeys.Control) e.Handled = Toasts.Act();
            else if (e.Key == Key.F11) { SetFullscreen(!IsFullscreen); e.Handled = true; }
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            Native.StopFlash(Handle);
        }

        // A second launch asks for the window; the setup asks the app to quit; the shell tells of a new taskbar button.
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            HwndSource.FromHwnd(Handle).AddHook(WndProc);
        }

        IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam, ref bool handled)
        {
            if (msg == Native.WM_SHOWME) { Dispatcher.BeginInvoke(new Action(ShowMe)); handled = true; }
            else if (msg == Native.WM_QUITME) { Dispatcher.BeginInvoke(new Action(Quit)); handled = true; }
            // A window back from the tray gets a new taskbar button, and the badge goes on it once it exists.
            else if (msg == Native.WM_TASKBARBUTTONCREATED) OnOrders();
            return IntPtr.Zero;
        }

        void ShowMe()
        {
            Show();
            if (WindowState == WindowState.Minimized) WindowState = shown;
            Activate();
            Native.SetForegroundWindow(Handle);
        }

        public void Quit() { quitting = true; Close(); }

        /// <summary>
        /// The placement is saved on every close. With CloseToTray the window only hides, and the
        /// first time a balloon says where it went; otherwise the app ends.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            var s = Store.Current;
            s.Maximized = IsFullscreen ? maximized : WindowState == WindowState.Maximized;
            var r = RestoreBounds;
            if (!r.IsEmpty) s.Bounds = new[] { (int)r.Left, (int)r.Top, (int)r.Width, (int)r.Height };
            Store.Save();
            if (!quitting && s.CloseToTray)
            {
                e.Cancel = true;
                Hide();
                if (!s.TrayHintShown)
                {
                    tray.ShowBalloonTip(5000, L.T("tray.hintTitle"), L.T("tray.hintText"), Forms.ToolTipIcon.Info);
                    s.TrayHintShown = true; Store.Save();
                }
                return;
            }
            Hub.Stop();
            tray.Visible = false; tray.Dispose();
            base.OnClosing(e);
        }

        // The count of unseen bookings on the taskbar button and the tray icon.
        void OnOrders()
        {
            int n = Hub.Fresh.Count;
            Native.SetBadge(Handle, n, L.F("tray.fresh", n));
            trayOpen.Text = L.T("tray.open"); trayExit.Text = L.T("tray.exit");
            tray.Text = n > 0 ? L.F("tray.fresh", n) : "Galvaria";
        }

        // First start: a tape printer that looks like a receipt printer becomes the label printer.
        async void GuessPrinter()
        {
            var s = Store.Current;
            if (s.PrinterGuessed || s.Printer.Length > 0) return;
            var pick = LabelPrinter.Guess(await LabelPrinter.List());
            if (pick != null) s.Printer = pick.Name;
            s.PrinterGuessed = true; Store.Save();
        }
    }
}
