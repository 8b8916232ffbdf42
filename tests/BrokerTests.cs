using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using Calmezo.Connector.Modularity;
using Calmezo.Connector.Modularity.Commands;
using Calmezo.Standins;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Calmezo.Connector.Tests
{
    /// <summary>
    /// All these tests change the shared ConnectorSettings.Instance, and xUnit runs the tests of
    /// one collection one after another, so no two of them change it at the same time.
    /// </summary>
    [Collection("Connector settings")]
    public class BrokerTests : IDisposable
    {
        /// <summary>
        /// Throws nothing and only records each command id, so a command routed here should end as
        /// Processed; the ids show which plugin got which command.
        /// </summary>
        class ProbePlugin : PluginBase
        {
            readonly string deviceType;
            public ProbePlugin(string deviceType) : base(deviceType) { this.deviceType = deviceType; }
            /// <summary>
            /// Exactly one device type, the one given to the constructor, so routing by type can be
            /// checked against it.
            /// </summary>
            public override IEnumerable<string> SupportedDeviceTypes => new[] { deviceType };
            public List<string> Processed { get; } = new List<string>();
            protected override void ProcessCommand(PluginCommand command) => Processed.Add(command.Id);
        }

        readonly PlatformStandin platform;
        readonly ProbePlugin probe = new ProbePlugin("Probe");
        readonly PluginManager plugins = new PluginManager();

        public BrokerTests()
        {
            platform = new PlatformStandin(Ports.Free(), "connector-token") { Output = line => { } };
            platform.Start();
            plugins.TryLoadPlugin(probe);
            var settings = ConnectorSettings.Instance;
            settings.Reset();
            // Only the port is taken from Address; the host is written as localhost.
            settings.PlatformAddress = $"http://localhost:{new Uri(platform.Address).Port}";
            settings.ConnectorToken = "connector-token";
        }

        public void Dispose() => platform.Dispose();

        /// <summary>
        /// Builds a command in the shape getAllActive returns; Data is an empty object unless
        /// given, and the device id is derived from the command id.
        /// </summary>
        static JObject Command(string id, string deviceType, object data = null) => JObject.FromObject(new
        {
            Id = id, State = "Pending", CreatedUtc = "2026-12-10T10:00:00Z",
            Device = new { Id = "device-" + id, Name = id, Type = deviceType }, Data = data ?? new { }
        });

        /// <summary>
        /// Polls the condition until it holds or 15 seconds pass and gives the last result.
        /// </summary>
        bool Eventually(Func<bool> condition) => Helpers.BusyWait(TimeSpan.FromSeconds(15), condition, 20);

        [Fact]
        public void SignsInDownloadsOnConnectDispatchesAndReportsStates()
        {
            // Added before Init, so the Pending broadcast reaches no socket and these two can only
            // arrive through getAllActive.
            platform.AddCommands(new JArray(Command("served", "Probe"), Command("unserved", "CoffeeMachine")));
            var broker = new Broker { Plugins = plugins };
            broker.Init();

            // Sign-in has finished by the time Init returns.
            Assert.True(broker.IsLoggedIn);
            // "CoffeeMachine" has no loaded plugin, so that command must be reported as Error
            // while the probe's command is Processed.
            Assert.True(Eventually(() => platform.StateOf("served") == "Processed" && platform.StateOf("unserved") == "Error"));
            Assert.Equal(new[] { "served" }, probe.Processed);
            // Last picks the final update for that command, the one that carries the error note.
            var unserved = platform.Calls.Last(c => c.Key.EndsWith("commands/update") && (string)c.Value["CommandId"] == "unserved").Value;
            Assert.Equal("Error: There is no device which could process this command.", (string)unserved["Notes"]);
            // Every commands call must carry the access token issued at signIn, not the connector
            // token.
            Assert.All(platform.Calls.Where(c => c.Key.Contains("/commands/")), c => Assert.Equal(platform.AccessToken, (string)c.Value["AccessToken"]));

            platform.AddCommands(new JArray(Command("pushed", "Probe")));
            Assert.True(Eventually(() => platform.StateOf("pushed") == "Processed"));

            Assert.True(broker.PingWebsocket(out var pingError), pingError?.Message);
            Assert.True(Eventually(() => platform.Calls.Any(c => c.Key == "/ws/connector" && (string)c.Value["Type"] == "Ping")));
        }

        [Fact]
        public void RefusedOrEmptyTokenFailsLoginAndDownloadsNothing()
        {
            foreach (var token in new[] { "wrong-token", "" })
            {
                ConnectorSettings.Instance.ConnectorToken = token;
                var broker = new Broker { Plugins = plugins };
                var failed = false;
                broker.LoginFailed += (s, e) => failed = true;
                broker.Init();

                Assert.True(failed);
                Assert.False(broker.IsLoggedIn);
            }

            // Checked once after both tokens: neither broker may ask for commands without being
            // signed in.
            Assert.DoesNotContain(platform.Calls, c => c.Key.EndsWith("getAllActive"));
        }

        [Fact]
        public void UnauthorizedAnswerLogsOutAndClearsCommands()
        {
            var broker = new Broker { Plugins = plugins };
            broker.Init();
            Assert.True(broker.IsLoggedIn);

            // The issued access token is dropped, so the next call the broker makes with it is
            // answered 401.
            platform.SignOut();
            // The Pending broadcast makes the broker call getAllActive with the old token and get
            // that 401.
            platform.AddCommands(new JArray(Command("late", "Probe")));

            Assert.True(Eventually(() => !broker.IsLoggedIn));
            // The probe must not have processed "late", since getAllActive was refused.
            Assert.Empty(probe.Processed);
            Assert.False(plugins.IsLoggedIn);
        }

        [Fact]
        public void KeyCutterDataTypePicksThePlugin()
        {
            var lockPlugin = new ProbePlugin("SomeLockSystem");
            plugins.TryLoadPlugin(lockPlugin);
            // The device type is the generic KeyCutter; the Type inside the KeyCutterData JSON
            // string names the plugin that must get the command.
            platform.AddCommands(new JArray(Command("key", "KeyCutter", new { KeyCutterData = "{\"Type\":\"SomeLockSystem\"}" })));

            new Broker { Plugins = plugins }.Init();

            Assert.True(Eventually(() => platform.StateOf("key") == "Processed"));
            // Only the plugin whose type matches gets it; the probe plugin of type "Probe" records
            // nothing.
            Assert.Equal(new[] { "key" }, lockPlugin.Processed);
        }

        [Fact]
        public void FiasServerModeAnswersLinkStartWithStayAlive()
        {
            var settings = ConnectorSettings.Instance;
            settings.FiasProtocolUsed = true;
            // A fresh free port, so this listener does not clash with one left by another test.
            settings.PortNumber = Ports.Free();
            settings.FiasBindAddress = "127.0.0.1";

            new Broker { Plugins = plugins }.Init();

            using (var client = new TcpClient("127.0.0.1", settings.PortNumber))
            {
                var stream = client.GetStream();
                // A read that gets nothing within 5 seconds throws, so a silent listener fails the
                // test instead of hanging it.
                stream.ReadTimeout = 5000;
                var buffer = new byte[256];
                // The broker's FIAS server speaks first, and its greeting contains an LA record.
                var greeting = Encoding.ASCII.GetString(buffer, 0, stream.Read(buffer, 0, buffer.Length));
                Assert.Contains("LA|", greeting);

                var linkStart = new Modularity.Fias.FiasLinkStartMessage().GetValue();
                stream.Write(linkStart, 0, linkStart.Length);
                var answer = Encoding.ASCII.GetString(buffer, 0, stream.Read(buffer, 0, buffer.Length));
                // The link start is answered with an LA record in STX framing.
                Assert.StartsWith("\x02LA|", answer);
            }
        }
    }

    static class Ports
    {
        /// <summary>
        /// Binding to port 0 makes the operating system choose an unused port, which is read back
        /// and released for the caller to bind.
        /// </summary>
        public static int Free()
        {
            var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
