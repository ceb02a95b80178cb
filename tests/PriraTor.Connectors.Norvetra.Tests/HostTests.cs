/*
 * Runs the example host's listing commands and checks how the connector loads. The first two tests
 * print the registered actions and the setting definitions as tab-separated lines and compare them
 * exactly. The third copies the plug-in into a fresh temp folder next to an empty dynamic assembly
 * and loads the copy in a separate AppDomain. It then checks that Connector.Load makes assemblies
 * in the plug-in's folder resolvable by name.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using PriraTor.Connectors.Sdk.Client;
using Xunit;

namespace PriraTor.Connectors.Norvetra.Tests
{
    public class HostTests : IDisposable
    {
        private readonly TestServer _server = new TestServer();

        public void Dispose() => _server.Dispose();

        [Fact]
        public void LoadRegistersTheFiveActions()
        {
            // The actions command prints one tab-separated line per action; columns 0 and 2 hold
            // the action name and the interface it implements.
            var (code, output) = _server.RunHost(_server.Connection(), "", "actions");
            Assert.Equal(0, code);
            Assert.Equal(new[]
            {
                "DfaUpload IUploadDocument", "PageKfi IKfiBrowse", "QueueTypeKfi IKfiBrowse", "QueueKfi IKfiBrowse", "RiaUpload IUploadDocument"
            }, TestServer.Lines(output).Select(l => l.Split('\t')).Select(c => c[0] + " " + c[2]));
            // Loading the connector also logs a heartbeat result.
            Assert.Contains("NORVETRA heartbeat: Success", _server.Log.ToString());
        }

        [Fact]
        public void ConnectionSettingDefinitions()
        {
            // Columns are section, setting name, control type, value and an optional visibility
            // flag; FormPosition is hidden in both sections.
            var (_, output) = _server.RunHost(_server.Connection(), "", "settings", "PageKfi");
            Assert.Equal(new[]
            {
                "connection\tFormPosition\tText\t\thidden",
                $"connection\tServerUrl\tText\t{_server.Url}",
                "connection\tApiKey\tText\tdemo-key",
                "connection\tIgnore SSL Certificate Errors\tCheckBox\tfalse",
                "action\tFormPosition\tText\t\thidden"
            }, TestServer.Lines(output));
        }

        [Fact]
        public void LoadResolvesWebAppsAssembliesBesideThePlugin()
        {
            // Saves an empty assembly named PriraTor.WebApps.Probe next to the copied plug-in,
            // where it can be found only by probing that folder.
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.Copy(TestServer.PluginPath, Path.Combine(folder, "PriraTor.Connectors.Norvetra.dll"));
            var probe = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("PriraTor.WebApps.Probe"), AssemblyBuilderAccess.Save, folder);
            probe.DefineDynamicModule("PriraTor.WebApps.Probe", "PriraTor.WebApps.Probe.dll");
            probe.Save("PriraTor.WebApps.Probe.dll");

            // The new domain reuses this domain's setup, so the test assemblies resolve there
            // while the plug-in copy is not loaded yet.
            var domain = AppDomain.CreateDomain("host", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // The path goes in as domain data because the callback is a static method without
                // arguments.
                domain.SetData("plugin", Path.Combine(folder, "PriraTor.Connectors.Norvetra.dll"));
                domain.DoCallBack(LoadPluginThenProbe);
                // Before Load the probe cannot be found; after it, it resolves to the file in the
                // plug-in's folder.
                Assert.Equal("not found", domain.GetData("before load"));
                Assert.Equal(Path.Combine(folder, "PriraTor.WebApps.Probe.dll"), domain.GetData("after load"));
            }
            finally
            {
                // Unloading the domain releases everything loaded into it.
                AppDomain.Unload(domain);
            }
        }

        /// <summary>Runs in a domain of its own, where the plug-in is loaded from another folder.</summary>
        private static void LoadPluginThenProbe()
        {
            var domain = AppDomain.CurrentDomain;
            // Assembly.Load by name uses normal resolution and then any AssemblyResolve handlers;
            // FileNotFoundException means nothing supplied it.
            string Probe()
            {
                try
                {
                    return Assembly.Load("PriraTor.WebApps.Probe").Location;
                }
                catch (FileNotFoundException)
                {
                    return "not found";
                }
            }

            // LoadFrom loads the copy from the temp folder, outside the domain's base directory.
            var plugin = Assembly.LoadFrom((string)domain.GetData("plugin"));
            // The type is taken from the loaded copy by name and used through the SDK interface.
            var connector = (IConnector)Activator.CreateInstance(plugin.GetType("PriraTor.Connectors.Norvetra.Client.Connector"));
            var context = new Context(TextWriter.Null);
            domain.SetData("before load", Probe());
            connector.Load(context);
            domain.SetData("after load", Probe());
            // Load and Unload are called as a pair on the same context.
            connector.Unload(context);
        }
    }
}
