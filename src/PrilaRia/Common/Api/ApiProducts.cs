/*
 * Promise-based client for session-bound product and account calls. Each method builds a client
 * and request through the AbstractApi helpers with the session id and registers them with ApiStats
 * together with the deferred. It then starts the request asynchronously and returns the deferred
 * at once. The response callback reads the body and resolves, or logs and rejects when reading
 * throws. Methods differ only in path and in how the body is used: ignored, a JSON array of
 * products or names, a quoted token, or an "ok" flag.
 */
namespace PrilaRia.Common.Api {
  using log4net;
  using Boomlagoon.JSON;
  using System.Collections.Generic;
  using System.Globalization;

  public class ApiProducts : AbstractApi {
    private static readonly ILog log = LogManager.GetLogger(typeof(ApiProducts));
    /// <summary>
    /// Data holder filled by GetProducts; each of its bools comes from a numeric field being
    /// greater than zero.
    /// </summary>
    public class Product {
      public string Id;
      public string Name;
      public string Type;
      public float Amount;
      public string Sprite;
      public string Description;
      public bool IsActive;
      public bool IsPossibleToActive;
      public bool IsInTrade;
      public bool IsPossibleToTrade;
      public string CustomizeGroup;
    }

    public ApiProducts(string url) : base(url, null) {
    }

    /// <summary>
    /// itemId is appended to the path. The callback resolves on any response, so resolution does
    /// not depend on what the server answered.
    /// </summary>
    public Promises.Deferred ToggleActive(string sessionId, string itemId) {
      Promises.Deferred d = new Promises.Deferred();
      RestSharp.RestClient c = this.PrepareClient();
      RestSharp.RestRequest req = this.PrepareRequest("/toggle_active/" + itemId, RestSharp.Method.GET, sessionId);
      PrilaRia.Common.Api.ApiStats.TrackRequestWithPromise(c, req, d);
      RestSharp.RestClientExtensions.ExecuteAsync(
          c, req, (response) => {
            try {
              d.Resolve();
            } catch (System.Exception e) {
              if (log.IsErrorEnabled) {
                log.Error("failed to toggle product", e);
              }
              d.Reject();
            }
          });
      return d;
    }

    public Promises.Deferred<List<Product>> GetProducts(string sessionId) {
      Promises.Deferred<List<Product>> d = new Promises.Deferred<List<Product>>();
      RestSharp.RestClient c = this.PrepareClient();
      RestSharp.RestRequest req = this.PrepareRequest("/products", RestSharp.Method.GET, sessionId);
      PrilaRia.Common.Api.ApiStats.TrackRequestWithPromise(c, req, d);
      RestSharp.RestClientExtensions.ExecuteAsync(c, req, (response) => {
            try {
              // A null parse result leaves the list empty and still resolves; any other result
              // must be an array of objects.
              var content = JSONArray.Parse(response.Content);
              var res = new List<Product>();
              if (null != content) {
                foreach (var it in content) {
                  // A numeric field that fails to parse throws and rejects the whole request, not
                  // just that entry. Floats use the invariant culture, so "2.5" parses the same on
                  // every locale. IsInTrade is true when locked_amount is above zero, so "0.5"
                  // gives true and "0" gives false. The three integer flags follow the same
                  // greater-than-zero rule.
                  res.Add(new Product {
                    Id = it.Obj.GetString("id"),
                    Name = it.Obj.GetString("name"),
                    Description = it.Obj.GetString("description"),
                    Amount = float.Parse(it.Obj.GetString("amount"), CultureInfo.InvariantCulture),
                    IsInTrade = float.Parse(it.Obj.GetString("locked_amount"), CultureInfo.InvariantCulture) > 0,
                    Sprite = it.Obj.GetString("icon_url"),
                    Type = it.Obj.GetString("type"),
                    CustomizeGroup = it.Obj.GetString("customize_group"),
                    IsActive = int.Parse(it.Obj.GetString("active"), CultureInfo.InvariantCulture) > 0,
                    IsPossibleToActive = int.Parse(it.Obj.GetString("can_activate"), CultureInfo.InvariantCulture) > 0,
                    IsPossibleToTrade = int.Parse(it.Obj.GetString("can_trade"), CultureInfo.InvariantCulture) > 0,
                  });
                }
              }
              d.Resolve(res);
            } catch (System.Exception e) {
              if (log.IsErrorEnabled) {
                log.Error("failed to list products", e);
              }
              d.Reject();
            }
          });
      return d;
    }

