using System;
using System.Net;
using System.Net.Http;

namespace AllaVel.Core.Support
{
    /// <summary>
    /// Process-wide network switches set from the app's settings.
    /// </summary>
    public static class NetworkOptions
    {
        /// <summary>
        /// Whether download connections go through the system proxy. The transports read it for
        /// every request and rebuild their clients when it changes.
        /// </summary>
        public static bool UseSystemProxy { get; set; } = true;

        /// <summary>
        /// The proxy the drive and feed API clients are built with: the system proxy while
        /// UseSystemProxy is on, a direct connection otherwise (asked on every request).
        /// </summary>
        public static IWebProxy Proxy { get; } = new SwitchedProxy();

        private sealed class SwitchedProxy : IWebProxy
        {
            public ICredentials Credentials
            {
                get => HttpClient.DefaultProxy.Credentials;
                set => HttpClient.DefaultProxy.Credentials = value;
            }

            public Uri GetProxy(Uri destination) => HttpClient.DefaultProxy.GetProxy(destination);

            public bool IsBypassed(Uri host) => !UseSystemProxy || HttpClient.DefaultProxy.IsBypassed(host);
        }
    }
}
