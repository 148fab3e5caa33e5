/*
 * Fetches product photos by URL, decodes each once at a reduced width and keeps the results in a
 * static cache keyed by URL. Thumb builds a rounded square tile showing a package icon and starts
 * Fill without waiting for it. Fill awaits Load and, when a photo comes back, paints it as the
 * tile background and removes the icon.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Galvaria {
    static class Photos {
        static readonly Dictionary<string, BitmapSource> Cache = new Dictionary<string, BitmapSource>();

        // fetches (cached) and decodes a product photo at a reduced width
        public static async Task<BitmapSource> Load(string url) {
            if (url.Length == 0)
                return null;
            // A cached null also counts as a hit, so a URL whose download or decode failed is not
            // fetched again until the cache is cleared.
            if (Cache.TryGetValue(url, out BitmapSource cached))
                return cached;
            BitmapSource image = null;
            byte[] data = await Api.Bytes(url);
            if (data != null) {
                try {
                    BitmapImage decoded = new BitmapImage();
                    decoded.BeginInit();
                    // OnLoad reads the whole stream during EndInit, and Freeze makes the bitmap
                    // read-only so it can be shared across threads.
                    decoded.CacheOption = BitmapCacheOption.OnLoad;
                    // Only the width is set, so the height scales with the aspect ratio.
                    decoded.DecodePixelWidth = 240;
                    decoded.StreamSource = new MemoryStream(data);
                    decoded.EndInit();
                    decoded.Freeze();
                    image = decoded;
                } catch { }
            }
            // The cache is emptied all at once rather than trimmed, and the check runs before the
            // insert, so it holds at most 201 entries.
            if (Cache.Count > 200)
                Cache.Clear();
            Cache[url] = image;
            return image;
        }

        // a square photo tile: the photo when there is one, a box otherwise
        public static Border Thumb(string url, double size) {
            Icon empty = new Icon {
                Data = Ui.Geo("Package"),
                Size = size * 0.4,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            TextElement.SetForeground(empty, Ui.Brush("Faint"));
            Border box = new Border {
                Width = size,
                Height = size,
                CornerRadius = new CornerRadius(8),
                Background = Ui.Brush("Surface2"),
                Child = empty
            };
            // Fill is not awaited, so the tile comes back at once with the icon and changes when
            // the photo arrives.
            if (url.Length > 0)
                Fill(box, url);
            return box;
        }

        static async Task Fill(Border box, string url) {
            BitmapSource image = await Load(url);
            if (image == null)
                return;
            box.Background = new ImageBrush(image) { Stretch = Stretch.UniformToFill };
            box.Child = null;
        }
    }
}
