/*
 * The desk app's jobs through its own Api and Hub against the stand-in backend: sign-in, the
 * waiting list, hand-out and cancel, the day's figures, messages, offers, schedules, photos,
 * the price suggestion and the event stream. Each checks what the server then reports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Galvaria.Tests
{
    /// <summary>
    /// Each test signs in through the fixture's helpers and drives the server only through Api and
    /// Hub. The counts asserted at the start of several tests assume the seeded state: two waiting
    /// codes, one of them holding two orders, and an owner with two branches. Tests that hand out,
    /// cancel or close things change that state for the calls that follow within the same test.
    /// </summary>
    public class ApiTests : ServerFixture
    {
        [Fact]
        public async Task Probe_and_sign_in()
        {
            Assert.True(await Api.Probe(Base));
            var fired = false;
            Action on = () => fired = true;
            // The handler is removed in finally, so a failed assert does not leave it attached to
            // later calls.
            Api.Unauthorized += on;
            try
            {
                // A failed sign-in reports its own code even with an old token still set.
                Api.Token = "old";
                // The leftover token must not turn a wrong password into an unauthorized failure:
                // the server's own code comes back instead.
                Assert.Equal("bad_credentials", await Fails(() => Api.Post("/api/auth/login", Body("phone", "+998900000001", "password", "wrong"))));
                // A phone that does not parse is refused with a code of its own, distinct from
                // wrong credentials.
                Assert.Equal("phone_invalid", await Fails(() => Api.Post("/api/auth/login", Body("phone", "90 000", "password", "owner1"))));
                // Neither failed sign-in may fire Unauthorized; only the stale-token test below
                // expects it to fire.
                Assert.False(fired);
            }
            finally { Api.Unauthorized -= on; }
            var user = await Owner();
            Assert.True(user.IsOwner);
            Assert.Equal(2, user.Branches.Count);
            // Setting VenueId switches which branch later calls act on. Here /me must then report
            // Branches[1], not the first branch the sign-in returned.
            Api.VenueId = user.Branches[1].Id;
            Assert.Equal(user.Branches[1].Id, User.From(await Api.Get("/api/auth/me")).Venue.Id);
        }

        [Fact]
        public async Task Stale_token_raises_Unauthorized()
        {
            var fired = false;
            Action on = () => fired = true;
            Api.Unauthorized += on;
            try
            {
                // A token the server does not know must fail with the code "unauthorized" and also
                // raise the event.
                Api.Token = "left-from-a-restarted-server";
                var e = await Assert.ThrowsAsync<ApiException>(() => Api.Get("/api/auth/me"));
                Assert.Equal("unauthorized", e.Code);
                Assert.True(fired);
            }
            finally { Api.Unauthorized -= on; }
        }

        [Fact]
        public async Task New_booking_reaches_the_waiting_list()
        {
            // The user is set before Reload, which fills Waiting and Fresh. The first load must
            // leave Fresh empty, so bookings already present are not announced as new.
            Hub.SetUser(await Cashier());
            await Hub.Reload();
            Assert.Equal(2, Hub.Waiting.Count);
            Assert.Contains(Hub.Waiting, v => v.Orders.Count == 2);
            Assert.Empty(Hub.Fresh);
            Visit announced = null;
            Action<Visit> on = v => announced = v;
            Hub.NewOrder += on;
            try
            {
                // A booking made after the first load must show up on the next Reload in three
                // places: the waiting list, Fresh, and a NewOrder call carrying that visit.
                var order = await Reserve("Нодира", "+998911234567");
                await Hub.Reload();
                Assert.Contains(Hub.Waiting, v => v.Code == order.Code);
                Assert.Contains(order.Code, Hub.Fresh);
                Assert.Equal(order.Code, announced?.Code);
            }
            finally { Hub.NewOrder -= on; }
            // Stopped, the hub tells its listeners that the count of unseen bookings is gone.
            var cleared = false;
            // The handler records whether Fresh is already empty at the moment OrdersChanged
            // fires. This checks that Stop clears the unseen count before notifying, not after.
            Action changed = () => cleared = Hub.Fresh.Count == 0;
            Hub.OrdersChanged += changed;
            try { Hub.Stop(); Assert.True(cleared); }
            finally { Hub.OrdersChanged -= changed; }
        }

        [Fact]
        public async Task A_reload_asked_during_a_pass_returns_with_the_list_of_that_pass()
        {
            // As the late toast asks: the hub's own reload is in flight when the lateness arrives.
            Hub.SetUser(await Cashier());
            var code = (await Waiting()).First().Code;
            // The late mark is set before either reload starts, so any pass that reads the server
            // sees it.
            await Api.Post("/api/stub/late", Body("code", code, "minutes", 15));
            // The first reload is started and deliberately not awaited, so the second call arrives
            // while that pass may still be running.
            var first = Hub.Reload();
            await Hub.Reload();
            // When the second call returns, the list must already carry the late flag. Returning
            // early with the list from before the pass would fail here.
            Assert.True(Hub.Waiting.First(v => v.Code == code).Late);
            // Awaiting the first pass lets it finish inside the test, so any exception it throws
            // surfaces here.
            await first;
        }

        [Fact]
        public async Task An_item_booking_is_held_for_the_hold_hours()
        {
            var venue = (await Owner()).Venue.Id;
            // The first current offer of kind "item" is taken from the owner's offer list.
            var item = J.Arr(await Api.Get("/api/business/offers?status=current")).Select(Offer.From).First(o => o.Kind == "item");
            var order = Order.From(await Api.Post("/api/stub/reserve", Body("venue_id", venue, "offer_id", item.Id, "quantity", 1,
                "customer_name", "Нодира", "customer_phone", "+998911234567", "channel", "app")));
            // The hold length is read from /api/meta rather than fixed in the test.
            var hold = J.Num(J.Obj(await Api.Get("/api/meta")), "item_hold_hours");
            // For example, if meta reports 48, the pickup window must be exactly 48 hours long.
            Assert.Equal(TimeSpan.FromHours(hold), order.PickupTo - order.PickupFrom);
            // The window opens at booking time; comparing against UtcNow within one minute means
            // PickupFrom is in UTC.
            Assert.True(Math.Abs((order.PickupFrom - DateTime.UtcNow).TotalMinutes) < 1);
        }

        [Fact]
        public async Task Look_up_and_hand_out_a_code()
        {
            await Cashier();
            var code = (await Waiting()).First(v => v.Orders.Count == 2).Code;
            // The lookup by code returns every order under that code, here both orders of the
            // two-order visit.
            var found = J.Arr(J.Get(J.Obj(await Api.Get("/api/business/orders/by-code/" + code)), "orders")).Select(Order.From).ToList();
            Assert.Equal(2, found.Count);
            var pickup = "/api/business/orders/by-code/" + code + "/pickup";
            // One pickup call hands out all orders under the code at once, so picked_up reports 2.
            Assert.Equal(2, J.Num(J.Obj(await Api.Post(pickup)), "picked_up"));
            // After the hand-out, a repeat pickup reports already_handled. The lookup now fails
            // with code_not_found, the same code an unknown code gets.
            Assert.Equal("already_handled", await Fails(() => Api.Post(pickup)));
            Assert.Equal("code_not_found", await Fails(() => Api.Get("/api/business/orders/by-code/" + code)));
            Assert.Equal("code_not_found", await Fails(() => Api.Post("/api/business/orders/by-code/0000/pickup")));
        }

        [Fact]
        public async Task Cancel_needs_a_reason()
        {
            await Cashier();
            var order = (await Waiting()).First(v => v.Orders.Count == 2).Orders[0];
            var path = "/api/business/orders/" + order.Id + "/cancel";
            // A reason made only of spaces counts as missing.
            Assert.Equal("reason_required", await Fails(() => Api.Post(path, Body("reason", "  "))));
            Assert.Equal("cancelled", Order.From(await Api.Post(path, Body("reason", "Покупатель передумал"))).Status);
            Assert.Equal("already_handled", await Fails(() => Api.Post(path, Body("reason", "ещё раз"))));
            // Cancelling one of the two orders leaves the visit waiting with its other order.
            Assert.Single((await Waiting()).First(v => v.Code == order.Code).Orders);
        }

        [Fact]
        public async Task Todays_stats_and_the_cashiers_shift()
        {
            await Owner();
            // Stats are read while signed in as owner and the shift while signed in as cashier.
            // The sign-in is switched between the two reads.
            var before = J.Obj(await Api.Get("/api/business/stats?days=1"));
            await Cashier();
            var shiftBefore = J.Obj(await Api.Get("/api/business/my-shift"));
            var visit = (await Waiting()).First();
            await Api.Post("/api/business/orders/by-code/" + visit.Code + "/pickup");
            var shift = J.Obj(await Api.Get("/api/business/my-shift"));
            // The cashier's shift grows by one visit and by that visit's Total.
            Assert.Equal(J.Num(shiftBefore, "visits") + 1, J.Num(shift, "visits"));
            Assert.Equal(J.Num(shiftBefore, "revenue") + visit.Total, J.Num(shift, "revenue"));
            await Owner();
            var after = J.Obj(await Api.Get("/api/business/stats?days=1"));
            // Status counts grow per order, not per visit: handing out the visit adds
            // visit.Orders.Count to picked_up, while the shift above adds one visit.
            Assert.Equal(J.Num(J.Obj(J.Get(before, "by_status")), "picked_up") + visit.Orders.Count, J.Num(J.Obj(J.Get(after, "by_status")), "picked_up"));
            Assert.Equal(J.Num(before, "revenue") + visit.Total, J.Num(after, "revenue"));
            // The shift is per signed-in user, so the owner's shift does not include the cashier's
            // hand-out.
            Assert.Equal(0, J.Num(J.Obj(await Api.Get("/api/business/my-shift")), "visits"));
        }

        [Fact]
        public async Task Messages_hold_back_contacts_and_close_with_the_code()
        {
            await Cashier();
            var code = (await Waiting()).First(v => v.Orders.Count == 2).Code;
            var path = "/api/business/orders/by-code/" + code + "/messages";
            // A text containing a phone number is flagged as blocked, while ordinary text is not.
            // The whitespace-only text below is refused with validation.
            Assert.True(J.Bool(J.Obj(await Api.Post(path, Body("text", "Позвоните мне: +998 90 123 45 67"))), "blocked"));
            Assert.False(J.Bool(J.Obj(await Api.Post(path, Body("text", "Ждём вас до семи"))), "blocked"));
            Assert.Equal("validation", await Fails(() => Api.Post(path, Body("text", " "))));
            var thread = J.Obj(await Api.Get(path));
            // Three messages are expected in the thread after these posts.
            Assert.Equal(3, J.Arr(J.Get(thread, "messages")).Count());
            // The thread for this code reports the customer as reachable, unlike the
            // browser-booked code checked at the end.
            Assert.True(J.Bool(thread, "reachable"));
            await Api.Post("/api/business/orders/by-code/" + code + "/pickup");
            // Handing out the code closes its thread, and new posts then fail with
            // already_handled.
            Assert.True(J.Bool(J.Obj(await Api.Get(path)), "closed"));
            Assert.Equal("already_handled", await Fails(() => Api.Post(path, Body("text", "Спасибо!"))));
            // The other seeded code was booked from a browser.
            var web = (await Waiting()).Single().Code;
            Assert.False(J.Bool(J.Obj(await Api.Get("/api/business/orders/by-code/" + web + "/messages")), "reachable"));
        }

        /// <summary>
        /// The pickup window is set in hours from the local now. For example, fromHours 1 and
        /// toHours 3 gives a window that opens in an hour and lasts two hours.
        /// </summary>
        static Dictionary<string, object> OfferBody(string kind, long full, long price, double fromHours, double toHours, long quantity, string title = "Пакет выпечки")
        {
            // The time is read once so both ends of the window share the same base.
            var now = Fmt.NowLocal;
            return Body("title", title, "description", "", "category", "bakery", "price_original", full, "price", price,
                "pickup_from", Iso(now.AddHours(fromHours)), "pickup_to", Iso(now.AddHours(toHours)), "photo_url", null, "quantity", quantity, "kind", kind);
        }

        [Fact]
        public async Task Publish_edit_and_close_an_offer()
        {
            await Owner();
            // Each row breaks one rule, in order: a one-letter title, equal prices, 50000 of 60000
            // (only 16.7% off), a window ending before it starts, a window in the past, a 29-hour
            // bag window, a 100-day item period, and a quantity of 0.
            foreach (var (body, code) in new[]
            {
                (OfferBody("bag", 60000, 30000, 1, 3, 5, "П"), "validation"),
                (OfferBody("bag", 30000, 30000, 1, 3, 5), "price_invalid"),
                (OfferBody("bag", 60000, 50000, 1, 3, 5), "discount_too_small"),
                (OfferBody("bag", 60000, 30000, 3, 1, 5), "window_invalid"),
                (OfferBody("bag", 60000, 30000, -3, -1, 5), "window_past"),
                (OfferBody("bag", 60000, 30000, 1, 30, 5), "window_too_long"),
                (OfferBody("item", 60000, 50000, 0, 24 * 100, 5), "period_too_long"),
                (OfferBody("bag", 60000, 30000, 1, 3, 0), "quantity_required"),
            })
                Assert.Equal(code, await Fails(() => Api.Post("/api/business/offers", body)));
            // 29.8% off reads "30%" on the form, which rounds, and so passes as a bag.
            var offer = Offer.From(await Api.Post("/api/business/offers", OfferBody("bag", 60000, 42100, 1, 3, 5)));
            Assert.Equal("active", offer.Status);
            // An edit sends quantity_left in place of quantity and kind. The 0 passed for quantity
            // is removed before sending.
            var edit = OfferBody("bag", 60000, 25000, 1, 3, 0);
            edit.Remove("quantity"); edit.Remove("kind");
            edit["quantity_left"] = 2;
            var edited = Offer.From(await Api.Patch("/api/business/offers/" + offer.Id, edit));
            Assert.Equal(25000, edited.Price);
            Assert.Equal(2, edited.QuantityLeft);
            Assert.Equal("closed", Offer.From(await Api.Post("/api/business/offers/" + offer.Id + "/close")).Status);
            // A closed offer can no longer be edited.
            Assert.Equal("offer_closed", await Fails(() => Api.Patch("/api/business/offers/" + offer.Id, edit)));
            var past = J.Arr(await Api.Get("/api/business/offers?status=past")).Select(Offer.From).ToList();
            Assert.Contains(past, o => o.Id == offer.Id);
            // A past row's chip names its status from the catalogue.
            Assert.All(past, o => Assert.True(L.Has("offerStatus." + o.Status), o.Status));
        }

        [Fact]
        public async Task Done_today_closes_todays_offers_until_reopened()
        {
            await Owner();
            var offer = Offer.From(await Api.Post("/api/business/offers", OfferBody("bag", 60000, 30000, 0, 2, 5)));
            // The schedule runs every day, with its window and publish time set late in the
            // evening, so it is still pending today.
            var daily = Body("title", "Каждый вечер", "price_original", 60000, "price", 30000, "quantity", 5, "days", "1111111",
                "window_from", "23:00", "window_to", "23:59", "publish_at", "23:58", "active", true);
            var schedule = Schedule.From(await Api.Post("/api/business/schedules", daily));
            // Ids are compared as strings, matching offer.Id.
            var closed = J.Arr(J.Get(J.Obj(await Api.Post("/api/business/offers/done-today")), "closed")).Select(x => x.ToString());
            Assert.Contains(offer.Id, closed);
            Assert.Equal("closed", Offer.From(await Api.Get("/api/business/offers/" + offer.Id)).Status);
            var next = Schedule.From(await Api.Get("/api/business/schedules/" + schedule.Id)).NextAt;
            // Besides closing today's offers, done-today pushes the schedule's next run to
            // tomorrow's date.
            Assert.StartsWith(Fmt.NowLocal.AddDays(1).ToString("yyyy-MM-dd"), next);
            // Reopening takes a list of ids and returns those it reopened; the offer is then
            // active again.
            var reopened = J.Arr(J.Get(J.Obj(await Api.Post("/api/business/offers/reopen", Body("ids", new[] { offer.Id }))), "reopened"));
            Assert.Equal(new[] { offer.Id }, reopened.Select(x => x.ToString()));
            Assert.Equal("active", Offer.From(await Api.Get("/api/business/offers/" + offer.Id)).Status);
        }

        [Fact]
        public async Task Schedules_create_update_switch_off_delete()
        {
            await Owner();
            // Days is a seven-character string of 0 and 1, and the times are hours and minutes.
            Dictionary<string, object> Plan(string days, string from, string to, string publish) => Body("title", "Вечерний пакет",
                "description", "", "category", "bakery", "price_original", 60000, "price", 30000, "quantity", 5, "photo_url", null,
                "days", days, "window_from", from, "window_to", to, "publish_at", publish, "active", true);
            // Three separate refusals: no day chosen, a time of 25:00, and a publish time after
            // the window.
            Assert.Equal("schedule_days", await Fails(() => Api.Post("/api/business/schedules", Plan("0000000", "19:00", "21:00", "18:00"))));
            Assert.Equal("schedule_time", await Fails(() => Api.Post("/api/business/schedules", Plan("1111100", "19:00", "25:00", "18:00"))));
            Assert.Equal("schedule_publish", await Fails(() => Api.Post("/api/business/schedules", Plan("1111100", "19:00", "21:00", "21:30"))));
            // Since "1000000" yields a Monday below, the first character is Monday, and "0000011"
            // means Saturday and Sunday.
            var s = Schedule.From(await Api.Post("/api/business/schedules", Plan("0000011", "19:00", "21:00", "18:00")));
            Assert.True(s.Active);
            var monday = Plan("1000000", "18:00", "20:00", "17:00");
            monday["title"] = "Пакет на понедельник";
            var put = Schedule.From(await Api.Put("/api/business/schedules/" + s.Id, monday));
            Assert.Equal("Пакет на понедельник", put.Title);
            // NextAt starts with a yyyy-MM-dd date, and the first ten characters are parsed as
            // that date.
            Assert.Equal(DayOfWeek.Monday, DateTime.Parse(put.NextAt.Substring(0, 10)).DayOfWeek);
            var off = Schedule.From(await Api.Patch("/api/business/schedules/" + s.Id, Body("active", false)));
            Assert.False(off.Active);
            // Switching a schedule off clears NextAt to an empty string.
            Assert.Equal("", off.NextAt);
            await Api.Delete("/api/business/schedules/" + s.Id);
            Assert.Equal("not_found", await Fails(() => Api.Get("/api/business/schedules/" + s.Id)));
        }

        [Fact]
        public async Task A_schedule_saved_after_its_publish_time_or_from_starts_on_begins_its_next_day()
        {
            await Owner();
            // The date string has the same form as the start of NextAt.
            var tomorrow = Fmt.NowLocal.AddDays(1).ToString("yyyy-MM-dd");
            Dictionary<string, object> Plan(string to, string publish) => Body("title", "Каждый день", "price_original", 60000, "price", 30000,
                "quantity", 5, "days", "1111111", "window_from", "00:00", "window_to", to, "publish_at", publish, "active", true);
            // A publish time of 00:00 has already passed today, so the first run is tomorrow and
            // no offer titled "Каждый день" appears now.
            var late = Schedule.From(await Api.Post("/api/business/schedules", Plan("23:59", "00:00")));
            Assert.StartsWith(tomorrow, late.NextAt);
            Assert.DoesNotContain(J.Arr(await Api.Get("/api/business/offers?status=current")).Select(Offer.From), o => o.Title == "Каждый день");
            // The repeat switch sends starts_on; an edit sends none and keeps it.
            var repeat = Plan("23:59", "23:58");
            repeat["starts_on"] = tomorrow;
            var s = Schedule.From(await Api.Post("/api/business/schedules", repeat));
            repeat.Remove("starts_on");
            // The Put omits starts_on, yet the next run must still fall on tomorrow.
            Assert.StartsWith(tomorrow, Schedule.From(await Api.Put("/api/business/schedules/" + s.Id, repeat)).NextAt);
        }

        [Fact]
        public async Task Uploaded_photo_comes_back_through_Bytes()
        {
            await Owner();
            var png = Path.Combine(Path.GetTempPath(), "galvaria-test.png");
            var bytes = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 0x0D, 0xFF, 0x80, 0x0D, 0x0A };
            File.WriteAllBytes(png, bytes);
            // Upload returns a URL, and Bytes must fetch back exactly the bytes written. The URL
            // is also listed among the business's photos.
            var url = await Api.Upload(png);
            Assert.Equal(bytes, await Api.Bytes(url));
            Assert.Contains(url, J.Arr(await Api.Get("/api/business/photos")).Select(x => x.ToString()));
            var gif = Path.ChangeExtension(png, ".gif");
            // A text file given a .gif name is refused as bad_file.
            File.WriteAllText(gif, "GIF89a");
            Assert.Equal("bad_file", await Fails(() => Api.Upload(gif)));
            var big = Path.ChangeExtension(png, ".jpg");
            // Three leading bytes followed by 6 MiB (6,291,456) of zeros is refused as too big.
            File.WriteAllBytes(big, new byte[] { 0xFF, 0xD8, 0xFF }.Concat(new byte[6 * 1024 * 1024]).ToArray());
            Assert.Equal("file_too_big", await Fails(() => Api.Upload(big)));
        }

        [Fact]
        public async Task Price_suggestion_deepens_as_pickup_nears()
        {
            await Owner();
            // The timestamp is escaped so its characters survive inside the query string.
            async Task<long> Suggest(double hours) => J.Num(J.Obj(await Api.Get("/api/business/suggest?category=bakery&price_original=45900&pickup_to="
                + Uri.EscapeDataString(Iso(Fmt.NowLocal.AddHours(hours))))), "price");
            // The expected prices are about 70%, 60% and 50% of the 45900 full price as the pickup
            // end moves from 5 hours to 2 hours to half an hour away.
            Assert.Equal(32100, await Suggest(5));
            Assert.Equal(27500, await Suggest(2));
            Assert.Equal(22900, await Suggest(0.5));
        }

        [Fact]
        public async Task Events_poll_waits_for_a_change_and_resets()
        {
            await Cashier();
            // A poll without since returns the current seq and no events.
            var first = J.Obj(await Api.Get("/api/events/poll"));
            Assert.Empty(J.Arr(J.Get(first, "events")));
            var seq = J.Num(first, "seq");
            // The poll is started but not awaited, so it can wait on the server.
            var waiting = Api.Get("/api/events/poll?since=" + seq, 40);
            await Task.Delay(300);
            // After 300 ms it is still pending, which shows the server holds the request while
            // nothing changes.
            Assert.False(waiting.IsCompleted);
            var order = await Reserve("Нодира", "+998911234567");
            var next = J.Obj(await waiting);
            // The new booking completes the waiting poll with an orders/new event carrying its
            // code.
            Assert.Contains(J.Arr(J.Get(next, "events")).Select(J.Obj), e => J.Str(e, "type") == "orders" && J.Str(e, "action") == "new" && J.Str(e, "code") == order.Code);
            Assert.False(J.Bool(next, "reset"));
            // A since far ahead of the server's seq is answered with reset set.
            Assert.True(J.Bool(J.Obj(await Api.Get("/api/events/poll?since=" + (J.Num(next, "seq") + 100))), "reset"));
        }
    }
}
