/*
 * Builds one form that publishes a new discounted offer, edits an existing offer, or creates or
 * edits a recurring schedule, and sends the result to the business API. The constructor creates
 * every input once and wires its events. Start runs on Loaded: it fetches the discount limits,
 * past photos and any record being edited into those inputs, then Build lays them out and
 * ApplyKind shows the bag or item variant. Price edits go through PricesChanged, which redraws the
 * discount line and restarts a debounce timer whose tick calls Suggest; suggestNo discards stale
 * replies. Save checks every field locally, builds the request body, and maps known server error
 * codes back onto the matching field.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Galvaria
{
    /// New offer or schedule, or edit an existing offer: category, prices with discount preview
    /// and a suggested price, quantity, and either a pickup window (bag) or a shelf date (item).
    public class OfferFormView : UserControl
    {
        private readonly ShellView shell;
        /// <summary>
        /// id is set only through the public constructor, which edits an offer. scheduleId and
        /// fromOffer are set only through Schedule, so offer editing and schedule mode never
        /// combine.
        /// </summary>
        private readonly string id, scheduleId, fromOffer;
        private readonly bool sched;
        /// <summary>
        /// Either "bag" or "item". It decides which time block is shown, which minimum discount
        /// applies through Least, the quantity ceiling in Save, and whether a price suggestion is
        /// requested.
        /// </summary>
        private string kind = "bag";

        private readonly TextBox title;
        private readonly TextBox description;
        private readonly TextBox priceOriginal, price, quantity;
        private readonly TextBox from, to;
        private readonly TextBox publish;
        private readonly CheckBox repeat;
        /// <summary>
        /// Refilled by RenderDays after every day toggle or preset click, so the weekday buttons
        /// always reflect the days field.
        /// </summary>
        private readonly ContentControl daysHost = new ContentControl { Focusable = false };
        /// <summary>
        /// Stays collapsed until the repeat switch is checked; it holds the days and publish-time
        /// fields when they are shown for a new offer.
        /// </summary>
        private readonly StackPanel repeatBody = new StackPanel { Visibility = Visibility.Collapsed };
        private readonly TextBlock scheduleError;
        private readonly TextBox until;
        private readonly TextBlock untilError;
        /// <summary>
        /// quantityLabel, insideLabel and kindHint start empty; ApplyKind fills them according to
        /// kind, sched and id.
        /// </summary>
        private readonly TextBlock quantityLabel = Ui.Text("", "FieldLabel");
        private readonly TextBlock insideLabel = Ui.Text("", "FieldLabel");
        private readonly TextBlock kindHint = Ui.Text("", "Sub");
        /// <summary>
        /// Default minimum discount for items, kept when the meta response has no item key.
        /// </summary>
        private long minItem = 10;
        /// <summary>
        /// Only shown in the item hint text; replaced by the server value when that value is
        /// positive.
        /// </summary>
        private long holdHours = 24;
        /// <summary>
        /// Assigned by Build, so they are null until then; ApplyKind checks for null because it
        /// also runs before Build through the kind segment.
        /// </summary>
        private FrameworkElement whenBag, whenItem, repeatBlock;
        /// <summary>
        /// Pickup start of an item being edited. MinValue means there is none, so Save counts the
        /// item's days from today.
        /// </summary>
        private DateTime itemFrom = DateTime.MinValue;
        /// <summary>
        /// Seven '0'/'1' characters, one per weekday in the order of L.DaysShort. The default turns
        /// every day on.
        /// </summary>
        private string days = "1111111";
        /// <summary>
        /// Read from a loaded schedule and sent back unchanged in ScheduleBody; the form has no
        /// control that changes it.
        /// </summary>
        private bool active = true;
        /// <summary>
        /// publishTouched stops the publish time from following the pickup start once the user has
        /// typed into it. settingPublish marks the form's own writes so they do not count as user
        /// edits.
        /// </summary>
        private bool publishTouched;
        private bool settingPublish;
        /// <summary>
        /// URLs of up to eight earlier uploads, offered as one-click choices under the photo field.
        /// </summary>
        private List<string> past = new List<string>();
        private readonly ContentControl photoHost = new ContentControl { Focusable = false };
        private readonly ContentControl body = new ContentControl { Focusable = false };
        private readonly TextBlock titleError, priceError, quantityError, timeError, summary, discount;
        private readonly TextBlock suggestText;
        private readonly FrameworkElement suggestRow;
        private readonly Button save;
        /// <summary>
        /// Debounce for price suggestions: each relevant edit restarts it, so a request goes out
        /// only after 450 ms without typing.
        /// </summary>
        private readonly DispatcherTimer suggestTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(450) };
        private string category = "bread";
        private string day = "today";      // today | tomorrow
        private string photoUrl = "";
        /// <summary>
        /// Minimum discount percent for bags, overwritten by the meta response in Start.
        /// </summary>
        private long minDiscount = 30;
        /// <summary>
        /// suggested equal to 0 means no suggestion, which keeps the suggestion row hidden.
        /// </summary>
        private long suggested, suggestedPct;
        /// <summary>
        /// Incremented for every Suggest call. A reply is used only if no newer call has started
        /// meanwhile.
        /// </summary>
        private int suggestNo;
        /// <summary>
        /// busy blocks a second Save while one is running, uploading blocks Save during a photo
        /// upload, started makes Start run only once unless a retry resets it, and posted keeps a
        /// retry after a failed repeat schedule from publishing the one-off offer again.
        /// </summary>
        private bool busy, uploading, started, posted;

        private bool IsItem => kind == "item";
        /// <summary>
        /// Minimum discount percent for the current kind, used both for the live discount line and
        /// in error messages.
        /// </summary>
        private long Least => IsItem ? minItem : minDiscount;
        /// <summary>
        /// Entry point for schedule mode. Passing scheduleId edits that schedule; passing fromOffer
        /// seeds a new schedule from that offer's fields.
        /// </summary>
        public static OfferFormView Schedule(ShellView shell, string scheduleId, string fromOffer = null)
            => new OfferFormView(shell, null, true, scheduleId, fromOffer);

        public OfferFormView(ShellView shell, string id)
            : this(shell, id, false, null, null) { }

        OfferFormView(ShellView shell, string id, bool sched, string scheduleId, string fromOffer)
        {
            this.shell = shell;
            this.id = id;
            this.sched = sched;
            this.scheduleId = scheduleId;
            this.fromOffer = fromOffer;
            bool editing = id != null;
            // A new one-off offer from a venue of kind "shop" starts as an item; everything else
            // starts as a bag.
            if (!sched && id == null && Hub.User?.Venue?.Kind == "shop") kind = "item";

            title = Input(120, "title");
            Ui.SetHint(title, L.T("form.titlePh"));
            description = new TextBox { Style = Ui.Style("InputArea"), MaxLength = 1000, Tag = "description" };
            Ui.SetHint(description, L.T("form.insidePh"));
            priceOriginal = Money(9, "price-original");
            price = Money(9, "price");
            quantity = Number(4, "quantity");
            // Default quantity for a blank form; Start overwrites it when a record is loaded.
            quantity.Text = "5";
            quantity.Width = 120;
            quantity.HorizontalAlignment = HorizontalAlignment.Left;
            from = Time("18:00", "from");
            to = Time("20:00", "to");
            publish = Time("15:00", "publish");
            publish.HorizontalAlignment = HorizontalAlignment.Left;
            publish.TextChanged += (s, e) => { if (!settingPublish) publishTouched = true; };
            // While the user has not touched the publish box, publish follows the pickup start
            // minus three hours; for example, a from time of 18:00 sets publish to 15:00.
            // Unparseable from text leaves publish alone.
            from.TextChanged += (s, e) =>
            {
                var f = ParseTime(from.Text);
                if (f == null || publishTouched) return;
                settingPublish = true;
                publish.Text = Minus3h(f);
                settingPublish = false;
            };
            repeat = new CheckBox
            {
                Style = Ui.Style("Switch"),
                Tag = "repeat",
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 2, 0, 0)
            };
            // Showing or hiding repeatBody is the only effect here; Save reads IsChecked directly
            // to decide whether a schedule is also posted.
            repeat.Click += (s, e) => repeatBody.Visibility = repeat.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            scheduleError = Error();
            until = Input(10, "until");
            until.Width = 150;
            until.HorizontalAlignment = HorizontalAlignment.Left;
            // Defaults the item end date to one week after today, in the same day.month.year form
            // that ParseUntil accepts.
            until.Text = Fmt.NowLocal.Date.AddDays(7).ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
            Ui.SetHint(until, "31.12.2026");
            InputMethod.SetIsInputMethodEnabled(until, false);
            // Only digits and dots get through. The input method is disabled so that every
            // character reaches this check.
            until.PreviewTextInput += (s, e) => e.Handled = !e.Text.All(c => char.IsDigit(c) || c == '.');
            untilError = Error();
            titleError = Error();
            priceError = Error();
            quantityError = Error();
            timeError = Error();
            summary = Error();
            discount = new TextBlock
            {
                FontSize = 13,
                Margin = new Thickness(0, 8, 0, 0),
                TextWrapping = TextWrapping.Wrap
            };

            suggestText = new TextBlock { Style = Ui.Style("Sub"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
            // Copies the suggestion into the price box. The resulting TextChanged runs
            // PricesChanged, which hides the row again because the price now equals the
            // suggestion.
            var suggestApply = Ui.Button(L.T("form.suggestApply"), "Btn", act: () =>
            {
                price.Text = suggested.ToString();
                price.CaretIndex = price.Text.Length;
            });
            suggestApply.Height = 30;
            suggestRow = new WrapPanel
            {
                Margin = new Thickness(0, 8, 0, 0),
                Visibility = Visibility.Collapsed,
                Children = { suggestText, suggestApply }
            };
            // One button serves all three modes; only its label differs. Save decides which
            // endpoint to call.
            save = Ui.Button(L.T(sched ? "sched.save" : editing ? "form.save" : "form.publish"),
                "BtnPrimary", act: () => Save());
            save.Height = 44;
            save.FontSize = 15;
            save.MinWidth = 160;
            save.Tag = "save";

            var panel = new Grid { Margin = new Thickness(28, 22, 28, 0) };
            panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            panel.RowDefinitions.Add(new RowDefinition());
            var top = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(-6, 0, 0, 18) };
            var back = Ui.IconButton("ArrowLeft", L.T("back"), Back, style: "BtnIcon");
            back.Foreground = Ui.Brush("Ink");
            back.Tag = "back";
            top.Children.Add(back);
            var h1 = Ui.Text(L.T(sched ? (scheduleId != null ? "sched.edit" : "sched.new") : editing ? "form.edit" : "offers.new"), "H1");
            h1.Margin = new Thickness(6, 0, 0, 0);
            h1.VerticalAlignment = VerticalAlignment.Center;
            top.Children.Add(h1);
            panel.Children.Add(top);
            Grid.SetRow(body, 1);
            panel.Children.Add(body);
            Content = panel;

            // Price edits refresh the discount line and queue a suggestion. From and to edits only
            // queue one, because the suggestion depends on the pickup end time.
            foreach (var p in new[] { priceOriginal, price })
                p.TextChanged += (s, e) => PricesChanged();
            foreach (var w in new[] { from, to })
                w.TextChanged += (s, e) => QueueSuggest();
            // The tick stops the timer first, so each pause in typing sends exactly one request.
            suggestTimer.Tick += (s, e) => { suggestTimer.Stop(); Suggest(); };
            Unloaded += (s, e) => suggestTimer.Stop();
            // Loaded can fire again when the control re-enters the visual tree; the started flag
            // in Start keeps the loading from repeating.
            Loaded += (s, e) => Start();
        }

        // Inputs built once so building the form keeps anything already typed.
        static TextBox Input(int max, string tag)
            => new TextBox { Style = Ui.Style("Input"), MaxLength = max, Tag = tag };

        /// Number input that only takes digits and normalises on the fly, keeping the caret.
        static TextBox Number(int max, string tag)
        {
            var box = Input(max, tag);
            InputMethod.SetIsInputMethodEnabled(box, false);
            box.PreviewTextInput += (s, e) => e.Handled = !e.Text.All(char.IsDigit);
            box.TextChanged += (s, e) =>
            {
                // PreviewTextInput does not see pasted text, so non-digits are stripped here. The
                // early return also ends the second TextChanged that setting Text causes.
                var digits = Regex.Replace(box.Text, @"\D", "");
                if (digits == box.Text) return;
                var caret = box.CaretIndex;
                box.Text = digits;
                // The caret is kept where it was, but clamped to the shorter text.
                box.CaretIndex = Math.Min(caret, digits.Length);
            };
            return box;
        }

        /// Price box: only digits, spaces every three, never more than the given number of digits
        /// (anything beyond 999 999 999 KZT is a typo, not an offer).
        static TextBox Money(int digits, string tag)
        {
            // MaxLength counts the separators as well: 9 digits allow 9 + 8/3 = 11 characters,
            // which is exactly "999 999 999".
            var box = Input(digits + (digits - 1) / 3, tag);
            InputMethod.SetIsInputMethodEnabled(box, false);
            box.PreviewTextInput += (s, e) => e.Handled = !e.Text.All(char.IsDigit);
            // Backspace over a space eats the digit before it instead of stalling
            // (the format would put that space right back).
            box.PreviewKeyDown += (s, e) =>
            {
                // With a selection, the keys delete the selection as usual.
                if (box.SelectionLength > 0) return;
                var caret = box.CaretIndex;
                // For example, in "12 500" with the caret just after the space, Backspace moves
                // the caret before the space and then deletes the '2'. The regroup then yields "1
                // 500".
                if (e.Key == Key.Back && caret > 0 && box.Text[caret - 1] == ' ') box.CaretIndex = caret - 1;
                else if (e.Key == Key.Delete && caret < box.Text.Length && box.Text[caret] == ' ') box.CaretIndex = caret + 1;
            };
            box.TextChanged += (s, e) =>
            {
                var text = box.Text;
                var onlyDigits = Regex.Replace(text, @"\D", "");
                // Pasted input longer than the limit keeps its first digits and drops the rest.
                if (onlyDigits.Length > digits) onlyDigits = onlyDigits.Substring(0, digits);
                var grouped = Fmt.Grouped(onlyDigits);
                // Text that is already grouped returns here, which also stops the recursion from
                // the Text assignment below.
                if (grouped == text) return;
                // Count the digits before the caret and look for the same spot after regrouping.
                var countedDigits = text.Take(Math.Min(box.CaretIndex, text.Length)).Count(char.IsDigit);
                box.Text = grouped;
                int caret;
                // Walks the new text until the same number of digits has been passed. For example,
                // typing '0' at the end of "1 250" gives "1 2500" with 5 digits before the caret,
                // and the caret lands after the fifth digit of "12 500".
                for (caret = 0; caret < grouped.Length && countedDigits > 0; caret++)
                    if (char.IsDigit(grouped[caret])) countedDigits--;
                box.CaretIndex = caret;
            };
            return box;
        }

        /// Time box: 18:00 / 18.00 / 1800 / 18 all go, the rest is refused.
        static TextBox Time(string value, string tag)
        {
            var box = Input(5, tag);
            box.Text = value;
            box.Width = 96;
            box.TextAlignment = TextAlignment.Center;
            Ui.SetHint(box, "18:00");
            InputMethod.SetIsInputMethodEnabled(box, false);
            box.PreviewTextInput += (s, e) => e.Handled = !e.Text.All(c => char.IsDigit(c) || c == ':' || c == '.');
            // Leaving the box rewrites parseable input as HH:MM. Unparseable text is left as
            // typed, so Save can flag it.
            box.LostFocus += (s, e) => { var v = ParseTime(box.Text); if (v != null) box.Text = v; };
            return box;
        }

        static string Minus3h(string hm)
        {
            // Expects the zero-padded "HH:MM" that ParseTime produces, and clamps at midnight. For
            // example, 18:00 gives 900 minutes, shown as 15:00, and 02:30 gives max(0, -30), shown
            // as 00:00.
            int t = Math.Max(0, int.Parse(hm.Substring(0, 2)) * 60 + int.Parse(hm.Substring(3, 2)) - 180);
            return (t / 60).ToString("00") + ":" + (t % 60).ToString("00");
        }

        /// “18”, “18:00” or “1830” -> 18:00. Null means it is not a time.
        static string ParseTime(string raw)
        {
            // Hour of one or two digits, an optional ':' or '.', then two minute digits.
            // Backtracking matters: for "183" the hour shrinks to "1" and the minutes become "83",
            // which the range check then rejects.
            var m = Regex.Match(raw.Trim(), @"^(\d{1,2})[:.]?(\d{2})$");
            // Bare hour. The empty second group keeps Groups[2] present and empty, so the minutes
            // become 0 and "7" yields 07:00.
            if (!m.Success) m = Regex.Match(raw.Trim(), @"^(\d{1,2})()$");
            if (!m.Success) return null;
            int hh = int.Parse(m.Groups[1].Value), mm = m.Groups[2].Value.Length > 0 ? int.Parse(m.Groups[2].Value) : 0;
            // Values outside 00:00–23:59, such as 24:00, return null.
            return hh > 23 || mm > 59 ? null : hh.ToString("00") + ":" + mm.ToString("00");
        }

        static TextBlock Error()
        {
            var t = Ui.Text("", "FieldError");
            t.Visibility = Visibility.Collapsed;
            return t;
        }

        /// <summary>
        /// A null text hides the message and clears the invalid mark. With box null the caller
        /// marks boxes itself.
        /// </summary>
        static void Set(TextBlock error, TextBox box, string text)
        {
            error.Text = text ?? "";
            error.Visibility = text == null ? Visibility.Collapsed : Visibility.Visible;
            if (box != null) Ui.SetInvalid(box, text != null);
        }

        static FrameworkElement Field(string label, params UIElement[] parts)
        {
            var sp = new StackPanel { Margin = new Thickness(0, 0, 0, 18) };
            sp.Children.Add(Ui.Text(label, "FieldLabel"));
            foreach (var p in parts) sp.Children.Add(p);
            return sp;
        }

        // Loads the discount limits, past photos and the record being edited, then builds the form.
        async Task Start()
        {
            if (started) return;
            started = true;
            body.Content = Ui.Loading();
            try
            {
                // min_discount_pct is read every time. The item minimum is read only when its key
                // is present, and hold hours only when positive. On any failure the defaults stay
                // in place.
                var meta = J.Obj(await Api.Get("/api/meta"));
                minDiscount = J.Num(meta, "min_discount_pct");
                if (J.Get(meta, "min_discount_item_pct") != null) minItem = J.Num(meta, "min_discount_item_pct");
                if (J.Num(meta, "item_hold_hours") > 0) holdHours = J.Num(meta, "item_hold_hours");
            }
            catch { /* the backend check is the real one */ }
            try
            {
                // Photos already uploaded (so re-posting doesn't upload the same image).
                var photos = J.Arr(await Api.Get("/api/business/photos"));
                // Keeps non-empty string values only, and at most eight.
                past = photos.Select(x => Convert.ToString(x, CultureInfo.InvariantCulture) ?? "").Where(x => x.Length > 0).Take(8).ToList();
            }
            catch { /* optional — the form works without it */ }
            // The loaded schedule fills the form. publishTouched is set before from.Text, so the
            // from handler cannot overwrite the publish time read from the server.
            if (sched && scheduleId != null)
            {
                try
                {
                    var s = Galvaria.Schedule.From(await Api.Get("/api/business/schedules/" + scheduleId));
                    title.Text = s.Title;
                    category = s.Category;
                    description.Text = s.Description;
                    photoUrl = s.PhotoUrl;
                    priceOriginal.Text = s.PriceOriginal.ToString();
                    price.Text = s.Price.ToString();
                    quantity.Text = s.Quantity.ToString();
                    days = s.Days;
                    active = s.Active;
                    publishTouched = true;
                    from.Text = s.WindowFrom;
                    to.Text = s.WindowTo;
                    publish.Text = s.PublishAt;
                }
                catch (Exception e)
                {
                    // A load failure replaces the form with a retry view. The retry clears started
                    // so that Start runs again from the beginning.
                    body.Content = Ui.LoadError(e, () => { started = false; Start(); });
                    return;
                }
            }
            // Loads the offer being edited, or the one seeding a new schedule. When a schedule was
            // also loaded above, these offer values are applied over it.
            if (id != null || fromOffer != null)
            {
                try
                {
                    var o = Offer.From(await Api.Get("/api/business/offers/" + (id ?? fromOffer)));
                    title.Text = o.Title;
                    category = o.Category;
                    description.Text = o.Description;
                    photoUrl = o.PhotoUrl;
                    priceOriginal.Text = o.PriceOriginal.ToString();
                    price.Text = o.Price.ToString();
                    // A copy starts from the offer's total quantity; an edit shows what is left,
                    // which Save sends back as quantity_left.
                    quantity.Text = (fromOffer != null ? o.QuantityTotal : o.QuantityLeft).ToString();
                    // Editing keeps the kind, the window and how long it is up for.
                    if (id != null && o.Kind == "item")
                    {
                        kind = "item";
                        itemFrom = o.PickupFrom;
                        until.Text = Fmt.Local(o.PickupTo).ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
                    }
                    // Only today counts as today; any other pickup date, earlier or later, selects
                    // tomorrow.
                    day = Fmt.Local(o.PickupFrom).Date == Fmt.NowLocal.Date ? "today" : "tomorrow";
                    // For a copy, publishTouched is still false here, so the publish time follows
                    // this from time minus three hours.
                    from.Text = Fmt.Hm(o.PickupFrom);
                    to.Text = Fmt.Hm(o.PickupTo);
                }
                catch (Exception e)
                {
                    body.Content = Ui.LoadError(e, () => { started = false; Start(); });
                    return;
                }
            }
            // PricesChanged runs after Build so the discount line reflects the loaded prices.
            // Focus goes to the title only on a blank new form.
            Build();
            PricesChanged();
            if (id == null && scheduleId == null && fromOffer == null) title.Focus();
        }

        void Build()
        {
            var stack = new StackPanel();

            // Publishing lets the shop choose a format; schedule and edit keep their existing format.
            if (!sched && id == null)
            {
                var kindSeg = Ui.Segments(new[] { Ui.Opt("bag", L.T("form.kind.bag")), Ui.Opt("item", L.T("form.kind.item")) },
                    kind, v =>
                    {
                        kind = v;
                        ApplyKind();
                    });
                kindHint.Margin = new Thickness(0, 8, 0, 0);
                stack.Children.Add(Field(L.T("form.kind"), kindSeg, kindHint));
            }
            stack.Children.Add(Field(L.T("form.title"), title, titleError));

            var cats = new WrapPanel();
            // A fresh group name per Build keeps these radio buttons from sharing a group with any
            // other RadioButton in the window.
            var catGroup = Guid.NewGuid().ToString("N");
            var categories = new[] { "bread", "meals", "pastry", "groceries", "drinks",
                                "clothes", "beauty", "electronics", "home", "kids", "other" };
            foreach (var c in categories)
            {
                var rb = new RadioButton
                {
                    Content = L.T("cats." + c),
                    Style = Ui.Style("Seg"),
                    GroupName = catGroup,
                    IsChecked = c == category,
                    Tag = "cat-" + c
                };
                // A category change queues a new suggestion, because the suggest request includes
                // the category.
                rb.Checked += (s, e) => { category = c; QueueSuggest(); };
                cats.Children.Add(rb);
            }
            stack.Children.Add(Field(L.T("form.category"), new Border { Style = Ui.Style("SegTrack"), Child = cats, HorizontalAlignment = HorizontalAlignment.Left }));

            // What goes on the shelf: variety or size for food, features for the rest.
            var inside = new StackPanel { Margin = new Thickness(0, 0, 0, 18) };
            inside.Children.Add(insideLabel);
            inside.Children.Add(description);
            stack.Children.Add(inside);
            // Fills photoHost before it is placed in the layout.
            RenderPhoto();
            var photoHint = Ui.Text(L.T("form.photoHint"), "Sub");
            photoHint.Margin = new Thickness(0, 8, 0, 0);
            stack.Children.Add(Field(L.T("form.photo"), photoHost, photoHint));

            var prices = new Grid();
            prices.ColumnDefinitions.Add(new ColumnDefinition());
            prices.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            prices.ColumnDefinitions.Add(new ColumnDefinition());
            var leftPrice = new StackPanel();
            leftPrice.Children.Add(Ui.Text(L.T("form.priceOriginal"), "FieldLabel"));
            leftPrice.Children.Add(priceOriginal);
            prices.Children.Add(leftPrice);
            var rightPrice = new StackPanel();
            rightPrice.Children.Add(Ui.Text(L.T("form.price"), "FieldLabel"));
            rightPrice.Children.Add(price);
            Grid.SetColumn(rightPrice, 2);
            prices.Children.Add(rightPrice);
            var priceBlock = new StackPanel { Margin = new Thickness(0, 0, 0, 18) };
            priceBlock.Children.Add(prices);
            priceBlock.Children.Add(discount);
            priceBlock.Children.Add(priceError);
            priceBlock.Children.Add(suggestRow);
            stack.Children.Add(priceBlock);

            var qty = new StackPanel { Margin = new Thickness(0, 0, 0, 18) };
            qty.Children.Add(quantityLabel);
            qty.Children.Add(quantity);
            qty.Children.Add(quantityError);
            stack.Children.Add(qty);

            // An item has no pickup hours; it is up until the date you set.
            var untilHint = Ui.Text(L.T("form.untilHint"), "Sub");
            untilHint.Margin = new Thickness(0, 6, 0, 0);
            // Both the item date block and the bag window block are always built; ApplyKind
            // collapses whichever does not apply.
            whenItem = Field(L.T("form.until"), until, untilHint, untilError);
            stack.Children.Add(whenItem);

            var whenBox = new WrapPanel();
            // Today/tomorrow applies only to a one-off offer; a schedule window is a time of day
            // repeated on the chosen weekdays.
            if (!sched)
            {
                var daySeg = Ui.Segments(new[] { Ui.Opt("today", L.T("form.today")), Ui.Opt("tomorrow", L.T("form.tomorrow")) },
                    day, v => { day = v; QueueSuggest(); });
                daySeg.Margin = new Thickness(0, 2, 16, 8);
                whenBox.Children.Add(daySeg);
            }
            whenBox.Children.Add(TimeBox(L.T("form.from"), from));
            whenBox.Children.Add(TimeBox(L.T("form.to"), to));
            whenBag = Field(L.T(sched ? "sched.window2" : "form.pickupWhen"), whenBox, timeError);
            stack.Children.Add(whenBag);
            RenderDays();

            var scheduleHint = Ui.Text(L.T("sched.publishHint"), "Sub");
            scheduleHint.Margin = new Thickness(0, 6, 0, 0);
            var schedBody = new StackPanel();
            schedBody.Children.Add(Field(L.T("sched.days"), daysHost));
            schedBody.Children.Add(Field(L.T("sched.publish"), publish, scheduleHint, scheduleError));
            // Schedule mode always shows the days and publish fields. A new offer shows them
            // inside the repeat switch, and editing an offer shows none of them.
            if (sched)
            {
                stack.Children.Add(schedBody);
            }
            else if (id == null)
            {
                var switchLine = new Grid();
                switchLine.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                switchLine.ColumnDefinitions.Add(new ColumnDefinition());
                switchLine.Children.Add(repeat);
                var switchText = new StackPanel { Margin = new Thickness(12, 0, 0, 0) };
                switchText.Children.Add(Ui.Text(L.T("sched.repeat"), 14, FontWeights.SemiBold, "Ink"));
                var hint = Ui.Text(L.T("sched.repeatHint"), "Sub");
                hint.Margin = new Thickness(0, 2, 0, 0);
                switchText.Children.Add(hint);
                Grid.SetColumn(switchText, 1);
                switchLine.Children.Add(switchText);
                var repeatSwitch = new StackPanel { Children = { switchLine } };
                // The negative bottom margin cancels the 18-unit margin of the last Field inside
                // the tinted border.
                repeatBody.Margin = new Thickness(0, 16, 0, -18);
                repeatBody.Children.Add(schedBody);
                repeatSwitch.Children.Add(repeatBody);
                repeatBlock = new Border
                {
                    Background = Ui.Brush("Surface2"),
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(14, 12, 14, 12),
                    Margin = new Thickness(0, 0, 0, 18),
                    Child = repeatSwitch
                };
                stack.Children.Add(repeatBlock);
            }

            // Runs after whenBag, whenItem and repeatBlock exist, so the visibility of each block
            // is set for the current kind.
            ApplyKind();
            stack.Children.Add(summary);
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            actions.Children.Add(save);
            var cancel = Ui.Button(L.T("cancel"), "BtnGhost", act: Back);
            cancel.Height = 44;
            cancel.Margin = new Thickness(8, 0, 0, 0);
            actions.Children.Add(cancel);
            stack.Children.Add(actions);

            var card = new Border
            {
                Style = Ui.Style("Card"),
                Padding = new Thickness(24, 22, 24, 24),
                MaxWidth = 680,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 24),
                Child = stack
            };
            body.Content = Ui.Scroll(card);
        }

        /// Switches to another form (bag <-> item): hides what doesn't apply, fixes the hints.
        void ApplyKind()
        {
            bool item = IsItem;
            if (whenBag != null) whenBag.Visibility = item ? Visibility.Collapsed : Visibility.Visible;
            if (whenItem != null) whenItem.Visibility = item ? Visibility.Visible : Visibility.Collapsed;
            if (repeatBlock != null) repeatBlock.Visibility = item ? Visibility.Collapsed : Visibility.Visible;
            // The label depends on mode: per-run quantity for a schedule, remaining quantity when
            // editing, and total quantity for a new bag or item.
            quantityLabel.Text = L.T(sched ? "sched.qtyEach"
                : item ? (id != null ? "form.itemQtyLeft" : "form.itemQty")
                : (id != null ? "form.quantityLeft" : "form.quantity"));
            insideLabel.Text = L.T(item ? "form.about" : "form.inside");
            Ui.SetHint(description, L.T(item ? "form.aboutPh" : "form.insidePh"));
            Ui.SetHint(title, L.T(item ? "form.itemTitlePh" : "form.titlePh"));
            kindHint.Text = item ? L.F("form.kindHint.item", holdHours) : L.T("form.kindHint.bag");
            // Least depends on kind, so the discount line is redrawn with the other minimum.
            PricesChanged();
        }

        /// “31.12.2026”, with or without the year.
        DateTime? ParseUntil()
        {
            var raw = until.Text.Trim();
            // Day and month are required. A year of four or two digits is optional, and no padding
            // is needed.
            string[] formats = { "d.M.yyyy", "d.M.yy", "d.M" };
            if (!DateTime.TryParseExact(raw, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                return null;
            // Without the year, the next date counting from today is the one meant.
            if (raw.Count(c => c == '.') == 1 && date.Date < Fmt.NowLocal.Date) date = date.AddYears(1);
            // Today is allowed; any past date returns null, which Save reports as an invalid date.
            return date.Date < Fmt.NowLocal.Date ? null : date.Date;
        }

        void RenderDays()
        {
            var line = new StackPanel();
            var days = new WrapPanel();
            string[] names = L.DaysShort, full = L.DaysLong;
            for (int i = 0; i < 7; i++)
            {
                int idx = i;
                // If days is not exactly seven characters, every button is drawn as off.
                bool on = this.days.Length == 7 && this.days[i] == '1';
                var b = Ui.Button(names[i], on ? "BtnPrimary" : "Btn", act: () =>
                {
                    var arr = this.days.ToCharArray();
                    // Flips one weekday and rebuilds the whole panel, because each button's style
                    // is fixed when it is created.
                    arr[idx] = arr[idx] == '1' ? '0' : '1';
                    this.days = new string(arr);
                    RenderDays();
                });
                b.Width = 48;
                b.Height = 38;
                b.Padding = new Thickness(0);
                b.Margin = new Thickness(0, 0, 6, 6);
                b.Tag = "day-" + i;
                System.Windows.Automation.AutomationProperties.SetName(b, full[i]);
                days.Children.Add(b);
            }
            line.Children.Add(days);
            var presets = new WrapPanel { Margin = new Thickness(0, 2, 0, 0) };
            var shortcuts = new[] { new[] { "1111111", "sched.everyDay" }, new[] { "1111100", "sched.weekdays" }, new[] { "0000011", "sched.weekend" } };
            foreach (var p in shortcuts)
            {
                var v = p[0];
                // A preset is highlighted only when days matches it exactly.
                var b = Ui.Button(L.T(p[1]), this.days == v ? "Btn" : "BtnGhost", act: () =>
                {
                    this.days = v;
                    RenderDays();
                });
                b.Height = 32;
                b.FontSize = 13;
                b.Margin = new Thickness(0, 0, 6, 0);
                b.Tag = "preset-" + v;
                presets.Children.Add(b);
            }
            line.Children.Add(presets);
            daysHost.Content = line;
        }

        static FrameworkElement TimeBox(string label, TextBox box)
        {
            var sp = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 14, 8) };
            var t = Ui.Text(label, "Sub");
            t.VerticalAlignment = VerticalAlignment.Center;
            t.Margin = new Thickness(0, 0, 8, 0);
            sp.Children.Add(t);
            sp.Children.Add(box);
            return sp;
        }

        /// Current photo (with actions) plus the photos already uploaded by this shop.
        void RenderPhoto()
        {
            var root = new StackPanel { Orientation = Orientation.Horizontal };
            // The thumbnail appears only when a photo is chosen. The upload button has three
            // labels (loading, change, upload) and is disabled while an upload runs.
            if (photoUrl.Length > 0)
            {
                var preview = Photos.Thumb(photoUrl, 88);
                preview.Margin = new Thickness(0, 0, 14, 0);
                root.Children.Add(preview);
            }
            var info = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var upload = Ui.Button(L.T(uploading ? "loading" : photoUrl.Length > 0 ? "form.photoChange" : "form.photoUpload"),
                "Btn", iconName: "ImagePlus", act: async () => await PickPhoto());
            upload.IsEnabled = !uploading;
            info.Children.Add(upload);
            if (photoUrl.Length > 0 && !uploading)
            {
                // Removing only clears the URL held by the form; the change reaches the server
                // with the next save.
                var remove = Ui.Button(L.T("form.photoRemove"), "BtnGhost", act: () => { photoUrl = ""; RenderPhoto(); });
                remove.Margin = new Thickness(8, 0, 0, 0);
                info.Children.Add(remove);
            }
            root.Children.Add(info);

            if (past.Count == 0)
            {
                photoHost.Content = root;
                return;
            }
            var block = new StackPanel();
            block.Children.Add(root);
            var label = Ui.Text(L.T("form.pastPhotos"), "Sub");
            label.Margin = new Thickness(0, 12, 0, 6);
            block.Children.Add(label);
            var grid = new WrapPanel();
            for (int i = 0; i < past.Count; i++)
            {
                var url = past[i];
                // The past photo matching the current URL gets a thick accent border.
                bool sel = url == photoUrl;
                var b = new Button
                {
                    Style = Ui.Style("Btn"),
                    Width = 58,
                    Height = 58,
                    Padding = new Thickness(0),
                    Margin = new Thickness(0, 0, 6, 6),
                    Content = Photos.Thumb(url, 50),
                    BorderBrush = Ui.Brush(sel ? "Accent" : "Line"),
                    BorderThickness = new Thickness(sel ? 3 : 1),
                    Tag = "past-" + i,
                    ToolTip = L.T("form.pastPhotos")
                };
                b.Click += (s, e) => { photoUrl = url; RenderPhoto(); };
                grid.Children.Add(b);
            }
            block.Children.Add(grid);
            photoHost.Content = block;
        }

        async Task PickPhoto()
        {
            var dialog = new OpenFileDialog
            {
                Filter = L.T("form.photoFilter") + " (JPEG, PNG, WebP)|*.jpg;*.jpeg;*.png;*.webp",
                CheckFileExists = true
            };
            if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
            try
            {
                // Files over 5 MiB are refused before uploading; the thrown ApiException lands in
                // the general catch and is shown as a toast.
                if (new FileInfo(dialog.FileName).Length > 5 * 1024 * 1024)
                    throw new ApiException("file_too_big", "", 0);
                // Setting uploading before RenderPhoto disables the button and blocks Save while
                // the upload runs.
                uploading = true;
                RenderPhoto();
                photoUrl = await Api.Upload(dialog.FileName);
            }
            catch (IOException) { Toasts.Error(L.T("err.bad_file")); }
            catch (Exception e) { Toasts.Error(e); }
            // Runs on success and failure alike, so the button comes back enabled and shows the
            // result.
            uploading = false;
            RenderPhoto();
        }

        /// <summary>
        /// Strips the group spaces. NumberStyles.None rejects signs and other characters, so empty,
        /// malformed or overflowing text all read as 0, which callers treat as missing.
        /// </summary>
        static long Val(TextBox box)
            => long.TryParse(box.Text.Replace(" ", ""), NumberStyles.None, CultureInfo.InvariantCulture, out var v) ? v : 0;

        void PricesChanged()
        {
            var full = Val(priceOriginal);
            var now = Val(price);
            if (full > 0 && now > 0 && now < full)
            {
                // Rounded percent off the original price. For example, 2000 down to 1300 gives
                // round((1 - 0.65) * 100) = 35, which passes a minimum of 30.
                var pct = (long)Math.Round((1.0 - (double)now / full) * 100);
                bool ok = pct >= Least;
                discount.Text = L.F("form.discount", pct) + (ok ? "" : " · " + L.F("form.minDiscount", Least));
                discount.Foreground = Ui.Brush(ok ? "AccentStrong" : "Danger");
                discount.FontWeight = FontWeights.SemiBold;
            }
            else
            {
                // Without two positive prices where the new price is lower, only the minimum is
                // shown, in muted text.
                discount.Text = L.F("form.minDiscount", Least);
                discount.Foreground = Ui.Brush("Muted");
                discount.FontWeight = FontWeights.Normal;
            }
            // Clears any price error from a previous Save as soon as either price changes.
            Set(priceError, null, null);
            Ui.SetInvalid(price, false);
            Ui.SetInvalid(priceOriginal, false);
            // ShowSuggest at once hides a suggestion the price now matches; QueueSuggest fetches a
            // fresh one after the pause.
            ShowSuggest();
            QueueSuggest();
        }

        void QueueSuggest()
        {
            // Stop and Start restart the full interval, so each edit pushes the request back by
            // another 450 ms.
            suggestTimer.Stop();
            suggestTimer.Start();
        }
        string Iso(TextBox box)
        {
            var t = ParseTime(box.Text);
            if (t == null) return null;
            var d = Fmt.NowLocal.Date.AddDays(day == "tomorrow" ? 1 : 0);
            // Combines today or tomorrow, per the day field, with the parsed time and a fixed
            // +05:00 offset. For example, "18" with today gives today's date with T18:00:00+05:00.
            // Unparseable time returns null.
            return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "T" + t + ":00+05:00";
        }

        /// Ask the server for a price with a minimum discount that has already been worked out
        /// (it knows the date and time of day, so the suggestion follows the clock on its own).
        async Task Suggest()
        {
            // Takes a ticket number before any await, so replies can be checked against later
            // calls.
            int no = ++suggestNo;
            long full = Val(priceOriginal);
            var pickupTo = Iso(to);
            // Items, a missing original price or an unparseable end time clear the suggestion
            // instead of asking the server.
            if (full <= 0 || pickupTo == null || IsItem)
            {
                suggested = 0;
                ShowSuggest();
                return;
            }
            try
            {
                var s = J.Obj(await Api.Get("/api/business/suggest?category=" + category
                    + "&price_original=" + full + "&pickup_to=" + Uri.EscapeDataString(pickupTo)));
                // A newer call started during the await, so this reply is dropped.
                if (no != suggestNo) return;
                suggested = J.Num(s, "price");
                suggestedPct = J.Num(s, "discount_pct");
            }
            catch
            {
                // Failures are also dropped when stale; otherwise the suggestion is cleared and
                // the typed price stays.
                if (no != suggestNo) return;
                suggested = 0;      // offline — keep what is typed
            }
            ShowSuggest();
        }

        void ShowSuggest()
        {
            // The row is shown only for a positive suggestion that differs from the current price.
            bool shows = suggested > 0 && suggested != Val(price);
            suggestRow.Visibility = shows ? Visibility.Visible : Visibility.Collapsed;
            if (shows) suggestText.Text = L.F("form.suggest", Fmt.Money(suggested), suggestedPct);
        }

        void Back()
        {
            // A schedule returns to the schedule tab of the offers view; offers return to the
            // offers page.
            if (sched) shell.Show(new OffersView(shell, "schedule")); else shell.Open("offers");
        }

        async Task Save()
        {
            // Ignores clicks while a save or a photo upload is running.
            if (busy || uploading) return;
            Set(summary, null, null);
            Set(timeError, null, null);

            var name = title.Text.Trim();
            // An empty title and a one-character title get different messages.
            Set(titleError, title, name.Length == 0 ? L.T("form.required") : name.Length < 2 ? L.T("form.titleShort") : null);

            var full = Val(priceOriginal);
            var now = Val(price);
            // Both prices must be positive and the new price below the original. The minimum
            // discount is not checked here; the server reports discount_too_small.
            string priceNote = full <= 0 || now <= 0 ? L.T("form.priceNumber")
                : now >= full ? L.T("err.price_invalid") : null;
            Set(priceError, null, priceNote);
            Ui.SetInvalid(priceOriginal, full <= 0);
            Ui.SetInvalid(price, now <= 0 || (full > 0 && now >= full));

            var qty = Val(quantity);
            int qtyMax = IsItem ? 5000 : 500;
            // Empty text fails, as does anything over 5000 for an item or 500 for a bag. A new
            // offer needs at least one, while an edit may set the remaining quantity to 0.
            bool qtyBad = quantity.Text.Length == 0 || qty > qtyMax || (id == null && qty < 1);
            Set(quantityError, quantity, qtyBad
                ? L.T(IsItem ? (id != null ? "form.itemQtyRange0" : "form.itemQtyRange")
                             : (id != null ? "form.quantityRange0" : "form.quantityRange")) : null);

            // The item is up until the chosen day's end (down to the minute); for a bag the date is the pickup window.
            Set(untilError, null, null);
            // This local until holds the parsed date; this.until is the text box.
            DateTime? until = IsItem ? ParseUntil() : null;
            if (IsItem && until == null) Set(untilError, this.until, L.T("form.untilBad"));

            Set(scheduleError, null, null);
            // A schedule is involved in schedule mode, or for a new bag with the repeat switch on.
            bool plan = sched || (id == null && !IsItem && repeat.IsChecked == true);
            string publishAt = null;
            if (plan)
            {
                publishAt = ParseTime(publish.Text);
                var winTo = ParseTime(to.Text);
                Ui.SetInvalid(publish, publishAt == null);
                // Checked in order: at least one weekday, a valid publish time, then a publish
                // time before the window end. Ordinal comparison works because both are
                // zero-padded HH:MM, so 20:00 against 20:00 fails.
                if (!days.Contains('1')) Set(scheduleError, null, L.T("err.schedule_days"));
                else if (publishAt == null) Set(scheduleError, publish, L.T("form.timeFormat"));
                else if (winTo != null && string.CompareOrdinal(publishAt, winTo) >= 0)
                    Set(scheduleError, publish, L.T("err.schedule_publish"));
            }

            // The times actually sent: a bag uses its pickup window, an item whole days up to the chosen date.
            var pickupFrom = Iso(from);
            var pickupTo = Iso(to);
            if (IsItem)
            {
                // An edited item keeps its original start day, so saving does not move it. The
                // offer then covers whole days, from midnight of the start day to 23:59 on the
                // chosen end date.
                DateTime start = itemFrom > DateTime.MinValue ? Fmt.Local(itemFrom).Date : Fmt.NowLocal.Date;
                pickupFrom = start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "T00:00:00+05:00";
                // The start fallback only matters when the date was invalid, and the error set
                // above stops Save before sending.
                pickupTo = (until ?? start).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "T23:59:00+05:00";
            }
            else
            {
                Ui.SetInvalid(from, pickupFrom == null);
                Ui.SetInvalid(to, pickupTo == null);
                if (pickupFrom == null || pickupTo == null) Set(timeError, null, L.T("form.timeFormat"));
                else if (string.CompareOrdinal(pickupTo, pickupFrom) <= 0)
                {
                    Set(timeError, null, L.T("err.window_invalid"));
                    Ui.SetInvalid(to, true);
                }
            }

            // The first visible error in form order is scrolled into view, and nothing is sent.
            var firstBad = new[] { titleError, priceError, quantityError, timeError, untilError, scheduleError }
                .FirstOrDefault(e => e.Visibility == Visibility.Visible);
            if (firstBad != null)
            {
                firstBad.BringIntoView();
                return;
            }

            var body = new Dictionary<string, object>
            {
                ["title"] = name,
                ["description"] = description.Text.Trim(),
                ["category"] = category,
                ["price_original"] = full,
                ["price"] = now,
                ["pickup_from"] = pickupFrom,
                ["pickup_to"] = pickupTo,
                ["photo_url"] = photoUrl
            };
            var label = L.T(sched ? "sched.save" : id != null ? "form.save" : "form.publish");
            // busy is set before the first await, so a second click returns at the top.
            busy = true;
            AuthLayout.Busy(save, true, label);
            try
            {
                if (sched)
                {
                    // With scheduleId the schedule is updated with PUT; otherwise a new one is
                    // created.
                    object data = ScheduleBody();
                    if (scheduleId != null) await Api.Put("/api/business/schedules/" + scheduleId, data);
                    else await Api.Post("/api/business/schedules", data);
                    Toasts.Ok(L.T("sched.saved"));
                }
                else if (id != null)
                {
                    // An edit sends the remaining quantity and no kind, so the offer's kind never
                    // changes through PATCH.
                    body["quantity_left"] = qty;
                    await Api.Patch("/api/business/offers/" + id, body);
                    Toasts.Ok(L.T("form.saved"));
                }
                else
                {
                    body["quantity"] = qty;
                    body["kind"] = kind;
                    if (!posted) await Api.Post("/api/business/offers", body);
                    posted = true;
                    if (plan)
                    {
                        // The repeat schedule starts the day after the one-off offer's own day:
                        // tomorrow for an offer today, and the day after tomorrow for an offer
                        // tomorrow.
                        var start = Fmt.NowLocal.Date.AddDays(day == "tomorrow" ? 2 : 1);
                        await Api.Post("/api/business/schedules", ScheduleBody(start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
                        Toasts.Ok(L.T("sched.repeatSaved"));
                    }
                    else Toasts.Ok(L.T("form.published"));
                }
                // On success the form is left, and the return skips the busy reset below.
                Back();
                return;
            }
            // We know which of the fields is at fault by the code, so put the message on it instead of only at the top.
            catch (ApiException e) when (e.Code == "discount_too_small" || e.Code == "price_invalid")
            {
                Set(priceError, price, L.Err(e) + (e.Code == "discount_too_small" ? ". " + L.F("form.minDiscount", Least) : ""));
                priceError.BringIntoView();
            }
            catch (ApiException e) when (e.Code.StartsWith("schedule_"))
            {
                Set(scheduleError, null, L.Err(e));
                scheduleError.BringIntoView();
            }
            catch (ApiException e) when (IsItem && (e.Code.StartsWith("window_") || e.Code == "period_too_long"))
            {
                Set(untilError, this.until, L.Err(e));
                untilError.BringIntoView();
            }
            catch (ApiException e) when (e.Code.StartsWith("window_"))
            {
                Set(timeError, null, L.Err(e));
                // window_past marks the from time; every other window code marks the to time.
                Ui.SetInvalid(e.Code == "window_past" ? from : to, true);
                timeError.BringIntoView();
            }
            catch (Exception e)
            {
                Set(summary, null, L.Err(e));
                summary.BringIntoView();
            }
            // Reached only after a failure; it re-enables the button so the user can fix the form
            // and try again.
            busy = false;
            AuthLayout.Busy(save, false, label);
        }

        /// What goes to the backend: a template that repeats itself, days as a 0/1 string, publish_at in the shop's time.
        Dictionary<string, object> ScheduleBody(string startsOn = null)
        {
            // Reads the inputs again instead of reusing the Save body. Window and publish times
            // are HH:MM, or null when they cannot be parsed.
            var data = new Dictionary<string, object>
            {
                ["title"] = title.Text.Trim(),
                ["description"] = description.Text.Trim(),
                ["category"] = category,
                ["price_original"] = Val(priceOriginal),
                ["price"] = Val(price),
                ["quantity"] = Val(quantity),
                ["photo_url"] = photoUrl,
                ["days"] = days,
                ["window_from"] = ParseTime(from.Text),
                ["window_to"] = ParseTime(to.Text),
                ["publish_at"] = ParseTime(publish.Text),
                ["active"] = active
            };
            // starts_on is sent only for the repeat created alongside a new offer; schedule mode
            // omits it.
            if (startsOn != null) data["starts_on"] = startsOn;
            return data;
        }
    }
}
