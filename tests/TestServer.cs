/*
 * Builds a disposable server folder under the temp directory and copies the built rf-license files
 * into resources/rf-license. Product resources go under resources/[products], and Server runs them
 * while every printed line is collected. Process-wide environment variables steer the resource:
 * RF_LICENSE_KEYS points at the repository's stubs/keys, and FXSERVER_HTTP_HOSTS maps the
 * licensing host to a local port, by default the shared Silent listener. Start may run repeatedly
 * on one folder, WaitFor polls the collected output, and Dispose stops the server and deletes the
 * folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CitizenFX.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DrabeVia.License.Tests
{
    /// <summary>
    /// A server folder holding rf-license as built and the given product resources, run in the
    /// FXServer stand-in runtime.
    /// </summary>
    internal sealed class TestServer : IDisposable
    {
        /// <summary>
        /// Accepts connections and never answers, so that an activation stays pending.
        /// </summary>
        private static readonly TcpListener Silent = StartSilent();
        /// <summary>
        /// Four levels above the output directory is taken as the repository root, where stubs/keys
        /// lives.
        /// </summary>
        public static readonly string RepoRoot = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
        /// <summary>
        /// Each instance gets its own random folder, so tests never share files.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "rf-license-tests", Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The server's output callback adds lines while Output reads them, so both take this lock.
        /// </summary>
        private readonly List<string> _lines = new List<string>();
        /// <summary>
        /// Stays null until Start; Dispose and Start allow for that.
        /// </summary>
        public Server Server;

        public TestServer()
        {
            // This is reset on every construction, so a key folder chosen by an earlier test does
            // not carry over.
            Environment.SetEnvironmentVariable("RF_LICENSE_KEYS", Path.Combine(RepoRoot, "stubs/keys"));
            SendLicensingTo(((IPEndPoint)Silent.LocalEndpoint).Port);
            string own = Path.Combine(Folder, "resources", "rf-license");
            Directory.CreateDirectory(own);
            foreach (string file in new[] { "rf-license.net.dll", "Newtonsoft.Json.dll", "fxmanifest.lua", "http_bridge.lua" })
            {
                File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(own, file));
            }
        }

        /// <summary>
        /// Binding to port 0 lets the system choose a free port; the listener is stopped before
        /// returning, so the port is free but not reserved.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Sends the licensing API's host to 127.0.0.1:port, as stubs/start.sh does.
        /// </summary>
        public static void SendLicensingTo(int port) =>
            Environment.SetEnvironmentVariable("FXSERVER_HTTP_HOSTS", "drabevia.example=http://127.0.0.1:" + port);

        private static TcpListener StartSilent()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            // The backlog lets up to 100 connections queue; nothing ever accepts or reads them, so
            // clients wait for an answer that never comes.
            listener.Start(100);
            return listener;
        }

        public string Output { get { lock (_lines) { return string.Join("\n", _lines); } } }

        /// <summary>
        /// Adds a resource whose manifest carries the given lines.
        /// </summary>
        public string AddResource(string name, string manifest)
        {
            string path = Path.Combine(Folder, "resources", "[products]", name);
            Directory.CreateDirectory(path);
            // Every manifest begins with fx_version 'cerulean', followed by the given lines.
            File.WriteAllText(Path.Combine(path, "fxmanifest.lua"), "fx_version 'cerulean'\n" + manifest);
            return path;
        }

        /// <summary>
        /// Seals text with the stand-in packaging tool into a resource file.
        /// </summary>
        public void Seal(string resourcePath, string file, string format, string product, string version)
        {
            string plain = Path.Combine(Folder, "plain.lua");
            File.WriteAllText(plain, "print('loader of " + product + "')");
            // plain.lua is overwritten on each call with a print naming the product, then sealed
            // into the target file; the seal command must exit with 0.
            Assert.Equal(0, Program.Main(new[] { "seal", format, product, version, plain, Path.Combine(resourcePath, file) }));
        }

        public TestServer Start(params string[] commands)
        {
            // The earlier server is disposed, but the folder and its files, such as
            // installation.id, are kept for the next run.
            Server?.Dispose();
            lock (_lines) { _lines.Clear(); }
            Server = new Server(Folder, line => { lock (_lines) { _lines.Add(line); } });
            foreach (string command in commands)
            {
                // Commands run in the order given, so a set placed before an ensure is in effect
                // when that resource starts.
                Server.Execute(command);
            }
            return this;
        }

        public void WaitFor(string text, int seconds = 10)
        {
            // Output is checked every 20 ms until the text appears; on timeout the assertion fails
            // with the full output attached.
            for (DateTime end = DateTime.UtcNow.AddSeconds(seconds); !Output.Contains(text); Thread.Sleep(20))
            {
                Assert.True(DateTime.UtcNow < end, "Not printed: " + text + "\n" + Output);
            }
        }

        public string Status(string product) => (string)Server.CallExport("rf-license", "GetLicenseStatus", product);

        public void Dispose()
        {
            Server?.Dispose();
            // An IOException during deletion is ignored, so a locked file leaves the folder behind
            // instead of failing the test.
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
