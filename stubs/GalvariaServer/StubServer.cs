/*
 * A stand-in for the Galvaria backend, which is not part of this repository. It keeps the contract
 * in ../shared/API.md on HttpListener and JavaScriptSerializer: every call the desk app makes, with
 * its checks, over state held in memory and seeded at start (times relative to the start), a
 * long-poll event stream, uploads kept in memory and served back under /uploads/, and the three
 * customer-side calls under /api/stub/. Schedules publish their offers while it runs. Nothing is
 * saved: a restart begins again from the seed, and the desk app's poll then sees reset.
 * Run: GalvariaServer.exe [port], default 8080; tests start it in-process with Start and Stop.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace GalvariaServer
{
    public class StubServer
    {
        const int MinBag = 30, MinItem = 10, HoldHours = 24, MaxSchedules = 30, MaxUpload = 5 * 1024 * 1024;
        static readonly TimeSpan Tz = TimeSpan.FromHours(5);
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 };
        static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
        static readonly object NoContent = new object();

        public static void Main(string[] args)
        {
            var server = new StubServer(args.Length > 0 ? int.Parse(args[0]) : 8080);
            server.Start();
            Console.WriteLine("Galvaria stand-in backend on http://localhost:" + server.Port + "/ (Ctrl+C stops it)");
            Console.WriteLine("Owner +998900000001 / owner1, cashier +998900000002 / cashier1");
            Thread.Sleep(Timeout.Infinite);
        }

        class Fail : Exception
        {
            public readonly int Status; public readonly string Code;
            public Fail(int status, string code, string message = "") : base(message.Length > 0 ? message : code) { Status = status; Code = code; }
        }
        class Venue { public string Id, Name, City, Address, Status, Kind; public DateTime? DoneOn; public readonly HashSet<string> DoneIds = new HashSet<string>(); }
        class Account { public string Id, Name, Phone, Password, Role; public List<Venue> Venues; }
        class Offer
        {
            public string Id, VenueId, Title, Description = "", Category = "", Photo = "", Status = "active", Kind = "bag";
            public long PriceOriginal, Price, Total, Left; public DateTimeOffset From, To, Created; public bool Scheduled;
        }
        class Order
        {
            public string Id, VenueId, OfferId, Code, Status = "reserved", Title, Name = "", Phone = "", HandledBy;
            public long Quantity, Unit, LateMin; public DateTimeOffset From, To, Created; public DateTimeOffset? LateUntil, HandledAt; public bool Web;
            public long Total => Quantity * Unit;
        }
        class Schedule
        {
            public string Id, VenueId, Title, Description, Category, Photo, Days, WindowFrom, WindowTo, PublishAt, LastError = "";
            public long PriceOriginal, Price, Quantity; public bool Active; public DateTime? StartsOn, PublishedOn;
            public DateTimeOffset Saved;  // created, edited or switched on; a day's publish time before it is missed
        }
        class Upload { public string Url, VenueId, Mime; public byte[] Bytes; }
        class Event { public long Seq; public string VenueId, Type, Action, Code; }

        public readonly int Port;
        readonly HttpListener http = new HttpListener();
        readonly object gate = new object();
        readonly Random random = new Random();
        Timer timer;
        readonly List<Venue> venues = new List<Venue>();
        readonly List<Account> accounts = new List<Account>();
        readonly Dictionary<string, Account> tokens = new Dictionary<string, Account>();
        readonly List<Offer> offers = new List<Offer>();
        readonly List<Order> orders = new List<Order>();
        readonly List<Schedule> schedules = new List<Schedule>();
        readonly Dictionary<string, List<Dictionary<string, object>>> threads = new Dictionary<string, List<Dictionary<string, object>>>();
        readonly List<Upload> uploads = new List<Upload>();
        readonly List<Event> events = new List<Event>();
        long seq, lastId;
        TaskCompletionSource<bool> wake = NewWake();

        public StubServer(int port) { Port = port; Seed(); }

        public void Start()
        {
            http.Prefixes.Add("http://localhost:" + Port + "/");
            http.Start();
            // Schedules publish and offers expire on their own, not only when a call comes in.
            timer = new Timer(_ => { lock (gate) Tick(); }, null, 15000, 15000);
            Task.Run(Accept);
        }

        public void Stop() { timer?.Dispose(); try { http.Close(); } catch { } }

        async Task Accept()
        {
            while (http.IsListening)
            {
                HttpListenerContext c;
                try { c = await http.GetContextAsync(); } catch { return; }
                _ = Task.Run(() => Serve(c));
            }
        }

        static DateTimeOffset Now => DateTimeOffset.UtcNow.ToOffset(Tz);
        static string Iso(DateTimeOffset t) => t.ToOffset(Tz).ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
        static DateTimeOffset At(DateTime day, string hm) => new DateTimeOffset(day.Date + TimeSpan.ParseExact(hm, "hh\\:mm", CultureInfo.InvariantCulture), Tz);
        static int Weekday(DateTime day) => ((int)day.DayOfWeek + 6) % 7;  // Monday first
        /// Rounded as the offer form shows it, so a discount it shows in green is one the server takes.
        static long Pct(long full, long price) => full > 0 ? (long)Math.Round((1.0 - (double)price / full) * 100) : 0;
        static TaskCompletionSource<bool> NewWake() => new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        string NewId() => (++lastId).ToString(CultureInfo.InvariantCulture);

        static string Str(Dictionary<string, object> d, string key) =>
            d.TryGetValue(key, out var v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : "";
        static long Num(Dictionary<string, object> d, string key, long fallback = 0)
        {
            if (!d.TryGetValue(key, out var v) || v == null) return fallback;
            try { return Convert.ToInt64(v, CultureInfo.InvariantCulture); } catch { return fallback; }
        }
        static DateTimeOffset? Time(string s) =>
            DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var t) ? t : (DateTimeOffset?)null;
        static Dictionary<string, object> Map(params object[] pairs)
        {
            var d = new Dictionary<string, object>();
            for (int i = 0; i < pairs.Length; i += 2) d[(string)pairs[i]] = pairs[i + 1];
            return d;
        }

        async Task Serve(HttpListenerContext c)
        {
            int status = 200;
            object reply;
            byte[] raw = null;
            string mime = "application/json; charset=utf-8";
            try
            {
                var path = c.Request.Url.AbsolutePath;
                if (path.StartsWith("/uploads/", StringComparison.Ordinal))
                {
                    Upload u;
                    lock (gate) u = uploads.FirstOrDefault(x => x.Url == path);
                    if (u == null) throw new Fail(404, "not_found");
                    raw = u.Bytes; mime = u.Mime; reply = null;
                }
                else if (path == "/api/events/poll") reply = await Poll(c.Request);
                else
                {
                    byte[] body;
                    using (var ms = new System.IO.MemoryStream()) { c.Request.InputStream.CopyTo(ms); body = ms.ToArray(); }
                    lock (gate) { Tick(); reply = Route(c.Request, path.TrimEnd('/'), body); }
                }
            }
            catch (Fail f) { status = f.Status; reply = Map("error", f.Code, "message", f.Message); }
            catch (Exception e) { status = 500; reply = Map("error", "server", "message", e.Message); }
            try
            {
                if (reply == NoContent) status = 204;
                else if (raw == null) raw = Encoding.UTF8.GetBytes(Json.Serialize(reply));
                c.Response.StatusCode = status;
                if (raw != null)
                {
                    c.Response.ContentType = mime;
                    c.Response.ContentLength64 = raw.Length;
                    c.Response.OutputStream.Write(raw, 0, raw.Length);
                }
                c.Response.Close();
            }
            catch { }
        }

        object Route(HttpListenerRequest req, string path, byte[] raw)
        {
            string verb = req.HttpMethod;
            string[] arg = null;
            bool Is(string method, string pattern)
            {
                if (method != verb) return false;
                var m = Regex.Match(path, "^/api/" + pattern + "$");
                arg = m.Groups.Cast<Group>().Skip(1).Select(g => Uri.UnescapeDataString(g.Value)).ToArray();
                return m.Success;
            }
            var q = req.QueryString;
            Dictionary<string, object> b = new Dictionary<string, object>();
            if (raw.Length > 0 && (req.ContentType ?? "").StartsWith("application/json", StringComparison.OrdinalIgnoreCase))
            {
                try { b = Json.DeserializeObject(Encoding.UTF8.GetString(raw)) as Dictionary<string, object> ?? b; }
                catch { throw new Fail(400, "validation", "not JSON"); }
            }

            if (Is("GET", "meta"))
                return Map("venue_kinds", new[] { "bakery", "cafe", "shop" }, "min_discount_pct", MinBag, "min_discount_item_pct", MinItem, "item_hold_hours", HoldHours);
            if (Is("POST", "auth/login")) return Login(b);
            if (Is("POST", "stub/reserve")) return Reserve(b);
            if (Is("POST", "stub/late")) return MarkLate(b);
            if (Is("POST", "stub/message"))
            {
                var code = Str(b, "code");
                if (!orders.Any(o => o.Code == code)) throw new Fail(404, "code_not_found");
                return Say(code, "customer", b);
            }

            var (me, venue) = Auth(req);
            var v = venue.Id;
            if (Is("GET", "auth/me")) return UserJson(me, venue);

            if (Is("GET", "business/orders"))
            {
                var status = q["status"];
                return orders.Where(o => o.VenueId == v && (string.IsNullOrEmpty(status) || o.Status == status))
                    .OrderBy(o => o.To).ThenBy(o => o.Code).Select(OrderJson).ToList();
            }
            if (Is("GET", "business/orders/by-code/([^/]+)"))
            {
                var list = OrdersByCode(v, arg[0]).Where(o => o.Status == "reserved").ToList();
                if (list.Count == 0) throw new Fail(404, "code_not_found");
                return Map("orders", list.Select(OrderJson).ToList());
            }
            if (Is("POST", "business/orders/by-code/([^/]+)/pickup"))
            {
                var list = OrdersByCode(v, arg[0]);
                if (list.Count == 0) throw new Fail(404, "code_not_found");
                var open = list.Where(o => o.Status == "reserved").ToList();
                if (open.Count == 0) throw new Fail(409, "already_handled");
                foreach (var o in open) { o.Status = "picked_up"; o.HandledBy = me.Id; o.HandledAt = Now; }
                Emit(v, "orders", "picked_up", arg[0]);
                return Map("picked_up", open.Count);
            }
            if (Is("GET", "business/orders/by-code/([^/]+)/messages"))
            {
                var list = OrdersByCode(v, arg[0]);
                if (list.Count == 0) throw new Fail(404, "code_not_found");
                threads.TryGetValue(arg[0], out var thread);
                return Map("messages", thread ?? new List<Dictionary<string, object>>(),
                    "closed", list.All(o => o.Status != "reserved"), "reachable", !list.Any(o => o.Web));
            }
            if (Is("POST", "business/orders/by-code/([^/]+)/messages"))
            {
                var list = OrdersByCode(v, arg[0]);
                if (Str(b, "text").Trim().Length == 0) throw new Fail(422, "validation", "text is empty");
                if (list.Count == 0) throw new Fail(404, "code_not_found");
                if (list.All(o => o.Status != "reserved")) throw new Fail(409, "already_handled", "the chat is closed");
                return Say(arg[0], "venue", b);
            }
            if (Is("POST", "business/orders/([^/]+)/cancel"))
            {
                var o = orders.FirstOrDefault(x => x.Id == arg[0] && x.VenueId == v) ?? throw new Fail(404, "not_found");
                if (Str(b, "reason").Trim().Length == 0) throw new Fail(422, "reason_required");
                if (o.Status != "reserved") throw new Fail(409, "already_handled");
                o.Status = "cancelled"; o.HandledBy = me.Id; o.HandledAt = Now;
                var offer = offers.FirstOrDefault(x => x.Id == o.OfferId);
                if (offer != null && (offer.Status == "active" || offer.Status == "soldout")) { offer.Left += o.Quantity; offer.Status = "active"; }
                Emit(v, "orders", "cancelled", o.Code);
                return OrderJson(o);
            }
            if (Is("GET", "business/stats"))
            {
                int.TryParse(q["days"], out var days);
                var since = new DateTimeOffset(Now.Date.AddDays(1 - Math.Max(1, days)), Tz);
                var recent = orders.Where(o => o.VenueId == v && (o.HandledAt ?? o.Created) >= since).ToList();
                return Map("by_status", Map("reserved", recent.Count(o => o.Status == "reserved"),
                        "picked_up", recent.Count(o => o.Status == "picked_up"), "cancelled", recent.Count(o => o.Status == "cancelled")),
                    "revenue", recent.Where(o => o.Status == "picked_up").Sum(o => o.Total));
            }
            if (Is("GET", "business/my-shift"))
            {
                var today = new DateTimeOffset(Now.Date, Tz);
                var mine = orders.Where(o => o.VenueId == v && o.Status == "picked_up" && o.HandledBy == me.Id && o.HandledAt >= today).ToList();
                return Map("visits", mine.Select(o => o.Code).Distinct().Count(), "revenue", mine.Sum(o => o.Total));
            }

            if (Is("GET", "business/offers"))
            {
                var past = q["status"] == "past";
                return offers.Where(o => o.VenueId == v && (o.Status == "active") != past)
                    .OrderByDescending(o => o.Created).Select(OfferJson).ToList();
            }
            if (Is("POST", "business/offers"))
            {
                var o = new Offer { Id = NewId(), VenueId = v, Created = Now };
                Fill(o, b, true);
                offers.Add(o);
                Emit(v, "offers", "created", "");
                return OfferJson(o);
            }
            if (Is("POST", "business/offers/done-today"))
            {
                var today = Now.Date;
                var closed = offers.Where(o => o.VenueId == v && o.Status == "active" && o.From.ToOffset(Tz).Date == today).ToList();
                foreach (var o in closed) { o.Status = "closed"; venue.DoneIds.Add(o.Id); }
                venue.DoneOn = today;
                Emit(v, "offers", "closed", "");
                return Map("closed", closed.Select(o => o.Id).ToList());
            }
            if (Is("POST", "business/offers/reopen"))
            {
                var ids = new HashSet<string>(((b.TryGetValue("ids", out var x) ? x : null) as System.Collections.IEnumerable ?? new object[0])
                    .Cast<object>().Select(x => Convert.ToString(x, CultureInfo.InvariantCulture)));
                var back = offers.Where(o => o.VenueId == v && ids.Contains(o.Id) && o.Status == "closed" && venue.DoneIds.Contains(o.Id)).ToList();
                foreach (var o in back) { o.Status = o.Left > 0 ? "active" : "soldout"; venue.DoneIds.Remove(o.Id); }
                venue.DoneOn = null;
                Tick();
                Emit(v, "offers", "reopened", "");
                return Map("reopened", back.Select(o => o.Id).ToList());
            }
            if (Is("GET", "business/offers/([^/]+)")) return OfferJson(FindOffer(v, arg[0]));
            if (Is("PATCH", "business/offers/([^/]+)"))
            {
                var o = FindOffer(v, arg[0]);
                if (o.Status == "closed") throw new Fail(409, "offer_closed");
                Fill(o, b, false);
                Emit(v, "offers", "updated", "");
                return OfferJson(o);
            }
            if (Is("POST", "business/offers/([^/]+)/close"))
            {
                var o = FindOffer(v, arg[0]);
                o.Status = "closed";
                Emit(v, "offers", "closed", "");
                return OfferJson(o);
            }

            if (Is("GET", "business/photos"))
                return uploads.Where(u => u.VenueId == v).Reverse().Select(u => u.Url).ToList();
            if (Is("POST", "business/upload")) return Keep(v, req.ContentType ?? "", raw);
            if (Is("GET", "business/suggest"))
            {
                if (!long.TryParse(q["price_original"], out var full) || full <= 0) throw new Fail(422, "price_invalid");
                var pct = (long)MinBag;
                var to = Time(q["pickup_to"] ?? "");
                if (to != null && to - Now <= TimeSpan.FromHours(3)) pct += 10;
                if (to != null && to - Now <= TimeSpan.FromHours(1)) pct += 10;
                return Map("price", full * (100 - pct) / 100 / 100 * 100, "discount_pct", pct);
            }

            if (Is("GET", "business/schedules"))
                return schedules.Where(s => s.VenueId == v).Select(ScheduleJson).ToList();
            if (Is("GET", "business/schedules/([^/]+)")) return ScheduleJson(FindSchedule(v, arg[0]));
            if (Is("POST", "business/schedules"))
            {
                var s = new Schedule { Id = NewId(), VenueId = v, Saved = Now };
                Fill(s, b, schedules.Count(x => x.VenueId == v));
                schedules.Add(s);
                Tick();
                return ScheduleJson(s);
            }
            if (Is("PUT", "business/schedules/([^/]+)"))
            {
                var s = FindSchedule(v, arg[0]);
                Fill(s, b, -1);
                s.Saved = Now;
                Tick();
                return ScheduleJson(s);
            }
            if (Is("PATCH", "business/schedules/([^/]+)"))
            {
                var s = FindSchedule(v, arg[0]);
                if (b.TryGetValue("active", out var a) && a is bool on) { if (on && !s.Active) s.Saved = Now; s.Active = on; }
                Tick();
                return ScheduleJson(s);
            }
            if (Is("DELETE", "business/schedules/([^/]+)"))
            {
                schedules.Remove(FindSchedule(v, arg[0]));
                return NoContent;
            }
            throw new Fail(404, "not_found", verb + " " + path);
        }

        // ---- sign-in ----

        object Login(Dictionary<string, object> b)
        {
            var phone = Regex.Replace(Str(b, "phone"), @"[\s\-()]", "");
            if (phone.StartsWith("998")) phone = "+" + phone;
            if (!Regex.IsMatch(phone, @"^\+998\d{9}$")) throw new Fail(422, "phone_invalid");
            var a = accounts.FirstOrDefault(x => x.Phone == phone && x.Password == Str(b, "password"))
                ?? throw new Fail(401, "bad_credentials");
            var token = Guid.NewGuid().ToString("N");
            tokens[token] = a;
            return Map("token", token, "user", UserJson(a, a.Venues[0]));
        }

        (Account, Venue) Auth(HttpListenerRequest req)
        {
            var h = req.Headers["Authorization"] ?? "";
            if (!h.StartsWith("Bearer ", StringComparison.Ordinal) || !tokens.TryGetValue(h.Substring(7).Trim(), out var a))
                throw new Fail(401, "unauthorized");
            var id = req.Headers["X-Venue-Id"];
            if (string.IsNullOrEmpty(id)) return (a, a.Venues[0]);
            return (a, a.Venues.FirstOrDefault(x => x.Id == id) ?? throw new Fail(403, "forbidden"));
        }

        static object VenueJson(Venue v) => Map("id", v.Id, "name", v.Name, "city", v.City, "address", v.Address, "status", v.Status, "kind", v.Kind);
        static object UserJson(Account a, Venue v) => Map("id", a.Id, "name", a.Name, "phone", a.Phone, "role", a.Role,
            "venue", VenueJson(v), "branches", a.Venues.Select(VenueJson).ToList());

        // ---- orders and the customer's side ----

        List<Order> OrdersByCode(string venue, string code) => orders.Where(o => o.VenueId == venue && o.Code == code).ToList();

        static Dictionary<string, object> OrderJson(Order o)
        {
            var d = Map("id", o.Id, "code", o.Code, "status", o.Status, "offer_title", o.Title, "customer_name", o.Name,
                "customer_phone", o.Phone, "quantity", o.Quantity, "unit_price", o.Unit, "total", o.Total,
                "pickup_from", Iso(o.From), "pickup_to", Iso(o.To), "late_min", o.LateMin);
            if (o.LateUntil != null) d["late_until"] = Iso(o.LateUntil.Value);
            return d;
        }

        object Reserve(Dictionary<string, object> b)
        {
            var venue = Str(b, "venue_id");
            var offer = offers.FirstOrDefault(o => o.Id == Str(b, "offer_id") && o.VenueId == venue) ?? throw new Fail(404, "not_found");
            if (offer.Status != "active") throw new Fail(409, "offer_closed");
            var qty = Num(b, "quantity", 1);
            if (qty < 1 || qty > offer.Left) throw new Fail(422, "validation", "quantity");
            var o = Book(offer, qty, Str(b, "customer_name"), Str(b, "customer_phone"), Str(b, "channel") == "web");
            Emit(venue, "orders", "new", o.Code);
            Emit(venue, "offers", "updated", "");
            return OrderJson(o);
        }

        /// One customer's bookings at a venue share a code while any of them waits.
        Order Book(Offer offer, long qty, string name, string phone, bool web)
        {
            var code = phone.Length > 0 ? orders.FirstOrDefault(o => o.VenueId == offer.VenueId && o.Phone == phone && o.Status == "reserved")?.Code : null;
            while (code == null)
            {
                var fresh = random.Next(1000, 10000).ToString(CultureInfo.InvariantCulture);
                if (!orders.Any(o => o.Code == fresh)) code = fresh;
            }
            // A bag is collected in the offer's window; an item within HoldHours of its booking,
            // but not past the offer's end.
            DateTimeOffset from = offer.From, to = offer.To;
            if (offer.Kind == "item") { from = Now; if (from.AddHours(HoldHours) < to) to = from.AddHours(HoldHours); }
            var order = new Order { Id = NewId(), VenueId = offer.VenueId, OfferId = offer.Id, Code = code, Title = offer.Title, Name = name,
                Phone = phone, Quantity = qty, Unit = offer.Price, From = from, To = to, Created = Now, Web = web };
            orders.Add(order);
            offer.Left -= qty;
            if (offer.Left == 0) offer.Status = "soldout";
            return order;
        }

        object MarkLate(Dictionary<string, object> b)
        {
            var code = Str(b, "code");
            var list = orders.Where(o => o.Code == code && o.Status == "reserved").ToList();
            if (list.Count == 0) throw new Fail(404, "code_not_found");
            var minutes = Num(b, "minutes");
            if (minutes < 1) throw new Fail(422, "validation", "minutes");
            foreach (var o in list) { o.LateMin = minutes; o.LateUntil = o.To.AddMinutes(minutes); }
            Emit(list[0].VenueId, "orders", "late", code);
            return Map("orders", list.Select(OrderJson).ToList());
        }

        // A phone number, a link or an offer to deal directly is kept but not delivered.
        static readonly Regex Outside = new Regex(@"\+?\d[\d\s\-()]{6,}\d|https?://|www\.|\b[\w-]+\.(uz|ru|com|me|org|net)\b|напрямую",
            RegexOptions.IgnoreCase);

        object Say(string code, string from, Dictionary<string, object> b)
        {
            var text = Str(b, "text").Trim();
            if (text.Length == 0) throw new Fail(422, "validation", "text is empty");
            var m = Map("from", from, "text", text, "at", Iso(Now), "blocked", from == "venue" && Outside.IsMatch(text));
            if (!threads.TryGetValue(code, out var thread)) threads[code] = thread = new List<Dictionary<string, object>>();
            thread.Add(m);
            return m;
        }

        // ---- offers ----

        Offer FindOffer(string venue, string id) => offers.FirstOrDefault(o => o.Id == id && o.VenueId == venue) ?? throw new Fail(404, "not_found");

        static Dictionary<string, object> OfferJson(Offer o) => Map("id", o.Id, "title", o.Title, "description", o.Description,
            "category", o.Category, "photo_url", o.Photo, "status", o.Status, "kind", o.Kind, "price_original", o.PriceOriginal,
            "price", o.Price, "discount_pct", Pct(o.PriceOriginal, o.Price), "quantity_total", o.Total, "quantity_left", o.Left,
            "pickup_from", Iso(o.From), "pickup_to", Iso(o.To), "scheduled", o.Scheduled, "external_id", "",
            "percent", o.Kind == "promo" ? Pct(o.PriceOriginal, o.Price) : 0,
            "hours_from", o.Kind == "event" ? o.From.ToOffset(Tz).ToString("HH:mm") : "", "hours_to", o.Kind == "event" ? o.To.ToOffset(Tz).ToString("HH:mm") : "");

        static void CheckPrices(long full, long price, string kind)
        {
            if (full <= 0 || price <= 0 || price >= full) throw new Fail(422, "price_invalid");
            if (Pct(full, price) < (kind == "bag" ? MinBag : kind == "item" ? MinItem : 0)) throw new Fail(422, "discount_too_small");
        }

        /// The checks of API.md in their order; a new offer takes quantity, an edit quantity_left.
        void Fill(Offer o, Dictionary<string, object> b, bool create)
        {
            var title = Str(b, "title").Trim();
            var kind = create ? (Str(b, "kind").Length > 0 ? Str(b, "kind") : "bag") : o.Kind;
            if (title.Length < 2) throw new Fail(422, "validation", "title");
            if (!new[] { "bag", "item", "promo", "event" }.Contains(kind)) throw new Fail(422, "validation", "kind");
            long full = Num(b, "price_original"), price = Num(b, "price");
            CheckPrices(full, price, kind);
            var from = Time(Str(b, "pickup_from"));
            var to = Time(Str(b, "pickup_to"));
            if (from == null || to == null || to <= from) throw new Fail(422, "window_invalid");
            if (to <= Now) throw new Fail(422, "window_past");
            if (kind == "bag" && to - from > TimeSpan.FromHours(24)) throw new Fail(422, "window_too_long");
            if (kind == "item" && to - from > TimeSpan.FromDays(92)) throw new Fail(422, "period_too_long");
            var qty = create ? Num(b, "quantity") : Num(b, "quantity_left", o.Left);
            if (qty < (create ? 1 : 0)) throw new Fail(422, "quantity_required");

            o.Title = title; o.Kind = kind; o.Description = Str(b, "description"); o.Category = Str(b, "category"); o.Photo = Str(b, "photo_url");
            o.PriceOriginal = full; o.Price = price; o.From = from.Value; o.To = to.Value;
            o.Total = create ? qty : o.Total + qty - o.Left;
            o.Left = qty;
            o.Status = qty > 0 ? "active" : "soldout";
        }

        // ---- uploads ----

        object Keep(string venue, string contentType, byte[] raw)
        {
            var at = contentType.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase);
            if (at < 0) throw new Fail(422, "bad_file", "not multipart");
            var boundary = "--" + contentType.Substring(at + 9).Split(';')[0].Trim().Trim('"');
            // Latin-1 maps every byte to one char and back, so the file's bytes survive the split.
            foreach (var part in Latin1.GetString(raw).Split(new[] { boundary }, StringSplitOptions.None))
            {
                var head = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (head < 0 || !Regex.IsMatch(part.Substring(0, head), @"\bname=""?file""?\s*(;|$)", RegexOptions.Multiline | RegexOptions.IgnoreCase)) continue;
                var data = part.Substring(head + 4);
                if (data.EndsWith("\r\n", StringComparison.Ordinal)) data = data.Substring(0, data.Length - 2);
                var bytes = Latin1.GetBytes(data);
                if (bytes.Length > MaxUpload) throw new Fail(413, "file_too_big");
                string ext, mime;
                if (data.StartsWith("\u00FF\u00D8\u00FF", StringComparison.Ordinal)) { ext = ".jpg"; mime = "image/jpeg"; }
                else if (data.StartsWith("\u0089PNG\r\n\u001A\n", StringComparison.Ordinal)) { ext = ".png"; mime = "image/png"; }
                else if (bytes.Length > 12 && data.StartsWith("RIFF", StringComparison.Ordinal) && data.Substring(8, 4) == "WEBP") { ext = ".webp"; mime = "image/webp"; }
                else throw new Fail(422, "bad_file");
                var u = new Upload { Url = "/uploads/" + venue + "/" + NewId() + ext, VenueId = venue, Mime = mime, Bytes = bytes };
                uploads.Add(u);
                return Map("url", u.Url);
            }
            throw new Fail(422, "bad_file", "no file field");
        }

        // ---- schedules ----

        Schedule FindSchedule(string venue, string id) => schedules.FirstOrDefault(s => s.Id == id && s.VenueId == venue) ?? throw new Fail(404, "not_found");

        static readonly Regex Hm = new Regex(@"^([01]\d|2[0-3]):[0-5]\d$");

        /// count is the venue's schedules when one is created, -1 on an update.
        static void Fill(Schedule s, Dictionary<string, object> b, int count)
        {
            string days = Str(b, "days"), from = Str(b, "window_from"), to = Str(b, "window_to"), publish = Str(b, "publish_at");
            if (!Regex.IsMatch(days, "^[01]{7}$") || !days.Contains('1')) throw new Fail(422, "schedule_days");
            if (!Hm.IsMatch(from) || !Hm.IsMatch(to) || !Hm.IsMatch(publish)) throw new Fail(422, "schedule_time");
            if (string.CompareOrdinal(publish, to) >= 0) throw new Fail(422, "schedule_publish");
            if (count >= MaxSchedules) throw new Fail(422, "schedule_limit");
            long full = Num(b, "price_original"), price = Num(b, "price");
            CheckPrices(full, price, "bag");
            DateTime? starts = null;
            if (Str(b, "starts_on").Length > 0)
            {
                if (!DateTime.TryParseExact(Str(b, "starts_on"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                    throw new Fail(422, "validation", "starts_on");
                starts = d;
            }
            s.Title = Str(b, "title").Trim(); s.Description = Str(b, "description"); s.Category = Str(b, "category"); s.Photo = Str(b, "photo_url");
            s.Days = days; s.WindowFrom = from; s.WindowTo = to; s.PublishAt = publish;
            s.PriceOriginal = full; s.Price = price; s.Quantity = Num(b, "quantity");
            s.Active = !b.TryGetValue("active", out var a) || !(a is bool on) || on;
            // The client sends starts_on only when it creates a schedule; an edit keeps it.
            if (starts != null) s.StartsOn = starts;
        }

        object ScheduleJson(Schedule s) => Map("id", s.Id, "title", s.Title, "description", s.Description, "category", s.Category,
            "photo_url", s.Photo, "days", s.Days, "window_from", s.WindowFrom, "window_to", s.WindowTo, "publish_at", s.PublishAt,
            "price_original", s.PriceOriginal, "price", s.Price, "discount_pct", Pct(s.PriceOriginal, s.Price), "quantity", s.Quantity,
            "active", s.Active, "next_at", NextAt(s), "last_error", s.LastError);

        /// The next chosen day from starts_on at publish_at; today only while it is still ahead and not done.
        string NextAt(Schedule s)
        {
            if (!s.Active) return "";
            var now = Now;
            var venue = venues.First(x => x.Id == s.VenueId);
            for (int i = 0; i < 15; i++)
            {
                var day = now.Date.AddDays(i);
                if (s.StartsOn > day || s.Days[Weekday(day)] != '1') continue;
                if (i == 0 && (venue.DoneOn == day || s.PublishedOn == day || At(day, s.PublishAt) <= now)) continue;
                return Iso(At(day, s.PublishAt));
            }
            return "";
        }

        /// Offers whose window is over expire; schedules whose publish time has come put up today's offer.
        void Tick()
        {
            var now = Now;
            var today = now.Date;
            foreach (var o in offers.Where(o => o.Status == "active" && o.To <= now).ToList())
            {
                o.Status = "over";
                Emit(o.VenueId, "offers", "over", "");
            }
            foreach (var s in schedules.Where(s => s.Active && s.PublishedOn != today && !(s.StartsOn > today) && s.Days[Weekday(today)] == '1'))
            {
                // As NextAt reads it: saved after today's publish time, it starts on its next day.
                if (venues.First(v => v.Id == s.VenueId).DoneOn == today || now < At(today, s.PublishAt) || now >= At(today, s.WindowTo)
                    || s.Saved >= At(today, s.PublishAt)) continue;
                offers.Add(new Offer { Id = NewId(), VenueId = s.VenueId, Title = s.Title, Description = s.Description, Category = s.Category,
                    Photo = s.Photo, PriceOriginal = s.PriceOriginal, Price = s.Price, Total = s.Quantity, Left = s.Quantity,
                    From = At(today, s.WindowFrom), To = At(today, s.WindowTo), Created = now, Scheduled = true,
                    Status = s.Quantity > 0 ? "active" : "soldout" });
                s.PublishedOn = today;
                Emit(s.VenueId, "offers", "created", "");
            }
        }

        // ---- events ----

        void Emit(string venue, string type, string action, string code)
        {
            events.Add(new Event { Seq = ++seq, VenueId = venue, Type = type, Action = action, Code = code });
            var woken = wake;
            wake = NewWake();
            woken.TrySetResult(true);
        }

        async Task<object> Poll(HttpListenerRequest req)
        {
            string venue;
            lock (gate) { Tick(); venue = Auth(req).Item2.Id; }
            var given = req.QueryString["since"];
            long since = -1;
            if (given != null && !long.TryParse(given, out since)) throw new Fail(422, "validation", "since");
            var until = DateTime.UtcNow.AddSeconds(25);
            while (true)
            {
                Task woken;
                TimeSpan left;
                lock (gate)
                {
                    if (since > seq) return Map("seq", seq, "events", new object[0], "next", 0, "reset", true);
                    var list = given == null ? new List<object>() : events.Where(e => e.Seq > since && e.VenueId == venue)
                        .Select(e => (object)Map("type", e.Type, "action", e.Action, "code", e.Code)).ToList();
                    left = until - DateTime.UtcNow;
                    if (given == null || list.Count > 0 || left <= TimeSpan.Zero) return Map("seq", seq, "events", list, "next", 0, "reset", false);
                    woken = wake.Task;
                }
                await Task.WhenAny(woken, Task.Delay(left));
            }
        }

        // ---- seed ----

        void Seed()
        {
            var now = Now;
            var today = now.Date;
            var bakery = new Venue { Id = NewId(), Name = "Non va Shirinlik", City = "Ташкент", Address = "ул. Навои, 12", Status = "active", Kind = "bakery" };
            var shop = new Venue { Id = NewId(), Name = "Non va Shirinlik — Чиланзар", City = "Ташкент", Address = "Чиланзар, 9-й квартал, 4", Status = "pending", Kind = "shop" };
            venues.AddRange(new[] { bakery, shop });
            var owner = new Account { Id = NewId(), Name = "Шахзод Каримов", Phone = "+998900000001", Password = "owner1", Role = "owner", Venues = new List<Venue> { bakery, shop } };
            var cashier = new Account { Id = NewId(), Name = "Мадина", Phone = "+998900000002", Password = "cashier1", Role = "cashier", Venues = new List<Venue> { bakery } };
            accounts.AddRange(new[] { owner, cashier });

            Offer Put(Venue v, string title, string kind, long full, long price, DateTimeOffset from, DateTimeOffset to, long qty, string status)
            {
                var o = new Offer { Id = NewId(), VenueId = v.Id, Title = title, Kind = kind, Category = "pastry",
                    PriceOriginal = full, Price = price, From = from, To = to, Total = qty, Left = qty, Status = status, Created = now.AddMinutes(-offers.Count - 1) };
                offers.Add(o);
                return o;
            }
            var bag = Put(bakery, "Пакет выпечки на вечер", "bag", 60000, 30000, now.AddMinutes(-30), now.AddHours(3), 8, "active");
            var cake = Put(bakery, "Торт «Медовик»", "item", 150000, 120000, new DateTimeOffset(today, Tz), new DateTimeOffset(today.AddDays(7).AddMinutes(23 * 60 + 59), Tz), 4, "active");
            Put(bakery, "Утренние круассаны", "bag", 40000, 20000, now.AddHours(-26), now.AddHours(-23), 6, "closed");
            Put(bakery, "Пакет хлеба", "bag", 30000, 15000, now.AddHours(-1), now.AddHours(2), 3, "soldout").Left = 0;
            Put(bakery, "Вчерашний пакет сладостей", "bag", 50000, 25000, now.AddHours(-28), now.AddHours(-25), 5, "over");
            Put(shop, "Набор фруктов", "bag", 45000, 22000, now.AddHours(1), now.AddHours(4), 5, "active");

            Book(bag, 2, "Дилноза", "+998901112233", false);
            Book(cake, 1, "Дилноза", "+998901112233", false);
            Book(bag, 1, "Азиз", "+998935554466", true);
            var done = Book(bag, 1, "Ойбек", "+998977778899", false);
            done.Status = "picked_up"; done.HandledBy = cashier.Id; done.HandledAt = now.AddMinutes(-5);
            threads[orders[0].Code] = new List<Dictionary<string, object>> { Map("from", "customer", "text", "Здравствуйте, приду к семи", "at", Iso(now.AddMinutes(-20)), "blocked", false) };

            schedules.Add(new Schedule { Id = NewId(), VenueId = bakery.Id, Title = "Вечерний пакет", Description = "Выпечка дня", Category = "pastry",
                Photo = "", Days = "1111100", WindowFrom = "19:00", WindowTo = "21:00", PublishAt = "18:00", PriceOriginal = 60000, Price = 30000,
                Quantity = 5, Active = true });
        }
    }
}
