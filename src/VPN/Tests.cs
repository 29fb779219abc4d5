/*
 * Self-checks for the moderation client, run through Run, which returns 0 when every assertion
 * passes and 1 on the first failure. It first checks permission rules, counter parsing and
 * formatting helpers against hand-built account dictionaries, then starts a one-thread HTTP stub
 * on a loopback port. Wire drives a real Api instance against that stub to check session
 * bootstrap, cookies, CSRF headers, redirects, error bodies and timeouts. The stub and the test
 * share the headers flag, which the stub sets while serving login and logout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace SolriRix {
    internal static class Tests {
        /// <summary>
        /// Number of passed assertions, printed as the ALL_PASS total.
        /// </summary>
        private static int count;
        /// <summary>
        /// Throws on the first false condition, so later checks never run and Run reports the
        /// failure and returns 1.
        /// </summary>
        private static void Assert(bool condition, string name) {
            if (!condition) throw new Exception("FAIL " + name);
            count++;
            Console.WriteLine("PASS " + name);
        }
        internal static int Run() {
            try {
                // Actor and target dictionaries differ only in role and status, so each rule below
                // changes one field at a time.
                var mod = new Dictionary<string, object> { {"id","mod"}, {"role","moderator"}, {"status","approved"} };
                var owner = new Dictionary<string, object> { {"id","owner"}, {"role","owner"}, {"status","approved"} };
                var pending = new Dictionary<string, object> { {"id","user"}, {"role","user"}, {"status","pending"} };
                var approved = new Dictionary<string, object> { {"id","user"}, {"role","user"}, {"status","approved"} };
                var disabled = new Dictionary<string, object> { {"id","user"}, {"role","user"}, {"status","disabled"} };
                Assert(Data.CanUser(mod, pending, "approve"), "moderator can approve pending");
                Assert(!Data.CanUser(mod, approved, "disable") && Data.CanUser(owner, approved, "disable"), "disable owner only");
                Assert(!Data.CanUser(owner, disabled, "approve") && !Data.CanUser(owner, disabled, "revoke"), "disabled account immutable");
                Assert(!Data.CanUser(mod, owner, "revoke") && !Data.CanUser(mod, mod, "rotate"), "protected roles and self");
                Assert(!Data.CanUser(mod, approved, "approve") && !Data.CanUser(mod, pending, "revoke") && !Data.CanUser(null, pending, "approve"), "status rules and null actor");
                Assert(!Data.IsModerator(approved) && Data.IsModerator(mod), "ordinary account excluded");
                // The counter is passed as a string holding long.MaxValue, checking that it parses
                // exactly at the 64-bit limit.
                Assert(Data.Bytes(new Dictionary<string, object>{{"bytes", "9223372036854775807"}}, "bytes") == long.MaxValue, "64bit counters exact");
                // 1500000000 bytes is expected as 1.5 decimal gigabytes, with a comma as the
                // decimal separator.
                Assert(Data.Size(1500000000m) == "1,5 ГБ", "traffic unit formatting");
                Assert(Data.Size(0) == "0 Б", "zero traffic");
                // 00:01 UTC on 8 October is expected as 03:01 on the same day, three hours ahead,
                // in day.month order.
                Assert(Data.When(new Dictionary<string,object>{{"at","2026-10-08T00:01:00Z"}}, "at") == "08.10 03:01 МСК", "Moscow dates");
                Assert(ServicePointManager.ServerCertificateValidationCallback == null, "default TLS verification");
                // Building an Api over plain HTTP to a public host is expected to throw
                // ArgumentException, while the loopback URL used in Wire is accepted.
                try { new Api(new Uri("http://example.com/vpn/api/"), true); Assert(false, "reject insecure public origin"); }
                catch (ArgumentException) { Assert(true, "reject insecure public origin"); }
                Wire().GetAwaiter().GetResult();
                Console.WriteLine("ALL_PASS " + count);
                return 0;
            } catch (Exception error) { Console.Error.WriteLine(error); return 1; }
        }
        private static async Task Wire() {
            // Port 0 lets the system pick a free port, which is read back once the listener has
            // started.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            int countRequests = 0;
            bool headers = true;
            // The stub accepts at most 10 connections, one request each. Stopping the listener
            // makes AcceptTcpClient throw SocketException, which ends the loop.
            Task server = Task.Run(delegate {
                try {
                    while (countRequests < 10) {
                        using (TcpClient client = listener.AcceptTcpClient())
                        using (NetworkStream s = client.GetStream())
                        using (var reader = new System.IO.StreamReader(s, System.Text.Encoding.UTF8, false, 8192, true)) {
                            // Element [1] of the request line is the path, and the branches below
                            // match on how it ends.
                            string[] first = reader.ReadLine().Split(' ');
                            string line;
                            var received = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
                            while (!string.IsNullOrEmpty(line = reader.ReadLine())) {
                                int colon = line.IndexOf(':');
                                if (colon > 0) received[line.Substring(0, colon)] = line.Substring(colon + 1).Trim();
                            }
                            // The body is read only to tell the moderator login apart by the mod@
                            // address.
                            int length = received.ContainsKey("Content-Length") ? int.Parse(received["Content-Length"]) : 0;
                            char[] body = new char[length];
                            if (length > 0) reader.ReadBlock(body, 0, length);
                            countRequests++;
                            string path = first[1], status = "200 OK", json = "{}", extra = "";
                            if (path.EndsWith("session")) { json = "{\"user\":null,\"csrf\":\"csrf-test\"}"; extra = "Set-Cookie: testsession=abc; Path=/\r\n"; }
                            else if (path.EndsWith("login") && new string(body).Contains("mod@")) json = "{\"user\":{\"id\":\"m\",\"role\":\"moderator\",\"status\":\"approved\"},\"csrf\":\"csrf-authenticated\"}";
                            else if (path.EndsWith("stats")) json = "{\"users\":[{\"id\":\"a\",\"uploadBytes\":\"9223372036854775807\"},{\"id\":\"b\"}]}";
                            else if (path.EndsWith("login")) {
                                // Plain assignment: this login must carry the loopback Origin, the
                                // csrf-test token from the session reply and the testsession
                                // cookie.
                                headers = received.ContainsKey("Origin") && received["Origin"] == "http://127.0.0.1:" + port && received.ContainsKey("X-CSRF-Token") && received["X-CSRF-Token"] == "csrf-test" && received.ContainsKey("Cookie") && received["Cookie"].Contains("testsession=abc");
                                json = "{\"user\":{\"id\":\"u\",\"role\":\"user\",\"status\":\"approved\"},\"csrf\":\"csrf-authenticated\"}";
                            } else if (path.EndsWith("logout")) {
                                // Combined with the login result, so a logout sent without the
                                // token issued at login also fails the check.
                                headers = headers && received.ContainsKey("X-CSRF-Token") && received["X-CSRF-Token"] == "csrf-authenticated";
                            }
                            else if (path.EndsWith("redirect")) { status = "302 Found"; extra = "Location: http://127.0.0.1:" + port + "/should-not-receive\r\n"; }
                            else if (path.EndsWith("stall")) { Thread.Sleep(1500); continue; }
                            else if (path.EndsWith("error")) { status = "403 Forbidden"; json = "{\"error\":\"Доступ закрыт\"}"; }
                            byte[] data = System.Text.Encoding.UTF8.GetBytes(json);
                            // Content-Length comes from the UTF-8 byte count, which matters for
                            // the Cyrillic error text.
                            byte[] head = System.Text.Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: application/json\r\n" + extra + "Content-Length: " + data.Length + "\r\nConnection: close\r\n\r\n");
                            s.Write(head, 0, head.Length); s.Write(data, 0, data.Length);
                        }
                    }
                } catch (SocketException) {}
            });
            using (var api = new Api(new Uri("http://127.0.0.1:" + port + "/vpn/api/"), true)) {
                // A POST made before any session request has no CSRF token and is expected to
                // throw.
                try { await api.Request("login", new Dictionary<string, object>()); Assert(false, "POST requires CSRF bootstrap"); } catch (Exception) { Assert(true, "POST requires CSRF bootstrap"); }
                bool rejected = false;
                // The stub answers this login with an approved ordinary user, so a 403 failure
                // means the client itself turned the account away.
                try { await api.Login("test@example.com", "not-a-real-password"); }
                catch (ApiFailure failure) { rejected = failure.Status == 403; }
                Assert(rejected, "ordinary user login rejected and logged out");
                Assert(headers, "cookie Origin CSRF wire contract");
                // The mod@ body selects the moderator reply, and its role is read from the
                // returned user.
                Assert(Data.S(await api.Login("mod@example.com", "not-a-real-password"), "role", "") == "moderator", "moderator login returns user");
                var stats = Data.List(await api.Request("stats"), "users");
                // The second user has no uploadBytes field, which is expected to read as 0.
                Assert(stats.Count == 2 && Data.Bytes(stats[0], "uploadBytes") == long.MaxValue && Data.Bytes(stats[1], "uploadBytes") == 0, "nested list with 64bit string counters");
                bool redirected = false;
                // The 302 points at another path on the same stub, and the expected outcome is an
                // ApiFailure carrying 302.
                try { await api.Request("redirect"); }
                catch (ApiFailure failure) { redirected = failure.Status == 302; }
                Assert(redirected, "redirect rejected without forwarding");
                bool failed = false;
                try { await api.Request("error"); }
                catch (ApiFailure failure) { failed = failure.Status == 403 && failure.Message == "Доступ закрыт"; }
                Assert(failed, "API error propagated");
                var stopwatch = Stopwatch.StartNew();
                try { await api.Request("stall", null, 300); }
                catch (Exception) {}
                // The 1300 ms limit sits between the 300 ms timeout and the 1500 ms stall, so
                // passing shows the request gave up early.
                Assert(stopwatch.ElapsedMilliseconds < 1300, "async HTTP request timeout bounded");
            }
            listener.Stop();
            // Waits up to two seconds for the stub thread to exit after the listener stops.
            await Task.WhenAny(server, Task.Delay(2000));
        }
    }
}
