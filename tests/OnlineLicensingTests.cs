/*
 * Each test runs the demo product's activation end to end. It builds a server folder with one
 * legacy-manifest resource, points the licensing host at a chosen local port, starts the server
 * with a key convar, and waits for the printed denial. Program.Serve listens on that port and
 * hands each request line to a callback. The refusal test records those lines and inspects the
 * cache and exports. The signature test swaps in a freshly generated key set, and the unreachable
 * test points at a port where nothing listens.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace DrabeVia.License.Tests
{
    /// <summary>
    /// Activation through the resource's Lua HTTP bridge against the licensing stand-in.
    /// </summary>
    public class OnlineLicensingTests
    {
        /// <summary>
        /// Manifest lines for a product that requires a licence but declares no protection format;
        /// ResourceJobTests shows the same lines reported as RFP1.
        /// </summary>
        private const string Legacy = "rf_product 'demo'\nrf_requires_license 'yes'\nversion '1.0.0'\n";

        private static TestServer WithDemo()
        {
            var server = new TestServer();
            server.AddResource("demo", Legacy);
            return server;
        }

        [Fact]
        public void RefusalFromTheLicensingApiDeniesAndBlanksTheCache()
        {
            using var server = WithDemo();
            var requests = new List<string>();
            int port = TestServer.FreePort();
            // The list is locked inside the callback because Serve may invoke it on a thread other
            // than the test's.
            using var api = Program.Serve(port, line => { lock (requests) { requests.Add(line); } });
            TestServer.SendLicensingTo(port);
            server.Start("set rf_license_demo RFGA-TEST", "ensure demo", "ensure rf-license");
            server.WaitFor("demo denied: The licence key for demo was refused by the licensing service.");

            // Single fails the test unless exactly one line holds the identity; the text after ":
            // " is kept and a trailing period dropped.
            string identity = server.Output.Split('\n').Single(line => line.Contains("Server identity: ")).Split(": ")[1].TrimEnd('.');
            string request = requests.Single();
            // The activation line must carry the product, its manifest version and the
            // installation identity printed above.
            Assert.StartsWith("/api/v1/licenses/activate demo 1.0.0 installation " + identity, request);
            // The request id at the end must be exactly 32 lowercase hex digits.
            Assert.Matches("request [0-9a-f]{32}$", request);
            // After a refusal the cache file still exists but holds nothing.
            Assert.Equal("", File.ReadAllText(Path.Combine(server.Folder, "resources", "rf-license", "cache-demo.json")));
            Assert.False((bool)server.Server.CallExport("rf-license", "IsAuthorized", "demo"));
        }

        [Fact]
        public void AnswerSignedWithAnotherKeyFailsVerification()
        {
            using var server = WithDemo();
            string otherKeys = Path.Combine(server.Folder, "other-keys");
            // keygen must exit with 0 after writing a new key set into otherKeys.
            Assert.Equal(0, Program.Main(new[] { "keygen", otherKeys }));
            // This overrides the stubs/keys value set by the TestServer constructor, and Serve is
            // started only afterwards.
            Environment.SetEnvironmentVariable("RF_LICENSE_KEYS", otherKeys);
            int port = TestServer.FreePort();
            using var api = Program.Serve(port, line => { });
            TestServer.SendLicensingTo(port);
            server.Start("set rf_license_demo RFGA-TEST", "ensure rf-license", "ensure demo");
            server.WaitFor("demo denied: The licensing response failed cryptographic verification.");
        }

        [Fact]
        public void UnreachableApiWithoutOfflineGraceIsDeniedAtOnce()
        {
            using var server = WithDemo();
            // FreePort's listener is already stopped, so connections to this port are refused
            // instead of hanging like those to Silent.
            TestServer.SendLicensingTo(TestServer.FreePort());
            var clock = Stopwatch.StartNew();
            server.Start("set rf_license_demo RFGA-TEST", "ensure rf-license", "ensure demo");
            server.WaitFor("demo denied: RF licensing could not be reached and no valid offline grace token is available.");
            // The ten-second bound checks that the denial follows the failed connection rather
            // than a long wait.
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(10));
        }
    }
}
