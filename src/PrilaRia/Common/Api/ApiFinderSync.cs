/*
 * Blocking client for a clan finder service, scoped by a cluster id that is sanitized before it
 * goes into every path. The read calls issue a GET, throw if the status is not OK, parse the JSON
 * body and map each clan object through Json2Clan into a ClanEntry. The write call sends a
 * ClanEntry back as a keyed body. ClanEntry and ClanListResult carry protobuf-net contracts, so
 * the same values can also be serialized outside this class. Every call runs on the calling thread
 * and waits for the response.
 */
namespace PrilaRia.Common.Api {
  using log4net;
  using Boomlagoon.JSON;
  using ProtoBuf;
  using System.Collections.Generic;
  using System.Linq;

  /**
   * Communicate via finder with the web
   */
  public class ApiFinderSync : AbstractApi {
    private static readonly ILog log = LogManager.GetLogger(typeof(ApiFinderSync));
    public ApiFinderSync(string url, string apiKey) : base(url, apiKey) {
    }

    /// <summary>
    /// Field identity in the protobuf stream comes from the ProtoMember tags, so a tag must keep
    /// its number once data written with it exists.
    /// </summary>
    [ProtoContract]
    public struct ClanEntry {
      [ProtoMember(1)]
      public int ClanId;
      [ProtoMember(2)]
      public string Name;
      [ProtoMember(3)]
      public string MainServerId;
      [ProtoMember(4)]
      public int NumberOfActiveChars;
      [ProtoMember(5)]
      public string Languages;
      [ProtoMember(6)]
      public int PrimeTimeStart;
      [ProtoMember(7)]
      public int PrimeTimeEnd;
      [ProtoMember(8)]
      public bool IsRecruiting;
      [ProtoMember(9)]
      public string Homepage;
      [ProtoMember(10)]
      public string Forum;
      [ProtoMember(11)]
      public string VoiceChat;
      [ProtoMember(12)]
      public string About;
      [ProtoMember(13)]
      public bool IsListed;
      /// <summary>
      /// Holds one of the JOIN_MODE_ constants below; Json2Clan and ClanSet pass it through as a
      /// plain integer without checking its range.
      /// </summary>
      [ProtoMember(14)]
      public int JoinMode;

      public const int JOIN_MODE_CLOSED = 0;
      public const int JOIN_MODE_APPLY = 1;
      public const int JOIN_MODE_JOIN = 2;

      /// <summary>
      /// Languages is one comma-separated string. Adding "de" to an empty value gives "de", and
      /// then adding "en" gives "de, en". A value that HasLanguage already reports is not appended
      /// again. Because this struct method mutates the instance, it has to be called on a variable;
      /// calling it on a copy, such as a list element returned by an indexer, changes only that
      /// copy.
      /// </summary>
      public void AddLanguage(string lang) {
        if (string.IsNullOrEmpty(this.Languages)) {
          this.Languages = lang;
          return;
        }
        if (!this.HasLanguage(lang)) {
          this.Languages = this.Languages + ", " + lang;
        }
      }

      public bool HasLanguage(string lang) {
        // A null Languages reports false for every language instead of throwing.
        return this.Languages != null && this.Languages.Contains(lang);
      }
    }

    [ProtoContract]
    public struct ClanListResult {
      /// <summary>
      /// OverwriteList makes protobuf-net replace an existing List on deserialization instead of
      /// appending to it.
      /// </summary>
      [ProtoMember(1, OverwriteList = true)]
      public List<ClanEntry> List;
      /// <summary>
      /// Filled from the response's "count" field, independently of how many entries List holds.
      /// </summary>
      [ProtoMember(2)]
      public int Total;
    }

    /// <summary>
    /// Numeric and flag fields arrive as strings. Numbers go through int.Parse with "0" when
    /// absent, and flags are true only for "1". A present but non-numeric number throws
    /// FormatException, which propagates out of the calling list or get method. Absent text fields
    /// become "".
    /// </summary>
    private ClanEntry Json2Clan(JSONObject obj) {
      return new ClanEntry
      {
        ClanId = int.Parse(obj.GetStringOrDefault("clan_id", "0")),

        About = obj.GetStringOrDefault("about", ""),
        Forum = obj.GetStringOrDefault("forum", ""),
        Homepage = obj.GetStringOrDefault("homepage", ""),
        IsRecruiting = obj.GetStringOrDefault("is_recruiting", "") == "1",
        IsListed = obj.GetStringOrDefault("is_listed", "") == "1",
        Languages = obj.GetStringOrDefault("languages", ""),
        MainServerId = obj.GetStringOrDefault("main_server_appid", ""),
        Name = obj.GetStringOrDefault("name", ""),
        NumberOfActiveChars = int.Parse(obj.GetStringOrDefault(
                                                  "active_chars", "0")),
        PrimeTimeStart = int.Parse(obj.GetStringOrDefault(
                                                  "prime_time_start", "0")),
        PrimeTimeEnd = int.Parse(obj.GetStringOrDefault(
                                                  "prime_time_end", "0")),
        VoiceChat = obj.GetStringOrDefault("voice_chat", ""),
        JoinMode = int.Parse(obj.GetStringOrDefault("join_mode", "0")),
      };
    }

