using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Promises;
using Xunit;

/// <summary>
/// Starts the backend stand-in (stubs/Backend, built beside the tests) once for all Api tests, as a
/// child process on a free 127.0.0.1 port, and stops it when they are done.
/// </summary>
public sealed class BackendFixture : IDisposable
{
    public const string Key = "test-key";
    public readonly string Url;
    readonly Process process;
    readonly HttpClient http = new HttpClient();

    public BackendFixture()
    {
        process = StartStandIn("backend", "http://127.0.0.1:", out string port, "Backend.dll", "--port", "0", "--api-key", Key);
        Url = "http://127.0.0.1:" + port;
    }

    /// <summary>
    /// Starts a stand-in built beside the tests (its DLL and arguments) as a child process and waits
    /// for the first output line that holds marker; found is the rest of that line.
    /// </summary>
    internal static Process StartStandIn(string name, string marker, out string found, params string[] args)
    {
        var dir = AppContext.BaseDirectory;
        var info = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        info.ArgumentList.Add(Path.Combine(dir, args[0]));
        for (int i = 1; i < args.Length; i++) info.ArgumentList.Add(args[i]);
        var line = new TaskCompletionSource<string>();
        var process = new Process { StartInfo = info, EnableRaisingEvents = true };
        process.OutputDataReceived += (_, e) =>
        {
            var i = e.Data?.IndexOf(marker) ?? -1;
            if (i >= 0) line.TrySetResult(e.Data.Substring(i + marker.Length).Trim());
        };
        process.Exited += (_, e) => line.TrySetException(new Exception(name + " stand-in exited with " + process.ExitCode));
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        if (!line.Task.Wait(TimeSpan.FromSeconds(60))) throw new TimeoutException(name + " stand-in did not start");
        found = line.Task.Result;
        return process;
    }

    public void Dispose()
    {
        if (!process.HasExited) process.Kill(true);
        process.Dispose();
    }

    /// <summary>POSTs to a route of the stand-in (test-only routes under /test/, or /signup) and returns the body.</summary>
    public string Post(string path, string json = "")
    {
        return http.PostAsync(Url + path, new StringContent(json, Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;
    }

    /// <summary>A new account's session id.</summary>
    public string Session(string user)
    {
        return Post("/signup/" + user, "{\"password\":\"secret1\"}").Trim('"');
    }

    public string AccountField(string user, string field)
    {
        return JsonDocument.Parse(http.GetStringAsync(Url + "/test/account/" + user).Result).RootElement.GetProperty(field).ToString();
    }

    /// <summary>
    /// Waits for the promise while pumping UKUnityThread as the game's main thread does; asserts it
    /// resolved (or rejected) and returns the value and the thread its Done callback ran on.
    /// </summary>
    public static (T Value, int Thread) Await<T>(Promise<T> p, bool resolves = true)
    {
        T value = default;
        int thread = 0;
        var done = new ManualResetEventSlim();
        p.Done(v => { value = v; thread = Environment.CurrentManagedThreadId; });
        p.Always(() => done.Set());
        var end = DateTime.UtcNow.AddSeconds(30);
        while (!done.Wait(5))
        {
            UKUnityThread.Update();
            Assert.True(DateTime.UtcNow < end, "promise not settled");
        }
        Assert.Equal(resolves, p.IsResolved);
        return (value, thread);
    }

    public static T Value<T>(Promise<T> p)
    {
        return Await(p).Value;
    }
}

[CollectionDefinition("backend")]
public class BackendCollection : ICollectionFixture<BackendFixture>
{
}
