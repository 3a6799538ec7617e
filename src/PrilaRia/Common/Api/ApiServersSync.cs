/*
 * Reads a list of server records from a REST service and posts status updates for one server, both
 * through RestSharp with JSON as the request format. Each call builds a new RestClient from the
 * stored base url, using AbstractApi's timeout, and a request that carries the API key header
 * whenever a key is set. GetServers turns the response body, a JSON array, into Server objects.
 * PostUpdate sends one Server as a dictionary of strings. Both calls block the calling thread
 * until Execute returns.
 */
using System;
using System.Collections.Generic;
using Boomlagoon.JSON;
using log4net;
using RestSharp;

namespace PrilaRia.Common.Api
{
    public class ApiServersSync
    {
        private static readonly ILog log = LogManager.GetLogger(typeof (ApiServersSync));

        /// <summary>
        /// Plain record that GetServers fills and PostUpdate reads. PostUpdate does not send Id,
        /// SinceLastHeartbeat or BuildId, and GetServers never sets LoadMax or
        /// SlowTickPercentage1000, so those two stay 0 on fetched records.
        /// </summary>
        public class Server
        {
            public string Id;
            public string Name;
            public string Address;
            public string Group;
            public string Branch;
            public int Ccu;
            public int CcuMax;
            public int Ccu24Avg;
            public int Ccu24Max;
            public string PrimeTime;
            public string AppId;
            public int LastHeartbeat;
            public int SinceLastHeartbeat;
            public int Version;
            public bool IsVip;
            public string Cluster;
            public int Load;
            public int Queue;
            public string BuildId;
            public double GameTime;
            public string Region;
            public int DonationCurrent;
            public int DonationMax;
            public bool IsWorldEnded;
            public int LoadMax;
            public int SlowTickPercentage1000;
            public bool CanWorldEnd;
        }

        private string apiKey;
        private string url;

        public ApiServersSync(string url, string apiKey)
        {
            this.url = url;
            this.apiKey = apiKey;
        }

        /// <summary>
        /// The url parameter shadows the field. Here it is the path added to the client's base url,
        /// such as "/all". The header is added only when apiKey is neither null nor empty.
        /// </summary>
        protected RestRequest PrepareRequest(string url, Method method)
        {
            RestRequest request = new RestRequest(url, method);
            if (!string.IsNullOrEmpty(apiKey))
                request.AddHeader("X-Api-Key", apiKey);
            request.RequestFormat = DataFormat.Json;
            return request;
        }

        protected RestClient PrepareClient()
        {
            // A new client is made on every call. The Timeout is in milliseconds.
            return new RestClient(url) {Timeout = AbstractApi.TimeoutInMs};
        }

