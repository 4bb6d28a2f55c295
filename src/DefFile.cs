/*
 * Holds one device's connection settings, read once from a cloud device-setup response, and checks
 * the typed activation code against them. MkCard substitutes these values into the card template
 * after Verify has passed.
 */
using it.seneca.cloud.Responses;
using System;

namespace My3SCD
{
    class DefFile
    {
        public string Name { get; private set; }
        public int HttpPort { get; private set; }
        public string HttpServer { get; private set; }
        public string HttpPath { get; private set; }
        public string Username { get; private set; }
        public string Password { get; private set; }
        public int MqttPort { get; private set; }
        public string MqttServer { get; private set; }

        public string Code { get; private set; }
        public string IMEI { get; private set; }

        public DefFile(ResponseDeviceSetup setup)
        {
            var httpconfig = setup.data.config.WEB();
            var mqttconfig = setup.data.config.MQTT();

            Name = setup.data.app_uuid;

            Code = setup.data.code;
            IMEI = setup.data.uuid;

            Username = mqttconfig.username;
            Password = mqttconfig.password;

            HttpPort = httpconfig.port;
            HttpServer = httpconfig.name;
            // The HTTP path joins the app id with the MQTT username: Name "abc" and Username "u1"
            // give "api/v1/program/abc/u1".
            HttpPath = string.Format("api/v1/program/{0}/{1}", Name, Username);

            MqttPort = mqttconfig.port;
            MqttServer = mqttconfig.name;
        }

        public bool Verify(string code)
        {
            // The expected code is the last five characters of IMEI, a dash and Code, compared
            // case-insensitively. IMEI "123456789012345" with Code "AB7" gives "12345-ab7". An
            // IMEI shorter than five characters makes Substring throw.
            var token = string.Format("{0}-{1}", IMEI.Substring(IMEI.Length - 5), Code).ToLower();
            return token == code.ToLower();
        }
    }
}
