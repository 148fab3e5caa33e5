/*
 * Sends every backend call through one of two long-lived HttpClients, one that bypasses the system
 * proxy and one that uses it, and remembers in useProxy which route last worked. Probe chooses the
 * route by checking a base URL, and Send then tries the remembered route first, falling back to
 * the other only when the transport throws HttpRequestException. Base, Token and VenueId are
 * static and read on every request, so they must be set before calls are made. Any non-success
 * answer becomes an ApiException, and a 401 on an authenticated request also raises Unauthorized.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Galvaria
{
    /// <summary>
    /// Raised for every failed backend call: Code is the category string, and Status is the HTTP
    /// status, or 0 when no response arrived at all.
    /// </summary>
    public class ApiException : Exception
    {
        public readonly string Code;
        public readonly int Status;
        public ApiException(string code, string message, int status = 0) : base(message) { Code = code; Status = status; }
        /// <summary>
        /// Covers both a missing response and a 5xx answer without an error field, because Send
        /// gives both the "network" code.
        /// </summary>
        public bool IsNetwork { get { return Code == "network"; } }
    }

    public static class Api
    {
        /// <summary>
        /// Builds one client per route; proxy decides whether the system proxy settings are used.
        /// </summary>
        private static HttpClient Make(bool proxy)
        {
            var c = new HttpClient(new HttpClientHandler { UseProxy = proxy, AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate });
            c.Timeout = Timeout.InfiniteTimeSpan;  // keep-alive; cancellation per request
            c.DefaultRequestHeaders.UserAgent.ParseAdd("Galvaria-Windows/" + Store.Version);
            c.DefaultRequestHeaders.Accept.ParseAdd("application/json");
            return c;
        }
        /// <summary>
        /// Both clients are created once and reused for the life of the process; useProxy picks
        /// between them and is updated by Probe and by each Send that gets a response.
        /// </summary>
        private static readonly HttpClient Direct = Make(false), Proxied = Make(true);
        private static bool useProxy;
        /// <summary>
        /// Base is prefixed to every relative path; an empty Token or VenueId means that header is
        /// left off.
        /// </summary>
        public static string Base = "", Token = "", VenueId = "";
        public static event Action Unauthorized;

        public static Task<object> Get(string path, int timeoutSec = 20) { return Send(HttpMethod.Get, path, null, timeoutSec); }
        /// <summary>
        /// A Post without a body still sends a serialised empty dictionary as JSON rather than no
        /// content.
        /// </summary>
        public static Task<object> Post(string path, object body = null) { return Send(HttpMethod.Post, path, body ?? new Dictionary<string, object>(), 20); }
        public static Task<object> Patch(string path, object body) { return Send(new HttpMethod("PATCH"), path, body, 20); }
        public static Task<object> Put(string path, object body) { return Send(HttpMethod.Put, path, body, 20); }
        public static Task<object> Delete(string path) { return Send(HttpMethod.Delete, path, null, 20); }

        /// <summary>
        /// Anything other than .png or .webp is labelled image/jpeg, so ".gif" is sent as
        /// image/jpeg. The file is read into memory once, and the content factory wraps it anew for
        /// each attempt Send makes. The result is the "url" field of the reply.
        /// </summary>
        public static async Task<string> Upload(string file)
        {
            var raw = System.IO.File.ReadAllBytes(file);
            var ext = System.IO.Path.GetExtension(file).ToLowerInvariant();
            var mime = ext == ".png" ? "image/png" : ext == ".webp" ? "image/webp" : "image/jpeg";
            var o = J.Obj(await Send(HttpMethod.Post, "/api/business/upload", null, 60, () =>
            {
                var body = new ByteArrayContent(raw);
                body.Headers.ContentType = new MediaTypeHeaderValue(mime);
                return new MultipartFormDataContent { { body, "file", "photo" + ext } };
            }));
            return J.Str(o, "url");
        }

        /// <summary>
        /// A url starting with "http" in any case is used as is; anything else is appended to Base,
        /// so "/img/a.png" becomes Base + "/img/a.png". It uses only the current route with no
        /// fallback, and a timeout after 20 s, an exception or a non-success status all yield null.
        /// </summary>
        public static async Task<byte[]> Bytes(string url)
        {
            try
            {
                var target = url.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? url : Base + url;
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
                using (var resp = await (useProxy ? Proxied : Direct).GetAsync(target, cts.Token))
                    return resp.IsSuccessStatusCode ? await resp.Content.ReadAsByteArrayAsync() : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Tries the direct route, then the proxy. A route counts only if the status is a success
        /// and the body contains the literal "venue_kinds" key; that route is then remembered. When
        /// both routes fail it returns false and leaves useProxy unchanged.
        /// </summary>
        public static async Task<bool> Probe(string baseUrl, int timeoutSec = 8)
        {
            foreach (var proxy in new[] { false, true })
            {
                try
                {
                    using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSec)))
                    using (var resp = await (proxy ? Proxied : Direct).GetAsync(baseUrl + "/api/meta", cts.Token))
                    {
                        if (!resp.IsSuccessStatusCode) continue;
                        var text = await resp.Content.ReadAsStringAsync();
                        if (text.IndexOf("\"venue_kinds\"", StringComparison.Ordinal) < 0) continue;
                        useProxy = proxy;
                        return true;
                    }
                }
                catch { }
            }
            return false;
        }

        private static async Task<object> Send(HttpMethod method, string path, object body, int timeoutSec, Func<HttpContent> content = null)
        {
            // Captured once so both attempts and the later 401 check use the same token even if
            // Token changes meanwhile.
            var token = Token;
            HttpResponseMessage resp = null;
            var text = "";
            // The remembered route goes first. Only HttpRequestException moves on to the other
            // route; any other exception, such as the timeout cancelling, ends the attempts at
            // once.
            foreach (var proxy in new[] { useProxy, !useProxy })
            {
                try
                {
                    using (var req = new HttpRequestMessage(method, Base + path))
                    {
                        if (token.Length > 0) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                        if (VenueId.Length > 0) req.Headers.TryAddWithoutValidation("X-Venue-Id", VenueId);
                        // The factory runs on each attempt, so every new request message gets its
                        // own content object.
                        if (content != null) req.Content = content();
                        else if (body != null) req.Content = new StringContent(Store.ToJson(body), Encoding.UTF8, "application/json");
                        using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSec)))
                        {
                            resp = await (proxy ? Proxied : Direct).SendAsync(req, cts.Token);
                            text = await resp.Content.ReadAsStringAsync();
                            useProxy = proxy;
                            break;
                        }
                    }
                }
                catch (HttpRequestException) { resp = null; }
                catch { resp = null; break; }
            }
            // A null resp here means neither attempt produced a response.
            if (resp == null) throw new ApiException("network", "Нет связи с сервером");

            using (resp)
            {
                object o = null;
                // A body that is not valid JSON is ignored, so a success with an empty or non-JSON
                // body returns null.
                try { if (text.Length > 0) o = Store.ParseJson(text); } catch { }
                if (resp.IsSuccessStatusCode) return o;
                var m = J.Obj(o);
                var code = J.Str(m, "error");
                var status = (int)resp.StatusCode;
                // A 401 counts as an expired session only when a token was sent and the server did
                // not answer bad_credentials, so a failed sign-in reports its own code instead of
                // firing Unauthorized.
                if (status == 401 && token.Length > 0 && code != "bad_credentials")
                {
                    Unauthorized?.Invoke();
                    throw new ApiException("unauthorized", "Вход устарел", status);
                }
                // A 5xx without an error field is reported as a lost connection, so callers treat
                // it the same as no response.
                if (code.Length == 0 && status >= 500) throw new ApiException("network", "Нет связи с сервером", status);
                // For example, 422 with no error field becomes "validation", while 400 becomes
                // "generic".
                if (code.Length == 0) code = status == 422 ? "validation" : status == 404 ? "not_found" : status == 403 ? "forbidden" : "generic";
                throw new ApiException(code, J.Str(m, "message"), status);
            }
        }
    }
}