        /// <summary>
        /// Any status other than OK throws a plain Exception naming that status, so callers never
        /// get a partial list from a failed request.
        /// </summary>
        public List<Server> GetServers()
        {
            if (log.IsInfoEnabled)
                log.InfoFormat("get servers");
            RestClient client = PrepareClient();
            RestRequest request = PrepareRequest("/all", Method.GET);

            IRestResponse response = client.Execute(request);
            if (response.StatusCode != System.Net.HttpStatusCode.OK)
                throw new Exception(string.Format("get servers failed: status code {0}", response.StatusCode));
            List<Server> retVal = new List<Server>();

            JSONArray serversJson = JSONArray.Parse(response.Content);
            for (int i = 0; i < serversJson.Length; ++i)
            {
                Server srv = new Server();
                JSONObject obj = serversJson[i].Obj;
                // The 24-hour figures fall back to -1 when the string is missing or is not an
                // integer, e.g. "12.5" fails int.TryParse and gives -1. The donation figures fall
                // back to 0 instead.
                int ccu24Avg = 0;
                if (!int.TryParse(obj.GetString("ccu24_avg"), out ccu24Avg))
                    ccu24Avg = -1;
                int ccu24Max = 0;
                if (!int.TryParse(obj.GetString("ccu24_max"), out ccu24Max))
                    ccu24Max = -1;
                int donationCurrent = 0;
                if (!int.TryParse(obj.GetString("donation_cur"), out donationCurrent))
                    donationCurrent = 0;
                int donationMax = 0;
                if (!int.TryParse(obj.GetString("donation_max"), out donationMax))
                    donationMax = 0;

                // ccu, ccu_max, last_heartbeat, version and since_last_heartbeat go through
                // int.Parse, which throws on a non-integer string. So a single bad entry makes the
                // whole call throw, and no list is returned.
                srv.Id = obj.GetString("id");
                srv.AppId = obj.GetString("appid");
                srv.Name = obj.GetString("name");
                // Optional keys get defaults here: "???" for cluster and build_id, "0" for load
                // and queue, and null for region.
                srv.Cluster = obj.GetStringOrDefault("cluster", "???");
                srv.Address = obj.GetString("address");
                srv.Group = obj.GetString("grp");
                srv.Branch = obj.GetString("branch");
                srv.Ccu = int.Parse(obj.GetString("ccu"));
                srv.CcuMax = int.Parse(obj.GetString("ccu_max"));
                srv.Ccu24Avg = ccu24Avg;
                srv.Ccu24Max = ccu24Max;
                srv.PrimeTime = obj.GetString("primetime");
                srv.LastHeartbeat = int.Parse(obj.GetString("last_heartbeat"));
                srv.Version = int.Parse(obj.GetString("version"));
                srv.SinceLastHeartbeat = int.Parse(obj.GetString("since_last_heartbeat"));
                // These flags are true only for the exact string "1". Any other value, such as
                // "true", gives false, which matches the "1"/"0" strings PostUpdate writes.
                srv.IsVip = obj.GetString("is_vip") == "1";
                srv.Load = int.Parse(obj.GetStringOrDefault("load", "0"));
                srv.Queue = int.Parse(obj.GetStringOrDefault("queue", "0"));
                srv.BuildId = obj.GetStringOrDefault("build_id", "???");
                // gametime is read as a JSON number, not as a string like the other fields, and is
                // stored as a double.
                srv.GameTime = obj.GetNumber("gametime");
                srv.Region = obj.GetStringOrDefault("region", null);
                srv.DonationCurrent = donationCurrent;
                srv.DonationMax = donationMax;
                srv.IsWorldEnded = obj.GetString("is_world_ended") == "1";
                srv.CanWorldEnd = obj.GetString("can_world_end") == "1";
                retVal.Add(srv);
            }

            return retVal;
        }

        /// <summary>
        /// Unlike GetServers, this method does not check the response status. It returns as soon as
        /// Execute does.
        /// </summary>
        public void PostUpdate(Server server)
        {
            if (log.IsInfoEnabled)
                log.InfoFormat("post server update {0}", server.Id);
            RestClient client = PrepareClient();
            RestRequest request = PrepareRequest("/update", Method.POST);
            // With the JSON request format, the dictionary is sent as a JSON object of strings.
            // gametime is formatted with InvariantCulture so the decimal separator is always a
            // dot, e.g. 12.5 is sent as "12.5" and never as "12,5". build_id comes from
            // BuildInfo.ID, not from server.BuildId, and booleans are sent as "1" or "0".
            request.AddBody(new Dictionary<string, string>
                {
                    {"name", server.Name},
                    {"address", server.Address},
                    {"grp", server.Group},
                    {"branch", server.Branch},
                    {"ccu", server.Ccu.ToString()},
                    {"appid", server.AppId},
                    {"last_heartbeat", server.LastHeartbeat.ToString()},
                    {"version", server.Version.ToString()},
                    {"ccu_max", server.CcuMax.ToString()},
                    {"is_vip", server.IsVip ? "1" : "0"},
                    {"cluster", server.Cluster},
                    {"queue", server.Queue.ToString()},
                    {"build_id", BuildInfo.ID.ToString()},
                    {"load", server.Load.ToString()},
                    {"load_max", server.LoadMax.ToString()},
                    {"slow_tick_perc_1000", server.SlowTickPercentage1000.ToString()},
                    {"ccu24_avg", server.Ccu24Avg.ToString()},
                    {"ccu24_max", server.Ccu24Max.ToString()},
                    {"primetime", server.PrimeTime},
                    {"gametime", server.GameTime.ToString(System.Globalization.CultureInfo.InvariantCulture)},
                    {"region", server.Region},
                    {"donation_cur", server.DonationCurrent.ToString()},
                    {"donation_max", server.DonationMax.ToString()},
                    {"is_world_ended", server.IsWorldEnded ? "1" : "0"}
                });
            client.Execute(request);
        }
    }
}
