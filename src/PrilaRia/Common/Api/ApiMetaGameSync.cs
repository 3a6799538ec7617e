/*
 * Blocking client for a metagame service. It builds its own RestSharp clients instead of deriving
 * from AbstractApi, though it still takes the timeout from AbstractApi. Every method creates a
 * fresh client and request and sends the account id in the path. The body is read as a plain,
 * possibly quoted value: an integer, an "OK" flag or a JSON array of names. No method checks the
 * HTTP status, so only the body decides the result.
 */
namespace PrilaRia.Common.Api {
  using log4net;
  using System.Collections.Generic;
  using System.Linq;
  using RestSharp;
  using Boomlagoon.JSON;

  /**
   * Communicate with the upstream metagame service
   */
  public class ApiMetaGameSync {
    private static readonly ILog log = LogManager.GetLogger(typeof(ApiMetaGameSync));
    private string apiKey;
    private string url;

    public ApiMetaGameSync(string url, string apiKey) {
      this.url = url;
      this.apiKey = apiKey;
    }
    /// <summary>
    /// When apiKey is null or empty, the request goes out without the X-Api-Key header. Bodies are
    /// formatted as JSON.
    /// </summary>
    protected RestRequest PrepareRequest(string url, RestSharp.Method method) {
      var req = new RestRequest(url, method);
      if (!string.IsNullOrEmpty(this.apiKey)) {
        req.AddHeader("X-Api-Key", this.apiKey);
      }
      req.RequestFormat = RestSharp.DataFormat.Json;
      return req;
    }
    protected RestSharp.RestClient PrepareClient() {
      return new RestSharp.RestClient(this.url) {
        Timeout = AbstractApi.TimeoutInMs // default timeout 60s
      };
    }
    /// <summary>
    /// The body is stripped of surrounding quotes and parsed, so "\"3600\"" gives 3600. A value too
    /// large for an int is logged and clamped to int.MaxValue. Other parse failures, such as an
    /// empty or non-numeric body, are not caught here and reach the caller.
    /// </summary>
    public int GetPlaytime(string accountId) {
      if (log.IsInfoEnabled) {
        log.InfoFormat("get playtime on {0}?", accountId);
      }
      var client = this.PrepareClient();
      var req = this.PrepareRequest(string.Format("/playtime/{0}", accountId), RestSharp.Method.GET);
      RestSharp.IRestResponse response = client.Execute(req);
      try {
        return int.Parse(response.Content.Trim('"'));
      } catch (System.OverflowException e) {
        if (log.IsErrorEnabled) {
          log.ErrorFormat("playtime too big: {0} / {1}", response.Content, e.Message);
        }
        return int.MaxValue;
      }
    }
    public bool CanUseClanName(string accountId, string clanName) {
      if (log.IsInfoEnabled) {
        log.InfoFormat("can account {0} use clan name {1}", accountId, clanName);
      }
      var client = this.PrepareClient();
      // clanName is escaped as a single path segment before it is placed into the path.
      var req = this.PrepareRequest(string.Format("/canUseClanName/{0}/{1}", accountId, AbstractApi.EscapePathSegment(clanName)), RestSharp.Method.GET);
      RestSharp.IRestResponse response = client.Execute(req);
      try {
        // Only the exact text OK, once quotes are removed, allows the name, and the comparison is
        // case-sensitive. A null body throws, is logged and yields false.
        return response.Content.Trim('"') == "OK";
      } catch (System.Exception e) {
        if (log.IsErrorEnabled) {
          log.ErrorFormat("error parsing ok: {0} / {1}", null != response ? response.Content : null, e.Message);
        }
        return false;
      }
    }
    public List<string> GetActiveChallengeCounters(string accountId) {
      if (log.IsInfoEnabled) {
        log.InfoFormat("get active challenge counters on {0}", accountId);
      }
      var client = this.PrepareClient();
      var req = this.PrepareRequest(string.Format("/challengeCounters/{0}", accountId), RestSharp.Method.GET);
      RestSharp.IRestResponse response = client.Execute(req);
      try {
        // Each element is read through Str, so the body is expected to be a JSON array of strings.
        var counters = JSONArray.Parse(response.Content);
        return counters.Select(it => it.Str).ToList();
      } catch (System.OverflowException e) {
        if (log.IsErrorEnabled) {
          log.ErrorFormat("error parsing challenge counter names: {0} / {1}", response.Content, e.Message);
        }
        return new List<string>();
      }
    }
    public bool IncActiveChallengeCounters(string accountId, string counterName, int inc) {
      if (log.IsInfoEnabled) {
        log.InfoFormat("inc challenge counter {2} for {0}  by {1}", accountId, inc, counterName);
      }
      var client = this.PrepareClient();
      // inc goes into the path as decimal text. True comes back only for an OK body, and a null
      // body throws out of this method.
      var req = this.PrepareRequest(string.Format("/challengeCounters/{0}/{1}/{2}", accountId, counterName, inc), RestSharp.Method.GET);
      RestSharp.IRestResponse response = client.Execute(req);
      return response.Content.Trim('"') == "OK";
    }
    public bool IncPlaytime(string accountId, int playtimeInSec) {
      if (log.IsInfoEnabled) {
        log.InfoFormat("inc playtime for {0}  by {1}?", accountId, playtimeInSec);
      }
      var client = this.PrepareClient();
      // Same OK check as IncActiveChallengeCounters; playtimeInSec is sent in the path as a count
      // of seconds.
      var req = this.PrepareRequest(string.Format("/playtime/{0}/{1}", accountId, playtimeInSec), RestSharp.Method.GET);
      RestSharp.IRestResponse response = client.Execute(req);
      return response.Content.Trim('"') == "OK";
    }
  }
}
