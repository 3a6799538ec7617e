// Stand-in for the cluster's message broker that the servers' ClusterMessageService reaches: MQTTnet's server on 127.0.0.1.
// Start: dotnet run --project stubs/Broker -- --port 1883  (port 0 picks a free port); prints "broker listening on 127.0.0.1:PORT", stops on Ctrl+C.
using System.Net;
using System.Net.Sockets;
using MQTTnet.Server;

int port = 1883;
for (int i = 0; i + 1 < args.Length; i++)
{
    if (args[i] == "--port") port = int.Parse(args[i + 1]);
}
if (port == 0)
{
    // a free port: the system's pick for a listener that is closed again at once
    var probe = new TcpListener(IPAddress.Loopback, 0);
    probe.Start();
    port = ((IPEndPoint)probe.LocalEndpoint).Port;
    probe.Stop();
}
var options = new MqttServerOptionsBuilder().WithDefaultEndpoint().WithDefaultEndpointBoundIPAddress(IPAddress.Loopback)
    .WithDefaultEndpointBoundIPV6Address(IPAddress.None).WithDefaultEndpointPort(port).Build();
using var server = new MqttServerFactory().CreateMqttServer(options);
await server.StartAsync();
Console.WriteLine("broker listening on 127.0.0.1:" + port);
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
await server.StopAsync();
