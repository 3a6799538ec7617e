using System;
using System.Diagnostics;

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
        process = BackendFixture.StartStandIn("broker", "broker listening on " + Host + ":", out string port, "Broker.dll", "--port", "0");
        Port = int.Parse(port);
    }

    public void Dispose()
    {
        if (!process.HasExited) process.Kill(true);
        process.Dispose();
    }
}
