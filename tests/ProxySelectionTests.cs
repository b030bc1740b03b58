/*
 * Checks which proxy ProxySelector.GetAutoSelectedWebProxy returns for one target URL, from an
 * API-given ProxyInfo or from the custom proxy settings. The TestData field gives each test its
 * own TORRITIX_DATA folder, and Dispose removes it.
 */
using System;
using System.Net;
using Torritix.Obviria.ServiceShell.Proxy;
using Torritix.Obviria.Update;
using Torritix.Obviria.UserSettings.Configuration;
using Xunit;

namespace Torritix.Tests
{
    public class ProxySelectionTests : IDisposable
    {
        private static readonly Uri Target = new Uri("http://updates.test/catalog");
        private readonly TestData _data = new TestData();

        public void Dispose() => _data.Dispose();

        [Fact]
        public void ApiProxyWinsOverSettings()
        {
            Settings.General.CustomProxySettings.Server = "custom.test";
            // The ProxyInfo address wins over the custom server set above, and since it carries no
            // credential, none is attached.
            var proxy = ProxySelector.GetAutoSelectedWebProxy(Target, new ProxyInfo { Address = new Uri("http://api.test:81") });
            Assert.Equal(new Uri("http://api.test:81"), proxy.Address);
            Assert.Null(proxy.Credentials);
        }

        [Fact]
        public void CustomServerTakesPortAndDomainCredentials()
        {
            var custom = Settings.General.CustomProxySettings;
            custom.Server = "custom.test";
            custom.Port = 3128;
            custom.UseAuthentication = true;
            custom.ProxyAuthentication = new ProxyAuthentication { UserName = "ann", Password = "pw", Domain = "CORP" };
            var proxy = ProxySelector.GetAutoSelectedWebProxy(Target);
            // Server and Port combine into one URI, which comes back with a trailing slash.
            Assert.Equal(new Uri("http://custom.test:3128/"), proxy.Address);
            var credential = (NetworkCredential)proxy.Credentials;
            Assert.Equal(@"CORP\ann", credential.UserName);
            Assert.Equal("pw", credential.Password);
        }

        [Fact]
        public void CredentialWithoutUserAttachesNone()
        {
            // A credential with a password and domain but no user name gives a proxy with no
            // credentials at all.
            var proxy = ProxySelector.GetAutoSelectedWebProxy(Target, new ProxyInfo
            {
                Address = new Uri("http://api.test"),
                Credential = new ProxyCredential { Password = "pw", Domain = "CORP" }
            });
            Assert.Null(proxy.Credentials);
        }

        [Fact]
        public void DefaultProxyWithoutDesktopGivesNone()
        {
            // With UseDefaultProxy set, the custom Server is not used as a fallback, and here the
            // result is null.
            Settings.General.CustomProxySettings.UseDefaultProxy = true;
            Settings.General.CustomProxySettings.Server = "custom.test";
            Assert.Null(ProxySelector.GetAutoSelectedWebProxy(Target));
        }

        [Fact]
        public void NothingConfiguredGivesNone()
        {
            // With no ProxyInfo and untouched settings, no proxy is returned.
            Assert.Null(ProxySelector.GetAutoSelectedWebProxy(Target));
        }
    }
}
