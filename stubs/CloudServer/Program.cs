// Stand-in for the vendor cloud: answers the device-setup request of the cloud client stand-in
// (stubs/it.seneca.cloud/Cloud.cs describes it) from the accounts in accounts.json beside it.
// Usage: dotnet run --project stubs/CloudServer [port]   (default port 8085, on 127.0.0.1)
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace CloudServer
{
    public static class Server
    {
        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 8085;
            Start(port, Path.Combine(AppContext.BaseDirectory, "accounts.json"));
            Console.WriteLine("Cloud stand-in on http://127.0.0.1:{0}/", port);
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }

        public static HttpListener Start(int port, string accountsFile)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            listener.Start();
            listener.BeginGetContext(Serve, (listener, accountsFile));
            return listener;
        }

        private static void Serve(IAsyncResult result)
        {
            var (listener, accountsFile) = ((HttpListener, string))result.AsyncState;
            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(result);
            }
            catch (Exception)
            {
                return; // listener stopped
            }
            listener.BeginGetContext(Serve, (listener, accountsFile));

            using (context.Response)
            {
                if (context.Request.HttpMethod != "POST" || context.Request.Url.AbsolutePath != "/api/device/setup")
                {
                    context.Response.StatusCode = 404;
                    return;
                }
                JsonNode request;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    request = JsonNode.Parse(reader.ReadToEnd());
                var accounts = JsonNode.Parse(File.ReadAllText(accountsFile)).AsArray();
                var body = Encoding.UTF8.GetBytes(DeviceSetup(accounts, (string)request["username"], (string)request["password"], (string)request["imei"]).ToJsonString());
                context.Response.KeepAlive = false; // one request a connection, so that no client reuses a closed one
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(body, 0, body.Length);
            }
        }

        private static JsonObject DeviceSetup(JsonArray accounts, string username, string password, string imei)
        {
            var account = accounts.FirstOrDefault(a => (string)a["username"] == username && (string)a["password"] == password);
            if (account == null)
                return new JsonObject { ["success"] = false, ["errors"] = "Invalid username or password" };

            var device = account["devices"].AsArray().FirstOrDefault(d => (string)d["uuid"] == imei);
            if (device == null)
                return new JsonObject { ["success"] = false, ["errors"] = string.Format("Device {0} not found for this account", imei) };

            return new JsonObject { ["success"] = true, ["data"] = device.DeepClone() };
        }
    }
}
