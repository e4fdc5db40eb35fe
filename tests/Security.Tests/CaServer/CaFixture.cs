using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;

namespace Security.Tests.CaServer
{
    // the CA stand-in (stubs/CaServer) started once, in this process, on a free loopback port
    public sealed class CaFixture : IDisposable
    {
        /// <summary>
        /// Started once per test class that uses it as a class fixture; disposing it stops the app.
        /// </summary>
        public readonly WebApplication App;
        public readonly Uri Url;

        public CaFixture()
        {
            // Port 0 lets the system pick a free port, so App.Urls is read only after Start has
            // bound it.
            App = global::CaServer.Program.Start(new[] { "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning" });
            // The trailing slash matters because tests build service addresses by appending to
            // this string, as in Url + "services/tsp/".
            Url = new Uri(App.Urls.First() + "/");
        }

        // an address on this machine where nothing listens
        public static string NoServerUrl()
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            // The port is released before this returns, so nothing listens on it once the listener
            // stops.
            free.Stop();
            return "http://127.0.0.1:" + port;
        }

        public void Dispose()
        {
            App.StopAsync().GetAwaiter().GetResult();
        }
    }
}
