/*
 * Binds a probe to port 0 so the OS picks a free loopback port, writes that port into config.dat,
 * then starts the cloud server on it with accounts.json.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace My3SCD
{
    // Starts stubs/CloudServer in the test process and points config.dat at it before Settings is first read.
    static class CloudStandIn
    {
        private static readonly Lazy<HttpListener> server = new Lazy<HttpListener>(() =>
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            // Stopping the probe releases the port for the server to bind.
            probe.Stop();
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "config.dat"), string.Format("URL Remote Production Server=http://127.0.0.1:{0}\r\n", port));
            return CloudServer.Server.Start(port, Path.Combine(AppContext.BaseDirectory, "accounts.json"));
        });

        public static void Start()
        {
            // Reading Value runs the initializer once; later calls reuse the same listener.
            _ = server.Value;
        }
    }
}
