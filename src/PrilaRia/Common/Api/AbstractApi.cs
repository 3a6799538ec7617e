/*
 * Base for the REST clients of one server. PrepareClient builds a client on the stored base URL
 * with a 60-second timeout. PrepareRequest adds the optional API key and session headers and marks
 * the body as JSON. IsRejectWithStandartError turns any non-200 or failed response into a rejected
 * Deferred, so callers only have to handle success. BackOffSleepIfNecessary blocks the thread for
 * a random pause after timeout statuses, and the two id helpers make caller text fit for a URL
 * path.
 */
using System;
using System.Net;
using Boomlagoon.JSON;
using log4net;
using Promises;
using RestSharp;
using SelleMex.Game.Helpers;

namespace PrilaRia.Common.Api {
    public abstract class AbstractApi {
        private static readonly ILog log = LogManager.GetLogger(typeof (AbstractApi));
        /// <summary>
        /// 60000 ms is the per-request timeout given to every client built by PrepareClient.
        /// </summary>
        public const int TimeoutInMs = 60000;
        protected String url;
        protected String apiKey;

        /// <summary>
        /// Per-instance generator, used only to pick back-off delays.
        /// </summary>
        private Random random = new Random();

        public AbstractApi(String url, String apiKey) {
            this.url = url;
            this.apiKey = apiKey;
        }

        /// <summary>
        /// Strips dots, slashes and backslashes before URL-encoding, so "../a/b" becomes "ab" and
        /// cannot form extra path segments; id must not be null, or Replace throws.
        /// </summary>
        protected string SanitizeId(string id) {
            return StringUtil.UrlEncode(id.Replace(".", "").Replace("/", "").Replace("\\", ""));
        }

        /// <summary>
        /// Escapes a name typed by a player as one path segment, dots included, so that it cannot
        /// add or climb path segments but still reaches the server unchanged.
        /// </summary>
        internal static string EscapePathSegment(string name) {
            // EscapeDataString leaves "." as it is, so the extra replace is needed: "a.b" becomes
            // "a%2Eb" and ".." becomes "%2E%2E".
            return System.Uri.EscapeDataString(name).Replace(".", "%2E");
        }

        /// <summary>
        /// Here url is a path appended to the client's base URL, not the base URL field that it
        /// shadows.
        /// </summary>
        protected RestRequest PrepareRequest(string url, Method method, string sessionId = null) {
            if (log.IsInfoEnabled) {
                log.InfoFormat("request {0} | {1}", url, method);
            }
            var request = new RestRequest(url, method);
            // Headers are added only for non-empty values; ApiAccount passes a null key, so its
            // requests carry no X-Api-Key.
            if (!string.IsNullOrEmpty(apiKey)) {
                request.AddHeader("X-Api-Key", apiKey);
            }

            if (!string.IsNullOrEmpty(sessionId)) {
                request.AddHeader("X-Session-Id", sessionId);
            }

            // Set before callers call AddBody, so their bodies are serialized as JSON.
            request.RequestFormat = DataFormat.Json;

            return request;
        }

        /// <summary>
        /// A new client is built on every call, so nothing is shared between requests.
        /// </summary>
        protected RestClient PrepareClient() {
            var client = new RestClient(url) {
                Timeout = TimeoutInMs
            };

            return client;
        }

        protected void BackOffSleepIfNecessary(IRestResponse response) {
            switch (response.StatusCode) {
                case HttpStatusCode.RequestTimeout:
                case HttpStatusCode.GatewayTimeout:
                    // Next() is never negative, so the delay falls between 1000 and 5999 ms; e.g.
                    // Next() = 12345 gives 1000 + 2345 = 3345 ms.
                    int backoffMs = 1000 + random.Next() % 5000;
                    if (log.IsErrorEnabled) {
                        log.ErrorFormat("timeout in request -> random backoff sleep in ms: {0}", backoffMs);
                    }
                    System.Threading.Thread.Sleep(backoffMs);
                    break;
            }
        }

        protected bool IsRejectWithStandartError(IRestResponse response, Deferred d) {
            return IsRejectWithStandartError<object>(response, d);
        }

        /// <summary>
        /// Returns false only for a 200 response with no transport exception; any other status,
        /// including other 2xx codes, rejects d and returns true.
        /// </summary>
        protected bool IsRejectWithStandartError<T>(IRestResponse response, Deferred<T> d) {
            try {
                if (response.ErrorException != null) {
                    d.ErrorCode = (int) response.StatusCode;
                    d.ErrorMessage = response.ErrorMessage;
                    d.ErrorData = response.ErrorException;                    
                    d.Reject();
                    return true;
                }
                if (response.StatusCode == HttpStatusCode.OK) return false;

                // Error bodies are expected as {"error":{"code":n,"message":s}}; if parsing or a
                // lookup throws, the catch records code 666 with the exception message instead.
                var o = JSONObject.Parse(response.Content);
                var e = o.GetObject("error");
                d.SetError((int) e.GetNumber("code"), e.GetString("message"));
            } catch (Exception e) {
                d.SetError(666, e.Message);
            }
            d.Reject();
            return true;
        }
    }
}