    /// <summary>
    /// offset and limit are placed in the path as decimal text. A status other than OK throws, and
    /// an entry that fails in Json2Clan makes the whole call throw instead of returning a partial
    /// list.
    /// </summary>
    public ClanListResult ClanList(string clusterId, int offset, int limit) {
      if (log.IsInfoEnabled) {
        log.InfoFormat("finder get clans in cluster {0} off {1} limit {2}",
                       clusterId, offset, limit);
      }
      RestSharp.RestClient client = this.PrepareClient();
      RestSharp.RestRequest req = this.PrepareRequest("/id/" + this.SanitizeId(clusterId) + "/clanFinder/list/offset/" + offset + "/limit/" + limit, RestSharp.Method.GET);
      RestSharp.IRestResponse response = client.Execute(req);
      if (response.StatusCode != System.Net.HttpStatusCode.OK) {
        throw new System.Exception(string.Format(
                                     "clan finder failed: status code {0}",
                                     response.StatusCode));
      }
      var o = JSONObject.Parse(response.Content);
      var res = new ClanListResult {
        List = o.GetArray("list").Select(it => Json2Clan(it.Obj)).ToList(),
        Total = int.Parse(o.GetStringOrDefault("count", "0"))
      };
      return res;
    }

    /// <summary>
    /// Same response handling as ClanList. showClosed is sent as "1" or "0" in the last path
    /// segment, after the server id and the paging values.
    /// </summary>
    public ClanListResult ClanListWithServerAndClosedOption(string clusterId, string myServerId, int offset, int limit, bool showClosed) {
      if (log.IsInfoEnabled) {
        log.InfoFormat("finder get clans in cluster {0} server {1} off {2} limit {3}",
                       clusterId, myServerId, offset, limit);
      }
      RestSharp.RestClient client = this.PrepareClient();
      RestSharp.RestRequest req = this.PrepareRequest("/id/" + this.SanitizeId(clusterId) + "/clanFinder/list/server/" + myServerId + "/offset/" + offset + "/limit/" + limit + "/closed/" + (showClosed ? "1" : "0") , RestSharp.Method.GET);
      RestSharp.IRestResponse response = client.Execute(req);
      if (response.StatusCode != System.Net.HttpStatusCode.OK) {
        throw new System.Exception(string.Format(
                                     "clan finder failed: status code {0}",
                                     response.StatusCode));
      }
      var o = JSONObject.Parse(response.Content);
      var res = new ClanListResult {
        List = o.GetArray("list").Select(it => Json2Clan(it.Obj)).ToList(),
        Total = int.Parse(o.GetStringOrDefault("count", "0"))
      };
      return res;
    }

    /// <summary>
    /// Reads from the internal clanId route and maps the body as one clan object instead of a list.
    /// </summary>
    public ClanEntry ClanGet(string clusterId, int clanId) {
      if (log.IsInfoEnabled) {
        log.InfoFormat("finder get clan in cluster {0} clanid {1}",
                       clusterId, clanId);
      }
      RestSharp.RestClient client = this.PrepareClient();
      RestSharp.RestRequest req = this.PrepareRequest("/id/"+this.SanitizeId(clusterId)+"/clanFinder/internal/clanId/" + clanId, RestSharp.Method.GET);
      RestSharp.IRestResponse response = client.Execute(req);
      if (response.StatusCode != System.Net.HttpStatusCode.OK) {
        throw new System.Exception(string.Format(
                                     "clan finder failed: status code {0}",
                                     response.StatusCode));
      }
      var o = JSONObject.Parse(response.Content);

      return Json2Clan(o);
    }

    /// <summary>
    /// Posts to the same internal route that ClanGet reads. clanId travels only in the path, and
    /// ClanId, MainServerId and NumberOfActiveChars are not put into the body. Flags are written
    /// back as "1"/"0" and numbers as decimal text, which matches what Json2Clan parses. A non-OK
    /// status throws; nothing is returned on success.
    /// </summary>
    public void ClanSet(string clusterId, int clanId, ClanEntry clan) {
      if (log.IsInfoEnabled) {
        log.InfoFormat("finder set clan in cluster {0} clanid {1}",
                       clusterId, clanId);
      }
      RestSharp.RestClient client = this.PrepareClient();
      RestSharp.RestRequest req = this.PrepareRequest("/id/"+this.SanitizeId(clusterId)+"/clanFinder/internal/clanId/" + clanId,
                                                       RestSharp.Method.POST);

      req.AddBody(new Dictionary<string,string>{
        {"name", clan.Name},
        {"languages", clan.Languages},
        {"prime_time_start", clan.PrimeTimeStart.ToString()},
        {"prime_time_end", clan.PrimeTimeEnd.ToString()},
        {"is_recruiting", clan.IsRecruiting ? "1": "0"},
        {"homepage", clan.Homepage },
        {"forum", clan.Forum},
        {"voice_chat", clan.VoiceChat},
        {"about", clan.About},
        {"is_listed", clan.IsListed ? "1" : "0"},
        {"join_mode", clan.JoinMode.ToString()},
      });

      RestSharp.IRestResponse response = client.Execute(req);
      if (response.StatusCode != System.Net.HttpStatusCode.OK) {
        throw new System.Exception(string.Format(
                                     "clan finder failed: status code {0}",
                                     response.StatusCode));
      }
    }
  }
}
