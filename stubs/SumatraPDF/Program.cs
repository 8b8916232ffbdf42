// Stand-in for SumatraPDF.exe, the PDF printer program PrintingPlugin runs: it takes SumatraPDF's printing
// arguments (-print-to "name" or -print-to-default, -print-settings, -silent, the file), hands the file to
// CUPS with `lp` on the named printer and ends with lp's exit code.
using System;
using System.Diagnostics;
using System.Linq;

namespace Calmezo.Standins
{
    static class Program
    {
        static int Main(string[] args)
        {
            var printTo = Array.IndexOf(args, "-print-to");
            var file = args.LastOrDefault(a => !a.StartsWith("-"));
            if (file == null || (printTo < 0 && !args.Contains("-print-to-default")))
            {
                Console.Error.WriteLine("usage: SumatraPDF (-print-to NAME | -print-to-default) [-print-settings S] [-silent] FILE");
                return 2;
            }

            var destination = printTo >= 0 ? $"-d \"{args[printTo + 1]}\" " : "";
            var lp = Process.Start(new ProcessStartInfo("lp", $"{destination}\"{file}\"") { UseShellExecute = false });
            lp.WaitForExit();
            return lp.ExitCode;
        }
    }
}
