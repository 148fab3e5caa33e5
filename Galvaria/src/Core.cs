/*
 * Builds the app's shared WPF elements in code, fetching brushes, styles, icon geometries and the
 * easing function from application resources by key. Ui holds the attached properties that styles
 * read, plus factories that Toasts and Dialogs reuse for icons, text, buttons and the entrance
 * animation. Toasts and Dialogs each keep one static host that Attach must set before anything
 * appears. Until then, Toasts drops every message and Dialogs.Show completes at once with the
 * cancel value. All state is static and touched from the UI thread, through element properties,
 * dispatcher timers and animations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Galvaria
{
    // Attached properties + small helpers. Styled primitives below, not per-view.
    public static class Ui
    {
        /// <summary>
        /// The property type is inferred from the default, so Reg("IconSize", 16.0) registers a
        /// double. Writing 16 would register Int32 and break the (double) cast in GetIconSize. A
        /// null default has no type, so those calls pass T explicitly.
        /// </summary>
        static DependencyProperty Reg<T>(string name, T def) =>
            DependencyProperty.RegisterAttached(name, typeof(T), typeof(Ui),
                new FrameworkPropertyMetadata(def));

        /// <summary>
        /// None of these properties has a change callback, so a value takes effect only through
        /// whatever style or template reads it.
        /// </summary>
        public static readonly DependencyProperty IconProperty = Reg<Geometry>("Icon", null);
        public static Geometry GetIcon(DependencyObject o) => (Geometry)o.GetValue(IconProperty);
        public static void SetIcon(DependencyObject o, Geometry v) => o.SetValue(IconProperty, v);

        public static readonly DependencyProperty IconSizeProperty = Reg("IconSize", 16.0);
        public static double GetIconSize(DependencyObject o) => (double)o.GetValue(IconSizeProperty);
        public static void SetIconSize(DependencyObject o, double v) => o.SetValue(IconSizeProperty, v);

        public static readonly DependencyProperty HoverProperty = Reg<Brush>("Hover", null);
        public static Brush GetHover(DependencyObject o) => (Brush)o.GetValue(HoverProperty);
        public static void SetHover(DependencyObject o, Brush v) => o.SetValue(HoverProperty, v);

        public static readonly DependencyProperty RadiusProperty = Reg("Radius", new CornerRadius(8));
        public static CornerRadius GetRadius(DependencyObject o) => (CornerRadius)o.GetValue(RadiusProperty);
        public static void SetRadius(DependencyObject o, CornerRadius v) => o.SetValue(RadiusProperty, v);

        public static readonly DependencyProperty HintProperty = Reg("Hint", "");
        public static string GetHint(DependencyObject o) => (string)o.GetValue(HintProperty);
        public static void SetHint(DependencyObject o, string v) => o.SetValue(HintProperty, v);

        public static readonly DependencyProperty InvalidProperty = Reg("Invalid", false);
        public static bool GetInvalid(DependencyObject o) => (bool)o.GetValue(InvalidProperty);
        public static void SetInvalid(DependencyObject o, bool v) => o.SetValue(InvalidProperty, v);

        public static readonly DependencyProperty BadgeProperty = Reg("Badge", "");
        public static string GetBadge(DependencyObject o) => (string)o.GetValue(BadgeProperty);
        public static void SetBadge(DependencyObject o, string v) => o.SetValue(BadgeProperty, v);

        /// <summary>
        /// FindResource throws when the key is missing, and the cast throws when the resource has
        /// another type, so a wrong key fails while the element is being built.
        /// </summary>
        public static T Res<T>(string key) => (T)Application.Current.FindResource(key);
        public static Brush Brush(string key) => Res<Brush>(key);
        /// <summary>
        /// Icon keys carry an "Icon" prefix: Geo("Alert") looks up "IconAlert".
        /// </summary>
        public static Geometry Geo(string name) => Res<Geometry>("Icon" + name);
        public static Style Style(string key) => Res<Style>(key);

        public static TextBlock Text(string text, string style = "Body") =>
            new TextBlock { Text = text, Style = Style(style) };

        /// <summary>
        /// This overload sets font, weight, brush and wrapping directly instead of applying a named
        /// style, and resolves the brush key to "Ink" by default.
        /// </summary>
        public static TextBlock Text(string text, double size, FontWeight weight, string brush = "Ink") =>
            new TextBlock
            {
                Text = text,
                FontSize = size,
                FontWeight = weight,
                Foreground = Brush(brush),
                TextWrapping = TextWrapping.Wrap
            };

        // Text button with optional leading icon.
        public static Button Button(string text, string style = "Btn", string iconName = null, Action act = null)
        {
            var b = new Button { Content = text, Style = Style(style) };
            if (iconName != null) SetIcon(b, Geo(iconName));
            // The handler ignores sender and event args, and each call adds a new handler to the
            // new button.
            if (act != null) b.Click += (s, e) => act();
            return b;
        }

        // Icon-only button: tooltip + automation name from one string, no per-site copies.
        public static Button IconButton(string icon, string label, Action click, string style = "BtnIcon")
        {
            // Passing null text leaves the icon, set through the attached property, as the only
            // visual, so the label becomes the tooltip and the automation name.
            var b = Button(null, style, icon, click);
            b.ToolTip = label;
            AutomationProperties.SetName(b, label);
            return b;
        }

        public static Border Chip(string text, string kind = "neutral")
        {
            string bg, fg;
            // Any kind not listed falls to the neutral colors. For example, Chip("Late", "warn")
            // gets a WarnSoft background with Warn text.
            switch (kind)
            {
                case "accent": bg = "AccentSoft"; fg = "AccentStrong"; break;
                case "warn": bg = "WarnSoft"; fg = "Warn"; break;
                case "danger": bg = "DangerSoft"; fg = "Danger"; break;
                // Solid accent pill with white text.
                case "solid": bg = "Accent"; fg = "White"; break;
                default: bg = "Surface2"; fg = "Muted"; break;
            }
            return new Border
            {
                Background = Brush(bg),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8, 2, 8, 3),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                Child = new TextBlock
                {
                    Text = text,
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Brush(fg)
                }
            };
        }

        public static Border Banner(string text, string kind = "warn")
        {
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition());
            // Only "danger" is special-cased; every other kind, including unknown ones, gets the
            // Warn colors and the Info icon.
            var fg = kind == "danger" ? "Danger" : "Warn";
            var ic = new Icon
            {
                Data = Geo(kind == "danger" ? "Alert" : "Info"),
                Size = 18,
                Margin = new Thickness(0, 1, 10, 0),
                VerticalAlignment = VerticalAlignment.Top
            };
            // The icon's TextElement.Foreground gets the same brush as the message text, so the
            // two always share a color.
            TextElement.SetForeground(ic, Brush(fg));
            g.Children.Add(ic);
            var t = new TextBlock { Text = text, Style = Style("Body"), Foreground = Brush(fg) };
            Grid.SetColumn(t, 1);
            g.Children.Add(t);
            return new Border
            {
                Background = Brush(kind == "danger" ? "DangerSoft" : "WarnSoft"),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14, 11, 14, 11),
                Child = g
            };
        }

        /// <summary>
        /// Returns a centered stack: an icon in the Faint brush, the title, an optional subtitle
        /// and an optional action. MaxWidth 380 makes long text wrap instead of stretching across
        /// wide views.
        /// </summary>
        public static FrameworkElement Empty(string icon, string title, string sub = null, UIElement action = null)
        {
            var s = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                MaxWidth = 380,
                Margin = new Thickness(24, 40, 24, 40)
            };
            var ic = new Icon
            {
                Data = Geo(icon),
                Size = 34,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 14)
            };
            TextElement.SetForeground(ic, Brush("Faint"));
            s.Children.Add(ic);
            var h = Text(title, "H2");
            h.TextAlignment = TextAlignment.Center;
            s.Children.Add(h);
            if (sub != null)
            {
                var p = Text(sub, "Sub");
                p.TextAlignment = TextAlignment.Center;
                p.Margin = new Thickness(0, 6, 0, 0);
                s.Children.Add(p);
            }
            // The action is wrapped in a Border so it can be centered and spaced without changing
            // the caller's own alignment or margin.
            if (action != null)
                s.Children.Add(new Border
                {
                    Child = action,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 16, 0, 0)
                });
            return s;
        }

        // Single place for list-view loading state, so every view reads the same.
        public static FrameworkElement Loading()
        {
            var p = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(24, 48, 24, 48)
            };
            // The spinner is a bare Control, so everything it shows comes from the "Spinner"
            // style.
            p.Children.Add(new Control { Style = Style("Spinner") });
            var t = Text(L.T("loading"), "Sub");
            t.Margin = new Thickness(10, 0, 0, 0);
            t.VerticalAlignment = VerticalAlignment.Center;
            p.Children.Add(t);
            return p;
        }

        /// <summary>
        /// Composes the empty state with the WifiOff icon, the exception text from L.Err as the
        /// subtitle, and a Retry button with the Refresh icon that runs retry on each click.
        /// </summary>
        public static FrameworkElement LoadError(Exception e, Action retry) =>
            Empty("WifiOff", L.T("loadError"), L.Err(e), Button(L.T("retry"), "Btn", "Refresh", retry));

        // Segmented control over RadioButtons so keyboard + screen readers work for free.
        public static Border Segments(IEnumerable<KeyValuePair<string, string>> options,
                                      string selected, Action<string> onPick, string style = "Seg")
        {
            var p = new StackPanel { Orientation = Orientation.Horizontal };
            // Each call gets a fresh group name, so RadioButtons in two separate segment controls
            // on one screen never uncheck each other.
            var group = Guid.NewGuid().ToString("N");
            foreach (var opt in options)
            {
                // The key is copied to a local, and that local is what the lambda captures and
                // passes to onPick; the value is the visible label.
                var value = opt.Key;
                var rb = new RadioButton
                {
                    Content = opt.Value,
                    Style = Style(style),
                    GroupName = group,
                    IsChecked = value == selected,
                    Tag = value
                };
                // IsChecked is set in the initializer before this handler is attached, so the
                // preselected option does not call onPick. Checked fires only on a change, so
                // clicking the already selected option does nothing.
                rb.Checked += (s, e) => onPick(value);
                p.Children.Add(rb);
            }
            var track = new Border { Style = Style("SegTrack"), Child = p };
            // Only the "SegRail" variant overrides the track style's background, using the
            // RailHover brush.
            if (style == "SegRail") track.Background = Brush("RailHover");
            return track;
        }

        /// <summary>
        /// The key is what onPick receives and what selected is compared with; the value is the
        /// label shown.
        /// </summary>
        public static KeyValuePair<string, string> Opt(string value, string label) =>
            new KeyValuePair<string, string>(value, label);

        // Subtle entrance so view swaps don't hard-cut; reduces perceived latency.
        public static void Appear(FrameworkElement el, double fromY = 8, int ms = 200)
        {
            // Replaces any existing RenderTransform. The defaults slide the element up 8 px while
            // it fades from 0 to 1 over 200 ms. Both animations hold their end values, so setting
            // Opacity directly later has no visible effect while they hold.
            var ease = Res<IEasingFunction>("EaseOut");
            var tr = new TranslateTransform(0, fromY);
            el.RenderTransform = tr;
            el.Opacity = 0;
            el.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(ms)) { EasingFunction = ease });
            tr.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(fromY, 0, TimeSpan.FromMilliseconds(ms)) { EasingFunction = ease });
        }

        /// <summary>
        /// Horizontal scrolling is disabled so the content is measured against the viewport width
        /// and text wraps. Focusable is false so the viewer itself is never a tab stop.
        /// </summary>
        public static ScrollViewer Scroll(UIElement content) =>
            new ScrollViewer
            {
                Content = content,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Focusable = false
            };
    }

    // Non-modal feedback: transient dark pills stacked in an overlay panel,
    // at most three at a time.
    public static class Toasts
    {
        /// <summary>
        /// Stays null until Attach runs; Show checks it and returns without showing anything.
        /// </summary>
        static Panel host;

        // The host keeps a null background so clicks pass through it; each toast
        // decides for itself whether it is hit-test visible.
        public static void Attach(Panel panel)
        {
            host = panel;
            panel.IsHitTestVisible = true;
        }

        // Confirmation pill with a check icon, auto-dismissed.
        public static void Ok(string text) => Show(text, false, null, null);

        // Toast with an action button that can also be triggered through Act (Ctrl+Z).
        public static void Action(string text, string label, Func<Task> run) => Show(text, false, label, run);

        // Runs the pending toast action, if any; returns whether one existed.
        public static bool Act()
        {
            // Drop runs before the action, so a second Ctrl+Z or click finds nothing pending and
            // returns false instead of running it twice.
            var f = pending;
            if (f == null) return false;
            Drop();
            f();
            return true;
        }

        // Removes the in-flight action toast from its host without running its action.
        static void Drop()
        {
            // Removes the pill at once, with no fade; host?. covers the case where Attach was
            // never called.
            if (pendingToast != null) host?.Children.Remove(pendingToast);
            pending = null;
            pendingToast = null;
        }

        // Error pill with an alert icon.
        public static void Error(string text) => Show(text, true, null, null);

        // Only one toast may carry a live action at a time.
        static Func<Task> pending;
        /// <summary>
        /// Pairs the pending action with its pill, so an expiring timer can tell whether its own
        /// toast still owns the action.
        /// </summary>
        static Border pendingToast;

        // Unauthorized errors are not shown as a toast.
        public static void Error(Exception e)
        {
            // Every other exception, and an ApiException with any other code, is shown.
            if (e is ApiException ae && ae.Code == "unauthorized") return;
            Show(L.Err(e), true, null, null);
        }

        static void Show(string text, bool error, string actionLabel = null, Func<Task> action = null)
        {
            // With three pills showing, the oldest (index 0) is removed, leaving two, and adding
            // the new one brings the count back to three.
            if (host == null) return;
            while (host.Children.Count >= 3) host.Children.RemoveAt(0);

            // A dark pill with an icon and the message.
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            var ic = new Icon
            {
                Data = Ui.Geo(error ? "Alert" : "CircleCheck"),
                Size = 18,
                Margin = new Thickness(0, 1, 10, 0),
                VerticalAlignment = VerticalAlignment.Top
            };
            TextElement.SetForeground(ic, error
                ? new SolidColorBrush(Color.FromRgb(255, 180, 171))        // Danger → #FFB4AB
                : new SolidColorBrush(Color.FromRgb(143, 227, 203)));      // Accent → #8FE3CB
            row.Children.Add(ic);
            row.Children.Add(new TextBlock
            {
                Text = text,
                Foreground = System.Windows.Media.Brushes.White,
                FontSize = 14,
                FontWeight = FontWeights.Medium,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 420,
                LineHeight = 20,
                VerticalAlignment = VerticalAlignment.Center
            });

            // An action toast gets a right padding of 8 instead of 16, so its button sits closer
            // to the pill's edge.
            var toast = new Border
            {
                Background = Ui.Brush("Ink"),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14, 10, action != null ? 8 : 16, 11),
                Margin = new Thickness(0, 8, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
                Child = row,
                // Only an action toast is clickable; a plain status pill passes
                // clicks straight through to the page.
                IsHitTestVisible = action != null
            };
            // Drop runs before the new button is wired up, so the earlier action toast disappears
            // and its action can no longer run.
            if (action != null)
            {
                // A newer action toast replaces the pending one.
                Drop();
                var undo = new Button
                {
                    Content = actionLabel + "   Ctrl+Z",
                    Foreground = new SolidColorBrush(Color.FromRgb(143, 227, 203)), // Accent #8FE3CB
                    Background = new SolidColorBrush(Color.FromArgb(0x26, 255, 255, 255)),
                    BorderThickness = new Thickness(0),
                    FontSize = 13.5,
                    FontWeight = FontWeights.SemiBold,
                    Padding = new Thickness(12, 4, 12, 5),
                    Margin = new Thickness(14, -3, 0, -4),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    VerticalAlignment = VerticalAlignment.Center,
                    Tag = "toast-action"
                };
                // The custom template drops the default button chrome while still carrying the
                // button's own Background and Padding.
                undo.Template = ButtonTemplate();
                // Clicking goes through Act, the same path as Ctrl+Z, so both share the run-once
                // guard.
                undo.Click += (s, e) => Act();
                row.Children.Add(undo);
                pending = action;
                pendingToast = toast;
            }
            host.Children.Add(toast);
            Ui.Appear(toast, 10, 220);

            // An action toast lasts 8 s, an error 5.5 s and a plain confirmation 3.2 s; the action
            // check comes first.
            var timer = new DispatcherTimer
            {
                // Action toasts stay longest so there is time to act on them.
                Interval = TimeSpan.FromSeconds(action != null ? 8 : error ? 5.5 : 3.2)
            };
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                // Clears pending only if this toast still owns it, so an older toast expiring
                // cannot wipe the action of a newer one.
                if (pendingToast == toast) { pending = null; pendingToast = null; }
                // Fades from the current opacity to 0 over 160 ms and removes the pill from the
                // host when the fade completes.
                var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(160));
                fade.Completed += (s2, e2) => host.Children.Remove(toast);
                toast.BeginAnimation(UIElement.OpacityProperty, fade);
            };
            timer.Start();
        }

        // Minimal button template — only rounds the shape, no chrome (the dark
        // toast pill already provides the contrast).
        static ControlTemplate ButtonTemplate()
        {
            // Builds a fresh template on every call: a Border with a 7 px radius, bound to the
            // button's Background and Padding, around a vertically centered ContentPresenter.
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(7));
            border.SetBinding(Border.BackgroundProperty, new Binding("Background") { RelativeSource = RelativeSource.TemplatedParent });
            border.SetBinding(Border.PaddingProperty, new Binding("Padding") { RelativeSource = RelativeSource.TemplatedParent });
            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(presenter);
            return new ControlTemplate(typeof(Button)) { VisualTree = border };
        }
    }

    // Modal layer built in code: a scrim plus a card. Callers give us the body
    // and receive a close action; everything else is this file's business.
    public static class Dialogs
    {
        /// <summary>
        /// Each open dialog adds one root Grid to this layer and removes it after its close fade.
        /// </summary>
        static Grid layer;

        /// <summary>
        /// During the 130 ms close fade the root is still a child, so IsOpen stays true until the
        /// fade finishes.
        /// </summary>
        public static bool IsOpen => layer != null && layer.Children.Count > 0;

        public static void Attach(Grid grid) => layer = grid;

        // Cancels the topmost dialog; returns whether a dialog was open.
        static Action cancelTop;
        /// <summary>
        /// Returns true whenever IsOpen is true, even if cancelTop is null.
        /// </summary>
        public static bool Escape()
        {
            if (!IsOpen) return false;
            cancelTop?.Invoke();
            return true;
        }

        // `build` receives its own completion delegate, so stacked modals don't
        // have to share an ambient handler. Whichever closes it first wins.
        public static Task<T> Show<T>(Func<Action<T>, FrameworkElement> build, T cancelValue, double width = 440)
        {
            var tcs = new TaskCompletionSource<T>();
            // Without a layer, build is never called and the task completes at once with
            // cancelValue.
            if (layer == null) { tcs.SetResult(cancelValue); return tcs.Task; }

            var host = layer;
            // Saved so focus can go back to the element that had it before the dialog opened.
            var before = Keyboard.FocusedElement;
            // Keeps the cancel handler of the dialog beneath, so closing this one makes Escape
            // target that dialog again.
            var prevCancel = cancelTop;
            var scrim = new Border { Background = new SolidColorBrush(Color.FromArgb(0x73, 0x15, 0x24, 0x1F)) };
            var card = new Border
            {
                Background = Ui.Brush("Surface"),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(24),
                Width = width,
                MaxHeight = 620,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(24),
                RenderTransformOrigin = new Point(0.5, 0.5)
            };
            // Cycle keeps Tab moving within the card instead of reaching the page behind the
            // scrim.
            KeyboardNavigation.SetTabNavigation(card, KeyboardNavigationMode.Cycle);
            var root = new Grid();
            root.Children.Add(scrim);
            root.Children.Add(card);

            // The scrim, Escape and the body's own buttons can all call close; done makes the
            // first call win and later calls do nothing.
            var done = false;
            cancelTop = () => close(cancelValue);
            void close(T value)
            {
                if (done) return;
                done = true;
                cancelTop = prevCancel;
                var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(130));
                fade.Completed += (s, e) =>
                {
                    host.Children.Remove(root);
                    (before as UIElement)?.Focus(); // give the keyboard back rather than leaving it stranded off-screen
                };
                // The fading root stops catching clicks at once. The result is set before the fade
                // ends, so an awaiting caller resumes while the dialog is still fading out.
                root.IsHitTestVisible = false;
                root.BeginAnimation(UIElement.OpacityProperty, fade);
                tcs.TrySetResult(value);
            }

            scrim.MouseLeftButtonDown += (s, e) => close(cancelValue); // backdrop dismisses with the cancel value
            // build runs at once, with close already available, before the root is added to the
            // layer.
            card.Child = build(close);
            host.Children.Add(root);

            var ease = Ui.Res<IEasingFunction>("EaseOut");
            // The card grows from 97% to full size around its center, set by
            // RenderTransformOrigin, while it fades in over 180 ms.
            var scale = new ScaleTransform(0.97, 0.97);
            card.RenderTransform = scale;
            scrim.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(160)));
            card.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)) { EasingFunction = ease });
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.97, 1, TimeSpan.FromMilliseconds(200)) { EasingFunction = ease });
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.97, 1, TimeSpan.FromMilliseconds(200)) { EasingFunction = ease });
            // Input priority so the freshly-laid-out card is already in the visual
            // tree when focus moves into it.
            card.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
                card.MoveFocus(new TraversalRequest(FocusNavigationDirection.First))));

            return tcs.Task;
        }

        // The app's only confirmation pattern — one dialog, one call shape.
        public static Task<bool> Confirm(string title, string text, string yes, bool danger = false) =>
            Show<bool>(close =>
            {
                // The cancel value is false, so the Cancel button, a backdrop click and Escape all
                // complete with false; only the confirm button gives true.
                var panel = new StackPanel();
                panel.Children.Add(Ui.Text(title, "H2"));
                var body = Ui.Text(text, "Body");
                body.Foreground = Ui.Brush("Muted");
                body.Margin = new Thickness(0, 8, 0, 0);
                panel.Children.Add(body);
                // danger switches the confirm button to the BtnDangerFill style instead of
                // BtnPrimary.
                var yesBtn = Ui.Button(yes, danger ? "BtnDangerFill" : "BtnPrimary", null, () => close(true));
                yesBtn.Tag = "confirm"; // lets automation find the confirm button in the visual tree
                panel.Children.Add(Buttons(Ui.Button(L.T("cancel"), "Btn", null, () => close(false)), yesBtn));
                return panel;
            }, false, 440);

        // Buttons share a minimum width so they stay even across languages.
        public static FrameworkElement Buttons(params Button[] buttons)
        {
            // The buttons passed in are changed directly: each gets an 8 px left margin and a
            // MinWidth of 96, and the row aligns to the right.
            var p = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 22, 0, 0)
            };
            foreach (var b in buttons) { b.Margin = new Thickness(8, 0, 0, 0); b.MinWidth = 96; p.Children.Add(b); }
            return p;
        }
    }
}
