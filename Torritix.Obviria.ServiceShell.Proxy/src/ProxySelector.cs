using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using Torritix.Obviria.FrameworkCore;
using Torritix.Obviria.Logger;
using Torritix.Obviria.Update;
using Torritix.Obviria.UserSettings.Configuration;

namespace Torritix.Obviria.ServiceShell.Proxy
{
    public class ProxySelector
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof (ProxySelector));

        /// <summary>
        /// Automatically select the proxy to be used, using below algorithm:
        ///     1. If ProxyInfo is not null use the API information because this has highest priority
        ///     2. If "UseDefaultProxy" is true, attempt to detect the Windows default proxy
        ///     3. If Server address is defined, use the custom proxy
        /// </summary>
        /// <returns>Null if no proxy needs to be used, otherwise ProxyInfo</returns>
        public static ProxyInfo AutoSelectProxy(Uri uri, ProxyInfo proxyInfo)
        {
            if (proxyInfo != null)
            {
                Logger.Info("Using proxy information from API");
                return proxyInfo;
            }

            // When this flag is set, every path in this block returns, so the custom server below
            // is only reached with the flag off.
            if (Settings.General.CustomProxySettings.UseDefaultProxy)
            {
                Logger.Info("Getting default proxy...");
                var processes = new Process[0];
                try
                {
                    // No explorer process is taken as no interactive user, and the search stops
                    // here without falling back to the custom server.
                    processes = Process.GetProcessesByName("explorer");
                    var process = processes.FirstOrDefault();
                    if (process == null)
                    {
                        Logger.Debug("Explorer.exe is not running or no user is logged on to system, bypassing proxy");
                        return null;
                    }

                    // The system proxy is per-user, so it is read under the identity of the first
                    // explorer process found; with several sessions, whichever comes first is
                    // used.
                    using (ImpersonationContext.From(process).Impersonate())
                    {
                        // Find the default web proxy
                        var defaultWebProxyUri = WebRequest.GetSystemWebProxy().GetProxy(uri);
                        // It seems that if no proxy found, it will return the uri we gave above, so compare them
                        if (defaultWebProxyUri.Equals(uri))
                        {
                            Logger.Info("No default proxy available.");
                            return null;
                        }

                        Logger.Info(string.Format("Default proxy [{0}]", defaultWebProxyUri));
                        return new ProxyInfo
                        {
                            Credential = null, // The default proxy configured on user's machine doesn't need authentication
                            Address = defaultWebProxyUri
                        };
                    }
                }
                catch (Exception ex)
                {
                    // Any failure while impersonating or reading the system proxy yields no proxy
                    // rather than trying the custom server.
                    Logger.Debug(ex.ToString());
                    return null;
                }
                finally
                {
                    foreach (var explorer in processes)
                    {
                        explorer.Dispose();
                    }
                }
            }

            if (!string.IsNullOrEmpty(Settings.General.CustomProxySettings.Server))
            {
                Logger.Info("Using custom proxy");

                // Creates the uri from scheme, hostname and port if exist
                var customProxyUriBuilder = new UriBuilder("http", Settings.General.CustomProxySettings.Server);
                // The scheme is always http, even for https targets.
                if (Settings.General.CustomProxySettings.Port != null)
                {
                    customProxyUriBuilder.Port = Settings.General.CustomProxySettings.Port.Value;
                }

                // Populate the credentials if use authentication
                ProxyCredential credentials = null;
                // Login details are read only when authentication is on; otherwise the custom
                // proxy carries no credential.
                if (Settings.General.CustomProxySettings.UseAuthentication)
                {
                    credentials = new ProxyCredential
                    {
                        UserName = Settings.General.CustomProxySettings.ProxyAuthentication.UserName,
                        Password = Settings.General.CustomProxySettings.ProxyAuthentication.Password,
                        Domain = Settings.General.CustomProxySettings.ProxyAuthentication.Domain
                    };
                }

                return new ProxyInfo
                {
                    Credential = credentials,
                    Address = customProxyUriBuilder.Uri
                };
            }

            // Null means a direct connection with no proxy.
            return null;
        }

        /// <summary>
        /// Gets the web proxy to used for network communications.
        /// Priority is ProxyInfoFromApi > DefaultProxy > CustomProxySettings
        /// </summary>
        public static WebProxy GetAutoSelectedWebProxy(Uri uri, ProxyInfo proxyInfo = null)
        {
            WebProxy webProxy = null;
            // The caller's proxyInfo is replaced by the chosen one, which may be null.
            proxyInfo = AutoSelectProxy(uri, proxyInfo);

            // A chosen proxy without an address is treated the same as none.
            if (proxyInfo?.Address != null)
            {
                webProxy = new WebProxy(proxyInfo.Address);
                if (proxyInfo.Credential != null)
                {
                    var loginId = string.Empty;
                    // Compose loginId needs to be in form of domain\username, if username exist
                    if (!string.IsNullOrWhiteSpace(proxyInfo.Credential.Domain) && !string.IsNullOrWhiteSpace(proxyInfo.Credential.UserName))
                    {
                        loginId = string.Format("{0}\\{1}", proxyInfo.Credential.Domain, proxyInfo.Credential.UserName);
                    }
                    else if(!string.IsNullOrWhiteSpace(proxyInfo.Credential.UserName))
                    {
                        loginId = proxyInfo.Credential.UserName;
                    }

                    // Without a user name no credentials are attached, even if a password or
                    // domain was set.
                    if (!string.IsNullOrWhiteSpace(loginId))
                    {
                        webProxy.Credentials = new NetworkCredential(loginId, proxyInfo.Credential.Password);
                    }
                }
            }

            return webProxy;
        }
    }
}
