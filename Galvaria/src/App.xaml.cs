/*
 * Builds the sign-in and server-connection screens in code. AuthScene draws the backdrop, the
 * brand and a white card around whatever content a screen passes in, and it rescales and
 * rearranges them on every size change. Shared static helpers (Title, Sub, Note, Submit) give each
 * screen matching text, notices and a default button, while LgField wraps inputs in a box that
 * reacts to focus and validity. ConnectView puts an address field into the card, normalizes and
 * stores what staff type through Store, and hands off to MainWindow.Instance.Boot. After a failed
 * attempt it counts down ten seconds and calls Boot again, unless the address is edited or the
 * screen unloads. App is the start: it loads the settings, lets one copy run per user session
 * (a second launch brings the first window forward and ends), then shows MainWindow and boots it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using QRCoder;

namespace Galvaria
{
    /// <summary>The login/connect screen: a scene of soft background blobs and
    /// the photo with the brand over it, the white card beside it, and language
    /// chips pinned to the window's top-right. The design is laid out on a
    /// 1536×1024 artboard scaled uniformly; below a 5:4 window it switches to a
    /// scrolling column with the brand above the card.</summary>
    class AuthScene : Grid
    {
        /// <summary>
        /// The artboard size in design units. Every size and margin below is in these units, and
        /// the LayoutTransform maps them to screen pixels.
        /// </summary>
        const double MockW = 1536, MockH = 1024;

        /// <summary>
        /// Holds the whole artboard. Arrange_ sizes it to the window size divided by the scale, so
        /// once scaled it covers exactly the window. Layout rounding is off so fractional design
        /// coordinates are not snapped before the transform.
        /// </summary>
        readonly Grid design = new Grid { HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top, UseLayoutRounding = false };
        /// <summary>
        /// The LayoutTransform of design. Arrange_ always writes the same factor to both axes, so
        /// the artboard scales uniformly.
        /// </summary>
        readonly ScaleTransform scale = new ScaleTransform(1, 1);
        readonly Grid stage;
        readonly Ellipse blobBottomLeft;
        readonly Grid cardBox;
        readonly ScrollViewer compact;
        readonly StackPanel compactColumn;
        readonly FrameworkElement langs;
        /// <summary>
        /// Null until the first Arrange_, so the first call always runs the re-parenting branch and
        /// places the card. After that it records which layout the card currently sits in.
        /// </summary>
        bool? wideNow;

        /// <summary>
        /// content goes inside the card. appear plays the 420 ms fade-and-slide once on Loaded, and
        /// ConnectView.Clone passes false to skip it.
        /// </summary>
        public AuthScene(FrameworkElement content, bool appear)
        {
            // Keeps the blobs, which have negative margins, from drawing outside the scene.
            ClipToBounds = true;
            Background = Gradient(0,
                "#F2F4F2", 0, "#F5F7F7", 0.55, "#F7F9FA", 1);
            // The scene itself can take keyboard focus without drawing a focus rectangle.
            Focusable = true; FocusVisualStyle = null;
            design.LayoutTransform = scale;
            // Inherited text colour for everything in the artboard that does not set its own.
            TextElement.SetForeground(design, Ui.Brush("LgInk"));
            Children.Add(design);

            // The blobs are added first so they render beneath the stage, card and column. Their
            // negative margins push them partly past the artboard corners.
            design.Children.Add(Blob(1040, 660, HorizontalAlignment.Right, VerticalAlignment.Top,
                new Thickness(0, -510, -274, 0), Gradient(0,
                    "#E6F2E3", 0, "#E0F0DC", 0.55, "#D4ECCE", 1)));
            // The last stop has alpha 00, so this circle fades to fully transparent at its rim.
            var ghost = new RadialGradientBrush { Center = new Point(.5, .5), GradientOrigin = new Point(.5, .5), RadiusX = .5, RadiusY = .5 };
            ghost.GradientStops.Add(new GradientStop(Hex("#B3E2AD"), 0));
            ghost.GradientStops.Add(new GradientStop(Hex("#C6E9C0"), .30));
            ghost.GradientStops.Add(new GradientStop(Hex("#E0F0DC"), .65));
            ghost.GradientStops.Add(new GradientStop(Hex("#00ECF4EE"), 1));
            design.Children.Add(Blob(520, 520, HorizontalAlignment.Right, VerticalAlignment.Top,
                new Thickness(0, -260, -160, 0), ghost));
            var glow = new RadialGradientBrush { Center = new Point(.45, .35), GradientOrigin = new Point(.45, .35), RadiusX = .778, RadiusY = .919 };
            glow.GradientStops.Add(new GradientStop(Hex("#C8EBBE"), 0));
            glow.GradientStops.Add(new GradientStop(Hex("#D0EDC7"), .55));
            glow.GradientStops.Add(new GradientStop(Hex("#DAF0D4"), 1));
            design.Children.Add(Blob(820, 400, HorizontalAlignment.Right, VerticalAlignment.Bottom,
                new Thickness(0, 0, -250, -330), glow));
            // This growth lies partly beyond the bottom edge
            blobBottomLeft = Blob(640, 324, HorizontalAlignment.Left, VerticalAlignment.Bottom,
                new Thickness(380, 0, 0, -250), new SolidColorBrush(Hex("#DCEDD8")));
            // Kept in a field because Arrange_ hides it in the narrow layout.
            design.Children.Add(blobBottomLeft);

            // The scene box: the photo fades out toward its right edge and in at
            // its top, with the mark and wordmark over it.
            stage = new Grid { Width = 820, Height = MockH,
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom };
            // The horizontal mask keeps the photo opaque up to 84% of its width, then fades it to
            // transparent at the right edge.
            Image photo = new Image { Source = Picture("scene.jpg"), Stretch = Stretch.Fill,
                OpacityMask = Gradient(0, "#FF000000", 0, "#FF000000", .84, "#00000000", 1) };
            RenderOptions.SetBitmapScalingMode(photo, BitmapScalingMode.HighQuality);
            // The wrapping Border carries a second, vertical mask, since an angle other than 0
            // makes Gradient run top to bottom. It is transparent at the very top and opaque from
            // 5% down. Each element carries only one OpacityMask, so the two fades need two
            // elements.
            stage.Children.Add(new Border { Child = photo,
                OpacityMask = Gradient(90, "#00000000", 0, "#FF000000", .05, "#FF000000", 1) });
            // Size 1 gives the full brand: a mark 190 high and a wordmark 97.9 high.
            var brand = Brand(1);
            brand.HorizontalAlignment = HorizontalAlignment.Left; brand.VerticalAlignment = VerticalAlignment.Top;
            brand.Margin = new Thickness(119, 124, 0, 0); brand.Width = 600;
            stage.Children.Add(brand);
            design.Children.Add(stage);

            // The card: 636 wide, placed by Arrange_ according to the layout
            cardBox = new Grid { Width = 636 };
            // Children draw in order. The first border is inset 18 on each side so its wide, deep
            // shadow looks smaller than the card. The second adds a tight outline shadow. The
            // third, drawn on top, is the visible white card holding the padded content.
            cardBox.Children.Add(new Border { Margin = new Thickness(18), CornerRadius = new CornerRadius(14),
                Background = Brushes.White,
                Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 70, ShadowDepth = 30, Direction = 270,
                    Color = Hex("#183824"), Opacity = .16 } });
            cardBox.Children.Add(new Border { CornerRadius = new CornerRadius(30), Background = Brushes.White,
                Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 8, ShadowDepth = 2, Direction = 270,
                    Color = Hex("#183824"), Opacity = .04 } });
            cardBox.Children.Add(new Border { CornerRadius = new CornerRadius(30), Background = Brushes.White,
                Padding = new Thickness(76, 74, 68, 46), Child = content });

            // The narrow layout: a centred column with a 0.68-size brand. When Arrange_ moves the
            // card here, it sits below the brand.
            compactColumn = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(22, 38, 22, 48) };
            compactColumn.Children.Add(Brand(0.68));
            // Horizontal scrolling is disabled so the column is measured to the available width. A
            // vertical bar appears only when the card is taller than the window.
            compact = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Focusable = false,
                Content = compactColumn, Visibility = Visibility.Collapsed };
            design.Children.Add(compact);

            // The chips belong to the window's corner, not the artboard's: pinned
            // to the actual top-right.
            langs = Langs();
            // Added to the scene rather than to design, so the LayoutTransform does not scale it.
            // Arrange_ scales only its margin.
            Children.Add(langs);

            // Layout is redone on every resize and again on Loaded, and the entry animation starts
            // only after that first placement.
            SizeChanged += (s, e) => Arrange_();
            Loaded += (s, e) => { Arrange_(); if (appear) Appear(); };
        }

        /// <summary>
        /// Picks the layout from the aspect ratio and sets the scale. It moves cardBox between
        /// design and compactColumn only when the layout actually changes.
        /// </summary>
        void Arrange_()
        {
            double aw = ActualWidth, ah = ActualHeight;
            // Before the first layout pass both sizes are zero, and returning avoids dividing by
            // zero below.
            if (aw < 1 || ah < 1) return;
            // Wide windows scale the whole artboard to fit; narrower ones switch
            // to the scrolling column with the brand above the card.
            bool wide = aw / ah > 1.25;
            // Example: a 1920×1080 window has a ratio of 1.78, so it is wide, and s =
            // min(1080/1024, 1920/1536) = min(1.055, 1.25) = 1.055. A 500-wide narrow window gives
            // min(0.74, 0.926) = 0.74, and a 300-wide one gives 0.556.
            double s = wide ? Math.Min(ah / MockH, aw / MockW) : Math.Min(0.74, aw / 540);
            scale.ScaleX = scale.ScaleY = s;
            // For the 1920×1080 case, design becomes about 1820 by 1024 units. Extra window width
            // therefore turns into extra design units rather than blank space.
            design.Width = aw / s; design.Height = ah / s;
            if (wideNow != wide)
            {
                wideNow = wide;
                (cardBox.Parent as Panel)?.Children.Remove(cardBox);
                stage.Visibility = blobBottomLeft.Visibility = wide ? Visibility.Visible : Visibility.Collapsed;
                compact.Visibility = wide ? Visibility.Collapsed : Visibility.Visible;
                if (wide)
                {
                    cardBox.HorizontalAlignment = HorizontalAlignment.Left;
                    cardBox.VerticalAlignment = VerticalAlignment.Center;
                    design.Children.Add(cardBox);
                }
                else
                {
                    cardBox.HorizontalAlignment = HorizontalAlignment.Center;
                    cardBox.VerticalAlignment = VerticalAlignment.Top;
                    // The narrow margin is set once per switch. The wide margin depends on the
                    // window width, so it is recomputed on every call below.
                    cardBox.Margin = new Thickness(0, 32, 0, 0);
                    compactColumn.Children.Add(cardBox);
                }
            }
            // This centres the card's artboard position within any extra width. With design 1820
            // wide, (1820 − 1536) / 2 = 142, so the card sits at 974. When the width is the
            // limiting side the offset is 0 and the card sits at 832.
            if (wide)
                cardBox.Margin = new Thickness(832 + (aw / s - MockW) / 2, 0, 0, 0);
            // In the wide layout the chips sit 26 and 30 design units from the corner, multiplied
            // by s because they are outside the transform. In the narrow layout the gap is a fixed
            // 8 pixels.
            langs.Margin = wide
                ? new Thickness(0, 26 * s, 30 * s, 0)
                : new Thickness(0, 8, 8, 0);
        }

        /// <summary>
        /// The card starts 14 units low and invisible. Over 420 ms opacity eases to 1 and the
        /// offset to 0 on the same spline, so both finish together.
        /// </summary>
        void Appear()
        {
            var t = new TranslateTransform(0, 14);
            cardBox.RenderTransform = t;
            var spline = new KeySpline(.23, 1, .32, 1);
            var kt = KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(420));
            var fade = new DoubleAnimationUsingKeyFrames();
            // The discrete 0 frame at time zero makes the fade start from 0, not from the card's
            // current opacity.
            fade.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            fade.KeyFrames.Add(new SplineDoubleKeyFrame(1, kt, spline));
            // The card fades in while sliding up into place
            var slide = new DoubleAnimationUsingKeyFrames();
            // With no starting frame, the slide begins from the transform's current Y, which is
            // 14.
            slide.KeyFrames.Add(new SplineDoubleKeyFrame(0, kt, spline));
            cardBox.BeginAnimation(OpacityProperty, fade);
            t.BeginAnimation(TranslateTransform.YProperty, slide);
        }

        /// <summary>
        /// size scales the mark, the wordmark and their gap. The tagline never shrinks below 0.86,
        /// so the 0.68 compact brand still uses 23.5 × 0.86 ≈ 20.2 px text. Its top margin is 6
        /// below size 1 and −3.7 at full size, which tucks it under the wordmark.
        /// </summary>
        static StackPanel Brand(double size)
        {
            var s = new StackPanel();
            var mark = new Image { Source = Picture("mark.png"), Height = 190 * size,
                HorizontalAlignment = HorizontalAlignment.Center };
            RenderOptions.SetBitmapScalingMode(mark, BitmapScalingMode.HighQuality);
            s.Children.Add(mark);
            var word = new Image { Source = Picture("wordmark.png"), Height = 97.9 * size,
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, .8 * size, 0, 0) };
            RenderOptions.SetBitmapScalingMode(word, BitmapScalingMode.HighQuality);
            // Gives screen readers a name for the wordmark, since it is only an image.
            System.Windows.Automation.AutomationProperties.SetName(word, "Galvaria");
            s.Children.Add(word);
            var tag = new TextBlock { FontSize = 23.5 * Math.Max(size, .86),
                LineHeight = 32 * Math.Max(size, .86), LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                TextAlignment = TextAlignment.Center, Foreground = new SolidColorBrush(Hex("#252E3B")),
                Margin = new Thickness(0, size < 1 ? 6 : -3.7, 0, 0) };
            // The tagline is two localized strings from L.T, split by an explicit LineBreak.
            tag.Inlines.Add(new Run(L.T("lg.tag1"))); tag.Inlines.Add(new LineBreak()); tag.Inlines.Add(new Run(L.T("lg.tag2")));
            s.Children.Add(tag);
            return s;
        }

        /// <summary>
        /// Builds one radio chip per code in a shared group, so checking one unchecks the other.
        /// The chip whose code equals L.Lang starts checked.
        /// </summary>
        static FrameworkElement Langs()
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            foreach (string code in new[] { "ru", "uz" })
            {
                var chip = new RadioButton { Style = Ui.Style("LgLang"), Content = code.ToUpperInvariant(),
                    GroupName = "lg-lang", IsChecked = L.Lang == code,
                    Margin = new Thickness(code == "ru" ? 0 : 2, 0, 0, 0), Tag = "lang-" + code };
                System.Windows.Automation.AutomationProperties.SetName(chip, code == "ru" ? "Русский" : "Oʻzbekcha");
                // The chip only reports the choice, and MainWindow.Instance.SetLang carries out
                // the switch.
                chip.Click += (s, e) => MainWindow.Instance.SetLang(code);
                panel.Children.Add(chip);
            }
            return new Border { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                Padding = new Thickness(3), CornerRadius = new CornerRadius(18),
                Background = new SolidColorBrush(Hex("#B8FFFFFF")), BorderBrush = new SolidColorBrush(Hex("#E1E6E1")), BorderThickness = new Thickness(1),
                Child = panel };
        }

        /// <summary>
        /// Blobs have hit testing turned off, so they never take mouse input meant for controls
        /// beneath them.
        /// </summary>
        static Ellipse Blob(double w, double h, HorizontalAlignment x, VerticalAlignment y, Thickness margin, Brush fill)
        {
            return new Ellipse { Width = w, Height = h, HorizontalAlignment = x, VerticalAlignment = y,
                Margin = margin, Fill = fill, IsHitTestVisible = false };
        }

        /// <summary>
        /// Goes through ColorConverter, so eight-digit strings are read with alpha first. A string
        /// it cannot parse throws.
        /// </summary>
        public static Color Hex(string hex) => (Color)ColorConverter.ConvertFromString(hex);

        static ImageSource Picture(string name) =>
            new BitmapImage(new Uri("pack://application:,,,/Assets/" + name));

        /// <summary>
        /// stops alternate between a hex colour string and an offset. The loop bound ignores a
        /// trailing unpaired item.
        /// </summary>
        static LinearGradientBrush Gradient(double angle, params object[] stops)
        {
            var b = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                // angle 0 runs left to right, any other value top to bottom
                EndPoint = angle == 0 ? new Point(1, 0) : new Point(0, 1)
            };
            for (int i = 0; i + 1 < stops.Length; i += 2)
                b.GradientStops.Add(new GradientStop(Hex((string)stops[i]), Convert.ToDouble(stops[i + 1])));
            return b;
        }

        /// <summary>
        /// Line height is 1.15 × size in BlockLineHeight mode, so wrapped lines keep fixed spacing.
        /// For example, 42 gives 48.3.
        /// </summary>
        public static TextBlock Title(string text, double size = 51)
        {
            return new TextBlock { Text = text, FontSize = size, FontWeight = FontWeights.SemiBold,
                LineHeight = size * 1.15, LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                TextWrapping = TextWrapping.Wrap, Foreground = Ui.Brush("LgInk") };
        }

        /// <summary>
        /// Line height is 1.35 × size. The 40-unit bottom margin separates the subtitle from the
        /// first field.
        /// </summary>
        public static TextBlock Sub(string text, double size = 24.5)
        {
            return new TextBlock { Text = text, FontSize = size, LineHeight = size * 1.35, TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(Hex("#3A404C")), Margin = new Thickness(0, 14, 0, 40) };
        }

        /// <summary>
        /// Restyles the passed TextBlock in place and wraps it. The caller can keep the reference
        /// and change Text later, as ConnectView does with error.
        /// </summary>
        public static Border Note(TextBlock text, bool error)
        {
            text.FontSize = 17; text.LineHeight = error ? 23 : 24.65; text.TextWrapping = TextWrapping.Wrap;
            text.Foreground = new SolidColorBrush(Hex(error ? "#B3261E" : "#1F3B2E"));
            return new Border { Margin = new Thickness(0, 16, 0, 0), Padding = new Thickness(16, 12, 16, 12),
                CornerRadius = new CornerRadius(12), Background = new SolidColorBrush(Hex(error ? "#FBECEB" : "#EEF6F1")),
                Child = text };
        }

        /// <summary>
        /// IsDefault means pressing Enter in any field on the card clicks this button.
        /// </summary>
        public static Button Submit(string text)
        {
            var b = new Button { Style = Ui.Style("LgSubmit"), Margin = new Thickness(0, 28, 0, 0),
                IsDefault = true, Tag = "submit" };
            SubmitText(b, text);
            return b;
        }

        /// <summary>
        /// Rebuilds the content from scratch as the label plus an arrow icon, and keeps the
        /// automation name equal to the label. A label change should come through here rather than
        /// through Content.
        /// </summary>
        public static void SubmitText(Button b, string text)
        {
            var content = new StackPanel { Orientation = Orientation.Horizontal };
            content.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
            content.Children.Add(new Icon { Data = Ui.Geo("ArrowRight"), Size = 26, Stroke = 2.2,
                Foreground = Brushes.White, Margin = new Thickness(12, 1, 0, 0), VerticalAlignment = VerticalAlignment.Center });
            b.Content = content;
            System.Windows.Automation.AutomationProperties.SetName(b, text);
        }
    }

    /// <summary>One 71px field of the auth card: a bordered white box with the
    /// leading icon at its left edge, a placeholder hint, and the inputs inside.
    /// Focus changes the border to green and shows a soft ring behind the
    /// field; an invalid field gets a red border. Changes from focus animate
    /// over 140ms.</summary>
    class LgField : Grid
    {
        /// <summary>
        /// The border colours for the neutral, focused and invalid states.
        /// </summary>
        static readonly Color Line = AuthScene.Hex("#DDE1E6"), Green = AuthScene.Hex("#0B805A"), Bad = AuthScene.Hex("#E2A59F");
        readonly Border ring;
        readonly TextBlock hint;
        bool invalid;
        /// <summary>
        /// A single brush instance serves as the border's stroke, so Paint can animate its Color
        /// directly.
        /// </summary>
        readonly SolidColorBrush stroke = new SolidColorBrush(Line);

        /// <summary>
        /// first drops the 22-unit top gap. Each input gets a 1.5 margin, matching the border
        /// thickness, and the placeholder as its automation name.
        /// </summary>
        public LgField(string icon, string placeholder, bool first, params Control[] inputs)
        {
            Height = 71; Margin = new Thickness(0, first ? 0 : 22, 0, 0);
            // The ring extends 4 units outside the field and stays hidden until focus. Hit testing
            // is off so it never takes clicks.
            ring = new Border { Margin = new Thickness(-4), CornerRadius = new CornerRadius(18),
                Background = new SolidColorBrush(AuthScene.Hex("#240B805A")),
                Opacity = 0, IsHitTestVisible = false };
            Children.Add(ring);
            Children.Add(new Border { CornerRadius = new CornerRadius(14), Background = Brushes.White,
                BorderBrush = stroke, BorderThickness = new Thickness(1.5) });
            Children.Add(new Icon { Data = Ui.Geo(icon), Size = 27, Stroke = 1.8,
                Foreground = Ui.Brush("LgIcon"), HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(24, 0, 0, 0),
                IsHitTestVisible = false });
            hint = new TextBlock { Text = placeholder, FontSize = 21, Foreground = Ui.Brush("LgMuted"),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(75.5, 0, 64, 0),
                IsHitTestVisible = false, TextTrimming = TextTrimming.CharacterEllipsis };
            Children.Add(hint);
            foreach (Control input in inputs)
            {
                input.Margin = new Thickness(1.5);                    // inside the border
                System.Windows.Automation.AutomationProperties.SetName(input, placeholder);
                Children.Add(input);
            }
            // Focus entering or leaving any child repaints the field with animation.
            IsKeyboardFocusWithinChanged += (s, e) => Paint(true);
        }

        /// <summary>
        /// Write-only. Callers must update it on every text change, as ConnectView does in
        /// TextChanged.
        /// </summary>
        public bool Empty { set { hint.Visibility = value ? Visibility.Visible : Visibility.Collapsed; } }

        /// <summary>
        /// Setting it repaints at once, without animation. Focus takes priority, so a focused
        /// invalid field shows green and turns red only when focus leaves.
        /// </summary>
        public bool Invalid { get { return invalid; } set { invalid = value; Paint(false); } }

        /// <summary>Adds a fixed control flush right inside the field, such as a
        /// button.</summary>
        public void AddRight(FrameworkElement el)
        {
            el.HorizontalAlignment = HorizontalAlignment.Right;
            el.VerticalAlignment = VerticalAlignment.Center;
            el.Margin = new Thickness(0, 0, 12, 0);
            Children.Add(el);
        }

        /// <summary>
        /// Each call starts a new animation from the current animated value, so rapid focus changes
        /// don't jump. A zero duration jumps straight to the target colour and opacity.
        /// </summary>
        void Paint(bool animate)
        {
            bool focus = IsKeyboardFocusWithin;
            var d = TimeSpan.FromMilliseconds(animate ? 140 : 0);
            stroke.BeginAnimation(SolidColorBrush.ColorProperty, new ColorAnimation(
                focus ? Green : (invalid ? Bad : Line), d));
            ring.BeginAnimation(OpacityProperty, new DoubleAnimation(focus ? 1 : 0, d));
        }
    }

    /// <summary>Connection screen: asks for the server address. After a failed
    /// connection it shows the error and counts down to an automatic retry.
    /// Arrives inside <see cref="AuthScene"/> like the other auth screens.</summary>
    public class ConnectView : UserControl
    {
        readonly TextBox address;
        readonly LgField field;
        readonly TextBlock error = new TextBlock();
        readonly Border errorBox;
        readonly TextBlock countdown;
        readonly Button go;
        /// <summary>
        /// Kept only so Clone can rebuild the same state.
        /// </summary>
        readonly bool failed, checking;
        /// <summary>
        /// timer is null whenever no retry is counting down, and left holds the seconds remaining.
        /// </summary>
        DispatcherTimer timer; int left;

        /// <summary>
        /// checking disables input and shows the checking label. failed shows the error and starts
        /// the countdown. If both are set, checking wins.
        /// </summary>
        public ConnectView(string server, bool checking = false, bool failed = false, bool appear = true)
        {
            this.failed = failed; this.checking = checking;
            var col = new StackPanel();
            col.Children.Add(AuthScene.Title(L.T("connect.title"), 42));
            col.Children.Add(AuthScene.Sub(L.T("connect.sub"), 21));

            address = new TextBox { Style = Ui.Style("LgInput"), Text = server ?? "", MaxLength = 200, Tag = "address" };
            field = new LgField("Globe", "server.example", true, address) { Empty = address.Text.Length == 0 };
            // Any edit stops a pending automatic retry.
            address.TextChanged += (s, e) => { field.Empty = address.Text.Length == 0; StopRetry(); };
            col.Children.Add(field);

            errorBox = AuthScene.Note(error, true);
            errorBox.Visibility = Visibility.Collapsed;
            col.Children.Add(errorBox);
            countdown = new TextBlock { FontSize = 17, Foreground = Ui.Brush("LgMuted"), Margin = new Thickness(0, 12, 0, 0), Visibility = Visibility.Collapsed };
            col.Children.Add(countdown);

            // The label is chosen once, at construction.
            go = AuthScene.Submit(L.T(checking ? "connect.checking" : "connect.go"));
            go.Click += (s, e) => Submit();
            col.Children.Add(go);

            Content = new AuthScene(col, appear);

            if (checking) { go.IsEnabled = false; address.IsEnabled = false; }
            else if (failed)
                { ShowError(L.T("connect.failed")); StartRetry(); }
            // Focuses the address only when it is empty and input is enabled.
            Loaded += (s, e) => { if (!checking && address.Text.Length == 0) address.Focus(); };
            // Stopping the timer here means a screen that has left can never call Boot later.
            Unloaded += (s, e) => StopRetry();
        }

        /// <summary>Redraw the same screen in place (locale changed) without
        /// replaying its 420 ms arrival animation.</summary>
        public ConnectView Clone()
        {
            // Passes appear as false, so the rebuilt screen skips the arrival animation.
            return new ConnectView(address.Text, checking, failed, false);
        }

        /// <summary>
        /// Setting Invalid also turns the field border red once focus leaves it.
        /// </summary>
        void ShowError(string text)
        {
            error.Text = text; errorBox.Visibility = Visibility.Visible; field.Invalid = true;
        }

        /// <summary>
        /// Example: the text shows 10, then 9 down to 1 on the next ticks. On the tenth tick left
        /// reaches 0, so the timer stops and Boot runs, ten seconds after the start.
        /// </summary>
        void StartRetry()
        {
            left = 10;
            countdown.Text = L.F("connect.retry", left);
            countdown.Visibility = Visibility.Visible;
            timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            timer.Tick += (s, e) =>
            {
                left--;
                if (left > 0) countdown.Text = L.F("connect.retry", left);
                else { StopRetry(); MainWindow.Instance.Boot(); }
            };
            timer.Start();
        }

        /// <summary>
        /// Works when no timer exists, because the null-conditional skips Stop.
        /// </summary>
        void StopRetry()
        {
            timer?.Stop(); timer = null;
            countdown.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Stops the countdown first, so a pending tick cannot call Boot a second time.
        /// </summary>
        void Submit()
        {
            StopRetry();
            // A null result means Store.NormalizeUrl rejected the text. The screen then shows the
            // bad-address error and stays.
            string url = Store.NormalizeUrl(address.Text);
            if (url == null)
            {
                ShowError(L.T("connect.bad"));
                address.Focus();
                return;
            }
            var s = Store.Current;
            // The default server is stored as empty; a changed server drops the
            // saved token and venue.
            string stored = url == Store.DefaultServer ? "" : url;
            // Example: entering the default server while a custom one is saved stores "", clears
            // the token and venue, and saves. Submitting an unchanged address skips all of that,
            // and Boot runs either way.
            if (s.ServerUrl != stored) { s.ServerUrl = stored; Store.Token = ""; s.VenueId = ""; Store.Save(); }
            MainWindow.Instance.Boot();
        }
    }

    /// <summary>The start. App.xaml holds the resources; everything else is set here.</summary>
    public partial class App : Application
    {
        /// <summary>
        /// Held for the whole run. Named in the session's Local namespace, and per test run like
        /// Native's messages, so a test instance can run next to a real one.
        /// </summary>
        static System.Threading.Mutex single;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            Store.Load();
            single = new System.Threading.Mutex(true, "Local\\Galvaria" + (Store.TestRun ? ".Test" : ""), out bool first);
            if (!first)
            {
                // This copy was just started by the user and may hand its foreground right on.
                Native.AllowSetForegroundWindow(Native.ASFW_ANY);
                Native.PostMessage((IntPtr)Native.HWND_BROADCAST, Native.WM_SHOWME, IntPtr.Zero, IntPtr.Zero);
                Shutdown();
                return;
            }
            // Closing to the tray only hides the window, so the app ends with its real close.
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            var window = new MainWindow();
            window.Show();
            window.Boot();
        }
    }
}
