/*
 * Covers J's lenient accessors and the records built from the backend's JSON: orders, users with
 * their branches, offers and schedules, and the visits Visit.Group folds orders into. The input
 * goes through Store.ParseJson, the same generic shapes the app gets from the server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Galvaria.Tests
{
    public class ModelTests
    {
        /// <summary>
        /// Single quotes are swapped for double quotes so the JSON can sit inline in C# strings,
        /// which means a test value can never contain an apostrophe; the result is the same generic
        /// shape Store.ParseJson gives the app.
        /// </summary>
        static object Parse(string json) => Store.ParseJson(json.Replace('\'', '"'));

        /// <summary>
        /// Throws InvalidCastException if the JSON is not an object; Offer.From and Schedule.From
        /// take this dictionary directly, while Order.From and User.From take the plain parsed
        /// object.
        /// </summary>
        static Dictionary<string, object> Dict(string json) => (Dictionary<string, object>)Parse(json);

        [Fact]
        public void J_IsLenient()
        {
            // One sample per accessor case: plain string, number, numeric string, non-numeric
            // string, real bool, bool as string, timestamp with offset, timestamp without offset,
            // and null.
            var d = J.Obj(Parse("{'s':'x','n':12.5,'ns':'7','bad':'abc','b':true,'bs':'true','t':'2024-03-05T10:00:00+05:00','tz':'2024-03-05T10:00:00','nil':null}"));
            // Str renders the number 12.5 as "12.5" and gives "" for both a null value and a
            // missing key.
            Assert.Equal(("x", "12.5", "", ""), (d.Str("s"), d.Str("n"), d.Str("nil"), d.Str("missing")));
            // Num reads 12.5 as 12 and parses the string "7", but falls back to 0 for "abc" and
            // for a missing key.
            Assert.Equal((12L, 7L, 0L, 0L), (d.Num("n"), d.Num("ns"), d.Num("bad"), d.Num("missing")));
            // Only a real JSON true counts; the string "true" reads as false.
            Assert.Equal((true, false), (d.Bool("b"), d.Bool("bs")));
            // A timestamp with an offset comes back in UTC: 10:00+05:00 becomes 05:00 UTC.
            Assert.Equal(new DateTime(2024, 3, 5, 5, 0, 0, DateTimeKind.Utc), d.Time("t"));
            // Without an offset, the 10:00 clock reading is kept unshifted.
            Assert.Equal(new DateTime(2024, 3, 5, 10, 0, 0), d.Time("tz"));
            // An unparseable time gives default(DateTime) instead of throwing.
            Assert.Equal(default(DateTime), d.Time("bad"));
            // Input that is not an object or array gives an empty collection, not an exception.
            Assert.Empty(J.Obj("text"));
            Assert.Empty(J.Arr("text"));
            // Null elements are dropped from arrays and the order of the rest is kept.
            Assert.Equal(new object[] { 1, 2 }, J.Arr(Parse("[1,null,2]")));
        }

        [Fact]
        public void Order_From_MapsTheRow()
        {
            var o = Order.From(Parse("{'id':'o1','code':'4821','status':'active','offer_title':'Сет','customer_name':'  Алишер ','customer_phone':'998901234567'," +
                "'quantity':2,'unit_price':15000,'total':30000,'pickup_from':'2024-03-05T13:00:00Z','pickup_to':'2024-03-05T15:00:00Z','late_min':12}"));
            // CustomerName is trimmed: "  Алишер " becomes "Алишер".
            Assert.Equal(("o1", "4821", "active", "Сет", "Алишер", "998901234567"), (o.Id, o.Code, o.Status, o.OfferTitle, o.CustomerName, o.CustomerPhone));
            Assert.Equal((2L, 15000L, 30000L, 12L), (o.Quantity, o.UnitPrice, o.Total, o.LateMin));
            // The Z times stay at hours 13 and 15, so Order keeps pickup times in UTC rather than
            // shop time.
            Assert.Equal((13, 15), (o.PickupFrom.Hour, o.PickupTo.Hour));
            // late_min is read as 12, but LateUntil stays default because the row has no field for
            // it.
            Assert.Equal(default(DateTime), o.LateUntil);
        }

        [Fact]
        public void User_From_ReadsVenueAndBranches()
        {
            var u = User.From(Parse("{'id':'u1','name':'Дилноза','phone':'998901112233','role':'owner'," +
                "'venue':{'id':'v1','name':'Chilonzor','city':'Tashkent','address':'Bunyodkor 1','status':'active','kind':'cafe'}," +
                "'branches':[{'id':'v1','name':'Chilonzor'},null,{'id':'v2','name':'Yunusobod'}]}"));
            Assert.Equal(("u1", "Дилноза", "998901112233"), (u.Id, u.Name, u.Phone));
            Assert.True(u.IsOwner);
            Assert.Equal(("v1", "Chilonzor", "Tashkent", "Bunyodkor 1", "active", "cafe"),
                (u.Venue.Id, u.Venue.Name, u.Venue.City, u.Venue.Address, u.Venue.Status, u.Venue.Kind));
            // The null entry in branches is skipped, leaving v1 and v2.
            Assert.Equal(new[] { "v1", "v2" }, u.Branches.Select(b => b.Id));

            var cashier = User.From(Parse("{'role':'cashier','venue':null}"));
            Assert.False(cashier.IsOwner);
            // With venue null, Venue is null, while Branches is an empty list rather than null, so
            // callers can enumerate it without a check.
            Assert.Null(cashier.Venue);
            Assert.Empty(cashier.Branches);
        }

        [Fact]
        public void Offer_From_DefaultsKindToBag()
        {
            var o = Offer.From(Dict("{'id':'f1','title':'Сет','description':'d','category':'bakery','photo_url':'/p.jpg','status':'active'," +
                "'price_original':40000,'price':20000,'discount_pct':50,'quantity_total':5,'quantity_left':3,'pickup_from':'2024-03-05T13:00:00Z'," +
                "'pickup_to':'2024-03-05T15:00:00Z','scheduled':true,'external_id':'ext-9','kind':'','percent':0}"));
            Assert.Equal(("f1", "Сет", "d", "bakery", "/p.jpg", "active"), (o.Id, o.Title, o.Description, o.Category, o.PhotoUrl, o.Status));
            Assert.Equal((40000L, 20000L, 50L, 5L, 3L), (o.PriceOriginal, o.Price, o.DiscountPct, o.QuantityTotal, o.QuantityLeft));
            Assert.Equal((13, 15), (o.PickupFrom.Hour, o.PickupTo.Hour));
            // An empty kind counts as a bag, and with external_id present External is true.
            Assert.True(o.Scheduled && o.External && o.IsBag);

            var promo = Offer.From(Dict("{'kind':'promo','percent':30,'hours_from':'10:00','hours_to':'12:00'}"));
            // A row with no scheduled or external_id field gives false for both.
            Assert.True(promo.IsPromo && !promo.External && !promo.Scheduled);
            Assert.Equal((30L, "10:00", "12:00"), (promo.Percent, promo.HoursFrom, promo.HoursTo));
        }

        [Fact]
        public void Schedule_From_MapsTheRow()
        {
            var s = Schedule.From(Dict("{'id':'s1','title':'Хлеб','description':'d','category':'bakery','photo_url':'/s.jpg','days':'1111100'," +
                "'window_from':'18:00','window_to':'20:00','publish_at':'16:00','last_error':'venue_not_active','next_at':'2024-03-05T11:00:00Z'," +
                "'price_original':30000,'price':15000,'discount_pct':50,'quantity':4,'active':true}"));
            Assert.Equal(("s1", "Хлеб", "d", "bakery", "/s.jpg", "1111100"), (s.Id, s.Title, s.Description, s.Category, s.PhotoUrl, s.Days));
            // NextAt stays the raw server string, unlike Order's pickup times, which are parsed
            // into DateTime values; Days also stays the seven-character string.
            Assert.Equal(("18:00", "20:00", "16:00", "venue_not_active", "2024-03-05T11:00:00Z"), (s.WindowFrom, s.WindowTo, s.PublishAt, s.LastError, s.NextAt));
            Assert.Equal((30000L, 15000L, 50L, 4L, true), (s.PriceOriginal, s.Price, s.DiscountPct, s.Quantity, s.Active));
        }

        [Fact]
        public void Visit_Group_SortsByLatestEnd_AndSums()
        {
            // UTC midnight; every order below is placed by hour offsets from it.
            var day = new DateTime(2024, 3, 5, 0, 0, 0, DateTimeKind.Utc);
            // LateMin is lateH × 10, so lateH 22 gives LateUntil 22:00 and LateMin 220; a lateH of
            // 0 leaves LateUntil default, marking the order not late.
            Order O(string code, int fromH, int toH, long qty, long total, string name = "", int lateH = 0) => new Order
            {
                Code = code, PickupFrom = day.AddHours(fromH), PickupTo = day.AddHours(toH), Quantity = qty, Total = total,
                CustomerName = name, LateUntil = lateH == 0 ? default : day.AddHours(lateH), LateMin = lateH * 10,
            };
            // The two 3333 orders fold into one visit; 2222 and 1111 both end at 19:00, and 2222
            // is given first.
            var visits = Visit.Group(new[]
            {
                O("3333", 14, 18, 1, 10000), O("3333", 17, 21, 2, 24000, "Алишер", 22),
                O("2222", 15, 19, 1, 9000), O("1111", 15, 19, 3, 27000),
            });
            // The 3333 visit ends latest (21:00) and so comes last; of the two tied at 19:00, 1111
            // comes out ahead of 2222.
            Assert.Equal(new[] { "1111", "2222", "3333" }, visits.Select(v => v.Code));
            var a = visits[2];
            // Totals add up (10000 + 24000 = 34000), pieces add up (1 + 2 = 3), and the name comes
            // from the one order that has it.
            Assert.Equal((34000L, 3L, "Алишер"), (a.Total, a.Pieces, a.CustomerName));
            // The visit's window runs from the earliest start (14:00) to the latest end (21:00) of
            // its orders.
            Assert.Equal((day.AddHours(14), day.AddHours(21)), (a.From, a.To));
            // One late order makes the whole visit late and supplies LateUntil 22:00 and LateMin
            // 220.
            Assert.Equal((true, day.AddHours(22), 220L), (a.Late, a.LateUntil, a.LateMin));
            Assert.False(visits[0].Late);
        }
    }
}
