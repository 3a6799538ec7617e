/*
 * Wraps ApiServersSync.GetServers in a deferred. The blocking call runs on a new thread, and its
 * result or failure is passed to UKUnityThread.Run, which settles the deferred.
 */
namespace PrilaRia.Common.Api {
  using Promises;
  using System.Collections.Generic;

  // Proxy class for some of the ApiServersSync functions to implement function signatures used in the game's code.
  public class ApiServers {
    ApiServersSync api;

    public ApiServers(string url, string apiKey) {
      // Init runs in the constructor, so it comes before any Run call that GetServers makes.
      UKUnityThread.Init();
      this.api = new ApiServersSync(url, apiKey);
    }

    public Deferred<List<ApiServersSync.Server>> GetServers() {
      var deferred = new Deferred<List<ApiServersSync.Server>>();
      var t = new System.Threading.Thread(() => {
        try {
          var res = this.api.GetServers();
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
