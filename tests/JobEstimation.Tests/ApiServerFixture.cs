using System;
using System.IO;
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
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}/";
            _server = new ApiServer(Path.Combine(Path.GetDirectoryName(typeof(ApiServer).Assembly.Location), "seed.json"));
            _server.Start(Url);
        }

        public string Url { get; }

        public void Dispose() => _server.Stop();
    }

    [CollectionDefinition("api")]
    public class ApiCollection : ICollectionFixture<ApiServerFixture> { }
}
