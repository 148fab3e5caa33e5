/*
 * Synthesises the new-order chime as an in-memory WAV and plays it, building the sound once per
 * volume level and caching it. LabelData gathers what a pickup label shows, either from a real
 * Visit or from fixed sample values for a preview.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Printing;

namespace Galvaria
{
    public static class Chime
    {
        // Bright two-note ascending arpeggio.
        private static byte[] Build(double gain)
        {
            // 0.8 s of mono 16-bit audio at 44100 Hz, which is 35280 samples. The second, higher
            // tone starts 0.16 s in and overlaps the first, and the two are summed.
            var n = 44100 * 8 / 10;
            var buf = new short[n];
            Tone(buf, 44100, 659.25, 0.0, gain);
            Tone(buf, 44100, 987.77, 0.16, gain);
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            {
                // Standard PCM header: the RIFF size is 36 plus the data bytes, then a 16-byte fmt
                // chunk giving format 1, one channel, 44100 Hz, 88200 bytes per second, block
                // align 2 and 16 bits.
                w.Write(new[] { 'R', 'I', 'F', 'F' });
                w.Write(36 + buf.Length * 2);
                w.Write(new[] { 'W', 'A', 'V', 'E', 'f', 'm', 't', ' ' });
                w.Write(16); w.Write((short)1); w.Write((short)1);
                w.Write(44100); w.Write(44100 * 2); w.Write((short)2); w.Write((short)16);
                w.Write(new[] { 'd', 'a', 't', 'a' });
                w.Write(buf.Length * 2);
                foreach (var s in buf) w.Write(s);
                w.Flush();
                return ms.ToArray();
            }
        }
        /// <summary>
        /// Each tone lasts 0.55 s or until the buffer ends. The envelope rises linearly over 12 ms,
        /// then decays exponentially; at t = 0.006 s it is 0.5 × e^-0.045 ≈ 0.48. Samples are added
        /// to what is already there and clamped to the short range, so the overlap cannot wrap.
        /// </summary>
        private static void Tone(short[] buf, int rate, double freq, double start, double gain)
        {
            var begin = (int)(start * rate);
            var span = (int)(0.55 * rate);
            for (var i = 0; i < span && begin + i < buf.Length; i++)
            {
                var t = (double)i / rate;
                var env = Math.Min(1.0, t / 0.012) * Math.Exp(-t * 7.5);
                var v = buf[begin + i] + Math.Sin(2 * Math.PI * freq * t) * env * gain * 0.6 * 32767.0;
                buf[begin + i] = (short)Math.Max(Int16.MinValue, Math.Min(Int16.MaxValue, v));
            }
        }
        /// <summary>
        /// Keyed by the clamped volume, so at most three WAVs are ever built.
        /// </summary>
        private static readonly Dictionary<int, byte[]> Cache = new Dictionary<int, byte[]>();
        private static System.Media.SoundPlayer player;
        public static void Play(int volume)
        {
            try
            {
                // Volume is clamped to 1–3, so 0 becomes 1 and 5 becomes 3; the levels map to
                // gains of 0.12, 0.34 and 0.8.
                volume = Math.Max(1, Math.Min(3, volume));
                byte[] wav;
                if (!Cache.TryGetValue(volume, out wav)) Cache[volume] = wav = Build(volume == 1 ? 0.12 : volume == 2 ? 0.34 : 0.8);
                // The previous player is disposed so only the latest chime is kept. Any error is
                // swallowed, so a sound failure never interrupts the caller.
                player?.Dispose();
                player = new System.Media.SoundPlayer(new MemoryStream(wav));
                player.Play();
            }
            catch { }
        }
    }

    // What the printed label says.
    public class LabelData
    {
        public string Venue = "", Code = "", Pickup = "", Customer = "", Pay = "";
        public List<KeyValuePair<string, long>> Items = new List<KeyValuePair<string, long>>();

        /// <summary>
        /// The venue name is blank when there is no user or venue; each order becomes one item
        /// holding its offer title and quantity.
        /// </summary>
        public static LabelData From(Visit v)
        {
            return new LabelData
            {
                Venue = Hub.User?.Venue?.Name ?? "",
                Code = v.Code,
                Pickup = Fmt.Window(v.From, v.To),
                Customer = v.CustomerName,
                Pay = Fmt.Money(v.Total),
                Items = v.Orders.Select(o => new KeyValuePair<string, long>(o.OfferTitle, o.Quantity)).ToList()
            };
        }

        public static LabelData Sample()
        {
            // The day word depends on whether L.Lang is "uz"; all other sample text comes from
            // L.T.
            var uz = L.Lang == "uz";
            return new LabelData
            {
                Venue = Hub.User?.Venue?.Name ?? "Galvaria",
                Code = "4821",
                Pickup = (uz ? "Bugun" : "Сегодня") + " 18:00–20:00",
                Customer = L.T("label.sampleName"),
                Pay = Fmt.Money(37000),
                Items = new List<KeyValuePair<string, long>>
                {
                    new KeyValuePair<string, long>(L.T("label.sample1"), 2),
                    new KeyValuePair<string, long>(L.T("label.sample2"), 1)
                }
            };
        }
    }
}
