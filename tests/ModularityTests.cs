/*
 * Tests for the plugin command processor, FIAS message parsing and reading, and plugin discovery.
 * Host is a minimal IHostInfo whose IsLoggedIn can be switched, and Command builds commands with
 * only their id and device fields set. The processor tests use handlers that throw or block on a
 * gate, so state changes, merging of repeated ids, cancelling and an idle queue can be observed.
 * PluginManagerTests exposes a plugin through a static property marked [Plugin] and compiles
 * assemblies at run time to check that discovery survives a type that fails to load.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Calmezo.Connector.Modularity;
using Calmezo.Connector.Modularity.Commands;
using Calmezo.Connector.Modularity.Fias;
using Microsoft.CSharp;
using Xunit;

namespace Calmezo.Connector.Tests
{
    public class ModularityTests
    {
        /// <summary>
        /// Logged in by default, with the time zone fixed to UTC.
        /// </summary>
        class Host : IHostInfo
        {
            public bool IsLoggedIn { get; set; } = true;
            public NodaTime.DateTimeZone LocalTimeZone => NodaTime.DateTimeZone.Utc;
        }

        /// <summary>
        /// Without a device argument, commands go to device d1.
        /// </summary>
        static PluginCommand Command(string id, string device = "d1") =>
            new PluginCommand { Id = id, DeviceId = device, DeviceName = "n", DeviceTypeName = "t" };

        [Fact]
        public void ProcessorRunsCommandsThroughProcessingToProcessedOrError()
        {
            var states = new List<string>();
            // A ConnectorException from the handler must end the command in Error.
            var processor = new PluginCommandProcessor(c => { if (c.Id == "bad") throw new ConnectorException("broken"); }, () => new Host());
            processor.CommandChanged += (s, e) => { lock (states) states.Add(e.Value.Id + ":" + e.Value.State); };

            processor.AcceptCommand(Command("ok"));
            processor.AcceptCommand(Command("bad"));

            // Six changes means three states per command.
            Assert.True(Helpers.BusyWait(TimeSpan.FromSeconds(5), () => processor.CommandsCount == 0 && states.Count == 6));
            Assert.Equal(new[] { "ok:Received", "ok:Processing", "ok:Processed" }, states.Where(s => s.StartsWith("ok")));
            Assert.Equal(new[] { "bad:Received", "bad:Processing", "bad:Error" }, states.Where(s => s.StartsWith("bad")));
        }

        [Fact]
        public void ProcessorMergesRepeatedIdCancelsWaitingAndIgnoresWhenLoggedOut()
        {
            var gate = new ManualResetEventSlim();
            var host = new Host();
            // The handler blocks on the gate for up to 5 seconds, holding the first command in
            // Processing.
            var processor = new PluginCommandProcessor(c => gate.Wait(5000), () => host);

            processor.AcceptCommand(Command("first"));
            Assert.True(Helpers.BusyWait(TimeSpan.FromSeconds(5), () => processor.GetCommands()[0].State == PluginCommandState.Processing));
            processor.AcceptCommand(Command("second"));
            var repeated = Command("second");
            repeated.DisplayName = "renamed";
            // A command with an id already in the queue is merged: the count stays at 2 and the
            // display name is updated.
            processor.AcceptCommand(repeated);

            Assert.Equal(2, processor.CommandsCount);
            Assert.Equal("renamed", processor.GetCommands().Single(c => c.Id == "second").DisplayName);
            // A command already Processing cannot be cancelled; a waiting one can.
            Assert.False(processor.TryCancelCommand("first"));
            Assert.True(processor.TryCancelCommand("second"));
            Assert.Equal(1, processor.CommandsCount);

            // While logged out, new commands are not accepted.
            host.IsLoggedIn = false;
            processor.AcceptCommand(Command("third"));
            Assert.Equal(1, processor.CommandsCount);
            // Releases the blocked handler so its thread can finish.
            gate.Set();
        }

        [Fact]
        public void CommandEndedInErrorByAMergeLeavesTheQueueAtRest()
        {
            var gate = new ManualResetEventSlim();
            var hostCalls = 0;
            var processor = new PluginCommandProcessor(c => gate.Wait(5000), () => { Interlocked.Increment(ref hostCalls); return new Host(); });

            processor.AcceptCommand(Command("first"));
            processor.AcceptCommand(Command("second"));
            // The same id on a different device puts the existing command into Error instead of
            // merging it.
            processor.AcceptCommand(Command("second", "d2"));
            Assert.Equal(PluginCommandState.Error, processor.GetCommands().Single(c => c.Id == "second").State);
            gate.Set();

            // After the queue drains, calls to the host factory must not grow over 500 ms, showing
            // that the processor stops polling once it is at rest.
            Assert.True(Helpers.BusyWait(TimeSpan.FromSeconds(5), () => processor.CommandsCount == 1));
            Thread.Sleep(200);
            var calls = hostCalls;
            Thread.Sleep(500);
            Assert.Equal(calls, hostCalls);
        }

        [Fact]
        public void FiasMessagesAreTypedAndKeyAnswersParsed()
        {
            // The leading STX framing character is trimmed before the type is read.
            Assert.True(new TypedFiasMessage(new FiasLinkStartMessage().ToString().Trim('\x02')).IsLinkStart);
            Assert.True(new TypedFiasMessage("LA|DA200101|").IsStayAlive);
            Assert.Equal(FiasMessageType.KeyAnswer, new TypedFiasMessage("KA|RN101|ASOK|").Type);
            Assert.True(new TypedFiasMessage("XX|").IsUnknown);

            // An AS field of OK makes the answer successful; a failed answer's CT field becomes
            // its Message.
            var ok = new FiasKeyAnswerMessage("KA|KC1|RN101|ASOK|");
            Assert.True(ok.Successful);
            var failed = new FiasKeyAnswerMessage("KA|KC1|RN101|ASNG|CTEncoder busy|");
            Assert.False(failed.Successful);
            Assert.Equal("Encoder busy", failed.Message);

            // Port 0 lets the operating system choose a free port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using (var client = new TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port))
            using (var socket = listener.AcceptSocket())
            {
                var connection = new FiasConnection(socket, global::log4net.LogManager.GetLogger(typeof(ModularityTests)));
                foreach (var message in new[] { "LS|DA261211|TI101120|", "LA|" })
                {
                    // Each message is framed as STX, text, ETX, and Read must return the text
                    // without its framing.
                    var bytes = Encoding.ASCII.GetBytes("\x02" + message + "\x03");
                    client.GetStream().Write(bytes, 0, bytes.Length);
                    Assert.Equal(message, connection.Read());
                }
            }

            listener.Stop();
        }
    }

    public class PluginManagerTests
    {
        public class Discovered : PluginBase
        {
            public Discovered() : base("discovered") { }
            public override IEnumerable<string> SupportedDeviceTypes => new[] { "Probe" };
            /// <summary>
            /// Discovery finds plugins through static properties marked with this attribute.
            /// </summary>
            [Plugin]
            public static Discovered Instance { get; } = new Discovered();
        }

        [Fact]
        public void DiscoversPluginPropertiesAndFindsThemByDeviceType()
        {
            var manager = new PluginManager();
            var loaded = manager.DiscoverAndLoadAllPlugins(out var errors);

            Assert.Contains(Discovered.Instance, loaded);
            Assert.Same(Discovered.Instance, manager.FindPluginByDeviceType("Probe"));
            // Loading sets the plugin's HostInfo to the manager.
            Assert.Same(manager, Discovered.Instance.HostInfo);
            Assert.Null(manager.FindPluginByDeviceType("Unknown"));
            // A new instance of the already loaded plugin is refused.
            Assert.False(manager.TryLoadPlugin(new Discovered()));
        }

        [Fact]
        public void AssemblyWithATypeThatFailsToLoadKeepsItsPlugins()
        {
            var directory = Path.Combine(Path.GetTempPath(), "calmezo-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            // Compiles the source into a DLL in the temporary directory.
            CompilerResults Compile(string name, string source, params string[] references) =>
                new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters(references, Path.Combine(directory, name)), source);
            Compile("Missing.dll", "public class MissingBase { }");
            // Broken derives from a class in Missing.dll, while Plugins exposes the Discovered
            // instance.
            var module = Compile("Module.dll", "public class Broken : MissingBase { } public static class Plugins { [Calmezo.Connector.Modularity.Plugin] " +
                "public static Calmezo.Connector.Modularity.IPlugin Default { get { return Calmezo.Connector.Tests.PluginManagerTests.Discovered.Instance; } } }",
                Path.Combine(directory, "Missing.dll"), typeof(IPlugin).Assembly.Location, typeof(PluginAttribute).Assembly.Location, typeof(PluginBase).Assembly.Location, typeof(PluginManagerTests).Assembly.Location);
            Assert.Empty(module.Errors);
            // Deleting Missing.dll after compiling makes Broken fail to load during discovery.
            File.Delete(Path.Combine(directory, "Missing.dll"));

            var plugins = new PluginManager().DiscoverPlugins(Assembly.LoadFrom(module.PathToAssembly), out var errors);
            // The failing type is reported as one ReflectionTypeLoadException, while the plugins
            // from the types that do load are still returned.
            Assert.IsType<ReflectionTypeLoadException>(errors.Single());
            Assert.Equal(new IPlugin[] { Discovered.Instance }, plugins);
        }
    }
}
