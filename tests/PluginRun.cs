/*
 * Runs one command through a plugin in a fresh PluginManager and waits for it to finish. The
 * command is serialized to JSON and read back as a DeviceCommand, so it goes through the same JSON
 * binding as platform commands. A CommandsChanged handler records the command once it reaches
 * Processed or Error, and the plugin is unloaded before that command is returned.
 */
using System;
using System.Linq;
using Calmezo.Connector.Modularity;
using Calmezo.Connector.Modularity.Commands;
using Calmezo.Connector.Modularity.Fias;
using Calmezo.Connector.ServerApi.V1.Commands;
using Newtonsoft.Json;

namespace Calmezo.Connector.Tests
{
    /// <summary>Runs one platform command through a plugin registered in a PluginManager, as the Broker does.</summary>
    static class PluginRun
    {
        public static ReadOnlyPluginCommand Run(IPlugin plugin, string deviceType, object data, FiasServer server = null, ConnectionConfiguration platform = null)
        {
            // The manager is marked logged in so it does not hold commands back waiting for a
            // login, and it is given a fixed time zone.
            var manager = new PluginManager { IsLoggedIn = true, LocalTimeZone = NodaTime.DateTimeZoneProviders.Tzdb["Europe/Prague"] };
            manager.TryLoadPlugin(plugin);
            ReadOnlyPluginCommand final = null;
            var id = Guid.NewGuid().ToString("N");
            // The handler is attached before the command is accepted, so no state change is
            // missed. Only changes for this run's id are kept, and the last matching one wins.
            manager.CommandsChanged += (s, e) => e.Commands
                .Where(c => c.Id == id && (c.State == PluginCommandState.Processed || c.State == PluginCommandState.Error))
                .ToList().ForEach(c => final = c);

            var json = JsonConvert.SerializeObject(new
            {
                Id = id, State = "Pending", CreatedUtc = "2026-12-10T10:00:00Z",
                Device = new { Id = "device-" + id, Name = deviceType, Type = deviceType }, Data = data
            });
            // server and platform may be null; each test passes only what its plugin uses.
            plugin.AcceptCommandData(JsonConvert.DeserializeObject<DeviceCommand>(json), server, platform);

            // If the command does not finish within 20 seconds, final stays null and the test
            // fails on its first assertion about it.
            Helpers.BusyWait(TimeSpan.FromSeconds(20), () => final != null, 20);
            manager.UnloadPlugin(plugin);
            return final;
        }
    }
}
