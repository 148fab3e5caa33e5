/*
 * Runs a pickup counter screen built entirely in code: a four-digit code arrives through
 * window-wide text and key previews, the on-screen keypad or a tap on a waiting row, and the
 * fourth digit starts a lookup whose result replaces the keypad with a detail panel. All screen
 * state lives in a few fields (code, found, error, searching, busy, lookupNo), and every change
 * ends in Render, which redraws from those fields alone. lookupNo works as a generation counter,
 * so an answer that arrives after the code has changed is dropped. Hub supplies the waiting list
 * and change notifications, and OnOrders redraws the list and refreshes the day's figures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;

namespace Galvaria
{
    /// <summary>
    /// The layout is built once in the constructor and kept; later only the stage, list host, texts
    /// and brushes change.
    /// </summary>
    public class PickupView : UserControl
    {
        /// <summary>
        /// Parallel arrays indexed by code position 0 to 3; Render restyles each border and its
        /// digit together.
        /// </summary>
        readonly Border[] cells = new Border[4];
        readonly TextBlock[] digits = new TextBlock[4];
        readonly Button clear;
        readonly TextBlock message = new TextBlock { Style = Ui.Style("Sub"), MinHeight = 36, Margin = new Thickness(0, 10, 0, 6) };
        /// <summary>
        /// Holds either the shared keypad or a freshly built detail panel for the found visit.
        /// </summary>
        readonly ContentControl stage = new ContentControl { Focusable = false };
        /// <summary>
        /// Built once and put back into the stage whenever nothing is found, so the keypad buttons
        /// are never recreated.
        /// </summary>
        readonly FrameworkElement keys;
        readonly ContentControl listHost = new ContentControl { Focusable = false };
        readonly TextBlock today = new TextBlock
        {
            Style = Ui.Style("Sub"), VerticalAlignment = VerticalAlignment.Bottom,
            TextAlignment = TextAlignment.Right, Margin = new Thickness(16, 0, 0, 3),
        };
        readonly Border count = Ui.Chip("0", "neutral");
        readonly ContentControl bannerHost = new ContentControl { Focusable = false };
        /// <summary>
        /// Rebuilds the waiting list every 20 seconds even without an order change, so the chips
        /// computed from each pickup window are recalculated.
        /// </summary>
        readonly DispatcherTimer tick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };

        /// <summary>
        /// Holds 0 to 4 digits; Digit starts over before a fifth digit is added, so it never grows
        /// past four.
        /// </summary>
        string code = "";
        /// <summary>
        /// Set by the body's SizeChanged handler when the body is narrower than 800; Found reads it
        /// to choose the print button shape.
        /// </summary>
        bool narrow;
        /// <summary>
        /// Non-null only after a lookup for the current code succeeded; every edit, reset or
        /// selection clears it first.
        /// </summary>
        Visit found;
        string error;
        /// <summary>
        /// searching is true while the current lookup is outstanding; busy is true during a
        /// hand-out and makes Digit, Erase, Reset and Select do nothing.
        /// </summary>
        bool searching, busy;
        /// <summary>
        /// Every lookup takes the next number and every edit bumps it, so a lookup whose number no
        /// longer matches knows its answer is stale.
        /// </summary>
        int lookupNo;
        long revenueToday = 0, myRevenue = 0;
        /// <summary>
        /// -1 means the figures have not loaded yet; RenderToday shows them only once they are zero
        /// or more.
        /// </summary>
        long pickedToday = -1, myVisits = -1;
        /// <summary>
        /// statsLoading marks a fetch in flight; statsAgain records that another update came in
        /// meanwhile, so the fetch loop runs once more.
        /// </summary>
        bool statsLoading, statsAgain;
        /// <summary>
        /// Time of the last typed digit; OnKey ignores Enter for 500 ms after it, so a scanner's
        /// trailing Enter does not hand an order out.
        /// </summary>
        DateTime lastDigit = DateTime.MinValue;

        public PickupView()
        {
            // The page has three rows: a title with the day's figures on the right, the venue
            // banner, and the body that takes the rest.
            var page = new Grid { Margin = new Thickness(28, 22, 28, 0) };
            page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            page.RowDefinitions.Add(new RowDefinition());

            var title = new Grid { Margin = new Thickness(0, 0, 0, 18) };
            title.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            title.ColumnDefinitions.Add(new ColumnDefinition());
            title.Children.Add(Ui.Text(L.T("pickup.title"), "H1"));
            Grid.SetColumn(today, 1);
            title.Children.Add(today);
            page.Children.Add(title);
            Grid.SetRow(bannerHost, 1);
            page.Children.Add(bannerHost);

            var body = new Grid();
            var leftCol = new ColumnDefinition { Width = new GridLength(364) };
            body.ColumnDefinitions.Add(leftCol);
            body.SizeChanged += (s, e) =>
            {
                // Example: a width of 790 turns on narrow mode, shrinks the left column from 364
                // to 328 and re-renders, so the detail panel switches to the icon-only print
                // button.
                var isNarrow = body.ActualWidth < 800;
                // Leaves early when the mode has not flipped, so ordinary resizes do not rebuild
                // the detail panel.
                if (isNarrow == narrow) return;
                narrow = isNarrow;
                leftCol.Width = new GridLength(narrow ? 328 : 364);
                Render();
            };
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
            body.ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetRow(body, 2);
            page.Children.Add(body);

            var card = new StackPanel();
            card.Children.Add(Ui.Text(L.T("pickup.codeLabel"), "FieldLabel"));
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The negative left margin cancels the first cell's 4-pixel margin, so the cells line
            // up with the label above them.
            var cellsGrid = new UniformGrid { Columns = 4, Margin = new Thickness(-4, 0, 0, 0) };
            for (var i = 0; i < 4; i++)
            {
                digits[i] = new TextBlock
                {
                    FontSize = 38, FontWeight = FontWeights.ExtraBold,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                };
                cells[i] = new Border
                {
                    Height = 72, CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(2),
                    Margin = new Thickness(4, 0, 4, 0),
                    Background = Ui.Brush("Surface"), Child = digits[i],
                };
                cellsGrid.Children.Add(cells[i]);
            }
            row.Children.Add(cellsGrid);

            // Clear sits beside the cells; since it cannot take focus, tapping it leaves keyboard
            // focus where it was.
            clear = Ui.IconButton("X", L.T("pickup.clear"), Reset, "BtnIcon");
            clear.Focusable = false;
            clear.Margin = new Thickness(4, 0, -6, 0);
            clear.Tag = "clear";
            Grid.SetColumn(clear, 1);
            row.Children.Add(clear);
            card.Children.Add(row);
            card.Children.Add(message);
            card.Children.Add(stage);

            // Built after clear exists; Render, which runs on Loaded, is what first places it in
            // the stage.
            keys = Keys();
            var panel = new Border { Style = Ui.Style("Card"), Padding = new Thickness(20, 18, 20, 20), Child = card,
                                     VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 0, 0, 20) };
            // The focused cell region is named, so a screen reader says what field it is.
            AutomationProperties.SetName(cellsGrid, L.T("pickup.codeLabel"));
            body.Children.Add(Ui.Scroll(panel));

            var side = new DockPanel();
            var head = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
            head.Children.Add(Ui.Text(L.T("pickup.waiting"), "H2"));
            count.Margin = new Thickness(10, 1, 0, 0);
            head.Children.Add(count);
            DockPanel.SetDock(head, Dock.Top);
            side.Children.Add(head);
            side.Children.Add(listHost);
            Grid.SetColumn(side, 2);
            body.Children.Add(side);

            Content = page;
            tick.Tick += (s, e) => RenderList();
            // Hooks the window's preview events, so digits typed anywhere in the window reach this
            // view before any other control; Render and OnOrders then draw the current state at
            // once instead of waiting for the next hub change.
            Loaded += (s, e) =>
            {
                Hub.OrdersChanged += OnOrders;
                var w = Window.GetWindow(this);
                if (w != null) { w.PreviewTextInput += OnText; w.PreviewKeyDown += OnKey; }
                tick.Start();
                bannerHost.Content = ShellView.VenueBanner();
                Render();
                OnOrders();
            };
            // Detaches from the main window's previews, the hub and the timer, so an unloaded view
            // stops reacting to keys and order changes.
            Unloaded += (s, e) =>
            {
                Hub.OrdersChanged -= OnOrders;
                var w = MainWindow.Instance;
                w.PreviewTextInput -= OnText; w.PreviewKeyDown -= OnKey;
                tick.Stop();
            };
        }

        FrameworkElement Keys()
        {
            // Phone-style keypad: 1 to 9 in three rows, then clear, 0 and erase; the negative
            // margins cancel the buttons' outer spacing.
            var grid = new UniformGrid { Columns = 3, Margin = new Thickness(-4, 0, -4, -4) };
            foreach (var n in "123456789".ToCharArray())
            {
                var ch = n;
                // Each button's handler captures its own digit copy and sends it down the same
                // Digit path that typing and scanning use.
                grid.Children.Add(Ui.Button(ch.ToString(), "Key", null, () => Digit(ch)));
            }
            var clear = Ui.IconButton("X", L.T("pickup.clear"), Reset, "Key");
            clear.Foreground = Ui.Brush("Muted");
            grid.Children.Add(clear);
            grid.Children.Add(Ui.Button("0", "Key", null, () => Digit('0')));
            var erase = Ui.IconButton("Delete", L.T("pickup.erase"), Erase, "Key");
            erase.Foreground = Ui.Brush("Muted");
            grid.Children.Add(erase);
            return grid;
        }

        // ---------- Input: keyboard, touch and gun are the same ----------

        bool Listening => IsVisible && !Dialogs.IsOpen
            && !(Keyboard.FocusedElement is TextBoxBase) && !(Keyboard.FocusedElement is PasswordBox);

        /// <summary>
        /// Digits go to Digit one by one; any other printable character, such as a letter in a
        /// mistyped scan, clears the code, while spaces and control characters are skipped.
        /// Example: "12A4" enters 1 and 2, resets, then enters 4.
        /// </summary>
        void OnText(object sender, TextCompositionEventArgs e)
        {
            if (!Listening || e.Text.Length == 0) return;
            // A scanner types a whole code in a few milliseconds.
            foreach (var ch in e.Text)
            {
                if (ch >= '0' && ch <= '9') Digit(ch);
                else if (!char.IsControl(ch) && ch != ' ') Reset();
            }
            // Marked handled even when everything was skipped, so these characters never reach
            // another control.
            e.Handled = true;
        }

        /// <summary>
        /// Backspace always erases. Escape is consumed only when there is something to clear, so
        /// otherwise it goes on to other handlers. Enter hands out only when a visit is shown and
        /// more than 500 ms have passed since the last digit. Example: a scanner sends 1234 and
        /// Enter 5 ms later, so the Enter is ignored; Enter pressed after the details appear hands
        /// out.
        /// </summary>
        void OnKey(object sender, KeyEventArgs e)
        {
            if (!Listening) return;
            if (e.Key == Key.Back) { Erase(); e.Handled = true; return; }
            if (e.Key == Key.Escape && (code.Length > 0 || found != null)) { Reset(); e.Handled = true; return; }
            if (e.Key == Key.Enter)
            {
                if (found != null && (DateTime.UtcNow - lastDigit).TotalMilliseconds > 500) GiveOut(found);
                e.Handled = true;
            }
        }

        /// <summary>
        /// A fifth digit starts a new code: "1234" followed by 5 becomes "5". At four digits Lookup
        /// runs synchronously up to its first await and sets searching, so the Render below already
        /// shows the searching hint; shorter codes bump lookupNo instead, so an in-flight answer is
        /// dropped.
        /// </summary>
        void Digit(char ch)
        {
            if (busy) return;
            if (code.Length >= 4) code = "";
            found = null;
            error = null;
            code += ch;
            lastDigit = DateTime.UtcNow;
            if (code.Length == 4) Lookup(code);
            else { lookupNo++; searching = false; }
            Render();
        }

        /// <summary>
        /// Does nothing on an empty code; otherwise it drops the last digit and invalidates any
        /// lookup, like every other edit.
        /// </summary>
        void Erase()
        {
            if (busy || code.Length == 0) return;
            code = code.Substring(0, code.Length - 1);
            found = null; error = null; searching = false; lookupNo++;
            Render();
        }

        /// <summary>
        /// Returns to the empty keypad state and bumps lookupNo, so a lookup still in flight cannot
        /// bring its result back.
        /// </summary>
        void Reset()
        {
            if (busy) return;
            code = ""; found = null; error = null; searching = false; lookupNo++;
            Render();
        }

        /// <summary>
        /// A tapped waiting row is not shown from the list's copy: found stays null until a fresh
        /// lookup for its code answers.
        /// </summary>
        void Select(Visit visit)
        {
            if (busy) return;
            code = visit.Code;
            found = null;
            error = null;
            lastDigit = DateTime.MinValue; // never auto-hand-out a row they merely chose
            _ = Lookup(code);
            Render();
        }

        /// <summary>
        /// Takes its generation number before the request and compares it after the await and again
        /// in the error path; a mismatch returns without touching any state or rendering. An empty
        /// order list is turned into the same code_not_found error the API can send, so both show
        /// one message.
        /// </summary>
        async Task Lookup(string wanted)
        {
            var no = ++lookupNo;
            searching = true;
            try
            {
                var result = J.Obj(await Api.Get("/api/business/orders/by-code/" + wanted, 20));
                // Returning here also skips the redraw below, leaving the screen to whatever
                // action replaced this lookup.
                if (no != lookupNo) return;
                var list = J.Arr(J.Get(result, "orders"));
                var orders = list.Select(Order.From).ToList();
                if (orders.Count == 0) throw new ApiException("code_not_found", "", 0);
                // The typed code, not one read from the response, becomes the visit's code.
                found = new Visit { Code = wanted, Orders = orders };
                Hub.MarkSeen(wanted);
            }
            catch (Exception ex)
            {
                if (no != lookupNo) return;
                error = L.Err(ex);
            }
            // Reached only by the current lookup; RenderList follows so the matching waiting row
            // gets its selected look.
            searching = false;
            Render();
            RenderList();
        }

        /// <summary>
        /// The busy guard stops a second hand-out from Enter and the button together; the Render
        /// before the request redraws the panel with the give button disabled.
        /// </summary>
        async Task GiveOut(Visit visit)
        {
            if (busy) return;
            busy = true;
            Render();
            try
            {
                await Api.Post("/api/business/orders/by-code/" + visit.Code + "/pickup", null);
                Toasts.Ok(L.F("pickup.given", visit.Code));
                // busy is cleared before Reset because Reset does nothing while busy.
                busy = false;
                Reset();
            }
            catch (Exception ex)
            {
                busy = false;
                // On failure the details stay visible for another try, unless the error code means
                // the shown visit no longer waits.
                Toasts.Error(ex);
                // "Already handed out" and "code not found" both mean the board is stale.
                if (ex is ApiException a && (a.Code == "already_handled" || a.Code == "code_not_found")) Reset();
                else Render();
            }
            // Reloads the hub after success and failure alike, so the waiting list matches the
            // server either way.
            Hub.Reload();
        }

        void Print(Visit visit)
        {
            // The confirmation toast appears only when the printer call reports true.
            if (LabelPrinter.Print(LabelData.From(visit), false, null)) Toasts.Ok(L.F("print.sent", visit.Code));
        }

        async Task Cancel(Visit visit, Order only = null)
        {
            // Without a specific order the whole visit is cancelled; with one, only that order is
            // listed in the dialog and posted.
            var orders = only == null ? visit.Orders : new List<Order> { only };
            var reason = await Dialogs.Show<string>(close =>
            {
                var s = new StackPanel();
                s.Children.Add(Ui.Text(L.F("pickup.cancelTitle", visit.Code), "H2"));

                // What is being taken off the books — the receptionist confirms it, never guesses it.
                var items = Ui.Text(string.Join("\n", orders.Select(o => o.OfferTitle + " × " + o.Quantity)), "Body");
                items.Foreground = Ui.Brush("Muted");
                items.Margin = new Thickness(0, 8, 0, 16);
                items.MaxHeight = 120;
                items.TextTrimming = TextTrimming.CharacterEllipsis;
                s.Children.Add(items);

                s.Children.Add(Ui.Text(L.T("pickup.cancelReason"), "FieldLabel"));
                // The reason is capped at 300 characters.
                var box = new TextBox { Style = Ui.Style("InputArea"), MinHeight = 72, MaxLength = 300, Tag = "reason" };
                Ui.SetHint(box, L.T("pickup.cancelReasonPh"));
                s.Children.Add(box);
                var why = Ui.Text(L.T("pickup.cancelReasonHint"), "Sub");
                why.Margin = new Thickness(0, 6, 0, 0);
                s.Children.Add(why);

                // The trimmed text is the dialog's result; Back closes with null, so no request is
                // sent for it.
                var yes = Ui.Button(L.T("pickup.cancelOrder"), "BtnDangerFill", null, () => close(box.Text.Trim()));
                yes.IsEnabled = false;
                yes.Tag = "cancel-confirm";
                // Cancel stays disabled until the reason has a non-space character, so an empty
                // reason never reaches the server.
                box.TextChanged += (s2, e) => yes.IsEnabled = box.Text.Trim().Length > 0;
                s.Children.Add(Dialogs.Buttons(Ui.Button(L.T("back"), "Btn", null, () => close(null)), yes));
                return s;
            }, null, 460);
            // Covers both Back and a closed dialog.
            if (string.IsNullOrEmpty(reason)) return;

            // One selected order and others remain → cancel just that booking; otherwise the code.
            try
            {
                // Orders are cancelled one by one in list order; the first failure ends the loop
                // and is shown as an error toast.
                foreach (var o in orders)
                    await Api.Post("/api/business/orders/" + o.Id + "/cancel",
                        new Dictionary<string, object> { ["reason"] = reason });
                Toasts.Ok(L.F("pickup.cancelled", visit.Code));
            }
            catch (Exception ex) { Toasts.Error(ex); }
            // The detail panel is touched only if it still shows this code. After removing one of
            // several orders, a new lookup shows the rest; otherwise the screen resets.
            if (found != null && found.Code == visit.Code)
            {
                if (only != null && visit.Orders.Count > 1) _ = Lookup(visit.Code); else Reset();
            }
            Hub.Reload();
        }

        // ---------- Live updates ----------

        void OnOrders()
        {
            // The metered code has gone elsewhere (handed out by someone else, or expired).
            if (found != null && Hub.Loaded && Hub.Waiting.All(v => v.Code != found.Code) && !busy) Reset();
            // Each hub change redraws the list and refreshes the figures; LoadStats merges bursts
            // of changes into at most one extra fetch.
            RenderList();
            _ = LoadStats();
        }

        // ---------- Rendering ----------

        void Render()
        {
            // Each cell shows its digit if typed. An error makes every border red; a found visit
            // makes every border accent on a soft background; otherwise only the next empty cell
            // is accent. Example: code "12" with nothing found gives cell 2 the accent border,
            // while cells 0, 1 and 3 keep the plain line.
            for (var i = 0; i < 4; i++)
            {
                var typed = i < code.Length;
                digits[i].Text = typed ? code[i].ToString() : "";
                var isNext = i == code.Length && found == null && error == null;
                cells[i].BorderBrush = Ui.Brush(error != null ? "Danger" : found != null || isNext ? "Accent" : "Line");
                cells[i].Background = Ui.Brush(found != null ? "AccentSoft" : "Surface");
                digits[i].Foreground = Ui.Brush(error != null ? "Danger" : found != null ? "AccentStrong" : "Ink");
            }
            // Hidden rather than collapsed keeps the button's column, so the cells do not shift
            // when the first digit appears.
            clear.Visibility = code.Length > 0 ? Visibility.Visible : Visibility.Hidden;

            if (error != null) { message.Text = error; message.Foreground = Ui.Brush("Danger"); }
            else
            {
                // Priority: the error text, then the searching hint, then nothing once found, else
                // the entry hint.
                message.Text = searching ? L.T("pickup.searching") : found != null ? "" : L.T("pickup.codeHint");
                message.Foreground = Ui.Brush("Muted");
            }
            message.Visibility = found != null ? Visibility.Collapsed : Visibility.Visible;
            // The detail panel is rebuilt on every Render, so the give button's enabled state and
            // the narrow layout always match the current fields.
            stage.Content = found != null ? Found(found) : keys;
        }

        FrameworkElement Found(Visit v)
        {
            var panel = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };

            // One line per order: title and quantity, the order's total, and, only when the visit
            // holds several orders, a button that cancels just that order.
            for (var i = 0; i < v.Orders.Count; i++)
            {
                var o = v.Orders[i];
                var line = new Grid { Margin = new Thickness(0, i == 0 ? 0 : 8, 0, 0) };
                line.ColumnDefinitions.Add(new ColumnDefinition());
                line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var item = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap, FontSize = 15, LineHeight = 21,
                    ToolTip = o.OfferTitle + " × " + o.Quantity,
                };
                // The count is the thing that decides what goes in the bag — it must not scroll away.
                if (v.Orders.Count > 1) { item.TextTrimming = TextTrimming.CharacterEllipsis; item.MaxHeight = 65; }
                item.Inlines.Add(new Run(o.OfferTitle) { FontWeight = FontWeights.SemiBold });
                item.Inlines.Add(new Run("  × " + o.Quantity) { FontWeight = FontWeights.Bold, Foreground = Ui.Brush("AccentStrong") });
                line.Children.Add(item);
                var sum = Ui.Text(Fmt.Money(o.Total), 14, FontWeights.Medium, "Muted");
                sum.TextWrapping = TextWrapping.NoWrap;
                sum.Margin = new Thickness(12, 1, 0, 0);
                Grid.SetColumn(sum, 1);
                line.Children.Add(sum);
                if (v.Orders.Count > 1)
                {
                    // Cancel just this booking, without dragging the rest of the code along.
                    var x = Ui.IconButton("X", L.T("pickup.cancelOrder") + ": " + o.OfferTitle,
                                          () => Cancel(v, o), "BtnIcon");
                    x.Height = 28; x.Width = 28;
                    x.Margin = new Thickness(4, -4, -6, 0);
                    x.VerticalAlignment = VerticalAlignment.Top;
                    Ui.SetIconSize(x, 15);
                    Grid.SetColumn(x, 2);
                    line.Children.Add(x);
                }
                panel.Children.Add(line);
            }

            panel.Children.Add(new Border { Height = 1, Background = Ui.Brush("Line"), Margin = new Thickness(0, 14, 0, 12) });

            // A refund is the mistake that follows from getting this one wrong: who the guest is.
            var who = string.Join(" · ", new[] { v.CustomerName, Fmt.Phone(v.CustomerPhone) }.Where(x => x.Length > 0));
            if (who.Length > 0) panel.Children.Add(Fact(L.T("pickup.customer"), who));

            // The late flag is shown beside the window, never only somewhere the tone could miss.
            var kind = Fmt.WindowState(v.From, v.To, out var state);
            var window = v.Late
                ? Ui.Chip(L.F("pickup.late", Fmt.Hm(v.LateUntil)), "warn")
                : Ui.Chip(state, ChipKind(kind));
            panel.Children.Add(Fact(L.T("pickup.window"), Fmt.Window(v.From, v.To), window));

            var amount = new Border
            {
                Background = Ui.Brush("Surface2"), CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14, 10, 14, 12), Margin = new Thickness(0, 12, 0, 0),
            };
            var amountPanel = new StackPanel();
            amountPanel.Children.Add(Ui.Text(L.T("pickup.collect"), "Sub"));
            amountPanel.Children.Add(new TextBlock
            {
                Text = Fmt.Money(v.Total), FontSize = 28, FontWeight = FontWeights.ExtraBold,
                Margin = new Thickness(0, 1, 0, 0), TextWrapping = TextWrapping.Wrap,
            });
            amount.Child = amountPanel;
            panel.Children.Add(amount);

            // With several orders the button label comes from L.GiveAll with the order count;
            // either way one request hands out the whole code.
            var give = Ui.Button(v.Orders.Count > 1 ? L.GiveAll(v.Orders.Count) : L.T("pickup.giveOut"),
                                 "BtnPrimary", "Check", () => GiveOut(v));
            give.Height = 52;
            give.FontSize = 16;
            give.Margin = new Thickness(0, 14, 0, 0);
            give.IsEnabled = !busy;
            give.Tag = "give";
            Ui.SetIconSize(give, 20);
            panel.Children.Add(give);

            var bottom = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            // Narrow mode shrinks the print column to an icon and gives the rest to cancel; wide
            // mode splits the two equal star columns.
            bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = narrow ? GridLength.Auto : new GridLength(1, GridUnitType.Star) });
            bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            bottom.ColumnDefinitions.Add(new ColumnDefinition());
            Button print;
            if (narrow) print = Ui.IconButton("Printer", L.T("pickup.print"), () => Print(v), "BtnIconLine");
            else print = Ui.Button(L.T("pickup.print"), "Btn", "Printer", () => Print(v));
            print.Tag = "print";
            bottom.Children.Add(print);
            var cancel = Ui.Button(L.T("pickup.cancelOrder"), "BtnDanger", null, () => Cancel(v));
            cancel.Tag = "cancel";
            Grid.SetColumn(cancel, 2);
            bottom.Children.Add(cancel);
            panel.Children.Add(bottom);

            var write = Ui.Button(L.T("msg.write"), "Btn", "MessageCircle", () => MessagesDialog.Open(v));
            write.Margin = new Thickness(0, 8, 0, 0);
            write.Tag = "write";
            panel.Children.Add(write);
            return panel;
        }

        /// <summary>
        /// Lays out one label and value row: the label column is a fixed 96 wide, and the value
        /// plus an optional chip sit in a wrap panel, so the chip drops below the value when space
        /// runs out.
        /// </summary>
        static FrameworkElement Fact(string label, string value, UIElement extra = null)
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.Children.Add(Ui.Text(label, "Sub"));
            var valuePanel = new WrapPanel();
            var v = Ui.Text(value, 14, FontWeights.Medium, "Ink");
            v.Margin = new Thickness(0, 0, 8, 2);
            valuePanel.Children.Add(v);
            if (extra != null) valuePanel.Children.Add(extra);
            Grid.SetColumn(valuePanel, 1);
            row.Children.Add(valuePanel);
            return row;
        }

        static string ChipKind(string windowState)
        {
            // Maps window states to chip tones: open is accent, closing is warn, over is danger,
            // and any other value is neutral.
            return windowState == "open" ? "accent" : windowState == "closing" ? "warn" : windowState == "over" ? "danger" : "neutral";
        }

        void RenderList()
        {
            // The count chip is hidden at zero, and the figures line is redrawn along with the
            // list.
            var waiting = Hub.Waiting;
            ((TextBlock)count.Child).Text = waiting.Count.ToString();
            count.Visibility = waiting.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            RenderToday();

            // Until the hub has loaded, the list shows its error with a retry, or a loading
            // indicator.
            if (!Hub.Loaded)
                listHost.Content = Hub.Error != null
                    ? Ui.LoadError(Hub.Error, () => Hub.Reload())
                    : Ui.Loading();
            else if (waiting.Count == 0)
                listHost.Content = new Border { Style = Ui.Style("Card"), Child = Ui.Empty(
                    "Inbox", L.T("pickup.waitingEmpty"), L.T("pickup.waitingEmptySub"), null),
                    VerticalAlignment = VerticalAlignment.Top };
            else
            {
                // The list is rebuilt on every tick and change, so the old scroll offset is read
                // from the previous scroll viewer and reapplied to the new one.
                var at = (listHost.Content as ScrollViewer)?.VerticalOffset ?? 0;
                var list = new StackPanel { Margin = new Thickness(0, 0, 0, 20) };
                foreach (var v in waiting) list.Children.Add(Row(v));
                var view = Ui.Scroll(list);
                listHost.Content = view;
                if (at > 0) view.ScrollToVerticalOffset(at);
            }
        }

        /// <summary>
        /// Builds one waiting row as a single button: a code badge spanning both rows, the items
        /// and total on top, and below them the window facts, customer and row actions. The row is
        /// highlighted when its code matches the found visit, and clicking it calls Select.
        /// </summary>
        FrameworkElement Row(Visit v)
        {
            var selected = found != null && found.Code == v.Code;
            // Codes in Hub.Fresh get an extra chip in front of the window facts.
            var fresh = Hub.Fresh.Contains(v.Code);
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var code = new Border
            {
                Background = Ui.Brush(selected ? "Accent" : "AccentSoft"), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 5, 10, 6), VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 0, 14, 0),
                Child = new TextBlock
                {
                    Text = v.Code, FontSize = 22, FontWeight = FontWeights.ExtraBold,
                    Foreground = Ui.Brush(selected ? "White" : "AccentStrong"),
                },
            };
            Grid.SetRowSpan(code, 2);
            grid.Children.Add(code);

            // Items wrap to two lines — a receptionist reads "Chef's choice 2 × 1 Free box 1 × 3"
            // and must know the bag needs two items.
            var items = new TextBlock
                { TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis,
                  MaxHeight = 44, LineHeight = 21, FontSize = 15 };
            for (var i = 0; i < v.Orders.Count; i++)
            {
                if (i > 0) items.Inlines.Add(new Run(",  ") { Foreground = Ui.Brush("Faint") });
                items.Inlines.Add(new Run(v.Orders[i].OfferTitle) { FontWeight = FontWeights.SemiBold });
                items.Inlines.Add(new Run(" × " + v.Orders[i].Quantity) { FontWeight = FontWeights.Bold, Foreground = Ui.Brush("AccentStrong") });
            }
            items.ToolTip = string.Join("\n", v.Orders.Select(o => o.OfferTitle + " × " + o.Quantity));
            Grid.SetColumn(items, 1);
            grid.Children.Add(items);

            var total = new TextBlock
            {
                Text = Fmt.Money(v.Total), FontSize = 15, FontWeight = FontWeights.Bold,
                Margin = new Thickness(14, 0, 0, 0), LineHeight = 21,
            };
            Grid.SetColumn(total, 2);
            grid.Children.Add(total);

            // Who it is for, when it opens and what can be done with it, right on the row.
            var meta = new Grid { Margin = new Thickness(0, 5, 0, 0) };
            meta.ColumnDefinitions.Add(new ColumnDefinition());
            meta.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            meta.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            meta.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(meta, 1);
            Grid.SetColumn(meta, 1);
            Grid.SetColumnSpan(meta, 2);
            grid.Children.Add(meta);

            var kind = Fmt.WindowState(v.From, v.To, out var state);
            var facts = new WrapPanel();
            if (fresh)
            {
                var f = Ui.Chip(L.T("pickup.fresh"), "solid");
                f.Margin = new Thickness(0, 0, 8, 2);
                facts.Children.Add(f);
            }
            var when = Ui.Text(Fmt.Window(v.From, v.To), "Sub");
            when.TextWrapping = TextWrapping.NoWrap;
            when.Margin = new Thickness(0, 0, 8, 2);
            facts.Children.Add(when);
            var window = v.Late
                ? Ui.Chip(L.F("pickup.late", Fmt.Hm(v.LateUntil)), "warn")
                : Ui.Chip(state, ChipKind(kind));
            window.Margin = new Thickness(0, 0, 0, 2);
            facts.Children.Add(window);
            Grid.SetColumnSpan(facts, 2);
            meta.Children.Add(facts);

            var who = string.Join(" · ", new[] { v.CustomerName, Fmt.Phone(v.CustomerPhone) }
                                         .Where(x => x.Length > 0));
            if (who.Length > 0)
            {
                var customer = Ui.Text(who, "Sub");
                customer.TextWrapping = TextWrapping.NoWrap;
                customer.TextTrimming = TextTrimming.CharacterEllipsis;
                customer.Margin = new Thickness(0, 3, 0, 0);
                customer.VerticalAlignment = VerticalAlignment.Center;
                customer.ToolTip = who;
                Grid.SetRow(customer, 1);
                meta.Children.Add(customer);
            }
            // Print, message and cancel act on this visit directly without selecting it; they sit
            // at the bottom right of the meta grid, and the negative margins pull them into the
            // row's padding.
            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(8, -6, -6, -4),
            };
            Grid.SetRow(actions, 1);
            actions.Children.Add(Ui.IconButton("Printer", L.T("pickup.print"), () => Print(v), "BtnIcon"));
            actions.Children.Add(Ui.IconButton("MessageCircle", L.T("msg.write"), () => MessagesDialog.Open(v), "BtnIcon"));
            actions.Children.Add(Ui.IconButton("X", L.T("pickup.cancelOrder"), () => Cancel(v), "BtnIcon"));
            Grid.SetColumn(actions, 1);
            meta.Children.Add(actions);

            var button = new Button
            {
                Style = Ui.Style("Btn"), Height = double.NaN, Padding = new Thickness(14, 12, 14, 12),
                HorizontalContentAlignment = HorizontalAlignment.Stretch, FontWeight = FontWeights.Normal,
                Margin = new Thickness(0, 0, 0, 8),
                BorderBrush = Ui.Brush(selected ? "Accent" : "Line"),
                BorderThickness = new Thickness(selected ? 2 : 1),
                Content = grid, Tag = "row-" + v.Code,
            };
            Ui.SetRadius(button, new CornerRadius(10));
            Ui.SetHover(button, Ui.Brush(selected ? "Surface" : "Bg"));
            // The row is announced by its code alone, since its content is a whole grid.
            AutomationProperties.SetName(button, v.Code);
            // An icon's Click bubbles up to the row: only the row's own click selects.
            button.Click += (s, e) => { if (e.OriginalSource == button) Select(v); };
            return button;
        }

        /// <summary>
        /// Picks one of four texts: owners with loaded stats see handed-out count, waiting and
        /// revenue; other users with a loaded shift see their own visits and revenue plus waiting;
        /// otherwise only waiting once the hub has loaded, or nothing.
        /// </summary>
        void RenderToday()
        {
            var waiting = Hub.Waiting.Count;
            // Cleared first, so the shift hint does not stay on the owner or waiting-only texts.
            today.ToolTip = null;
            if ((Hub.User?.IsOwner ?? false) && pickedToday >= 0)
            {
                today.Text = L.T("pickup.today") + ": " + L.F("pickup.todayLine", pickedToday, waiting, Fmt.Money(revenueToday));
            }
            else if (Hub.User != null && !Hub.User.IsOwner && myVisits >= 0)
            {
                today.Text = L.F("pickup.mine", L.Bookings(myVisits), Fmt.Money(myRevenue)) + " · " + L.F("pickup.todayWaiting", waiting);
                today.ToolTip = L.T("pickup.mineHint");
            }
            else if (Hub.Loaded)
            {
                today.Text = L.F("pickup.todayWaiting", waiting);
            }
            else today.Text = "";
        }

        /// <summary>
        /// Does nothing without a user. A call during a fetch only sets statsAgain, and the
        /// do-while repeats the fetch; example: three updates during one fetch cause exactly one
        /// more fetch.
        /// </summary>
        async Task LoadStats()
        {
            if (Hub.User == null) return;
            if (statsLoading)
            {
                // An update that arrives while a fetch is in flight triggers one more fetch,
                // so the strip never keeps showing the old count.
                statsAgain = true;
                return;
            }
            statsLoading = true;
            try
            {
                do
                {
                    statsAgain = false;
                    if (Hub.User?.IsOwner ?? false)
                    {
                        // Owners get a one-day stats summary: picked_up under by_status and
                        // revenue.
                        var s = J.Obj(await Api.Get("/api/business/stats?days=1", 20));
                        pickedToday = J.Num(J.Obj(J.Get(s, "by_status")), "picked_up");
                        revenueToday = J.Num(s, "revenue");
                    }
                    else
                    {
                        // Other users get their own shift's visits and revenue.
                        var shift = J.Obj(await Api.Get("/api/business/my-shift", 20));
                        myVisits = J.Num(shift, "visits");
                        myRevenue = J.Num(shift, "revenue");
                    }
                    RenderToday();
                } while (statsAgain);
            }
            catch { }
            finally { statsLoading = false; }
        }
    }
}
