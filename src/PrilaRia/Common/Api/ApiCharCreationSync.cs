/*
 * Makes blocking GET calls for character-creation checks. Each call passes the session id to
 * PrepareRequest and reads the reply body as a bare value, with surrounding double quotes removed.
 */
using System;
using log4net;
using RestSharp;

namespace PrilaRia.Common.Api
{
	public class ApiCharCreationSync : AbstractApi {
       
		private static readonly ILog log = LogManager.GetLogger(typeof(ApiCharCreationSync));

        public ApiCharCreationSync(string url) :
            base(url, null)
        {
        }

        public int Limit(string sessionId, string serverId)
        {
            if (log.IsInfoEnabled)
            {
                log.InfoFormat("get char limit on {0}?", serverId);
            }
            RestClient c = PrepareClient();
            var request = PrepareRequest("/limit/server/" + serverId, Method.GET, sessionId);
            var response = c.Execute(request);
            // Only the body is read: a body of "3" gives 3, and a non-integer body throws
            // FormatException.
            return int.Parse(response.Content.Trim('"'));
        }

        public bool Can(string sessionId, string serverId, string name)
        {
            if (log.IsInfoEnabled)
            {
                log.InfoFormat("can use name {0} on {1}?", name, serverId);
            }
            RestClient c = PrepareClient();
            // The name is escaped as a single path segment; the server id goes in unencoded.
            var request = PrepareRequest("/can/server/" + serverId + "/name/" + EscapePathSegment(name), Method.GET, sessionId);
            var response = c.Execute(request);
            // Exactly true, quoted or not, gives true; any other body gives false.
            return response.Content.Trim('"') == "true";
        }
    }
}
