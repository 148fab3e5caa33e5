/*
 * Builds the WPF element tree for one pickup label from LabelData and AppSettings, with all sizes
 * given in millimetres and points and converted to 96 dpi device-independent units. Build stacks a
 * header, a framed row of large code glyphs, the items separated by dashed rules, and label/value
 * fields whose layout Line chooses by measuring the text against the width left over. A QR path is
 * added at the end when the settings ask for it. Text, Rule and Qr are small factories that share
 * the Inter font and black ink. Build never measures or arranges the root, so the caller has to
 * lay it out before rendering or printing it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using QRCoder;

namespace Galvaria
{
    // One label: the order's ticket code spelled out in big letters, the
    // items, the pickup window and, optionally, a QR encoding the same code.
    //
    // Layout is millimetres at the 96 dpi WPF assumes, so the same tree
    // prints at true size and renders crisp to a 203 dpi bitmap.
    public static class LabelView
    {
        // Width/Height are device-independent pixels (1/96″).
        const double Mm = 96.0 / 25.4;
        /// <summary>
        /// Converts points to DIPs: 1 pt is 96/72 ≈ 1.333 DIPs, so a 56 pt code glyph is about 74.7
        /// DIPs tall.
        /// </summary>
        const double Pt = 96.0 / 72.0;

        /// <summary>
        /// The pack URI base with "./Fonts/#Inter" selects the Inter family from the application's
        /// Fonts folder.
        /// </summary>
        public static readonly FontFamily Inter =
            new FontFamily(new Uri("pack://application:,,,/"), "./Fonts/#Inter");

        // Printable width on the roll.
        public static double PrintableMm(int paper) => paper == 58 ? 48 : 72;

        /// <summary>
        /// Reads only Paper, LabelName, LabelPrice and LabelQr from the settings. Paper 58 selects
        /// the narrow layout, and any other value gets the 72 mm width and the larger code.
        /// </summary>
        public static FrameworkElement Build(LabelData d, AppSettings s)
        {
            bool narrow = s.Paper == 58;
            // For 80 mm paper this is 72 × 96 / 25.4 ≈ 272.1 DIPs, which at 203.2 dpi is exactly
            // 576 dots, the raster width LabelPrinter uses for tape.
            double width = PrintableMm(s.Paper) * Mm;
            var root = new StackPanel { Width = width, Background = Brushes.White };
            // Sets the inherited font, ink and formatting on the root before any children are
            // added.
            ApplyTextDefaults(root);
            var body = new StackPanel { Margin = new Thickness(2 * Mm, 1.5 * Mm, 2 * Mm, 3 * Mm) };
            root.Children.Add(body);

            // Header: the service's name on the left, the venue on the right.
            var header = new Grid();
            // The auto column keeps the brand name at its natural width, and the star column gives
            // the venue whatever is left.
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition());
            header.Children.Add(Text("Galvaria", 8, FontWeights.Bold));
            var venue = Text(d.Venue, 8, FontWeights.SemiBold);
            // A venue name too long for its column is cut with an ellipsis instead of wrapping.
            venue.TextTrimming = TextTrimming.CharacterEllipsis;
            venue.HorizontalAlignment = HorizontalAlignment.Right;
            venue.Margin = new Thickness(3 * Mm, 0, 0, 0);
            Grid.SetColumn(venue, 1);
            header.Children.Add(venue);
            body.Children.Add(header);

            // The ticket code, one letter at a time, framed.
            var code = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            int codePt = narrow ? 36 : 56;
            foreach (char ch in d.Code)
            {
                var glyph = Text(ch.ToString(), codePt, FontWeights.ExtraBold);
                // Each glyph gets 7% of its font size on each side; at 56 pt that is about 5.2
                // DIPs, which widens the spacing between code letters.
                glyph.Margin = new Thickness(codePt * Pt * 0.07, 0, codePt * Pt * 0.07, 0);
                glyph.LineHeight = codePt * Pt * 1.05;
                // BlockLineHeight makes every glyph line exactly 1.05 × the font size, whatever
                // the font's own line metrics are.
                glyph.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
                code.Children.Add(glyph);
            }
            // An empty code still produces the frame, with nothing inside it.
            body.Children.Add(new Border
            {
                BorderBrush = Brushes.Black,
                BorderThickness = new Thickness(0.9 * Mm),
                CornerRadius = new CornerRadius(2.5 * Mm),
                Margin = new Thickness(0, 1.6 * Mm, 0, 1.2 * Mm),
                Padding = new Thickness(0, 0.6 * Mm, 0, 0.2 * Mm),
                Child = code
            });

            // Items with their counts, separated by dashed rules.
            for (int i = 0; i < d.Items.Count; i++)
            {
                // Rules go only between items. The rule after the loop closes the list, so zero
                // items leave a single rule.
                if (i > 0) body.Children.Add(Rule());
                var item = new Grid { Margin = new Thickness(0, Mm, 0, Mm) };
                item.ColumnDefinitions.Add(new ColumnDefinition());
                item.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var name = Text(d.Items[i].Key, 10, FontWeights.SemiBold);
                name.TextWrapping = TextWrapping.Wrap;
                item.Children.Add(name);
                // The count sits in an auto column so it stays whole while a long item name wraps
                // in the star column.
                var count = Text("× " + d.Items[i].Value.ToString(), 10, FontWeights.ExtraBold);
                count.Margin = new Thickness(3 * Mm, 0, 0, 0);
                Grid.SetColumn(count, 1);
                item.Children.Add(count);
                body.Children.Add(item);
            }
            body.Children.Add(Rule());

            // Subtracts the body's 2 mm left and right margins, so on 80 mm paper the room is 68
            // mm, about 257 DIPs.
            double room = width - 4 * Mm;
            body.Children.Add(Line(L.T("label.pickup"), d.Pickup, 9, room));
            // The customer line needs both the setting and a non-empty name.
            if (s.LabelName && d.Customer.Length > 0)
                body.Children.Add(Line(L.T("label.customer"), d.Customer, 9, room));
            if (s.LabelPrice)
            {
                body.Children.Add(Rule());
                // The amount due is set at 12.5 pt, which is above Line's 10 pt threshold, so it
                // gets ExtraBold weight and the raised label.
                body.Children.Add(Line(L.T("label.pay"), d.Pay, 12.5, room));
            }
            if (s.LabelQr)
            {
                var qr = Qr("GALVARIA:" + d.Code, 24 * Mm);
                qr.Margin = new Thickness(0, 2.5 * Mm, 0, 0);
                qr.HorizontalAlignment = HorizontalAlignment.Center;
                body.Children.Add(qr);
            }
            return root;
        }

        /// <summary>
        /// The font family and foreground set here are attached properties inherited by every
        /// TextBlock below. Ideal formatting and disabled layout rounding keep text and millimetre
        /// offsets at their exact fractional positions instead of snapping them to whole 96 dpi
        /// pixels.
        /// </summary>
        static void ApplyTextDefaults(FrameworkElement root)
        {
            TextElement.SetFontFamily(root, Inter);
            TextElement.SetForeground(root, Brushes.Black);
            TextOptions.SetTextFormattingMode(root, TextFormattingMode.Ideal);
            root.UseLayoutRounding = false;
        }

        /// <summary>
        /// Sizes are passed in points and converted to DIPs here.
        /// </summary>
        static TextBlock Text(string text, double pt, FontWeight weight) => new TextBlock
        {
            Text = text,
            FontSize = pt * Pt,
            FontWeight = weight,
            Foreground = Brushes.Black,
            FontFamily = Inter,
        };

        /// <summary>
        /// A line one DIP long, stretched to fill the available width. WPF dash lengths are
        /// multiples of the stroke thickness, so 4 and 3 at 0.3 mm give 1.2 mm dashes with 0.9 mm
        /// gaps.
        /// </summary>
        static FrameworkElement Rule() => new Line
        {
            X2 = 1,
            Stretch = Stretch.Fill,
            Stroke = Brushes.Black,
            StrokeThickness = 0.3 * Mm,
            StrokeDashArray = new DoubleCollection { 4, 3 },
            SnapsToDevicePixels = true
        };

        // A field fits on one row while its value is short. Otherwise the
        // value drops onto its own line below the label.
        static FrameworkElement Line(string label, string value, double valuePt, double room)
        {
            var l = Text(label, 8.5, FontWeights.Medium);
            var v = Text(value, valuePt, valuePt > 10 ? FontWeights.ExtraBold : FontWeights.Bold);
            // Unbounded measuring gives single-line natural widths, which are used only for the
            // fit test below.
            l.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            v.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

            // Example: a 60-DIP label plus the 2 mm gap (about 7.6) plus a 200-DIP value totals
            // 267.6, which exceeds the 257 of room on 80 mm paper, so the stacked layout is used.
            if (l.DesiredSize.Width + 2 * Mm + v.DesiredSize.Width > room)
            {
                var lines = new StackPanel { Margin = new Thickness(0, 0.9 * Mm, 0, 0.5 * Mm) };
                lines.Children.Add(l);
                v.TextWrapping = TextWrapping.Wrap;
                lines.Children.Add(v);
                return lines;
            }
            var row = new Grid { Margin = new Thickness(0, 0.9 * Mm, 0, 0.5 * Mm) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition());

            // The row layout builds new TextBlocks with the same text, size and weight as the
            // measured ones.
            l = Text(label, 8.5, FontWeights.Medium);
            l.VerticalAlignment = VerticalAlignment.Bottom;
            // Labels and values are bottom-aligned; when the value is above 10 pt, the label is
            // lifted 0.5 mm from the row's bottom edge.
            l.Margin = new Thickness(0, 0, 2 * Mm, valuePt > 10 ? 0.5 * Mm : 0);
            row.Children.Add(l);

            v = Text(value, valuePt, valuePt > 10 ? FontWeights.ExtraBold : FontWeights.Bold);
            v.HorizontalAlignment = HorizontalAlignment.Right;
            v.TextAlignment = TextAlignment.Right;
            v.TextWrapping = TextWrapping.Wrap;
            Grid.SetColumn(v, 1);
            row.Children.Add(v);
            return row;
        }

        // Error-correction M: up to 15% of the modules can be damaged —
        // a smudge or a torn edge still scans.
        static FrameworkElement Qr(string text, double size)
        {
            using var gen = new QRCodeGenerator();
            using var data = gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
            var modules = data.ModuleMatrix;
            int n = modules.Count - 8; // strip the 4-module quiet zone, keep geometry
            var g = new StreamGeometry();
            using (var c = g.Open())
            {
                for (int y = 0; y < n; y++)
                    for (int x = 0; x < n; x++)
                    {
                        // Each dark module becomes its own closed, filled 1×1 square in module
                        // coordinates, offset by 4 to skip the quiet zone.
                        if (!modules[y + 4][x + 4]) continue;
                        c.BeginFigure(new Point(x, y), true, true);
                        c.LineTo(new Point(x + 1, y), false, false);
                        c.LineTo(new Point(x + 1, y + 1), false, false);
                        c.LineTo(new Point(x, y + 1), false, false);
                    }
            }
            // Freezing makes the geometry immutable, so WPF can use it without tracking changes.
            g.Freeze();
            // Stretch.Fill scales the n×n module grid to the requested size; for example, 25
            // modules across 24 mm gives modules about 0.96 mm wide.
            return new Path { Data = g, Fill = Brushes.Black, Width = size, Height = size, Stretch = Stretch.Fill };
        }
    }
}
