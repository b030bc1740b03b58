using System;

namespace Torritix.Obviria.Update
{
    /// <summary>
    /// A proxy handed in by an API caller or chosen by the proxy selector.
    /// </summary>
    public class ProxyInfo
    {
        public Uri Address { get; set; }

        public ProxyCredential Credential { get; set; }
    }

    public class ProxyCredential
    {
        public string UserName { get; set; }

        public string Password { get; set; }

        public string Domain { get; set; }
    }
}
