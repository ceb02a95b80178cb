/*
 * Supplies the shared fixture for the test classes. TestServer starts an in-process WebAppsServer
 * on a free loopback port, seeded from seed.json in the output folder. It offers helpers to
 * connect a client, write settings text and run the example host with scripted input. RunHost
 * swaps Console.In and Console.Out during one host run, which is why the assembly attribute below
 * turns off parallel test runs. Disposing stops the server.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using PriraTor.Connectors.Norvetra.Client;
using PriraTor.Connectors.Norvetra.Library;
using PriraTor.Connectors.Sdk.Client;
using Xunit;

// The dialogs read Console.In, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PriraTor.Connectors.Norvetra.Tests
{
    /// <summary>The server stand-in, in-process on a free loopback port, seeded with its seed.json.</summary>
    public sealed class TestServer : IDisposable
    {
        /// <summary>
        /// Ids of seeded items that the tests compare results against.
        /// </summary>
        public const string APPROVAL = "2f4c1a9e-6b3d-4c8e-9a71-0d5e8b2c4f10";
        public const string INBOX = "7a1e5c3b-2d4f-4a6e-8b9c-1f2e3d4c5b60";
        public const string ESCALATED = "8b2f6d4c-3e5a-4b7f-9cad-2a3f4e5d6c71";
        public const string INTAKE = "3a5d2b8f-7c4e-4d9f-8b82-1e6f9c3d5a21";
        public const string INTAKE_DEFAULT = "9c3a7e5d-4f6b-4c8a-8dbe-3b4a5f6e7d82";

        public TestServer()
        {
            // Binding port 0 lets the OS choose a free port; it is recorded and released so the
            // server can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            // Read from the output folder, so seed.json has to be copied beside the test binaries.
            var seed = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "seed.json")));
            // The server's own log goes to TextWriter.Null.
            Server = new global::WebAppsServer.WebAppsServer(seed, Url, TextWriter.Null);
            Server.Start();
        }

        /// <summary>The built plug-in beside the tests (not its shadow copy).</summary>
        public static string PluginPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PriraTor.Connectors.Norvetra.dll");

        public string Url { get; }
        public global::WebAppsServer.WebAppsServer Server { get; }
        /// <summary>
        /// Gathers the connector's log across every connect and host run on this server, so tests
        /// search it with Contains.
        /// </summary>
        public StringWriter Log { get; } = new StringWriter();

        /// <summary>The [connection] section of a settings file pointing at this server.</summary>
        public string Connection(string api_key = "demo-key") => $"[connection]\nServerUrl = {Url}\nApiKey = {api_key}\n";

        public INorvetraClient Connect()
        {
            // Fails the test at once if the demo key does not connect.
            Assert.True(new Connector().CreateClient(new Context(Log), new ConnectionParamsBase { ServerUrl = Url, ApiKey = "demo-key" }, out var client));
            return client;
        }

        /// <summary>Runs the example host on a settings file, with the user's choices as standard input.</summary>
        public (int Code, string Output) RunHost(string ini, string input, params string[] command)
        {
            // The host reads settings from a path, so the ini text goes through a temp file that
            // the finally block deletes.
            var path = Path.GetTempFileName();
            File.WriteAllText(path, ini);
            var output = new StringWriter();
            var (stdin, stdout) = (Console.In, Console.Out);
            // Each input line answers one prompt, in order.
            Console.SetIn(new StringReader(input));
            Console.SetOut(output);
            try
            {
                // Returns the exit code with everything printed; the tuple is evaluated left to
                // right, so output.ToString() runs after Run has finished.
                return (global::Host.Program.Run(PluginPath, global::Host.Program.ReadIni(path), command, output, Log), output.ToString());
            }
            finally
            {
                // Restored even if the host throws, so the next test gets the real console back.
                Console.SetIn(stdin);
                Console.SetOut(stdout);
                File.Delete(path);
            }
        }

        /// <summary>
        /// Splits on newlines, drops empty lines and trailing carriage returns: "a\r\n\nb" gives
        /// ["a", "b"].
        /// </summary>
        public static string[] Lines(string output) => output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.TrimEnd('\r')).ToArray();

        public void Dispose()
        {
            Server.Dispose();
        }
    }
}
