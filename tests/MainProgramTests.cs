/*
 * End-to-end test that runs the connector executable under mono against PlatformStandin. It copies
 * the test output into an "app" folder, saves settings one folder above it, and has the platform
 * serve three print commands: two copies to an accepting CUPS queue, one to an unknown printer and
 * one to a rejecting queue. Once those settle, two FIAS lock-system clients connect to the
 * connector's server port in turn, and then a key command is served. The results are read from the
 * command states and update notes recorded by the platform and from the CUPS job count. The xUnit
 * collection keeps it from running in parallel with other tests in the same collection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Calmezo.Standins;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Calmezo.Connector.Tests
{
    /// <summary>
    /// Runs CalmezoConnector.exe under Mono, laid out as installed (settings one folder above the program,
    /// SumatraPDF.exe beside it), against the platform stand-in. Needs the CUPS queues that .ci/run sets up:
    /// CalmezoFrontDesk (accepting jobs) and CalmezoRejecting (refusing them).
    /// </summary>
    [Collection("Connector settings")]
    public class MainProgramTests
    {
        /// <summary>
        /// A minimal PDF document, Base64-encoded for the FileData field of print commands.
        /// </summary>
        static readonly string Pdf = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes("%PDF-1.4\n1 0 obj<<>>endobj\ntrailer<<>>\n%%EOF\n"));

        /// <summary>
        /// Runs lpstat with -W all, so completed jobs are listed too, and counts the non-empty
        /// output lines, one per job.
        /// </summary>
        static int JobCount(string queue)
        {
            var lpstat = Process.Start(new ProcessStartInfo("lpstat", $"-W all -o {queue}") { UseShellExecute = false, RedirectStandardOutput = true });
            var output = lpstat.StandardOutput.ReadToEnd();
            lpstat.WaitForExit();
            return output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Length;
        }

        /// <summary>
        /// Builds a Pending command for a device of type Printer; copies becomes CopyCount.
        /// </summary>
        static JObject Print(string id, string printer, int copies) => JObject.FromObject(new
        {
            Id = id, State = "Pending", CreatedUtc = "2026-12-10T10:00:00Z",
            Device = new { Id = "front-desk-printers", Name = "Front desk printers", Type = "Printer" },
            Data = new { PrinterName = printer, CopyCount = copies, FileData = Pdf }
        });

        [Fact]
        public void StartsSignsInAndPrintsCommandsFromThePlatform()
        {
            // Settings go into root and the program into root/app, matching the installed layout
            // where the settings sit one folder above the program.
            var root = Path.Combine(Path.GetTempPath(), "calmezo-" + Guid.NewGuid().ToString("N"));
            var app = Path.Combine(root, "app");
            Directory.CreateDirectory(app);
            // Copies every file beside the test assembly, which includes the connector and its
            // dependencies.
            foreach (var file in Directory.GetFiles(Path.GetDirectoryName(typeof(MainProgramTests).Assembly.Location)))
            {
                File.Copy(file, Path.Combine(app, Path.GetFileName(file)));
            }

            using (var platform = new PlatformStandin(Ports.Free(), "connector-token") { Output = l => { } })
            {
                platform.Start();
                var settings = new ConnectorSettings();
                // Reset first, so the saved file holds only defaults plus the values set below.
                settings.Reset();
                settings.ConnectorToken = "connector-token";
                settings.PlatformAddress = $"http://localhost:{new Uri(platform.Address).Port}";
                settings.FiasProtocolUsed = true;
                // The FIAS server gets its own free port and is bound to loopback.
                settings.PortNumber = Ports.Free();
                settings.FiasBindAddress = "127.0.0.1";
                settings.Save(Path.Combine(root, "Connector.settings"));

                // The queue may already hold jobs, so the later check compares against this count.
                var jobsBefore = JobCount("CalmezoFrontDesk");
                platform.AddCommands(new JArray(Print("copies", "CalmezoFrontDesk", 2), Print("unknown", "NoSuchPrinter", 1), Print("rejected", "CalmezoRejecting", 1)));

                // Output and error are captured so they can be attached to each failed assertion.
                var connector = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(app, "CalmezoConnector.exe")}\"") { UseShellExecute = false, WorkingDirectory = app, RedirectStandardOutput = true, RedirectStandardError = true });
                var output = new System.Text.StringBuilder();
                connector.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
                connector.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
                connector.BeginOutputReadLine();
                connector.BeginErrorReadLine();
                try
                {
                    // Waits up to 60 seconds for all three commands to reach Processed or Error,
                    // stopping early if the process exits; the next line then fails with the
                    // captured output.
                    Assert.True(Helpers.BusyWait(TimeSpan.FromSeconds(60), () => connector.HasExited || new[] { "copies", "unknown", "rejected" }.All(id => platform.StateOf(id) == "Processed" || platform.StateOf(id) == "Error"), 100), output.ToString());
                    Assert.False(connector.HasExited, output.ToString());

                    // FIAS server mode: a lock system connecting again replaces its earlier connection.
                    using (var earlier = new FiasLockSystemClientStandin("101") { Output = l => { } })
                    using (var lockSystem = new FiasLockSystemClientStandin("101") { Output = l => { } })
                    {
                        // Clients connect one after the other, and each must receive at least two
                        // LA| messages before the next one connects.
                        foreach (var client in new[] { earlier, lockSystem })
                        {
                            client.Connect("127.0.0.1", settings.PortNumber);
                            Assert.True(Helpers.BusyWait(TimeSpan.FromSeconds(10), () => { lock (client.Received) return client.Received.Count(m => m.StartsWith("LA|")) >= 2; }, 50));
                        }

                        // A key command for lock 101, sent to a device of type FiasProtocol.
                        platform.AddCommands(new JArray(JObject.FromObject(new
                        {
                            Id = "key", State = "Pending", CreatedUtc = "2026-12-10T10:00:00Z", Device = new { Id = "fias", Name = "FIAS", Type = "FiasProtocol" },
                            Data = new { KeyCutterId = "7", KeyCount = 1, StartUtc = "2026-12-10T13:00:00Z", EndUtc = "2026-12-12T09:00:00Z", LockIds = new[] { "101" }, KeyCutterData = "{}" }
                        })));
                        Assert.True(Helpers.BusyWait(TimeSpan.FromSeconds(30), () => connector.HasExited || platform.StateOf("key") == "Processed", 100), output.ToString());
                        Assert.False(connector.HasExited, output.ToString());
                    }
                }
                finally
                {
                    // Runs in finally so a failed assertion never leaves the connector running.
                    if (!connector.HasExited) connector.Kill();
                }

                Assert.Equal("Processed", platform.StateOf("copies"));
                // CopyCount 2 must add exactly two jobs.
                Assert.Equal(jobsBefore + 2, JobCount("CalmezoFrontDesk"));
                // Keys are "id:state" over every commands/update call; ToDictionary throws on a
                // repeated key, so each command may report each state only once.
                var notes = platform.Calls.Where(c => c.Key.EndsWith("commands/update")).ToDictionary(c => (string)c.Value["CommandId"] + ":" + (string)c.Value["State"], c => (string)c.Value["Notes"]);
                Assert.Equal("Printer 'NoSuchPrinter' not found.", notes["unknown:Error"]);
                // StartsWith is used because the note may carry more text after the exit code.
                Assert.StartsWith("Print failed. Exit code: '1'", notes["rejected:Error"]);
            }
        }
    }
}
