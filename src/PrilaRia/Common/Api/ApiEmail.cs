/*
 * Wraps three session-bound email calls in promises. Each method builds a client and a request
 * through the AbstractApi helpers and registers both with ApiStats together with the deferred. It
 * then fires the request asynchronously and settles the deferred from the response callback. The
 * deferred is returned at once, before any response arrives, so callers attach their handlers to
 * it. Exceptions inside a callback are logged and turned into a rejection instead of escaping the
 * callback.
 */
namespace PrilaRia.Common.Api {
  using log4net;

  public class ApiEmail : AbstractApi {
    private static readonly ILog log = LogManager.GetLogger(typeof(ApiEmail));
    public ApiEmail(string url) : base(url, null) {
    }

    /// <summary>
    /// The setting goes into the path as its decimal text, so 1 gives "/setnewsletter/1". The
    /// callback resolves on any response without inspecting status or content.
    /// </summary>
    public Promises.Deferred SetNewsletter(string sessionId, int setting) {
      Promises.Deferred d = new Promises.Deferred();
      RestSharp.RestClient c = this.PrepareClient();
      RestSharp.RestRequest req = this.PrepareRequest("/setnewsletter/" + setting.ToString(), RestSharp.Method.GET, sessionId);
      PrilaRia.Common.Api.ApiStats.TrackRequestWithPromise(c, req, d);
      RestSharp.RestClientExtensions.ExecuteAsync(
          c, req, (response) => {
            try {
              d.Resolve();
            } catch (System.Exception e) {
              if (log.IsErrorEnabled) {
                log.Error("failed to set newsletter settings", e);
              }
              d.Reject();
            }
          });
      return d;
    }

    public Promises.Deferred SetEmail(string sessionId, string email) {
      Promises.Deferred d = new Promises.Deferred();
      RestSharp.RestClient c = this.PrepareClient();
      RestSharp.RestRequest req = this.PrepareRequest("/setmail", RestSharp.Method.POST,
                                                       sessionId);
      PrilaRia.Common.Api.ApiStats.TrackRequestWithPromise(c, req, d);
      req.AddParameter("email", email);
      // This outer catch covers only exceptions thrown while starting the request; problems with
      // the response are handled inside the callback.
      try {
        RestSharp.RestClientExtensions.ExecuteAsync(c, req, (response) => {
            try {
              // Quotes and surrounding whitespace are stripped and the text is lowercased, so a
              // body of "\"OK\"" becomes "ok" and resolves, and any other text rejects. A null
              // body throws here and is rejected by the catch.
              string ok = response.Content.Trim('"').Trim().ToLower();
              if (ok == "ok") {
                d.Resolve();
              } else {
                d.Reject();
              }
            } catch (System.Exception e) {
              if (log.IsErrorEnabled) {
                log.Error("failed to set mail", e);
              }
              d.Reject();
            }
          });
      } catch (System.Exception e) {
        if (log.IsErrorEnabled) {
          log.Error("failed to set mail", e);
        }
        d.Reject();
      }
      return d;
    }

    public Promises.Deferred<bool> HasEmail(string sessionId) {
      Promises.Deferred<bool> d = new Promises.Deferred<bool>();
      RestSharp.RestClient c = this.PrepareClient();
      RestSharp.RestRequest req = this.PrepareRequest("/hasmail", RestSharp.Method.GET, sessionId);
      PrilaRia.Common.Api.ApiStats.TrackRequestWithPromise(c, req, d);
      RestSharp.RestClientExtensions.ExecuteAsync(c, req, (response) => {
            try {
              // Only a trimmed body of exactly "1" gives true; "0", "true" or an empty body all
              // give false, and a null body throws and rejects.
              bool res = response.Content.Trim() == "1";
              d.Resolve(res);
            } catch (System.Exception e) {
              if (log.IsErrorEnabled) {
                log.Error("failed to has mail", e);
              }
              d.Reject();
            }
          });
      return d;
    }
  }
}
