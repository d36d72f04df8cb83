using System;
using System.Configuration;
using System.Reflection;
using System.Net;
using System.Net.Sockets;
using JobEstimationApi;
using Xunit;

namespace JobEstimation.Tests
{
    /// <summary>
    /// Runs the stand-in API server in-process on a free loopback port, seeded from its seed.json.
    /// </summary>
    public class ApiServerFixture : IDisposable
    {
        public const string AdminEmail = "admin@example.com";   // role Administrator
        public const string UserEmail = "estimator@example.com"; // role Estimator only

        private readonly ApiServer _server;

        public ApiServerFixture()
        {
            Url = FreeLoopbackUrl();
            _server = new ApiServer(ApiServer.SeedBeside);
            _server.Start(Url);
            // The program reads ApiEndpoint from its settings, and the test host's own settings have
            // none: add it to the configuration that Mono keeps for the process.
            var system = typeof(ConfigurationManager).GetProperty("ConfigurationSystem", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var config = (Configuration)system.GetType().GetProperty("Configuration", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(system);
            config.AppSettings.Settings.Add("ApiEndpoint", Url);
        }

        public string Url { get; }

        /// <summary>
        /// An http prefix on a loopback port that is free now.
        /// </summary>
        public static string FreeLoopbackUrl()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return $"http://127.0.0.1:{port}/";
        }

        public void Dispose() => _server.Stop();
    }

    [CollectionDefinition("api")]
    public class ApiCollection : ICollectionFixture<ApiServerFixture> { }
}
