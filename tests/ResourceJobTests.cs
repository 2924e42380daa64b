/*
 * These tests start rf-license beside product resources in a fresh server folder and judge the
 * outcome from console output and the GetLicenseStatus, IsAuthorized and LoadProtectedPayload
 * exports. Legacy products carry only product, licence and version lines. Protected products also
 * name the RFP2 format, a payload file and a protected version, and WithShield seals a loader for
 * that payload. Mismatches come from changing the protected version or the product the loader is
 * sealed for. By default the licensing host never answers, so a product with its key stays
 * pending.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace DrabeVia.License.Tests
{
    /// <summary>
    /// rf-license started in the FXServer stand-in as a server owner runs it, with product
    /// resources beside it.
    /// </summary>
    public class ResourceJobTests
    {
        private const string Legacy = "rf_product 'demo'\nrf_requires_license 'yes'\nversion '1.0.0'\n";

        /// <summary>
        /// version is fixed at 1.0.0 while protectedVersion fills rf_protected_version, so any
        /// other argument makes the two disagree.
        /// </summary>
        private static string Protected(string protectedVersion) =>
            "rf_product 'shield'\nrf_requires_license 'yes'\nversion '1.0.0'\nrf_protection_format 'RFP2'\n" +
            "rf_protected_payload 'loader.rfp'\nrf_protected_version '" + protectedVersion + "'\n";

        /// <summary>
        /// The loader is always sealed as version 1.0.0; sealedFor names the product it is bound
        /// to, so a value other than shield yields a loader for another product.
        /// </summary>
        private static TestServer WithShield(string protectedVersion = "1.0.0", string sealedFor = "shield")
        {
            var server = new TestServer();
            server.Seal(server.AddResource("shield", Protected(protectedVersion)), "loader.rfp", "RFP2", sealedFor, "1.0.0");
            return server;
        }

        [Fact]
        public void StartupScanFindsStartedProductsAndReusesTheInstallationId()
        {
            using var server = new TestServer();
            server.AddResource("demo", Legacy);
            // No key convar is set, so demo is denied at once; this first run also creates
            // installation.id.
            server.Start("ensure demo", "ensure rf-license");
            server.WaitFor("demo denied: Missing server convar: set rf_license_demo");
            string idFile = Path.Combine(server.Folder, "resources", "rf-license", "installation.id");
            string installationId = File.ReadAllText(idFile);
            string identity = server.Output.Split('\n').Single(line => line.Contains("Server identity: "));

            // Start disposes the first server and clears the output but keeps the folder, so this
            // run must print the same identity and leave installation.id unchanged.
            server.Start("ensure demo", "ensure rf-license");
            server.WaitFor("demo denied: Missing server convar");
            Assert.Contains(identity, server.Output);
            Assert.Equal(installationId, File.ReadAllText(idFile));
        }

        [Fact]
        public void LegacyProductIsPendingWithItsKeyAndDeniedWithout()
        {
            using var server = new TestServer();
            server.AddResource("demo", Legacy);
            // other reuses the legacy manifest with only its product name changed, so the key
            // convar is the sole difference from demo.
            server.AddResource("other", Legacy.Replace("demo", "other"));
            server.Start("set rf_license_demo RFGA-TEST", "ensure rf-license", "ensure demo", "ensure other");
            // With its key present and the licensing host never answering, demo cannot leave
            // pending.
            Assert.Contains("\"status\":\"pending\"", server.Status("demo"));
            Assert.Contains("\"protectionFormat\":\"RFP1\"", server.Status("demo"));
            Assert.Contains("Missing server convar: set rf_license_other", server.Status("other"));
        }

        [Fact]
        public void ProtectedResourceCallingTheLegacyExportIsDeniedAndStopped()
        {
            using var server = WithShield();
            server.Start("set rf_license_shield RFGA-TEST", "ensure rf-license", "ensure shield");
            // Calling the legacy export for a product that declares RFP2 counts as misuse; the
            // stop happens after the call returns, so WaitFor polls for it.
            server.Server.CallExport("rf-license", "RequestAuthorization", "shield", "shield", "1.0.0");
            Assert.Contains("attempted to use the legacy authorization export", server.Status("shield"));
            server.WaitFor("Stopping resource shield");
        }

        [Fact]
        public void ProtectedProductWithAgreeingVersionsIsPending()
        {
            using var server = WithShield();
            server.Start("set rf_license_shield RFGA-TEST", "ensure rf-license", "ensure shield");
            string status = server.Status("shield");
            Assert.Contains("\"status\":\"pending\"", status);
            // metadataValidated is true only when the manifest versions agree and the sealed
            // loader belongs to shield.
            Assert.Contains("\"protectionFormat\":\"RFP2\",\"metadataValidated\":true", status);
        }

        [Theory]
        [InlineData("1.0.1", "shield", "Version metadata was modified")]
        [InlineData("1.0.0", "other", "The authenticated primary payload was rejected")]
        public void ChangedMetadataOrForeignLoaderIsDeniedAndStopped(string protectedVersion, string sealedFor, string message)
        {
            using var server = WithShield(protectedVersion, sealedFor);
            server.Start("set rf_license_shield RFGA-TEST", "ensure rf-license", "ensure shield");
            Assert.Contains(message, server.Status("shield"));
            server.WaitFor("Stopping resource shield");
        }

        [Fact]
        public void ExportsRefuseWhileNotAuthorized()
        {
            using var server = WithShield();
            server.Start("set rf_license_shield RFGA-TEST", "ensure rf-license", "ensure shield");
            // A product that never asked for authorization is reported as unknown rather than
            // causing an error.
            Assert.Contains("\"status\":\"unknown\"", server.Status("never-requested"));
            Assert.False((bool)server.Server.CallExport("rf-license", "IsAuthorized", "shield"));
            // While shield is pending the payload export returns an empty string and logs the
            // block instead of the loader text.
            Assert.Equal("", server.Server.CallExport("rf-license", "LoadProtectedPayload", "shield", "shield", "loader.rfp"));
            server.WaitFor("Blocked protected payload for shield: the product is not authorized.");
        }

        [Fact]
        public void StoppingOneResourceRemovesItFromTheProduct()
        {
            using var server = new TestServer();
            // Both bundles declare product demo, so their resources are counted under that one
            // product.
            server.AddResource("bundle-a", Legacy);
            server.AddResource("bundle-b", Legacy);
            server.Start("ensure rf-license", "ensure bundle-a", "ensure bundle-b");
            Assert.Contains("\"protectedResources\":2", server.Status("demo"));
            // Stopping one resource leaves the product in place with a lower count.
            server.Server.Execute("stop bundle-b");
            Assert.Contains("\"protectedResources\":1", server.Status("demo"));
        }
    }
}
