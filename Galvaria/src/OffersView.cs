/*
 * Lists the venue's offers under three tabs: what is on the shelf now, what has ended, and the
 * recurring schedules that publish offers by themselves. The page is built once; every load
 * replaces only the list under the tabs, and loadNo drops an answer that arrives after the tab has
 * changed or a newer load has started. While the view is shown, an "offers" change from the hub
 * reloads the open tab in place. Each action calls the API, reports through a toast and loads the
 * list again; the forms open in the shell.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Galvaria
{
    public class OffersView : UserControl
    {
        readonly ShellView shell;
        /// <summary>"current", "past" or "schedule".</summary>
        string tab;
        readonly ContentControl list = new ContentControl { Focusable = false };
        readonly ContentControl tools = new ContentControl { Focusable = false };
        readonly ContentControl bannerHost = new ContentControl { Focusable = false };
        /// <summary>
        /// Every load takes the next number; an answer whose number is no longer the last is dropped.
        /// </summary>
        int loadNo;

        public OffersView(ShellView shell, string tab)
        {
            this.shell = shell;
            this.tab = tab;
            // Title, venue banner, tabs with the tab's buttons on the right, then the list.
            var page = new Grid { Margin = new Thickness(28, 22, 28, 0) };
            for (var i = 0; i < 3; i++) page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            page.RowDefinitions.Add(new RowDefinition());
            var title = Ui.Text(L.T("nav.offers"), "H1");
            title.Margin = new Thickness(0, 0, 0, 18);
            page.Children.Add(title);
            Grid.SetRow(bannerHost, 1);
            page.Children.Add(bannerHost);

            var bar = new Grid { Margin = new Thickness(0, 0, 0, 16) };
            bar.ColumnDefinitions.Add(new ColumnDefinition());
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var tabs = Ui.Segments(new[]
            {
                Ui.Opt("current", L.T("offers.current")),
                Ui.Opt("past", L.T("offers.past")),
                Ui.Opt("schedule", L.T("offers.schedule")),
            }, tab, v => { this.tab = v; tools.Content = Tools(); Load(); });
            tabs.HorizontalAlignment = HorizontalAlignment.Left;
            bar.Children.Add(tabs);
            tools.Content = Tools();
            Grid.SetColumn(tools, 1);
            bar.Children.Add(tools);
            Grid.SetRow(bar, 2);
            page.Children.Add(bar);
            Grid.SetRow(list, 3);
            page.Children.Add(list);
            Content = page;

            // Server changes count only while the view is on screen.
            Loaded += (s, e) =>
            {
                Hub.ServerChanged += OnServer;
                bannerHost.Content = ShellView.VenueBanner();
                Load();
            };
            Unloaded += (s, e) => Hub.ServerChanged -= OnServer;
        }

        void OnServer(string what)
        {
            if (what == "offers") Load(true);
        }

        // The buttons above the list belong to the open tab.
        FrameworkElement Tools()
        {
            var p = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            if (tab == "schedule")
            {
                p.Children.Add(Ui.Button(L.T("sched.new"), "BtnPrimary", "Plus", () => shell.Show(OfferFormView.Schedule(shell, null))));
                return p;
            }
            if (tab == "current")
            {
                var done = Ui.Button(L.T("offers.doneToday"), "Btn", null, () => DoneToday());
                done.Margin = new Thickness(0, 0, 8, 0);
                done.Tag = "done-today";
                p.Children.Add(done);
            }
            p.Children.Add(NewOffer());
            return p;
        }

        Button NewOffer() => Ui.Button(L.T("offers.new"), "BtnPrimary", "Plus", () => shell.Show(new OfferFormView(shell, null)));

        /// <summary>
        /// A quiet load keeps the list on screen until the answer arrives and keeps its scroll
        /// offset, so a change from the hub does not flash the spinner.
        /// </summary>
        async Task Load(bool quiet = false)
        {
            var no = ++loadNo;
            var shown = tab;
            if (!quiet) list.Content = Ui.Loading();
            try
            {
                FrameworkElement view;
                if (shown == "schedule")
                {
                    var items = J.Arr(await Api.Get("/api/business/schedules")).Select(Schedule.From).ToList();
                    if (no != loadNo) return;
                    view = items.Count > 0 ? Rows(items.Select(ScheduleRow))
                        : Card(Ui.Empty("Calendar", L.T("sched.empty"), L.T("sched.emptySub")));
                }
                else
                {
                    var items = J.Arr(await Api.Get("/api/business/offers?status=" + shown)).Select(Offer.From).ToList();
                    if (no != loadNo) return;
                    view = items.Count > 0 ? Rows(items.Select(o => OfferRow(o, shown == "current")))
                        : shown == "current" ? Card(Ui.Empty("Package", L.T("offers.empty"), L.T("offers.emptySub"), NewOffer()))
                        : Card(Ui.Empty("Inbox", L.T("offers.pastEmpty")));
                }
                var at = (list.Content as ScrollViewer)?.VerticalOffset ?? 0;
                list.Content = view;
                if (quiet && at > 0) (view as ScrollViewer)?.ScrollToVerticalOffset(at);
            }
            catch (Exception e)
            {
                if (no != loadNo) return;
                list.Content = Ui.LoadError(e, () => Load());
            }
        }

        static FrameworkElement Rows(IEnumerable<FrameworkElement> rows)
        {
            var stack = new StackPanel { Margin = new Thickness(0, 0, 0, 20) };
            foreach (var r in rows) stack.Children.Add(r);
            return Ui.Scroll(stack);
        }

        static Border Card(UIElement child, Thickness? padding = null) => new Border
        {
            Style = Ui.Style("Card"), Child = child, VerticalAlignment = VerticalAlignment.Top,
            Padding = padding ?? new Thickness(0), Margin = new Thickness(0, 0, 0, 8),
        };

        /// <summary>
        /// Photo, title, price beside the crossed-out original, then the facts: what is left and
        /// sold, a bag's pickup window, a promo's percent, an event's hours and a chip for an offer
        /// that a schedule published. Only current offers get the actions on the right; past ones
        /// get a chip with their status.
        /// </summary>
        FrameworkElement OfferRow(Offer o, bool actions)
        {
            var grid = Columns(Photos.Thumb(o.PhotoUrl, 56));
            var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            info.Children.Add(Ui.Text(o.Title, 15, FontWeights.SemiBold));
            if (o.Price > 0)
            {
                var price = new TextBlock { FontSize = 14, Margin = new Thickness(0, 3, 0, 0), TextWrapping = TextWrapping.Wrap };
                price.Inlines.Add(new Run(Fmt.Money(o.Price)) { FontWeight = FontWeights.Bold });
                if (o.PriceOriginal > o.Price)
                    price.Inlines.Add(new Run("  " + Fmt.Money(o.PriceOriginal))
                        { Foreground = Ui.Brush("Muted"), TextDecorations = TextDecorations.Strikethrough });
                info.Children.Add(price);
            }
            var facts = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
            void Add(string text)
            {
                var t = Ui.Text(text, "Sub");
                t.Margin = new Thickness(0, 0, 12, 2);
                facts.Children.Add(t);
            }
            if (o.QuantityTotal > 0)
            {
                Add(L.T("offers.left") + " " + o.QuantityLeft + " / " + o.QuantityTotal);
                Add(L.F("offers.sold", o.QuantityTotal - o.QuantityLeft));
            }
            if (o.IsBag) Add(Fmt.Window(o.PickupFrom, o.PickupTo));
            if (o.IsPromo) Add(L.F("form.discount", o.Percent));
            if (o.Kind == "event") Add(o.HoursFrom + "–" + o.HoursTo);
            // A past offer says why it ended.
            if (!actions)
            {
                var status = Ui.Chip(L.T("offerStatus." + o.Status));
                status.Margin = new Thickness(0, 0, 12, 2);
                facts.Children.Add(status);
            }
            if (o.Scheduled) facts.Children.Add(Ui.Chip(L.T("offers.scheduled"), "accent"));
            info.Children.Add(facts);
            Grid.SetColumn(info, 1);
            grid.Children.Add(info);

            if (actions)
            {
                // The form edits bags and items and schedules bags alone; a promo or an event is
                // changed on the website, so its row says so instead of offering Edit.
                var acts = new List<FrameworkElement>();
                if (o.IsBag || o.Kind == "item")
                    acts.Add(Ui.Button(L.T("offers.edit"), "Btn", null, () => shell.Show(new OfferFormView(shell, o.Id))));
                else
                {
                    var site = Ui.Text(L.T("offers.editOnSite"), "Sub");
                    site.VerticalAlignment = VerticalAlignment.Center;
                    acts.Add(site);
                }
                if (o.IsBag)
                {
                    var repeat = Ui.Button(L.T("offers.toSchedule"), "BtnGhost", null,
                                           () => shell.Show(OfferFormView.Schedule(shell, null, o.Id)));
                    repeat.ToolTip = L.T("offers.toScheduleHint");
                    acts.Add(repeat);
                }
                acts.Add(Ui.Button(L.T("offers.close"), "BtnDanger", null, () => CloseOffer(o)));
                AddActions(grid, acts.ToArray());
            }
            return Card(grid, new Thickness(14, 12, 14, 12));
        }

        /// <summary>
        /// Title, the daily window with its publish time and the quantity, when it runs next, the
        /// last failure, and on the right the on/off switch, edit and delete.
        /// </summary>
        FrameworkElement ScheduleRow(Schedule s)
        {
            var grid = Columns(Photos.Thumb(s.PhotoUrl, 56));
            var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            info.Children.Add(Ui.Text(s.Title, 15, FontWeights.SemiBold));
            var window = Ui.Text(L.F("sched.window", s.WindowFrom, s.WindowTo, s.PublishAt) + " · " + L.F("sched.qty", s.Quantity), "Sub");
            window.Margin = new Thickness(0, 3, 0, 0);
            info.Children.Add(window);
            var next = Next(s.NextAt);
            if (next != null) info.Children.Add(Ui.Text(next, "Sub"));
            if (s.LastError.Length > 0)
            {
                // The server keeps an error code or a text; L.Err shows either, as for a failed call.
                var failed = Ui.Text(L.F("sched.failed", L.Err(new ApiException(s.LastError, s.LastError))), "Sub");
                failed.Foreground = Ui.Brush("Danger");
                info.Children.Add(failed);
            }
            Grid.SetColumn(info, 1);
            grid.Children.Add(info);

            // The form sends Active back unchanged, so the switch here is the one place it changes.
            var sw = new CheckBox { Style = Ui.Style("Switch"), IsChecked = s.Active, Tag = "active", VerticalAlignment = VerticalAlignment.Center };
            AutomationProperties.SetName(sw, L.T("sched.active"));
            sw.Click += (o, e) => SetActive(s, sw);
            var state = Ui.Text(L.T(s.Active ? "sched.active" : "sched.off"), "Sub");
            state.Margin = new Thickness(8, 0, 8, 0);
            state.VerticalAlignment = VerticalAlignment.Center;
            var toggle = new StackPanel { Orientation = Orientation.Horizontal, Children = { sw, state } };
            AddActions(grid, toggle,
                Ui.Button(L.T("offers.edit"), "Btn", null, () => shell.Show(OfferFormView.Schedule(shell, s.Id))),
                Ui.Button(L.T("sched.delete"), "BtnDanger", null, () => Delete(s)));
            return Card(grid, new Thickness(14, 12, 14, 12));
        }

        static Grid Columns(FrameworkElement thumb)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            thumb.Margin = new Thickness(0, 0, 14, 0);
            thumb.VerticalAlignment = VerticalAlignment.Top;
            grid.Children.Add(thumb);
            return grid;
        }

        static void AddActions(Grid grid, params FrameworkElement[] items)
        {
            var p = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
            foreach (var item in items) { item.Margin = new Thickness(6, 0, 0, 0); p.Children.Add(item); }
            Grid.SetColumn(p, 2);
            grid.Children.Add(p);
        }

        /// <summary>
        /// next_at as the shop reads it: within a minute "soon", else today, tomorrow or the
        /// weekday, at the shop's time. Empty (an inactive schedule) gives null.
        /// </summary>
        static string Next(string at)
        {
            if (!DateTimeOffset.TryParse(at, CultureInfo.InvariantCulture, DateTimeStyles.None, out var t)) return null;
            var utc = t.UtcDateTime;
            if (utc - DateTime.UtcNow < TimeSpan.FromMinutes(1)) return L.T("sched.soon");
            var day = Fmt.Local(utc).Date;
            var today = Fmt.NowLocal.Date;
            var when = day == today ? L.F("sched.todayAt", Fmt.Hm(utc))
                : day == today.AddDays(1) ? L.F("sched.tomorrowAt", Fmt.Hm(utc))
                // DayOfWeek counts from Sunday, DaysLong from Monday.
                : L.F("sched.dayAt", L.DaysLong[((int)day.DayOfWeek + 6) % 7], Fmt.Hm(utc));
            return L.F("sched.next", when);
        }

        async Task CloseOffer(Offer o)
        {
            if (!await Dialogs.Confirm(L.F("offers.closeTitle", o.Title), L.T("offers.closeAsk"), L.T("offers.close"), true)) return;
            try
            {
                await Api.Post("/api/business/offers/" + o.Id + "/close");
                Toasts.Ok(L.T("offers.closed"));
                Load(true);
            }
            catch (Exception e) { Toasts.Error(e); }
        }

        /// <summary>
        /// Counts today's offers the way the server picks them (pickup starting today), asks, closes
        /// them, and offers the undo that reopens exactly the ids the server closed.
        /// </summary>
        async Task DoneToday()
        {
            try
            {
                var today = J.Arr(await Api.Get("/api/business/offers?status=current")).Select(Offer.From)
                    .Count(o => Fmt.Local(o.PickupFrom).Date == Fmt.NowLocal.Date);
                var text = today > 0 ? L.F("offers.doneText", L.Pieces(today)) : L.T("offers.doneTextNone");
                if (!await Dialogs.Confirm(L.T("offers.doneTitle"), text, L.T("offers.doneConfirm"))) return;
                var closed = J.Arr(J.Get(J.Obj(await Api.Post("/api/business/offers/done-today")), "closed")).ToList();
                Toasts.Action(closed.Count > 0 ? L.F("offers.doneToast", L.Pieces(closed.Count)) : L.T("offers.doneToastNone"),
                    L.T("offers.undo"), () => Reopen(closed));
                Load(true);
            }
            catch (Exception e) { Toasts.Error(e); }
        }

        // Ctrl+Z can run this after the view has gone, so only a view on screen reloads.
        async Task Reopen(List<object> ids)
        {
            try
            {
                var r = J.Obj(await Api.Post("/api/business/offers/reopen", new Dictionary<string, object> { ["ids"] = ids }));
                Toasts.Ok(L.F("offers.reopened", L.Pieces(J.Arr(J.Get(r, "reopened")).Count())));
                if (IsLoaded) Load(true);
            }
            catch (Exception e) { Toasts.Error(e); }
        }

        async Task SetActive(Schedule s, CheckBox sw)
        {
            var on = sw.IsChecked == true;
            sw.IsEnabled = false;
            try
            {
                await Api.Patch("/api/business/schedules/" + s.Id, new Dictionary<string, object> { ["active"] = on });
                // The reload brings the new state and next run.
                Load(true);
            }
            catch (Exception e)
            {
                sw.IsChecked = !on;
                Toasts.Error(e);
            }
            sw.IsEnabled = true;
        }

        async Task Delete(Schedule s)
        {
            if (!await Dialogs.Confirm(L.F("sched.deleteTitle", s.Title), L.T("sched.deleteText"), L.T("sched.delete"), true)) return;
            try
            {
                await Api.Delete("/api/business/schedules/" + s.Id);
                Toasts.Ok(L.T("sched.deleted"));
                Load(true);
            }
            catch (Exception e) { Toasts.Error(e); }
        }
    }
}
