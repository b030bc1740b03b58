using System.Net;

namespace Torritix.Obviria.UpdateTelemetry.Platinum
{
    /// <summary>
    /// Settings the PlatinumProvider hands on to the message client.
    /// </summary>
    public class PlatinumConfiguration
    {
        public string ApiKey { get; set; }

        public string SecretKey { get; set; }

        public string ApplicationVersion { get; set; }

        /// <summary>
        /// Seconds one send may take.
        /// </summary>
        public int Timeout { get; set; }

        public string WebSvcEndPoint { get; set; }

        /// <summary>
        /// Null to send without a proxy.
        /// </summary>
        public WebProxy UserProxy { get; set; }

        /// <summary>
        /// The folder holding events until they are sent.
        /// </summary>
        public string FolderPath { get; set; }
    }
}
