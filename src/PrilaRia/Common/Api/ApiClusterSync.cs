/*
 * Blocking REST client for per-cluster data: clusters, characters, versioned data records, and
 * numeric entries with ranked lists. Every method follows one path. PrepareClient and
 * PrepareRequest build the call, with most text ids passed through SanitizeId or
 * StringUtil.UrlEncode; the request is executed; and BackOffSleepIfNecessary receives each
 * response before its status is examined. On a non-OK status, methods returning objects or lists
 * throw, bool methods return false, and nullable methods return null. Methods taking a session id
 * hand it to PrepareRequest, while the ByAccount variants put the account id in the path instead.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using Boomlagoon.JSON;
using log4net;
using RestSharp;
using SelleMex.Game.Helpers;

namespace PrilaRia.Common.Api
{
    public class ApiClusterSync : AbstractApi, IApiClusterSync
    {

        private static readonly ILog log = LogManager.GetLogger(typeof(ApiClusterSync));

        public ApiClusterSync(string url, string apiKey) :
            base(url, apiKey)
        {
        }

        /// <summary>
        /// Throws on any status other than 200 OK; otherwise expects a JSON array holding one
        /// object per cluster.
        /// </summary>
        public List<Cluster> GetClusters()
        {
            if (log.IsInfoEnabled)
            {
                log.InfoFormat("get clusters");
            }
            RestClient c = PrepareClient();
            var request = PrepareRequest("/listClusters", Method.GET);
            var response = c.Execute(request);
            BackOffSleepIfNecessary(response);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                throw new Exception(string.Format("get clusters failed: status code {0}", response.StatusCode));
            }
            var clusters = new List<Cluster>();
            foreach (var val in JSONArray.Parse(response.Content))
            {
                var cluster = new Cluster();
                var o = val.Obj;
                cluster.Id = o.GetString("id");
                cluster.Name = o.GetString("name");
                cluster.Group = o.GetString("group");
                // A missing start_ts or end_ts reads as "0" and yields 0; a value int.Parse cannot
                // read throws and fails the whole list.
                cluster.UnixTimestampStart = int.Parse(o.GetStringOrDefault("start_ts", "0"));
                cluster.UnixTimestampEnd = int.Parse(o.GetStringOrDefault("end_ts", "0"));
                clusters.Add(cluster);
            }
            return clusters;
        }
        /// <summary>
        /// Sends a GET to the cluster's armageddon route and reports only whether the reply was 200
        /// OK.
        /// </summary>
        public bool Armageddon(string clusterId)
        {
            if (log.IsInfoEnabled)
            {
                log.InfoFormat("wipe the cluster data in the db for cluster {0}", clusterId);
            }
            RestClient c = PrepareClient();
            var request = PrepareRequest("/id/" + SanitizeId(clusterId) + "/armageddon", Method.GET);
            var response = c.Execute(request);
            BackOffSleepIfNecessary(response);
            return response.StatusCode == HttpStatusCode.OK;
        }
        /// <summary>
        /// Account-based variant of DeleteCharacter: the account id goes in the path and no session
        /// id is passed to PrepareRequest.
        /// </summary>
        public bool DeleteCharacterByAccount(string accountId, string clusterId, string characterId)
        {
            if (log.IsInfoEnabled)
            {
                log.InfoFormat("delete character for cluster {0} with char id {1}", clusterId, characterId);
            }
            RestClient c = PrepareClient();
            var request = PrepareRequest("/id/" + SanitizeId(clusterId) + "/acc/" + SanitizeId(accountId) + "/deleteCharacter/" + SanitizeId(characterId), Method.GET);
            var response = c.Execute(request);
            BackOffSleepIfNecessary(response);
            return response.StatusCode == HttpStatusCode.OK;
        }
        /// <summary>
        /// Returns true only for 200 OK; any other status gives false without an exception.
        /// </summary>
        public bool DeleteCharacter(string sessionId, string clusterId, string characterId)
        {
            if (log.IsInfoEnabled)
            {
                log.InfoFormat("delete character for cluster {0} with char id {1}", clusterId, characterId);
            }
            RestClient c = PrepareClient();
            var request = PrepareRequest("/id/" + SanitizeId(clusterId) + "/deleteCharacter/" + SanitizeId(characterId), Method.GET, sessionId);
            var response = c.Execute(request);
            BackOffSleepIfNecessary(response);
            return response.StatusCode == HttpStatusCode.OK;
        }

        public bool SetNotificationOnServerOpenForCharacter(string sessionId, string clusterId, string characterId, bool active)
        {
            if (log.IsInfoEnabled)
            {
                log.InfoFormat("set notification on server open {2} for cluster {0} with char id {1}", clusterId, characterId, active);
            }
            RestClient c = PrepareClient();
            // active becomes the last path segment, 1 for true and 0 for false.
            var request = PrepareRequest("/id/" + SanitizeId(clusterId) + "/setNotificationOnOpen/" + SanitizeId(characterId) + "/" + (active ? "1" : "0"), Method.POST, sessionId);
            var response = c.Execute(request);
            BackOffSleepIfNecessary(response);
            return response.StatusCode == HttpStatusCode.OK;
        }

        public bool MarkTutorialPlayedForCharacter(string clusterId, string characterId, bool played)
        {
            if (log.IsInfoEnabled)
            {
                log.InfoFormat("mark tutorial played {2} for cluster {0} with char id {1}", clusterId, characterId, played);
            }
            RestClient c = PrepareClient();
            // played picks the route: true posts to setCharacterTutorialPlayed, false to
            // unsetCharacterTutorialPlayed, and both are followed by the character id.
            var request = PrepareRequest("/id/" + SanitizeId(clusterId) + "/" + (played ? "set" : "unset") + "CharacterTutorialPlayed/" + SanitizeId(characterId), Method.POST);
            var response = c.Execute(request);
            BackOffSleepIfNecessary(response);
            return response.StatusCode == HttpStatusCode.OK;
        }

        public string CreateCharacter(string sessionId, string clusterId, CharacterCreation info)
        {
            if (log.IsInfoEnabled)
            {
                log.InfoFormat("create character for cluster {0} with name {1}", clusterId, info.Name);
            }
            RestClient c = PrepareClient();
            var request = PrepareRequest("/id/" + SanitizeId(clusterId) + "/createCharacter", Method.POST, sessionId);
            // The flags travel as the strings 1 and 0, matching how ExtractCharacterFromJsonObject
            // reads the same fields back.
            request.AddBody(new Dictionary<string, string>{
                {"name", info.Name },
                {"is_friendly", info.IsFriendly ? "1" : "0" },
                {"is_looking_for_clan", info.IsLookingForClan ? "1" : "0"},
            });
            var response = c.Execute(request);
            BackOffSleepIfNecessary(response);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                throw new Exception(string.Format("create cluster characters failed: status code {0}", response.StatusCode));
            }
            // Returns the new character's id from the reply object, or null when the reply has no
            // id.
            return JSONObject.Parse(response.Content).GetStringOrDefault("id", null);
        }

        /// <summary>
        /// Account-based variant of GetCharacters; both throw on a non-OK status and map each array
        /// element through ExtractCharacterFromJsonObject.
        /// </summary>
        public List<Character> GetCharactersByAccountId(string accountId, string clusterId)
        {
            if (log.IsInfoEnabled)
            {
                log.InfoFormat("get characters for cluster {0}", clusterId);
            }
            RestClient c = PrepareClient();
            var request = PrepareRequest("/id/" + SanitizeId(clusterId) + "/acc/" + SanitizeId(accountId) + "/listCharacters", Method.GET);
            var response = c.Execute(request);
            BackOffSleepIfNecessary(response);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                throw new Exception(string.Format("get cluster characters failed: status code {0}", response.StatusCode));
            }
            var chars = new List<Character>();
            foreach (var val in JSONArray.Parse(response.Content))
            {
                chars.Add(ExtractCharacterFromJsonObject(val.Obj));
            }
            return chars;
        }

        /// <summary>
        /// Maps one character object. id and current_server_id are read with GetString, and every
        /// other field with a default. Each flag is true only when its field is the string 1, so a
        /// missing field or 0 gives false. A missing name gives ???, a missing entity_uid gives 0,
        /// and a missing payload gives null.
        /// </summary>
        private Character ExtractCharacterFromJsonObject(JSONObject o)
        {
            return new Character
            {
                Id = o.GetString("id"),
                Name = o.GetStringOrDefault("name", "???"),
                CurrentServerId = o.GetString("current_server_id"),
                EntityUniqueId = o.GetLongFromStrOrDefault("entity_uid", 0),
                IsFriendly = o.GetStringOrDefault("is_friendly", null) == "1",
                IsLookingForClan = o.GetStringOrDefault("is_looking_for_clan", null) == "1",
                IsNotificationOnOpen = o.GetStringOrDefault("is_notification_on_open", null) == "1",
                Payload = o.GetStringOrDefault("payload", null),
                HasPlayedTutorial = o.GetStringOrDefault("has_played_tutorial", null) == "1"
            };
        }

        /// <summary>
        /// An empty JSON array yields an empty list rather than null; a non-OK status throws.
        /// </summary>
        public List<Character> GetCharacters(string sessionId, string clusterId)
        {
            if (log.IsInfoEnabled)
            {
                log.InfoFormat("get characters for cluster {0}", clusterId);
            }
            RestClient c = PrepareClient();
            var request = PrepareRequest("/id/" + SanitizeId(clusterId) + "/listCharacters", Method.GET, sessionId);
            var response = c.Execute(request);
            BackOffSleepIfNecessary(response);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                throw new Exception(string.Format("get cluster characters failed: status code {0}", response.StatusCode));
            }
            var chars = new List<Character>();
            foreach (var val in JSONArray.Parse(response.Content))
            {
                chars.Add(ExtractCharacterFromJsonObject(val.Obj));
            }
            return chars;
        }

        public string GetCharacterName(string clusterId, long entityUid)
        {
            if (log.IsInfoEnabled)
            {
                log.InfoFormat("get character name for char uid {0} in cluster {1}", entityUid, clusterId);
            }
            RestClient c = PrepareClient();
            // The numeric uid is turned into text with ToString and URL-encoded, rather than
            // passed through SanitizeId.
            var request = PrepareRequest("/id/" + SanitizeId(clusterId) + "/getCharacterName/" + StringUtil.UrlEncode(entityUid.ToString()), Method.GET);
            var response = c.Execute(request);
            BackOffSleepIfNecessary(response);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                throw new Exception(string.Format("get cluster character name failed: status code {0}", response.StatusCode));
            }
            if (response.Content != null)
            {
                // Strips leading and trailing double and single quotes, so a body of "abc" becomes
                // abc; a null body gives ???.
                return response.Content.Trim(new char[] { '"', '\'' });
            }
            return "???";
        }

        /// <summary>
        /// Fetches a single character object and maps it with the same rules as the list calls;
        /// throws on a non-OK status.
        /// </summary>
        public Character GetCharacter(string clusterId, string characterId)
        {
            if (log.IsInfoEnabled)
            {
                log.InfoFormat("get character details for char {0} in cluster {1}", characterId, clusterId);
            }
            RestClient c = PrepareClient();
            var request = PrepareRequest("/id/" + SanitizeId(clusterId) + "/getCharacter/" + SanitizeId(characterId), Method.GET);
            var response = c.Execute(request);
            BackOffSleepIfNecessary(response);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                throw new Exception(string.Format("get cluster characters failed: status code {0}", response.StatusCode));
            }
            JSONObject o = JSONObject.Parse(response.Content);
            return ExtractCharacterFromJsonObject(o);
        }

        /// <summary>
        /// release is sent as 1 or 0 in the path. The payload, server id, uid and clan id go in the
        /// body as strings. Returns true only on 200 OK.
        /// </summary>
        public bool SetCharacter(string clusterId, string characterId, string payload, string currentServerId, long entityUid, bool release, int clanId)
        {
            if (log.IsInfoEnabled)
            {
                log.InfoFormat("set character details for char {0} in cluster {1}", characterId, clusterId);
            }
            RestClient c = PrepareClient();
            var request = PrepareRequest("/id/" + SanitizeId(clusterId) + "/setCharacter/" + SanitizeId(characterId) + "/release/" + (release ? 1 : 0), Method.POST);
            request.AddBody(new Dictionary<string, string>{
                {"payload", payload},
                {"current_server_id", currentServerId},
                {"entity_uid", entityUid.ToString()},
                {"clan_id", clanId.ToString()},
            });
            var response = c.Execute(request);
            BackOffSleepIfNecessary(response);
            return response.StatusCode == HttpStatusCode.OK;
        }

        /// <summary>
        /// Asks for a new record of the given type. Without unique, the route ends at the type;
        /// with it, a /uniq/ segment is added, and both parts are encoded with
        /// StringUtil.UrlEncode. Null and empty unique are treated alike. Throws on a non-OK
        /// status.
        /// </summary>
        public Data CreateData(string clusterId, string type, string unique = null)
        {
            if (log.IsInfoEnabled)
            {
                log.InfoFormat("create data");
            }
            RestClient c = PrepareClient();
            RestRequest request = null;
            if (string.IsNullOrEmpty(unique))
            {
                request = PrepareRequest("/id/" + SanitizeId(clusterId) + "/data/type/" + StringUtil.UrlEncode(type), RestSharp.Method.GET);
            }
            else
            {
                request = PrepareRequest("/id/" + SanitizeId(clusterId) + "/data/type/" + StringUtil.UrlEncode(type) + "/uniq/" + StringUtil.UrlEncode(unique), RestSharp.Method.GET);
            }
            var response = c.Execute(request);
            BackOffSleepIfNecessary(response);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                throw new Exception(string.Format("create data failed: status code {0}", response.StatusCode));
            }
            JSONObject o = JSONObject.Parse(response.Content);
            // id and version are JSON numbers cast to int, so 3.7 would become 3. Payload and
            // Unique stay unset on the returned Data.
            return new Data
            {
                Id = (int)o.GetValue("id").Number,
                Version = (int)o.GetValue("version").Number,
                Type = type,
            };
        }

        /// <summary>
        /// Here type goes through SanitizeId rather than UrlEncode, and id is appended as a plain
        /// integer. Payload comes from the data field and Unique from the unique field, both null
        /// when absent.
        /// </summary>
        public Data GetData(string clusterId, string type, int id)
        {
            RestClient c = PrepareClient();
            var request = PrepareRequest("/id/" + SanitizeId(clusterId) + "/data/type/" + SanitizeId(type) + "/id/" + id, Method.GET);
            var response = c.Execute(request);
            BackOffSleepIfNecessary(response);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                throw new Exception(string.Format("get data failed: status code {0}", response.StatusCode));
            }
            JSONObject o = JSONObject.Parse(response.Content);
            return new Data
            {
                Id = (int)o.GetValue("id").Number,
                Version = (int)o.GetValue("version").Number,
                Type = type,
                Payload = o.GetStringOrDefault("data", null),
                Unique = o.GetStringOrDefault("unique", null)
            };
        }

        /// <summary>
        /// The id segment comes from the id argument and the version segment from data.Version;
        /// data.Id is not read, and the version is not re-fetched here.
        /// </summary>
        public bool DeleteData(string clusterId, string type, int id, Data data)
        {
            if (log.IsInfoEnabled)
            {
                log.InfoFormat("delete data");
            }
            RestClient c = PrepareClient();
            var request = PrepareRequest("/id/" + SanitizeId(clusterId) + "/data/type/" + SanitizeId(type) + "/id/" + id + "/ver/" + data.Version, Method.DELETE);
            var response = c.Execute(request);
            BackOffSleepIfNecessary(response);
            return response.StatusCode == HttpStatusCode.OK;
        }
        
        /// <summary>
        /// Posts data.Payload as the data field, addressed by the id argument and data.Version;
        /// returns true only on 200 OK.
        /// </summary>
        public bool SetData(string clusterId, string type, int id, Data data)
        {
            if (log.IsInfoEnabled)
            {
                log.InfoFormat("set data");
            }
            RestClient c = PrepareClient();
            var request = PrepareRequest("/id/" + SanitizeId(clusterId) + "/data/type/" + SanitizeId(type) + "/id/" + id + "/ver/" + data.Version, Method.POST);
            request.AddBody(new Dictionary<string, string>
            {
                {"data", data.Payload},
            });
            var response = c.Execute(request);
            BackOffSleepIfNecessary(response);
            return response.StatusCode == HttpStatusCode.OK;
        }

        /// <summary>
        /// type and uniq are appended as plain numbers. The value is formatted with the invariant
        /// culture, so 1.5 is sent as 1.5 and not as 1,5 under a comma-decimal locale.
        /// </summary>
        public bool SetDataNumber(string clusterId, int type, long uniq, float val)
        {
            if (log.IsInfoEnabled)
            {
                log.InfoFormat("set data number in cluster {0} type {1} uniq {2}", clusterId, type, uniq);
            }
            RestClient c = PrepareClient();
            var request = PrepareRequest("/id/" + SanitizeId(clusterId) + "/dataNumber/type/" + type + "/uniq/" + uniq, Method.POST);
            request.AddBody(new Dictionary<string, string>
            {
                {"number", val.ToString(CultureInfo.InvariantCulture)},
            });
            var response = c.Execute(request);
            BackOffSleepIfNecessary(response);
            return response.StatusCode == HttpStatusCode.OK;
        }

        /// <summary>
        /// offset is assigned on every path. It is 0, with a null result, whenever the status is
        /// not OK or the body cannot be parsed. Otherwise both values are read from the reply, and
        /// number is cast to float.
        /// </summary>
        public float? GetDataNumberWithOffset(string clusterId, int type, long uniq, out int offset)
        {
            if (log.IsInfoEnabled)
            {
                log.InfoFormat("get data number with offset in cluster {0} type {1} uniq {2}", clusterId, type, uniq);
            }
            RestClient c = PrepareClient();
            var request = PrepareRequest("/id/" + SanitizeId(clusterId) + "/dataNumber/type/" + type + "/uniq/" + uniq + "/offset", Method.GET);
            var response = c.Execute(request);
            BackOffSleepIfNecessary(response);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                offset = 0;
                return null;
            }
            try
            {
                JSONObject o = JSONObject.Parse(response.Content);
                offset = (int)o.GetNumber("offset");
                return (float)o.GetNumber("number");
            }
            catch (Exception)
            {
                offset = 0;
                return null;
            }
        }

        /// <summary>
        /// Returns null rather than throwing on a non-OK status or an unreadable body, so a null
        /// result does not tell those cases apart.
        /// </summary>
        public float? GetDataNumber(string clusterId, int type, long uniq)
        {
            if (log.IsInfoEnabled)
            {
                log.InfoFormat("get data number in cluster {0} type {1} uniq {2}", clusterId, type, uniq);
            }
            RestClient c = PrepareClient();
            var request = PrepareRequest("/id/" + SanitizeId(clusterId) + "/dataNumber/type/" + type + "/uniq/" + uniq, Method.GET);
            var response = c.Execute(request);
            BackOffSleepIfNecessary(response);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                return null;
            }
            try
            {
                return (float)JSONObject.Parse(response.Content).GetNumber("number");
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Sends a PATCH carrying the increment, formatted with the invariant culture. uuid is
        /// added to the body only when it is non-empty. Both 200 OK and 202 Accepted count as
        /// success.
        /// </summary>
        public bool IncDataNumber(string clusterId, int type, long uniq, float incVal, string uuid = null)
        {
            if (log.IsInfoEnabled)
            {
                log.InfoFormat("set data number in cluster {0} type {1} uniq {2}", clusterId, type, uniq);
            }
            RestClient c = PrepareClient();
            var request = PrepareRequest("/id/" + SanitizeId(clusterId) + "/dataNumber/type/" + type + "/uniq/" + uniq, Method.PATCH);
            if (string.IsNullOrEmpty(uuid))
            {
                request.AddBody(new Dictionary<string, string>
                {
                    {"number", incVal.ToString(CultureInfo.InvariantCulture)},
                });
            }
            else
            {
                request.AddBody(new Dictionary<string, string>
                {
                    {"number", incVal.ToString(CultureInfo.InvariantCulture)},
                    {"uuid", uuid},
                });
            }
            var response = c.Execute(request);
            BackOffSleepIfNecessary(response);
            return response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.Accepted;
        }

        /// <summary>
        /// offset and count are sent as path segments. Unlike the other list calls, every failure
        /// is logged and turned into a null return instead of propagating, including the exception
        /// thrown inside the try for a non-OK status.
        /// </summary>
        public List<NumberEntry> GetDataNumberListDesc(string clusterId, int type, int offset, int count)
        {
            if (log.IsInfoEnabled)
            {
                log.InfoFormat("get data number list for cluster {0} type {1}", clusterId, type);
            }
            try
            {
                RestClient c = PrepareClient();
                var request = PrepareRequest("/id/" + SanitizeId(clusterId) + "/dataNumber/type/" + type + "/offset/" + offset + "/count/" + count, Method.GET);
                var response = c.Execute(request);
                BackOffSleepIfNecessary(response);
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    throw new Exception(string.Format("get cluster characters failed: status code {0}", response.StatusCode));
                }
                var entries = new List<NumberEntry>();
                foreach (var val in JSONArray.Parse(response.Content))
                {
                    var entry = new NumberEntry();
                    var o = val.Obj;
                    entry.Position = (int)o.GetNumber("pos");
                    // A missing uniq reads as 0.
                    entry.Uniq = o.GetLongFromStrOrDefault("uniq", 0);
                    entry.Number = (float)o.GetNumber("number");
                    entries.Add(entry);
                }
                return entries;
            }
            catch (Exception ex)
            {
                if (log.IsErrorEnabled)
                {
                    log.Error(ex.Message, ex);
                }
                return null;
            }
        }

        /// <summary>
        /// Looks up a uid by character name, with the name URL-encoded; returns null on a non-OK
        /// status or an unparsable body.
        /// </summary>
        public long? GetCharacterUid(string clusterId, string name)
        {
            if (log.IsInfoEnabled)
            {
                log.InfoFormat("get character uid for char name {0} in cluster {1}", name, clusterId);
            }
            RestClient c = PrepareClient();
            var request = PrepareRequest("/id/" + SanitizeId(clusterId) + "/getCharacterUid/" + StringUtil.UrlEncode(name), Method.GET);
            var response = c.Execute(request);
            BackOffSleepIfNecessary(response);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                return null;
            }
            try
            {
                // After quotes are stripped, a body of "-42" parses to -42 in the invariant
                // culture; NumberStyles.Integer also allows surrounding whitespace.
                return long.Parse(response.Content.Trim(new char[] { '"', '\'' }), NumberStyles.Integer | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                if (log.IsWarnEnabled)
                {
                    log.WarnFormat("could not get uid for cahracter {0} in cluster {1}: {2}", name, clusterId, ex.Message);
                }
                return null;
            }
        }

        /// <summary>
        /// Cluster entry from GetClusters; both timestamps are 0 when the reply omits them.
        /// </summary>
        public class Cluster
        {
            public string Id;
            public string Name;
            public string Group;
            public int UnixTimestampStart;
            public int UnixTimestampEnd;
        }
        /// <summary>
        /// Character as mapped by ExtractCharacterFromJsonObject; Name is ??? and EntityUniqueId is
        /// 0 when the reply omits them.
        /// </summary>
        public class Character
        {
            public string Id;
            public string Name;
            public string CurrentServerId;
            public string Payload;
            public long EntityUniqueId;
            public bool IsFriendly;
            public bool IsLookingForClan;
            public bool HasPlayedTutorial;
            public bool IsNotificationOnOpen;
        }
        /// <summary>
        /// Input to CreateCharacter; the two flags are sent as 1 or 0.
        /// </summary>
        public class CharacterCreation
        {
            public string Name;
            public bool IsFriendly;
            public bool IsLookingForClan;

        }
        /// <summary>
        /// Versioned record. CreateData and GetData both fill Id and Version, while only GetData
        /// fills Payload and Unique.
        /// </summary>
        public class Data
        {
            public int Id;
            public int Version;
            public string Type;
            public string Payload;
            public string Unique;
            public string Name;
        }
        /// <summary>
        /// One ranked row from GetDataNumberListDesc; Position is read from the pos field.
        /// </summary>
        public class NumberEntry
        {
            public int Position;
            public long Uniq;
            public float Number;
        }
    }
}
