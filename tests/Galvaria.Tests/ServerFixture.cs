/*
 * Starts the stand-in backend (stubs/GalvariaServer) for each test on a free local port and points
 * the static Api at it, so every test begins from the seed with no session and a stopped Hub.
 * The helpers sign in as the seeded owner or cashier and book as a customer through /api/stub.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using GalvariaServer;
using Xunit;

namespace Galvaria.Tests
{
    public abstract class ServerFixture : IDisposable
    {
        readonly StubServer server;
        protected readonly string Base;

        protected ServerFixture()
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            server = new StubServer(port);
            server.Start();
            Base = "http://localhost:" + port;
            Hub.Stop();
            Api.Base = Base; Api.Token = ""; Api.VenueId = "";
            Store.Current.Sound = false;
        }

        public void Dispose()
        {
            Hub.Stop();
            Api.Token = ""; Api.VenueId = "";
            server.Stop();
        }

        protected static Dictionary<string, object> Body(params object[] pairs)
        {
            var d = new Dictionary<string, object>();
            for (int i = 0; i < pairs.Length; i += 2) d[(string)pairs[i]] = pairs[i + 1];
            return d;
        }

        /// In the shop's time with its offset, as OfferFormView sends it.
        protected static string Iso(DateTime local) => local.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture) + "+05:00";

        protected static async Task<string> Fails(Func<Task> call) => (await Assert.ThrowsAsync<ApiException>(call)).Code;

        protected static async Task<User> SignIn(string phone, string password)
        {
            var o = J.Obj(await Api.Post("/api/auth/login", Body("phone", phone, "password", password)));
            Api.Token = J.Str(o, "token");
            return User.From(J.Get(o, "user"));
        }
        protected static Task<User> Owner() => SignIn("+998 90 000 00 01", "owner1");
        protected static Task<User> Cashier() => SignIn("+998 90 000 00 02", "cashier1");

        protected static async Task<List<Visit>> Waiting() =>
            Visit.Group(J.Arr(await Api.Get("/api/business/orders?status=reserved")).Select(Order.From));

        /// A customer books one piece of the venue's first offer that has some left.
        protected static async Task<Order> Reserve(string name, string phone)
        {
            var venue = User.From(await Api.Get("/api/auth/me")).Venue.Id;
            var offer = J.Arr(await Api.Get("/api/business/offers?status=current")).Select(Offer.From).First(o => o.QuantityLeft > 0);
            return Order.From(await Api.Post("/api/stub/reserve", Body("venue_id", venue, "offer_id", offer.Id, "quantity", 1,
                "customer_name", name, "customer_phone", phone, "channel", "app")));
        }
    }
}
