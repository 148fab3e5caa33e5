/*
 * Supplies the two pieces the sign-in screens share: a rounded logo tile filled from a packed
 * image resource, and a helper that switches a button between a disabled state with spinner and
 * text and its plain text.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Galvaria
{
    // Shared sign-in/activation chrome: logo and busy button.
    internal static class AuthLayout
    {
        /// <summary>
        /// The corner radius scales with the size; a 64 px logo gets a radius of 15.36.
        /// </summary>
        public static FrameworkElement Logo(double size) => new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(size * 0.24),
            Background = new ImageBrush(new BitmapImage(new Uri("pack://application:,,,/Assets/logo.png")))
            { Stretch = Stretch.UniformToFill }
        };

        /// <summary>
        /// Each busy call builds new spinner content, and a non-busy call puts plain text back as
        /// the content.
        /// </summary>
        public static void Busy(Button b, bool busy, string text)
        {
            b.IsEnabled = !busy;
            if (!busy) { b.Content = text; return; }
            var p = new StackPanel { Orientation = Orientation.Horizontal };
            p.Children.Add(new Control { Style = Ui.Style("Spinner"), Foreground = Brushes.White, Width = 16, Height = 16, Margin = new Thickness(0, 0, 9, 0) });
            p.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
            b.Content = p;
        }
    }
}
