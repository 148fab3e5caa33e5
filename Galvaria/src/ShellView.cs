/*
 * Frames the signed-in app: a rail on the left with the brand, the three pages, the account with
 * its venue and branches, and the logout button, the page area beside it, and a status line under
 * the page. Open builds a fresh view for a page and selects its rail item; Show puts any element
 * in the page area, so a form can take the offers page's place. The rail and the status line draw
 * from Hub and Store, and their handlers are attached on Loaded and detached on Unloaded, so a
 * shell that MainWindow replaces stops listening.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Galvaria
{
    public class ShellView : UserControl
    {
        /// <summary>
        /// The page whose rail item is selected; a form shown through Show keeps it, so a language
        /// switch rebuilds the shell on that page.
        /// </summary>
        public string Page { get; private set; }

        readonly StackPanel items;
        readonly ContentControl host = new ContentControl { Focusable = false };
        /// <summary>
        /// Rebuilt from Hub.User whenever the user changes: name, role, venue and branches.
        /// </summary>
        readonly ContentControl account = new ContentControl { Focusable = false };
        readonly Ellipse dot = new Ellipse { Width = 8, Height = 8, Margin = new Thickness(0, 1, 8, 0) };
        readonly TextBlock online = new TextBlock { FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center };
        readonly TextBlock printer = new TextBlock { FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center };

        public ShellView(string page = "pickup")
        {
            var rail = new DockPanel();

            var brand = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4, 0, 0, 22) };
            brand.Children.Add(AuthLayout.Logo(38));
            var names = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
            names.Children.Add(Ui.Text("Galvaria", 16, FontWeights.Bold));
            names.Children.Add(Ui.Text(L.T("app.sub"), "Sub"));
            brand.Children.Add(names);
            DockPanel.SetDock(brand, Dock.Top);
            rail.Children.Add(brand);

            // The rail item is picked only on a change; Open checks the item itself, and that
            // Checked finds the page already set and opens nothing twice.
            var nav = Ui.Segments(new[]
            {
                Ui.Opt("pickup", L.T("nav.pickup")),
                Ui.Opt("offers", L.T("nav.offers")),
                Ui.Opt("settings", L.T("nav.settings")),
            }, page, v => { if (v != Page) Open(v); }, "SegRail");
            items = (StackPanel)nav.Child;
            items.Orientation = Orientation.Vertical;
            foreach (var rb in items.Children.OfType<RadioButton>())
                Ui.SetIcon(rb, Ui.Geo((string)rb.Tag == "pickup" ? "Inbox" : (string)rb.Tag == "offers" ? "Package" : "Settings"));
            DockPanel.SetDock(nav, Dock.Top);
            rail.Children.Add(nav);

            var foot = new StackPanel();
            foot.Children.Add(account);
            var logout = Ui.Button(L.T("logout"), "BtnGhost", "LogOut", Logout);
            logout.HorizontalAlignment = HorizontalAlignment.Stretch;
            logout.Margin = new Thickness(0, 12, 0, 0);
            foot.Children.Add(logout);
            DockPanel.SetDock(foot, Dock.Bottom);
            rail.Children.Add(foot);
            rail.Children.Add(new Border());

            var status = new DockPanel();
            var left = new StackPanel { Orientation = Orientation.Horizontal };
            left.Children.Add(dot);
            left.Children.Add(online);
            status.Children.Add(left);
            var right = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            var pic = new Icon { Data = Ui.Geo("Printer"), Size = 14, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
            TextElement.SetForeground(pic, Ui.Brush("Muted"));
            right.Children.Add(pic);
            right.Children.Add(printer);
            status.Children.Add(right);

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(236) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var railBox = new Border
            {
                Background = Ui.Brush("Surface"),
                BorderBrush = Ui.Brush("Line"),
                BorderThickness = new Thickness(0, 0, 1, 0),
                Padding = new Thickness(14, 18, 14, 16),
                Child = rail
            };
            Grid.SetRowSpan(railBox, 2);
            grid.Children.Add(railBox);
            Grid.SetColumn(host, 1);
            grid.Children.Add(host);
            var statusBox = new Border
            {
                Background = Ui.Brush("Surface"),
                BorderBrush = Ui.Brush("Line"),
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(16, 5, 16, 6),
                Child = status
            };
            Grid.SetColumn(statusBox, 1);
            Grid.SetRow(statusBox, 1);
            grid.Children.Add(statusBox);
            Background = Ui.Brush("Bg");
            Content = grid;

            Loaded += (s, e) =>
            {
                Hub.OrdersChanged += OnOrders;
                Hub.UserChanged += OnUser;
                Hub.ServerChanged += OnServer;
                Hub.OnlineChanged += OnOnline;
                Store.Changed += OnStore;
                OnOrders(); OnUser(); OnOnline(); OnStore();
            };
            Unloaded += (s, e) =>
            {
                Hub.OrdersChanged -= OnOrders;
                Hub.UserChanged -= OnUser;
                Hub.ServerChanged -= OnServer;
                Hub.OnlineChanged -= OnOnline;
                Store.Changed -= OnStore;
            };

            Open(page);
        }

        /// <summary>
        /// Builds a new view each time, so reopening a page reloads it; the offers page opens on
        /// its current tab.
        /// </summary>
        public void Open(string page)
        {
            Page = page;
            foreach (var rb in items.Children.OfType<RadioButton>())
                if ((string)rb.Tag == page) rb.IsChecked = true;
            Show(page == "offers" ? new OffersView(this, "current")
                : page == "settings" ? new SettingsView()
                : (FrameworkElement)new PickupView());
        }

        public void Show(FrameworkElement el)
        {
            host.Content = el;
            Ui.Appear(el);
        }

        /// <summary>
        /// The notice a page shows above its content while the current venue is not on display:
        /// null for an active venue or when no user is signed in.
        /// </summary>
        public static FrameworkElement VenueBanner()
        {
            var status = Hub.User?.Venue?.Status;
            if (status == "pending") return Ui.Banner(L.T("banner.pending"));
            if (status == "blocked") return Ui.Banner(L.T("banner.blocked"), "danger");
            return null;
        }

        // ---------- Rail ----------

        void OnOrders()
        {
            var n = Hub.Fresh.Count;
            foreach (var rb in items.Children.OfType<RadioButton>())
                if ((string)rb.Tag == "pickup") Ui.SetBadge(rb, n > 0 ? n.ToString() : "");
        }

        void OnUser()
        {
            var u = Hub.User;
            if (u == null) { account.Content = null; return; }
            var p = new StackPanel();
            p.Children.Add(new Border { Height = 1, Background = Ui.Brush("Line"), Margin = new Thickness(0, 0, 0, 12) });
            p.Children.Add(Ui.Text(u.Name, 14, FontWeights.SemiBold));
            p.Children.Add(Ui.Text(L.T(u.IsOwner ? "role.owner" : "role.cashier"), "Sub"));
            if (u.Venue != null)
            {
                var venue = Ui.Text(u.Venue.Name, 14, FontWeights.Medium);
                venue.Margin = new Thickness(0, 12, 0, 4);
                p.Children.Add(venue);
                var v = u.Venue.Status;
                p.Children.Add(Ui.Chip(L.T("venueStatus." + v), v == "active" ? "accent" : v == "blocked" ? "danger" : "warn"));
            }
            // Only an owner with several branches can move between them; the open one is marked
            // and cannot be picked again.
            if (u.IsOwner && u.Branches.Count > 1)
            {
                var head = Ui.Text(L.T("branch.title"), "FieldLabel");
                head.Margin = new Thickness(0, 14, 0, 4);
                p.Children.Add(head);
                foreach (var b in u.Branches)
                {
                    if (b.Id == u.Venue?.Id)
                    {
                        var cur = new StackPanel { Margin = new Thickness(0, 4, 0, 4) };
                        cur.Children.Add(Ui.Text(b.Name, 13.5, FontWeights.SemiBold));
                        cur.Children.Add(Ui.Text(L.T("branch.current"), "Sub"));
                        p.Children.Add(cur);
                    }
                    else
                    {
                        var go = Ui.Button(b.Name, "BtnGhost", null, () => SwitchBranch(b));
                        go.HorizontalAlignment = HorizontalAlignment.Stretch;
                        go.HorizontalContentAlignment = HorizontalAlignment.Left;
                        p.Children.Add(go);
                    }
                }
            }
            account.Content = p;
        }

        /// <summary>
        /// The new venue goes into Api before the orders are reset, so the reload that ResetOrders
        /// starts already asks for the new branch. The page is opened again so it shows that
        /// branch too.
        /// </summary>
        async void SwitchBranch(Branch b)
        {
            Api.VenueId = b.Id;
            Store.Current.VenueId = b.Id;
            Store.Save();
            Hub.ResetOrders();
            try
            {
                await ReloadUser();
                Toasts.Ok(L.F("branch.switched", b.Name));
                Open(Page);
            }
            catch (Exception e) { Toasts.Error(e); }
        }

        /// <summary>
        /// An answer that arrives after this shell was replaced, by a logout or a language switch,
        /// is dropped.
        /// </summary>
        async Task ReloadUser()
        {
            var u = User.From(await Api.Get("/api/auth/me"));
            if (IsLoaded) Hub.SetUser(u);
        }

        // A venue approved or blocked on the server shows in the rail without a restart; a failed
        // reload waits for the next event.
        async void OnServer(string what)
        {
            if (what != "venues") return;
            try { await ReloadUser(); } catch { }
        }

        void Logout()
        {
            Hub.Stop();
            Store.Token = "";
            Store.Save();
            Api.Token = "";
            MainWindow.Instance.Boot();
        }

        // ---------- Status line ----------

        void OnOnline()
        {
            dot.Fill = Ui.Brush(Hub.Online ? "Accent" : "Danger");
            online.Text = L.T(Hub.Online ? "status.online" : "status.offline");
            online.Foreground = Ui.Brush(Hub.Online ? "Muted" : "Danger");
        }

        void OnStore()
        {
            var name = Store.Current.Printer;
            printer.Text = name.Length > 0 ? L.F("status.printer", name) : L.T("status.noPrinter");
            printer.Foreground = Ui.Brush("Muted");
        }
    }
}
