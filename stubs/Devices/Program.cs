// Starts a device stand-in: DeviceStandins epson PORT | payworks PORT SCHEME DECLINE_ABOVE TERMINAL... | store PORT PACKAGE_DIR | visionline PORT USER PASSWORD ENCODER...
using System;
using System.Linq;
using System.Threading;

namespace Calmezo.Standins
{
    static class Program
    {
        static void Main(string[] args)
        {
            var port = int.Parse(args[1]);
            if (args[0] == "epson")
            {
                var epson = new EpsonStandin(port);
                epson.Start();
                Console.WriteLine($"Epson FP II stand-in on {epson.Url}");
            }
            else if (args[0] == "store")
            {
                var store = new UpdateStoreStandin(port, args[2]);
                store.Start();
                Console.WriteLine($"update store stand-in on {store.Address}");
            }
            else if (args[0] == "visionline")
            {
                var visionline = new VisiOnlineStandin(port, args[2], args[3], args.Skip(4).ToArray());
                visionline.Start();
                Console.WriteLine($"VisiOnline stand-in on {visionline.ApiUrl}");
            }
            else
            {
                var payworks = new PayworksStandin(port, args[2], decimal.Parse(args[3]), args.Skip(4).ToArray());
                payworks.Start();
                Console.WriteLine($"Payworks gateway stand-in on {payworks.Url}");
            }

            Thread.Sleep(Timeout.Infinite);
        }
    }
}
