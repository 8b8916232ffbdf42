// Starts the platform stand-in: PlatformStandin PORT CONNECTOR_TOKEN [COMMANDS_JSON_FILE] [TIME_ZONE]
using System;
using System.IO;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Calmezo.Standins
{
    static class Program
    {
        static void Main(string[] args)
        {
            var platform = new PlatformStandin(int.Parse(args[0]), args[1], args.Length > 3 ? args[3] : "Europe/Prague");
            platform.Start();
            Console.WriteLine($"platform stand-in on {platform.Address}");
            if (args.Length > 2 && args[2] != "-")
            {
                platform.AddCommands(JArray.Parse(File.ReadAllText(args[2])));
            }

            Thread.Sleep(Timeout.Infinite);
        }
    }
}
