using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

/// <summary>
/// Starts the message broker stand-in (stubs/Broker, built beside the tests) once for a test class,
/// as a child process on a free 127.0.0.1 port, and stops it when they are done.
/// </summary>
public sealed class BrokerFixture : IDisposable
{
    public const string Host = "127.0.0.1";
    public readonly int Port;
    readonly Process process;

    public BrokerFixture()
    {
        var dir = AppContext.BaseDirectory;
        var info = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        foreach (var a in new[] { Path.Combine(dir, "Broker.dll"), "--port", "0" }) info.ArgumentList.Add(a);
        var port = new TaskCompletionSource<int>();
        process = new Process { StartInfo = info, EnableRaisingEvents = true };
        process.OutputDataReceived += (_, e) =>
        {
            if (e.Data != null && e.Data.StartsWith("broker listening on " + Host + ":")) port.TrySetResult(int.Parse(e.Data.Substring(e.Data.LastIndexOf(':') + 1)));
        };
        process.Exited += (_, e) => port.TrySetException(new Exception("broker stand-in exited with " + process.ExitCode));
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        if (!port.Task.Wait(TimeSpan.FromSeconds(60))) throw new TimeoutException("broker stand-in did not start");
        Port = port.Task.Result;
    }

    public void Dispose()
    {
        if (!process.HasExited) process.Kill(true);
        process.Dispose();
    }
}