    public Promises.Deferred<string> GetToken(string sessionId) {
      Promises.Deferred<string> d = new Promises.Deferred<string>();
      RestSharp.RestClient c = this.PrepareClient();
      RestSharp.RestRequest req = this.PrepareRequest("/token", RestSharp.Method.GET, sessionId);
      PrilaRia.Common.Api.ApiStats.TrackRequestWithPromise(c, req, d);
      RestSharp.RestClientExtensions.ExecuteAsync(
          c, req, (response) => {
            try {
              string content = response.Content;
              // A null body resolves with null. Otherwise surrounding quotes are stripped, so
              // "\"abc\"" resolves as abc.
              d.Resolve(null != content ? content.Trim('"') : content);
            } catch (System.Exception e) {
              if (log.IsErrorEnabled) {
                log.Error("failed to get token", e);
              }
              d.Reject();
            }
          });
      return d;
    }

    public Promises.Deferred UnToken(string sessionId) {
      Promises.Deferred d = new Promises.Deferred();
      RestSharp.RestClient c = this.PrepareClient();
      RestSharp.RestRequest req = this.PrepareRequest("/untoken", RestSharp.Method.GET, sessionId);
      PrilaRia.Common.Api.ApiStats.TrackRequestWithPromise(c, req, d);
      RestSharp.RestClientExtensions.ExecuteAsync(
          c, req, (response) => {
            try {
              // Like ToggleActive, this resolves on any response regardless of its content.
              d.Resolve();
            } catch (System.Exception e) {
              if (log.IsErrorEnabled) {
                log.Error("failed to untoken", e);
              }
              d.Reject();
            }
          });
      return d;
    }

    public Promises.Deferred<List<string>> GetFeatures(string sessionId) {
      Promises.Deferred<List<string>> d = new Promises.Deferred<List<string>>();
      RestSharp.RestClient c = this.PrepareClient();
      RestSharp.RestRequest req = this.PrepareRequest("/features", RestSharp.Method.GET, sessionId);
      PrilaRia.Common.Api.ApiStats.TrackRequestWithPromise(c, req, d);
      RestSharp.RestClientExtensions.ExecuteAsync(c, req, (response) => {
            try {
              // Elements are read through Str, so the array is expected to hold strings; a null
              // parse result resolves with an empty list.
              var content = JSONArray.Parse(response.Content);
              var res = new List<string>();
              if (null != content) {
                foreach (var it in content) {
                  res.Add(it.Str);
                }
              }
              d.Resolve(res);
            } catch (System.Exception e) {
              if (log.IsErrorEnabled) {
                log.Error("failed to list features", e);
              }
              d.Reject();
            }
          });
      return d;
    }

    public Promises.Deferred<bool> IsAccountConnected(string sessionId) {
      Promises.Deferred<bool> d = new Promises.Deferred<bool>();
      RestSharp.RestClient c = this.PrepareClient();
      RestSharp.RestRequest req = this.PrepareRequest("/connected", RestSharp.Method.GET, sessionId);
      PrilaRia.Common.Api.ApiStats.TrackRequestWithPromise(c, req, d);
      RestSharp.RestClientExtensions.ExecuteAsync(
          c, req, (response) => {
            try {
              string content = response.Content;
              // Only "ok" after quote stripping counts as connected, and the comparison is
              // case-sensitive. "OK" or a null body resolve with false instead of rejecting.
              d.Resolve(content != null ? content.Trim('"') == "ok" : false);
            } catch (System.Exception e) {
              if (log.IsErrorEnabled) {
                log.Error("failed to check for connection", e);
              }
              d.Reject();
            }
          });
      return d;
    }
  }
}
