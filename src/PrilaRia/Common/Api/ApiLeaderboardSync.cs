/*
 * Blocking leaderboard reads. The cluster id, the page and either a window (offset, count) or one
 * unique id are placed in the path of a GET. The response passes through BackOffSleepIfNecessary,
 * and the JSON is mapped into NumberEntry objects. Both methods log and swallow every exception
 * and return null, so callers see null instead of an error.
 */
namespace PrilaRia.Common.Api {
  using log4net;
  using System.Collections.Generic;
  using Boomlagoon.JSON;
  using RestSharp;

  /**
   * Communicate with the web. Sync / blocking
   */
  public class ApiLeaderboardSync : AbstractApi, IApiLeaderboardSync {
    private static readonly ILog log = LogManager.GetLogger(typeof(ApiLeaderboardSync));

    public ApiLeaderboardSync(string url) : base(url, null) {
    }

    public class NumberEntry {
      /// <summary>
      /// The offset of this entry
      /// </summary>
      public int Position;
      /// <summary>
      /// The name that achieved this score.
      /// </summary>
      public string Name;
      /// <summary>
      /// The score.
      /// </summary>
      public float Number;
    }

    public List<NumberEntry> GetListDesc(string clusterId, int page, int offset, int count) {
      if (log.IsInfoEnabled) {
        log.InfoFormat("get leaderboard for cluster {0} page {1}", clusterId, page);
      }
      try {
        RestClient client = this.PrepareClient();
        RestRequest req = this.PrepareRequest("/id/" + this.SanitizeId(clusterId) + "/page/" + page + "/offset/" + offset + "/count/" + count, RestSharp.Method.GET);
        var response = client.Execute(req);
        // Runs before the status check, so it sees every response, failed ones included.
        BackOffSleepIfNecessary(response);
        if (response.StatusCode != System.Net.HttpStatusCode.OK) {
          throw new System.Exception(string.Format("get leaderboard failed: status code {0}",
                                                    response.StatusCode));
        }
        var res = new List<NumberEntry>();

        // The body must be a JSON array of objects. For each object, "offset" and "number" are
        // read as numbers and cast, so 3.0 becomes position 3 and a fractional offset is truncated
        // toward zero. A missing name is shown as "???".
        var json = JSONArray.Parse(response.Content);
        foreach (var it in json) {
          var cur = new NumberEntry();
          var obj = it.Obj;
          cur.Position = (int)obj.GetNumber("offset");
          cur.Name = obj.GetStringOrDefault("name", "???");
          cur.Number = (float)obj.GetNumber("number");

          res.Add(cur);
        }
        return res;
      } catch (System.Exception e) {
        if (log.IsErrorEnabled) {
          log.Error(e.Message, e);
        }
        // The same null comes back for transport errors, a non-OK status and parse failures alike.
        return null;
      }
    }

    public NumberEntry GetOne(string clusterId, int page, long uniq) {
      if (log.IsInfoEnabled) {
        log.InfoFormat("get leaderboard for cluster {0} page {1} one {2}",
                       clusterId, page, uniq);
      }
      try {
        RestClient client = this.PrepareClient();
        // The unique id is turned into its decimal text and sanitized the same way as the cluster
        // id before it enters the path.
        RestRequest req = this.PrepareRequest("/id/" + this.SanitizeId(clusterId) + "/page/" + page + "/uniq/" + this.SanitizeId(uniq.ToString()), RestSharp.Method.GET);
        var response = client.Execute(req);
        BackOffSleepIfNecessary(response);
        if (response.StatusCode != System.Net.HttpStatusCode.OK) {
          throw new System.Exception(string.Format("get leaderboard failed: status code {0}",
                                                    response.StatusCode));
        }
        // Expects a single object, not an array, with the same fields and defaults as one entry
        // from GetListDesc.
        var obj = JSONObject.Parse(response.Content);
        return new NumberEntry {
          Position = (int)obj.GetNumber("offset"),
          Name = obj.GetStringOrDefault("name", "???"),
          Number = (float)obj.GetNumber("number"),
        };
      } catch (System.Exception e) {
        if (log.IsErrorEnabled) {
          log.Error(e.Message, e);
        }
        return null;
      }
    }
  }
}
