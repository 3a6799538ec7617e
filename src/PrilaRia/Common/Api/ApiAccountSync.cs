/*
 * Blocking counterparts of two account checks. Each builds a client and a request that carries the
 * session, then blocks on Execute until the response arrives or the 60-second timeout ends. Only
 * the body decides the result.
 */
using System;
using Boomlagoon.JSON;
using log4net;
using Promises;
using RestSharp;
using PrilaRia;
using PrilaRia.Common.Api;

namespace PrilaRia.Common.Api {
    public class ApiAccountSync : AbstractApi {
        private static readonly ILog log = LogManager.GetLogger(typeof (ApiAccountSync));

        public ApiAccountSync(String url)
            : base(url, null) {
        }

        public bool IsAdmin(string sessionId) {
            if (log.IsInfoEnabled) {
                log.Info("is admin?");
            }
            var client = PrepareClient();
            var request = PrepareRequest("/isAdmin", Method.GET, sessionId);
            var response = client.Execute(request);
            // True only when the quote-trimmed body is exactly true; any other body, error bodies
            // included, reads as false.
            return response.Content.Trim('"') == "true";
        }

        public bool IsVip(string sessionId) {
            if (log.IsInfoEnabled) {
                log.Info("is vip?");
            }
            var client = PrepareClient();
            var request = PrepareRequest("/isVip", Method.GET, sessionId);
            var response = client.Execute(request);
            return response.Content.Trim('"') == "true";
        }
    }
}
