/*
 * Keeps the signed-in venue's list of reserved orders and the connection state current by running
 * a long-poll loop on the events endpoint, plus a reload every 60 seconds. Start clears
 * everything, then launches the loop and a first Reload. Stop cancels and drops the session's
 * token source, which lets loops and reloads still in flight see that they belong to an old
 * session. Reload compares the fetched visit codes with the previous set to find new orders, marks
 * them Fresh and announces them, and Fresh codes keep the reminder chiming until MarkSeen removes
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace Galvaria
{
    // Event-driven: the reminder chimes every 20 s while something is fresh, and an
    // offer or event changed on the server shows up immediately.
    public static class Hub
    {
        private const int RepeatSec = 20;
        /// <summary>
        /// One source per session, replaced by Start and nulled by Stop; Reload compares it by
        /// reference to detect a session change during an await.
        /// </summary>
        private static CancellationTokenSource cts;
        private static DispatcherTimer repeat, safety;
        /// <summary>
        /// Codes from the last successful reload; null means there is no baseline yet, so that load
        /// announces nothing.
        /// </summary>
        private static HashSet<string> known;
        public static User User { get; private set; }
        public static List<Visit> Waiting { get; private set; } = new List<Visit>();
        // Baskets awaiting pickup nobody has seen yet.
        public static readonly HashSet<string> Fresh = new HashSet<string>();
        public static bool Online { get; private set; } = true;
        public static bool Loaded { get; private set; }
        public static Exception Error { get; private set; }
        public static event Action UserChanged, OrdersChanged, OnlineChanged;
        public static event Action<Visit> NewOrder;
        public static event Action<string> ServerChanged;  // offers, venues
        public static event Action<string> Late;           // code of a basket now late

        public static void Start(User user)
        {
            // Stop runs first so the previous session's loop is cancelled and its state cleared
            // before the new user is set.
            Stop();
            User = user;
            UserChanged?.Invoke();
            cts = new CancellationTokenSource();
            // Neither the loop nor the first reload is awaited; both continue on their own after
            // Start returns.
            Loop(cts.Token);
            Reload();
            repeat = new DispatcherTimer { Interval = TimeSpan.FromSeconds(RepeatSec) };
            repeat.Tick += delegate
            {
                var s = Store.Current;
                // Sounds only when both sound settings are on and at least one order is still
                // unseen, so the chime repeats every 20 s until all are marked seen.
                if (s.Sound && s.SoundRepeat && Fresh.Count > 0) Chime.Play(s.Volume);
            };
            repeat.Start();
            safety = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
            // Reloads every 60 s whatever the event stream reported, catching changes it did not
            // deliver.
            safety.Tick += delegate { Reload(); };
            safety.Start();
        }

        public static void Stop()
        {
            cts?.Cancel();
            cts = null;
            repeat?.Stop();
            safety?.Stop();
            User = null;
            known = null;
            Waiting = new List<Visit>();
            Fresh.Clear();
            Loaded = false;
            Error = null;
            reloadAgain = false;
            SetOnline(true);
            // The badge and the tray text drop the old session's count.
            OrdersChanged?.Invoke();
        }

        public static void SetUser(User user) { User = user; UserChanged?.Invoke(); }
        /// <summary>
        /// Clearing known makes the next reload adopt the current list as the baseline without
        /// announcing any of it.
        /// </summary>
        public static void ResetOrders() { known = null; Fresh.Clear(); Waiting = new List<Visit>(); Loaded = false; OrdersChanged?.Invoke(); Reload(); }
        public static void MarkSeen(string code) { if (Fresh.Remove(code)) OrdersChanged?.Invoke(); }

        private static bool reloading, reloadAgain;
        private static Task pass = Task.CompletedTask;
        /// <summary>
        /// Only one pass runs at a time. A call during a pass sets reloadAgain and waits for that
        /// pass, so a burst of calls leads to at most one extra fetch after the current pass, and
        /// each caller resumes once a fetch made after its call is in. If cts changed during the
        /// await, the results belong to an old session and are dropped, and a call made by the new
        /// session still gets its own fetch.
        /// </summary>
        public static async Task Reload()
        {
            if (User == null) return;
            if (reloading) { reloadAgain = true; await pass; return; }
            reloading = true;
            var done = new TaskCompletionSource<bool>();
            pass = done.Task;
            CancellationTokenSource session;
            try
            {
                do
                {
                    reloadAgain = false;
                    session = cts;
                    List<Visit> groups;
                    try
                    {
                        var list = J.Arr(await Api.Get("/api/business/orders?status=reserved", RepeatSec));
                        groups = Visit.Group(list.Select(o => Order.From(o)));
                    }
                    catch (Exception e) { if (session != cts) continue; Error = e; if (!Loaded) OrdersChanged?.Invoke(); return; }
                    if (session != cts) continue;
                    Error = null;
                    var codes = new HashSet<string>(groups.Select(v => v.Code));
                    // Example: known is {A, B} and the server returns A and C, so C is added and
                    // announced, known becomes {A, C}, and B leaves Fresh.
                    var added = known == null ? new List<Visit>() : groups.Where(v => !known.Contains(v.Code)).ToList();
                    known = codes;
                    Fresh.RemoveWhere(c => !codes.Contains(c));
                    foreach (var v in added) Fresh.Add(v.Code);
                    Waiting = groups;
                    Loaded = true;
                    // Listeners see the updated list before any new order is announced.
                    OrdersChanged?.Invoke();
                    foreach (var visit in added) Announce(visit);
                } while (reloadAgain);
            }
            finally { reloading = false; done.SetResult(true); }
        }

        private static void Announce(Visit visit)
        {
            var s = Store.Current;
            if (s.Sound) Chime.Play(s.Volume);
            NewOrder?.Invoke(visit);
            // Prints automatically only when auto-labels are enabled and a printer name is set.
            if (s.LabelAuto && s.Printer.Length > 0) LabelPrinter.Print(LabelData.From(visit), true);
        }

        private static void SetOnline(bool value)
        {
            if (Online == value) return;
            Online = value;
            OnlineChanged?.Invoke();
        }

        private static async Task Loop(CancellationToken ct)
        {
            // A seq of -1 means there is no cursor yet, so the first poll is sent without since;
            // each answer supplies the next seq.
            long seq = -1;
            int failures = 0;
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    var started = DateTime.UtcNow;
                    var dict = J.Obj(await Api.Get(seq < 0 ? "/api/events/poll" : "/api/events/poll?since=" + seq, 40));
                    if (ct.IsCancellationRequested) break;
                    var instant = (DateTime.UtcNow - started).TotalSeconds < 1;
                    var recovered = !Online;
                    SetOnline(true);
                    failures = 0;
                    var reset = J.Get(dict, "reset") is bool b && b;
                    var first = seq < 0;
                    seq = J.Num(dict, "seq");
                    // After a server reset, or on coming back online after an earlier success,
                    // events may have been missed, so orders, offers and venues are all refreshed.
                    if (reset || (recovered && !first))
                    {
                        _ = Reload();
                        ServerChanged?.Invoke("offers");
                        ServerChanged?.Invoke("venues");
                    }
                    foreach (var e in J.Arr(J.Get(dict, "events")).Select(o => J.Obj(o)))
                        if (J.Str(e, "type") == "orders" && J.Str(e, "action") == "late" && J.Str(e, "code").Length > 0) Late?.Invoke(J.Str(e, "code"));
                    // Each distinct event type raises ServerChanged once per poll, and an "orders"
                    // event also reloads the list.
                    var changes = new HashSet<string>(J.Arr(J.Get(dict, "events")).Select(o => J.Str(J.Obj(o), "type")));
                    foreach (var change in changes)
                    {
                        if (change == "orders") _ = Reload();
                        ServerChanged?.Invoke(change);
                    }
                    var next = J.Num(dict, "next");
                    // A quick answer with no events and no wait given would loop tightly, so it
                    // waits 1 s.
                    if (next <= 0 && instant && changes.Count == 0) next = 1000;  // safety poll
                    // The wait is clamped to 1 to 30 s: next 500 waits 1 s and 45000 waits 30 s.
                    // When next is 0 or less and the answer brought events or took at least 1 s,
                    // it polls again at once.
                    if (next > 0) await Task.Delay(TimeSpan.FromMilliseconds(Math.Min(30000, Math.Max(1000, next))), ct);
                }
                catch (ApiException e) when (e.Code == "unauthorized") { break; }
                catch (Exception)
                {
                    failures++;
                    if (ct.IsCancellationRequested) break;
                    SetOnline(false);
                    // Backoff grows one second per consecutive failure up to 15 s, so the third
                    // failure waits 3 s; cancellation during the wait ends the loop.
                    try { await Task.Delay(TimeSpan.FromSeconds(Math.Min(failures, 15)), ct); } catch { break; }
                }
            }
        }
    }
}
