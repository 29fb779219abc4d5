/*
 * Wraps the JSON API used by a moderator client. Request sends a GET when no body is given and a
 * POST with a JSON body otherwise, parses the reply into a dictionary and throws ApiFailure on a
 * non-success status. Any reply that carries a csrf value updates a shared token, and every later
 * POST sends that token. A GET such as the session call must therefore come before the first POST.
 * Cookies persist across calls in the handler's container, and Login chains the session, login
 * and, for non-moderators, logout calls.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace SolriRix {
    internal sealed class ApiFailure : Exception {
        internal readonly int Status;
        internal ApiFailure(int status, string message) : base(message) { Status = status; }
    }
    internal sealed class Api : IDisposable {
        private readonly Uri root;
        private readonly HttpClient http;
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        private string csrf;
        /// <summary>
        /// The base address comes from the SOLRIRIX_API environment variable when set, and plain
        /// HTTP to a loopback host is permitted.
        /// </summary>
        internal Api() : this(new Uri(Environment.GetEnvironmentVariable("SOLRIRIX_API") ?? "https://sellalixascetvpn.ru/vpn/api/"), true) {}
        internal Api(Uri root, bool allowLoopbackHttp) {
            if (root.Scheme != Uri.UriSchemeHttps && !(allowLoopbackHttp && root.Scheme == Uri.UriSchemeHttp && root.IsLoopback))
                throw new ArgumentException("API доступен только по https.");
            this.root = root;
            // Redirects are not followed and the client timeout is infinite, since each Request
            // enforces its own limit through a cancellation token.
            http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = true, CookieContainer = new CookieContainer() }) { Timeout = Timeout.InfiniteTimeSpan };
            http.DefaultRequestHeaders.ExpectContinue = false;
        }
        internal async Task<Dictionary<string, object>> Request(string path, Dictionary<string, object> body = null, int timeoutMs = 15000) {
            // A POST needs a token taken from an earlier reply, so nothing is sent before one
            // exists.
            if (body != null && csrf == null) throw new InvalidOperationException("Сессия не начата: нет CSRF-токена.");
            using (var message = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, new Uri(root, path)))
            using (var cancel = new CancellationTokenSource(timeoutMs)) {
                if (body != null) {
                    message.Content = new StringContent(json.Serialize(body), Encoding.UTF8, "application/json");
                    message.Headers.Add("Origin", root.GetLeftPart(UriPartial.Authority));
                    message.Headers.Add("X-CSRF-Token", csrf);
                }
                HttpResponseMessage response; string text;
                try { response = await http.SendAsync(message, cancel.Token); text = await response.Content.ReadAsStringAsync(); }
                catch (OperationCanceledException) { throw new TimeoutException("Сервер не ответил за " + timeoutMs / 1000.0 + " с. Попробуй ещё раз."); }
                using (response) {
                    Dictionary<string, object> reply = null;
                    // An empty body yields an empty dictionary. Unparseable text is swallowed only
                    // for error statuses, which leaves reply null so the status-based fallback
                    // message is used.
                    try { reply = text.Trim().Length == 0 ? new Dictionary<string, object>() : json.Deserialize<Dictionary<string, object>>(text); }
                    catch (ArgumentException) when (!response.IsSuccessStatusCode) {}
                    string token = Data.S(reply, "csrf", null);
                    // A reply without a csrf key keeps the previous token.
                    if (token != null) csrf = token;
                    if (!response.IsSuccessStatusCode) throw new ApiFailure((int)response.StatusCode, Data.S(reply, "error", "Сервер ответил с ошибкой " + (int)response.StatusCode + "."));
                    return reply;
                }
            }
        }
        internal async Task<Dictionary<string, object>> Login(string email, string password) {
            await Request("session");
            var user = Data.D(await Request("login", new Dictionary<string, object> { { "email", email }, { "password", password } }), "user");
            if (Data.IsModerator(user)) return user;
            // A non-moderator is logged out at once before being rejected with 403, so the session
            // is not left open.
            await Request("logout", new Dictionary<string, object>());
            throw new ApiFailure(403, "Только модератор или владелец сервиса.");
        }
        public void Dispose() { http.Dispose(); }
    }
}
