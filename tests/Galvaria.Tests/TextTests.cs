/*
 * Covers the texts the desk app shows: L's lookups in both languages, Err's fallbacks and the
 * counted Russian phrases, and Fmt's sums, phones, pickup windows and window states. The language
 * is Store.Current.Lang, so each test sets it first and puts Russian back when it is done.
 */
using System;
using System.IO;
using Xunit;

namespace Galvaria.Tests
{
    public class TextTests : IDisposable
    {
        /// <summary>
        /// The constructor and Dispose both set Russian, so each test starts and ends in Russian
        /// whatever order the tests run in.
        /// </summary>
        public TextTests() { Store.Current.Lang = "ru"; }
        public void Dispose() { Store.Current.Lang = "ru"; }

        static void Uz() { Store.Current.Lang = "uz"; }

        [Fact]
        public void Lookups_FollowTheLanguage()
        {
            Assert.Equal("Выдача", L.T("nav.pickup"));
            // F fills the placeholder; the Uzbek text puts the branch name first.
            Assert.Equal("Открыт филиал «Chilonzor»", L.F("branch.switched", "Chilonzor"));
            // Index 0 is Monday and index 6 is Sunday.
            Assert.Equal(new[] { "Пн", "Вс" }, new[] { L.DaysShort[0], L.DaysShort[6] });
            // An unknown key comes back as the key itself.
            Assert.Equal("no.such.key", L.T("no.such.key"));
            // The language match is case-sensitive: "UZ" is not recognized and falls back to
            // Russian.
            Store.Current.Lang = "UZ";
            Assert.Equal("Выдача", L.T("nav.pickup"));
            Uz();
            Assert.Equal("Berish", L.T("nav.pickup"));
            Assert.Equal("«Chilonzor» filiali ochildi", L.F("branch.switched", "Chilonzor"));
            Assert.Equal(7, L.DaysLong.Length);
            Assert.Equal("yakshanba", L.DaysLong[6]);
        }

        [Fact]
        public void Err_PrefersCatalogue_ThenServerTextInRussian_ThenGeneric()
        {
            // A code the catalogue knows uses the catalogue text and ignores the server's message.
            Assert.Equal("Слишком много попыток. Подождите 10 минут", L.Err(new ApiException("rate_limited", "Too many")));
            // For an unknown code, the server's Russian text is shown as is; an empty message or a
            // non-API exception gets the generic text.
            Assert.Equal("Сервер занят", L.Err(new ApiException("busy", "Сервер занят")));
            Assert.Equal("Что-то пошло не так", L.Err(new ApiException("busy", "")));
            Assert.Equal("Что-то пошло не так", L.Err(new IOException("disk")));
            Uz();
            Assert.Equal("Juda koʻp urinish. 10 daqiqa kuting", L.Err(new ApiException("rate_limited", "Too many")));
            // In Uzbek the server's Russian text is not shown; the generic Uzbek text is used
            // instead.
            Assert.Equal("Nimadir notoʻgʻri ketdi", L.Err(new ApiException("busy", "Сервер занят")));
        }

        [Fact]
        public void CountedPhrases_PickTheRussianForm()
        {
            // Russian plural: a number ending in 1 (but not 11) takes позиция, 2–4 (but not 12–14)
            // takes позиции, and everything else takes позиций, so 11 and 12 fall into the last
            // group.
            Assert.Equal("1 позиция", L.Pieces(1));
            Assert.Equal("21 позиция", L.Pieces(21));
            Assert.Equal("3 позиции", L.Pieces(3));
            Assert.Equal("5 позиций", L.Pieces(5));
            Assert.Equal("11 позиций", L.Pieces(11));
            Assert.Equal("12 позиций", L.Pieces(12));
            Assert.Equal("22 брони", L.Bookings(22));
            // Zero takes the "many" form.
            Assert.Equal("0 броней", L.Bookings(0));
            Assert.Equal("Выдать всё · 1 позиция", L.GiveAll(1));
            Uz();
            // Uzbek has one form, the number followed by "ta".
            Assert.Equal("5 ta pozitsiya", L.Pieces(5));
            Assert.Equal("21 ta bron", L.Bookings(21));
            Assert.Equal("Hammasini berish · 3 ta", L.GiveAll(3));
        }

