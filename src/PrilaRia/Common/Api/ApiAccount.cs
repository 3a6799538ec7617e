/*
 * Wraps the account endpoints as calls that return promises. Each public method builds a client
 * and a request through the AbstractApi helpers, hands them with its Deferred to
 * ApiStats.TrackRequestWithPromise, starts ExecuteAsync and returns the Deferred at once. The
 * callback later resolves it with a value read from the response body, or rejects it.
 * IsRejectWithStandartError rejects with the server's error code and message; an exception while
 * reading the body is logged and rejects with no error details. Calls that take a session id send
 * it as the X-Session-Id header, and the others carry their credentials in the path or the body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Boomlagoon.JSON;
using log4net;
using Promises;
using RestSharp;
using PrilaRia;
using PrilaRia.Common.Api;

namespace PrilaRia.Common.Api {
    public class ApiAccount : AbstractApi {
        /// <summary>
        /// Request body for SetReservedNames; the @ lets a field carry the keyword name char, so
        /// its keys mirror the "clan" and "char" arrays that GetReservedNames reads.
        /// </summary>
        private struct JsonSetReservedNames {
            public string[] clan;
            public string[] @char;
        }

        /// <summary>
        /// Result of GetReservedNames: the reserved clan and character names, plus the numbers read
        /// from "clan_max" and "char_max".
        /// </summary>
        public struct ReservedNames {
            public string[] ClanNames;
            public string[] CharNames;
            public int ClanMax;
            public int CharMax;
        }

        private static readonly ILog log = LogManager.GetLogger(typeof (ApiAccount));

        /// <summary>
        /// No API key is passed, so PrepareRequest adds no X-Api-Key header to these requests.
        /// </summary>
        public ApiAccount(String url)
            : base(url, null) {
        }

        /// <summary>
        /// Resolves with the session id that the server returns as the whole response body.
        /// </summary>
        public Deferred<string> Signup(String username, String password, String key) {
            var d = new Deferred<string>();

            var client = PrepareClient();
            // The username goes into the path as given; password and key travel in the JSON body.
            var request = PrepareRequest("/signup/" + username, Method.POST);
            ApiStats.TrackRequestWithPromise(client, request, d);
            request.AddBody(new Dictionary<string, string> {{"password", password}, {"key", key}});

            client.ExecuteAsync(request, response => {
                try {
                    // When this returns true, d has already been rejected with the error details,
                    // so the callback only has to return.
                    if (IsRejectWithStandartError(response, d)) {
                        return;
                    }
                    var sessionId = response.Content;
                    // Trim('"') strips the surrounding JSON quotes, so a body of "abc" in quotes
                    // resolves to abc.
                    d.Resolve(sessionId != null ? sessionId.Trim('"') : sessionId);
                } catch (Exception e) {
                    if (log.IsErrorEnabled) {
                        log.Error("failed to signup", e);
                    }
                    // Rejects without an error code or message; the cause only reaches the log.
                    d.Reject();
                }
            });

            return d;
        }

        /// <summary>
        /// Same flow as Login, but the hex ticket is the only credential; it goes in the path and
        /// no body is sent.
        /// </summary>
        public Deferred<string> LoginViaSteam(string hexEncodedSteamTicket) {
            var d = new Deferred<string>();

            var client = PrepareClient();
            var request = PrepareRequest("/loginViaSteam/" + hexEncodedSteamTicket, Method.POST);
            ApiStats.TrackRequestWithPromise(client, request, d);

            client.ExecuteAsync(request, response => {
                try {
                    if (IsRejectWithStandartError(response, d)) {
                        return;
                    }
                    var sessionId = response.Content;
                    d.Resolve(sessionId != null ? sessionId.Trim('"') : sessionId);
                } catch (Exception e) {
                    if (log.IsErrorEnabled) {
                        log.Error("failed to login", e);
                    }
                    d.Reject();
                }
            });

            return d;
        }

        public Deferred<string> Login(String username, String password) {
            var d = new Deferred<string>();

            var client = PrepareClient();
            var request = PrepareRequest("/login/" + username, Method.POST);
            ApiStats.TrackRequestWithPromise(client, request, d);
            request.AddBody(new Dictionary<string, string> {{"password", password}});

            client.ExecuteAsync(request, response => {
                try {
                    if (IsRejectWithStandartError(response, d)) {
                        return;
                    }
                    var sessionId = response.Content;
                    d.Resolve(sessionId != null ? sessionId.Trim('"') : sessionId);
                } catch (Exception e) {
                    if (log.IsErrorEnabled) {
                        log.Error("failed to login", e);
                    }
                    d.Reject();
                }
            });

            return d;
        }

        /// <summary>
        /// Resolves true only for an "ok" body, compared case-insensitively after trimming quotes;
        /// "OK" in quotes gives true, while any other 200 body resolves false instead of rejecting.
        /// </summary>
        public Deferred<bool> ResetPassword(String username) {
            var d = new Deferred<bool>();

            var client = PrepareClient();
            var request = PrepareRequest("/resetPassword/" + username, Method.GET);
            ApiStats.TrackRequestWithPromise(client, request, d);

            client.ExecuteAsync(request, response => {
                try {
                    if (IsRejectWithStandartError(response, d)) {
                        return;
                    }
                    var content = response.Content;
                    // A null body resolves false.
                    d.Resolve(content != null ? (content.Trim('"').ToLower() == "ok") : false);
                } catch (Exception e) {
                    if (log.IsErrorEnabled) {
                        log.Error("failed to reset password", e);
                    }
                    d.Reject();
                }
            });

            return d;
        }

        public Deferred<int> GetPlaytimeInSec(string sessionId) {
            var d = new Deferred<int>();

            var client = PrepareClient();
            var request = PrepareRequest("/playtime", Method.GET, sessionId);
            ApiStats.TrackRequestWithPromise(client, request, d);

            client.ExecuteAsync(request, response => {
                try {
                    if (IsRejectWithStandartError(response, d)) {
                        return;
                    }
                    var json = JSONObject.Parse(response.Content);
                    // GetNumber yields a double and the cast truncates it: 12.9 becomes 12.
                    var playtime = (int) json.GetNumber("playtime");
                    d.Resolve(playtime);
                } catch (Exception e) {
                    if (log.IsErrorEnabled) {
                        log.Error("failed to get playtime", e);
                    }
                    d.Reject();
                }
            });

            return d;
        }

        public Deferred<bool> IsVip(string sessionId) {
            var d = new Deferred<bool>();

            var client = PrepareClient();
            var request = PrepareRequest("/isVip", Method.GET, sessionId);
            ApiStats.TrackRequestWithPromise(client, request, d);

            client.ExecuteAsync(request, response => {
                try {
                    if (IsRejectWithStandartError(response, d)) {
                        return;
                    }
                    var content = response.Content;
                    // Unlike ResetPassword, the match is case-sensitive: only true counts after
                    // trimming quotes, so "True" resolves false.
                    d.Resolve(content != null ? response.Content.Trim('"') == "true" : false);
                } catch (Exception e) {
                    if (log.IsErrorEnabled) {
                        log.Error("failed to get vip status", e);
                    }
                    d.Reject();
                }
            });

            return d;
        }

        public Deferred<int> GetFreeUntilTs(string sessionId) {
            var d = new Deferred<int>();

            var client = PrepareClient();
            var request = PrepareRequest("/freeUntilTs", Method.GET, sessionId);
            ApiStats.TrackRequestWithPromise(client, request, d);

            client.ExecuteAsync(request, response => {
                try {
                    if (IsRejectWithStandartError(response, d)) {
                        return;
                    }
                    var json = JSONObject.Parse(response.Content);
                    // The cast to int truncates, as in GetPlaytimeInSec.
                    var freeTs = (int) json.GetNumber("ts");
                    d.Resolve(freeTs);
                } catch (Exception e) {
                    if (log.IsErrorEnabled) {
                        log.Error("failed to get free until ts", e);
                    }
                    d.Reject();
                }
            });

            return d;
        }

        public Deferred<bool> OwnsGame(string sessionId) {
            var d = new Deferred<bool>();

            var client = PrepareClient();
            var request = PrepareRequest("/ownsGame", Method.GET, sessionId);
            ApiStats.TrackRequestWithPromise(client, request, d);

            client.ExecuteAsync(request, response => {
                try {
                    if (IsRejectWithStandartError(response, d)) {
                        return;
                    }
                    var json = JSONObject.Parse(response.Content);
                    var ownsGame = (int) json.GetNumber("ownsGame");
                    // Only the number 1 counts as owning the game; 0 or any other value resolves
                    // false.
                    d.Resolve(ownsGame == 1);
                } catch (Exception e) {
                    if (log.IsErrorEnabled) {
                        log.Error("failed to own game status", e);
                    }
                    d.Reject();
                }
            });

            return d;
        }

        public Deferred<ReservedNames> GetReservedNames(string sessionId) {
            var d = new Deferred<ReservedNames>();

            var client = PrepareClient();
            var request = PrepareRequest("/reservedNames", Method.GET, sessionId);
            ApiStats.TrackRequestWithPromise(client, request, d);

            client.ExecuteAsync(request, response => {
                try {
                    if (IsRejectWithStandartError(response, d)) {
                        return;
                    }
                    var json = JSONObject.Parse(response.Content);
                    // Each array element is read through Str; the order follows the server's
                    // arrays.
                    var clanNames = json.GetArray("clan").Select(it => it.Str).ToArray();
                    var charNames = json.GetArray("char").Select(it => it.Str).ToArray();
                    var charMax = (int) json.GetNumber("char_max");
                    var clanMax = (int) json.GetNumber("clan_max");
                    d.Resolve(new ReservedNames {ClanNames = clanNames, CharNames = charNames, ClanMax = clanMax, CharMax = charMax});
                } catch (Exception e) {
                    if (log.IsErrorEnabled) {
                        log.Error("failed to get reserved names", e);
                    }
                    d.Reject();
                }
            });

            return d;
        }

        /// <summary>
        /// Sends both name lists in one JSON body, and decides the outcome as ResetPassword does:
        /// the quote-trimmed body compared case-insensitively with "ok", with null giving false.
        /// </summary>
        public Deferred SetReservedNames(string sessionId, string[] charNames, string[] clanNames) {
            var d = new Deferred();

            var client = PrepareClient();
            var request = PrepareRequest("/reservedNames", Method.POST, sessionId);
            ApiStats.TrackRequestWithPromise(client, request, d);
            request.AddBody(new JsonSetReservedNames {@char = charNames, clan = clanNames});

            client.ExecuteAsync(request, response => {
                try {
                    if (IsRejectWithStandartError(response, d)) {
                        return;
                    }
                    var content = response.Content;
                    d.Resolve(content != null ? (content.Trim('"').ToLower() == "ok") : false);
                } catch (Exception e) {
                    if (log.IsErrorEnabled) {
                        log.Error("failed to get reserved names", e);
                    }
                    d.Reject();
                }
            });

            return d;
        }
    }
}
