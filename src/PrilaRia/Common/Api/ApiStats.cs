/*
 * Keeps a process-wide count of REST requests in flight. TrackRequestWithPromise adds one to the
 * count, and registers an Always callback on the promise that subtracts it again. It also
 * registers a Fail callback that logs the request's full URL.
 */
using Promises;
using RestSharp;
using UnityEngine;

namespace PrilaRia.Common.Api
{
    public static class ApiStats
    {
        private static volatile int runningRequests;

        public static int RunningRequests
        {
            get { return runningRequests; }
        }

        public static void StartRequest(string url)
        {
            runningRequests++;
        }

        public static void FinishRequest()
        {
            runningRequests--;
        }

        public static void TrackRequestWithPromise(RestClient client, RestRequest request, Promise result)
        {
            // The URL is built once, before tracking starts, so the failure callback can capture
            // it for the log.
            string url = client.BuildUri(request).ToString();
            StartRequest(url);

            result.Always(() => FinishRequest());
            result.Fail(() => Debug.LogError("request failed: " + url));
        }
    }
}
