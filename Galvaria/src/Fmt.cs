/*
 * Turns times, sums and phone numbers into the text the desk app shows. The backend sends times
 * in UTC (J.Time), and the shop runs on Uzbekistan time, a fixed UTC + 5 h with no daylight
 * saving, the same offset OfferFormView sends back as "+05:00". Every wording comes from L in the
 * current language.
 */
using System;
using System.Globalization;
using System.Linq;

namespace Galvaria
{
    public static class Fmt
    {
        static readonly TimeSpan Offset = TimeSpan.FromHours(5);

        /// <summary>The shop's wall clock.</summary>
        public static DateTime NowLocal => Local(DateTime.UtcNow);

        public static DateTime Local(DateTime utc) => utc + Offset;

        public static string Hm(DateTime utc) => Local(utc).ToString("HH:mm", CultureInfo.InvariantCulture);

        /// <summary>
        /// The day is named after the window's start: "Сегодня 18:00–20:00", "Завтра 09:00–10:00",
        /// else the date, "21.12 18:00–20:00". An end on another day names its day too:
        /// "Сегодня 10:00 – Завтра 10:00".
        /// </summary>
        public static string Window(DateTime from, DateTime to)
        {
            if (Local(from).Date != Local(to).Date) return Day(from) + " " + Hm(from) + " – " + Day(to) + " " + Hm(to);
            return Day(from) + " " + Hm(from) + "–" + Hm(to);
        }

        static string Day(DateTime utc)
        {
            var day = Local(utc).Date;
            return day == NowLocal.Date ? L.T("form.today")
                : day == NowLocal.Date.AddDays(1) ? L.T("form.tomorrow")
                : day.ToString("dd.MM", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Where now stands against the window: "soon" before it opens, "open" while 30 minutes or
        /// more are left, "closing" in the last 30 minutes and "over" after it; state is the line
        /// shown on the chip.
        /// </summary>
        public static string WindowState(DateTime from, DateTime to, out string state)
        {
            var now = DateTime.UtcNow;
            if (now < from) { state = L.F("pickup.opensIn", Span(from - now)); return "soon"; }
            if (now >= to) { state = L.T("pickup.over"); return "over"; }
            state = L.F("pickup.closesIn", Span(to - now));
            return to - now >= TimeSpan.FromMinutes(30) ? "open" : "closing";
        }

        /// <summary>
        /// Whole minutes, rounded up so a window never reads "0 мин" while it is still ahead:
        /// "1 ч 20 мин", "2 ч", "20 мин"; in Uzbek "1 soat 20 daqiqa".
        /// </summary>
        static string Span(TimeSpan t)
        {
            var minutes = Math.Max(1, (long)Math.Ceiling(t.TotalMinutes));
            long h = minutes / 60, m = minutes % 60;
            bool uz = L.Lang == "uz";
            string hours = h + (uz ? " soat" : " ч"), mins = m + (uz ? " daqiqa" : " мин");
            return h == 0 ? mins : m == 0 ? hours : hours + " " + mins;
        }

        /// “12 500”. Spaces by hand, since WPF has no thousands mask.
        public static string Grouped(string digits)
        {
            // Inserts a space every three digits counting from the right. For example, "1234567"
            // becomes "1234 567" at i=4 and then "1 234 567" at i=1.
            for (int i = digits.Length - 3; i > 0; i -= 3) digits = digits.Insert(i, " ");
            return digits;
        }

        /// <summary>"37 000 сум" or "37 000 soʻm", grouped the way the form's price boxes are.</summary>
        public static string Money(long sum) =>
            Grouped(sum.ToString(CultureInfo.InvariantCulture)) + (L.Lang == "uz" ? " soʻm" : " сум");

        /// <summary>
        /// An Uzbek mobile number, with or without "+" and spaces, reads "+998 90 123 45 67";
        /// anything else, an empty phone included, comes back as given.
        /// </summary>
        public static string Phone(string raw)
        {
            var s = raw ?? "";
            var d = new string(s.Where(char.IsDigit).ToArray());
            if (d.Length != 12 || !d.StartsWith("998") || s.Any(c => !char.IsDigit(c) && c != '+' && c != ' ')) return s;
            return "+" + d.Substring(0, 3) + " " + d.Substring(3, 2) + " " + d.Substring(5, 3) + " " + d.Substring(8, 2) + " " + d.Substring(10, 2);
        }
    }
}
