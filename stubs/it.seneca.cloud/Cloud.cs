// Stand-in for the maker's cloud client it.seneca.cloud.
// Device setup request, kept to by stubs/CloudServer:
//   POST {server}/api/device/setup  with JSON  {"username": "...", "password": "...", "imei": "..."}
//   answer: JSON ResponseDeviceSetup, {"success": true, "data": {"app_uuid", "code", "uuid",
//   "config": {"servers": [{"type": "WEB"|"MQTT", "name", "port", "username", "password"}]}}}
//   or {"success": false, "errors": "message"}
using it.seneca.cloud.Responses;
using Newtonsoft.Json;
using System.Net;
using System.Text;

namespace it.seneca.cloud
{
    public class Cloud
    {
        private readonly string server;
        private string username;
        private string password;

        public Cloud(string server)
        {
            this.server = server.TrimEnd('/');
        }

        public Cloud Setup(string username, string password, string server)
        {
            return new Cloud(server) { username = username, password = password };
        }

        public ResponseDeviceSetup DeviceSetup(string imei)
        {
            var request = JsonConvert.SerializeObject(new { username, password, imei });
            using (var web = new WebClient { Encoding = Encoding.UTF8 })
            {
                web.Headers[HttpRequestHeader.ContentType] = "application/json";
                return JsonConvert.DeserializeObject<ResponseDeviceSetup>(web.UploadString(server + "/api/device/setup", request));
            }
        }
    }
}

namespace it.seneca.cloud.Responses
{
    public class ResponseDeviceSetup
    {
        public bool success;
        public object errors;
        public DeviceData data;
    }

    public class DeviceData
    {
        public string app_uuid;
        public string code;
        public string uuid;
        public DeviceConfig config;
    }

    public class DeviceConfig
    {
        public ServerConfig[] servers;

        public ServerConfig WEB()
        {
            return Find("WEB");
        }

        public ServerConfig MQTT()
        {
            return Find("MQTT");
        }

        private ServerConfig Find(string type)
        {
            foreach (var server in servers)
                if (server.type == type)
                    return server;
            return null;
        }
    }

    public class ServerConfig
    {
        public string type;
        public string name;
        public int port;
        public string username;
        public string password;
    }
}
