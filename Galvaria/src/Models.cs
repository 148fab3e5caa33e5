/*
 * Plain data holders for the backend's orders, offers and recurring schedules. Offer.From and
 * Schedule.From turn one deserialized JSON object into a typed record by mapping snake_case keys
 * onto fields. Visit.Group folds a flat list of orders into visits keyed by the order Code. Each
 * visit's totals, pickup window and lateness are then recomputed from its orders rather than
 * stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galvaria
{
    /// <summary>
    /// Aggregate view over orders that share one code; every derived property recomputes from
    /// Orders on each read, so editing the list changes them immediately.
    /// </summary>
    public class Visit
    {
        public string Code = "";
        public List<Order> Orders = new List<Order>();
        public long Total => Orders.Sum(o => o.Total);
        public long Pieces => Orders.Sum(o => o.Quantity);
        /// <summary>
        /// Min and Max over an empty Orders list throw, so From, To, LateUntil and LateMin rely on
        /// at least one order, which every visit built by Group has.
        /// </summary>
        public DateTime From => Orders.Min(o => o.PickupFrom);
        public DateTime To => Orders.Max(o => o.PickupTo);
        // One customer per visit, so any row's name/phone will do
        public string CustomerName => Orders.Select(o => o.CustomerName).FirstOrDefault(n => n.Length > 0) ?? "";
        /// <summary>
        /// Yields the empty string when no order carries a non-empty phone.
        /// </summary>
        public string CustomerPhone => Orders.Select(o => o.CustomerPhone).FirstOrDefault(n => n.Length > 0) ?? "";
        // Latest lateness across the visit's orders
        public DateTime LateUntil => Orders.Max(o => o.LateUntil);
        public long LateMin => Orders.Max(o => o.LateMin);
        /// <summary>
        /// DateTime.MinValue in LateUntil stands for not late, so Late turns true as soon as any
        /// one order has a later value.
        /// </summary>
        public bool Late => LateUntil > DateTime.MinValue;

        // Orders -> visits: one group per barcode, earliest window first
        public static List<Visit> Group(IEnumerable<Order> orders)
        {
            // Sorting uses each visit's latest pickup end, not its start: a visit whose orders end
            // at 18:00 and 19:00 sorts by 19:00, after a single-order visit ending at 18:30; equal
            // ends fall back to Code order.
            return orders.GroupBy(o => o.Code)
                .Select(g => new Visit { Code = g.Key, Orders = g.ToList() })
                .OrderBy(v => v.To).ThenBy(v => v.Code).ToList();
        }
    }

    public class Offer
    {
        public string Id = "";
        public string Title = "";
        public string Description = "";
        public string Category = "";
        public string PhotoUrl = "";
        public string Status = "";
        public string Kind = "bag";          // bag | promo | event
        public long PriceOriginal, Price, DiscountPct;
        public long QuantityTotal, QuantityLeft;
        public DateTime PickupFrom, PickupTo;
        public bool Scheduled;
        public bool External;   // has an external id
        public long Percent;
        public string HoursFrom = "", HoursTo = ""; // event window "HH:mm"
        /// <summary>
        /// Kind comparisons are exact and case-sensitive, so an offer with any other kind is
        /// neither a bag nor a promo.
        /// </summary>
        public bool IsBag => Kind == "bag";
        public bool IsPromo => Kind == "promo";

        public static Offer From(object o)
        {
            var d = J.Obj(o);
            // Kind falls back to bag only when the kind entry is empty, and External records just
            // whether an external_id was present, not its value.
            return new Offer
            {
                Id = J.Str(d, "id"),
                Title = J.Str(d, "title"),
                Description = J.Str(d, "description"),
                Category = J.Str(d, "category"),
                PhotoUrl = J.Str(d, "photo_url"),
                Status = J.Str(d, "status"),
                PriceOriginal = J.Num(d, "price_original"),
                Price = J.Num(d, "price"),
                DiscountPct = J.Num(d, "discount_pct"),
                QuantityTotal = J.Num(d, "quantity_total"),
                QuantityLeft = J.Num(d, "quantity_left"),
                PickupFrom = J.Time(d, "pickup_from"),
                PickupTo = J.Time(d, "pickup_to"),
                Scheduled = J.Bool(d, "scheduled"),
                External = J.Str(d, "external_id").Length > 0,
                Kind = J.Str(d, "kind").Length > 0 ? J.Str(d, "kind") : "bag",
                Percent = J.Num(d, "percent"),
                HoursFrom = J.Str(d, "hours_from"),
                HoursTo = J.Str(d, "hours_to"),
            };
        }
    }

    public class Schedule
    {
        public string Id = "";
        public string Title = "";
        public string Description = "";
        public string Category = "";
        public string PhotoUrl = "";
        /// <summary>
        /// This default holds only for schedules built in code; From overwrites Days with the
        /// received days value and has no fallback.
        /// </summary>
        public string Days = "1111111";   // Mon..Sun
        public string WindowFrom = "";    // HH:mm — offer's pickup window each day
        public string WindowTo = "";
        public string PublishAt = "";     // HH:mm when a copy goes live
        public long PriceOriginal, Price, DiscountPct, Quantity;
        public string LastError = "";
        public string NextAt = "";        // next publication
        public bool Active;

        public static Schedule From(object o)
        {
            var d = J.Obj(o);
            return new Schedule
            {
                Id = J.Str(d, "id"),
                Title = J.Str(d, "title"),
                Description = J.Str(d, "description"),
                Category = J.Str(d, "category"),
                PhotoUrl = J.Str(d, "photo_url"),
                Days = J.Str(d, "days"),
                WindowFrom = J.Str(d, "window_from"),
                WindowTo = J.Str(d, "window_to"),
                PublishAt = J.Str(d, "publish_at"),
                LastError = J.Str(d, "last_error"),
                NextAt = J.Str(d, "next_at"),
                PriceOriginal = J.Num(d, "price_original"),
                Price = J.Num(d, "price"),
                DiscountPct = J.Num(d, "discount_pct"),
                Quantity = J.Num(d, "quantity"),
                Active = J.Bool(d, "active"),
            };
        }
    }
}
