/*
 * Asynchronous front for ApiLeaderboardSync. Each call starts a new thread that makes the blocking
 * request, then hands the outcome to UKUnityThread.Run, which settles the returned deferred. The
 * deferred is returned before the thread finishes.
 */
namespace PrilaRia.Common.Api {
  using Promises;
  using System.Collections.Generic;

  /// <summary>
  /// Communicate with the leaderboard server.
  /// </summary>
  public class ApiLeaderboard {
    ApiLeaderboardSync api;

    public ApiLeaderboard(string url) {
      api = new ApiLeaderboardSync(url);
    }

    public Deferred<ApiLeaderboardSync.NumberEntry> GetOne(string clusterId, int page, long uniq) {
      var deferred = new Deferred<ApiLeaderboardSync.NumberEntry>();
      // ApiLeaderboardSync catches its own errors and returns null, so a failed fetch normally
      // resolves with null here. The reject path runs only when something escapes that call.
      var t = new System.Threading.Thread(() => {
        try {
          var res = api.GetOne(clusterId, page, uniq);
          UKUnityThread.Run(() => {
            try {
              deferred.Resolve(res);
            } catch {
              deferred.Reject();
            }
          });
        } catch {
          UKUnityThread.Run(() => {
            deferred.Reject();
          });
        }
      });
      t.Start();

      return deferred;
    }

    /// <summary>
    /// Same threading pattern as GetOne, and a failure likewise tends to arrive as a null list
    /// instead of as a rejection.
    /// </summary>
    public Deferred<List<ApiLeaderboardSync.NumberEntry>> GetListDesc(string clusterId, int page, int offset, int count) {
      var deferred = new Deferred<List<ApiLeaderboardSync.NumberEntry>>();
      var t = new System.Threading.Thread(() => {
        try {
          var res = api.GetListDesc(clusterId, page, offset, count);
          UKUnityThread.Run(() => {
            try {
              deferred.Resolve(res);
            } catch {
              deferred.Reject();
            }
          });
        } catch {
          UKUnityThread.Run(() => {
            deferred.Reject();
          });
        }
      });
      t.Start();

      return deferred;
    }
  }
}
