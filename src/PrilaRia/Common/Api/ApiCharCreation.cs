/*
 * Offers the character-creation checks of ApiCharCreationSync as promises. Each method starts a
 * new thread for the blocking call and settles its Deferred only inside callbacks passed to
 * UKUnityThread.Run. Any exception, whether from the call or while resolving, ends as a rejection
 * that carries no detail.
 */
using System;
using System.Threading;
using Promises;

namespace PrilaRia.Common.Api
{
	public class ApiCharCreation
	{
		private ApiCharCreationSync api;

		public ApiCharCreation(string url)
		{
			// Init runs before any worker thread can reach UKUnityThread.Run.
			UKUnityThread.Init();
			this.api = new ApiCharCreationSync(url);
		}

        public Promise<int> Limit(string sessionId, string serverId)
        {
            var d = new Deferred<int>();
            new Thread(() =>
            {
                try
                {
					// A reply body that is not an integer makes Limit throw here, which rejects
					// the promise.
					var result = this.api.Limit(sessionId, serverId);
                    UKUnityThread.Run(() =>
                    {
                        try
                        {
						d.Resolve(result);
                        }
                        catch (Exception)
                        {
                            d.Reject();
                        }
                    });
                }
                catch (Exception)
                {
                    UKUnityThread.Run(() =>
                    {
                        d.Reject();
                    });
                }
            }).Start();
            return d;
        }

        /// <summary>
        /// Same pattern as Limit; any reply body other than true resolves with false rather than
        /// rejecting.
        /// </summary>
        public Promise<bool> Can(string sessionId, string serverId, string name)
        {
            var d = new Deferred<bool>();
            new Thread(() =>
                {
                    try
                    {
					var result = this.api.Can(sessionId, serverId, name);
                        UKUnityThread.Run(() =>
                            {
                                try
						{
							d.Resolve(result);
						}
                                catch (Exception)
						{
							d.Reject();
						}
                            });
					}
					catch (Exception)
					{
						UKUnityThread.Run(() =>
							{
								d.Reject();
							});
					}
				}).Start();
			return d;
		}
	}
}
