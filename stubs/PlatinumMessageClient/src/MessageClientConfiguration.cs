// Stands in for the vendor's telemetry SDK: the client's settings.
using System.Net;

namespace Torritix.Pla.P1.MessageClient
{
    public class MessageClientConfiguration
    {
        public string ApiKey { get; set; }

        public string SecretKey { get; set; }

        public string ApplicationVersion { get; set; }

        public int Timeout { get; set; }

        public string WebSvcEndPoint { get; set; }

        public ProxySettings UserProxy { get; set; }

        public string FolderPath { get; set; }
    }

    public class ProxySettings
    {
        public WebProxy Proxy { get; set; }
    }
}