        [Fact]
        public void Money_GroupsThousands()
        {
            // Below 1000 there is no grouping; above it, digits are grouped in threes.
            Assert.Equal("999 сум", Fmt.Money(999));
            Assert.Equal("100 000 сум", Fmt.Money(100000));
            Assert.Equal("1 234 567 сум", Fmt.Money(1234567));
            Uz();
            Assert.Equal("37 000 soʻm", Fmt.Money(37000));
        }

        [Fact]
        public void Phone_FormatsUzbekMobiles_ElsePassesThrough()
        {
            // A 998 number is reformatted as +998 XX XXX XX XX; spaces and a leading + are ignored
            // when the number is recognized.
            Assert.Equal("+998 90 123 45 67", Fmt.Phone("998901234567"));
            Assert.Equal("+998 90 123 45 67", Fmt.Phone("+998 90 1234567"));
            // Numbers without the 998 prefix, and numbers written with dashes, pass through
            // unchanged; null gives "".
            Assert.Equal("+7 999 123 45 67", Fmt.Phone("+7 999 123 45 67"));
            Assert.Equal("998-90-123-45-67", Fmt.Phone("998-90-123-45-67"));
            Assert.Equal("", Fmt.Phone(null));
        }

        [Fact]
        public void Window_NamesTodayTomorrowOrDate()
        {
            // 18:00 shop time today, in UTC
            var from = Fmt.NowLocal.Date.AddHours(18) - TimeSpan.FromHours(5);
            // from is 13:00 UTC, which is 18:00 in shop time at +05:00; Window converts to shop
            // time before naming the day.
            Assert.Equal("Сегодня 18:00–20:00", Fmt.Window(from, from.AddHours(2)));
            Assert.Equal("Завтра 18:00–19:30", Fmt.Window(from.AddDays(1), from.AddDays(1).AddMinutes(90)));
            var later = from.AddDays(3);
            // Three days ahead has no day name, so the shop-local date is shown as dd.MM.
            Assert.Equal(Fmt.Local(later).ToString("dd.MM") + " 18:00–20:00", Fmt.Window(later, later.AddHours(2)));
            var ten = from.AddHours(-8);
            // A window from 10:00 today to 10:00 tomorrow names both ends and puts spaces around
            // the dash.
            Assert.Equal("Сегодня 10:00 – Завтра 10:00", Fmt.Window(ten, ten.AddDays(1)));
            Uz();
            Assert.Equal("Bugun 18:00–20:00", Fmt.Window(from, from.AddHours(2)));
        }

        [Fact]
        public void WindowState_SoonOpenClosingOver()
        {
            var now = DateTime.UtcNow;
            // A start 80 minutes away gives "soon" and reads as 1 ч 20 мин.
            Assert.Equal("soon", Fmt.WindowState(now.AddMinutes(80), now.AddHours(3), out var state));
            Assert.Equal("откроется через 1 ч 20 мин", state);
            // With 2 hours left the state is "open"; with 20 minutes left it is "closing".
            Assert.Equal("open", Fmt.WindowState(now.AddHours(-1), now.AddHours(2), out state));
            Assert.Equal("ещё 2 ч", state);
            Assert.Equal("closing", Fmt.WindowState(now.AddHours(-1), now.AddMinutes(20), out state));
            Assert.Equal("ещё 20 мин", state);
            // Once the end has passed, the state is "over" whatever the start was.
            Assert.Equal("over", Fmt.WindowState(now.AddHours(-2), now.AddMinutes(-1), out state));
            Assert.Equal("окно закрыто", state);
            Uz();
            // The return value is ignored here; only the Uzbek wording of the text is checked.
            Fmt.WindowState(now.AddMinutes(80), now.AddHours(3), out state);
            Assert.Equal("1 soat 20 daqiqadan keyin ochiladi", state);
        }
    }
}
