using System.IO;

namespace Calmezo.Connector.Modules.PrintingModule
{
    /// <summary>
    /// Printer worker which prints documents based on silent mode of Sumatra program.
    /// </summary>
    public sealed class SumatraPrinter
        : Printer
    {
        /// <summary>
        /// Constructs submitter instance.
        /// </summary>
        /// <param name="sumatraDirectory">The directory where Sumatra executable is placed.</param>
        public SumatraPrinter(string sumatraDirectory)
        {
            SumatraDirectory = sumatraDirectory;
        }

        /// <summary>
        /// The directory where Sumatra executable is placed.
        /// </summary>
        public string SumatraDirectory { get; private set; }

        /// <summary>
        /// Prints the file using a specified Sumatra worker.
        /// </summary>
        /// <param name="filePath">File path of the file which prints.</param>
        /// <param name="copyCount">Count of print of this file.</param>
        /// <param name="printerName">Name of the printer on which the printer prints</param>
        /// <param name="portName">Name of the printer port on which the printer prints</param>
        public override int Print(string filePath, int copyCount, string printerName, string portName)
        {
            // One SumatraPDF run per copy, e.g. copyCount 3 starts up to three runs. A zero or
            // negative count prints nothing and returns 0.
            for (int i = 0; i < copyCount; i++)
            {
                // A blank printer name sends the job to the default printer.
                string printerParameter = string.IsNullOrWhiteSpace(printerName)
                    ? "-print-to-default"
                    : "-print-to \"" + printerName + "\"";

                string printSettings = "-print-settings \"none\"";

                string silentMode = "-silent";

                // Quoted, like the printer name, so paths with spaces reach SumatraPDF as one
                // argument.
                string path = "\"" + filePath + "\"";

                var argument = new[] { printerParameter, printSettings, silentMode, path };

                string executablePath = Path.Combine(SumatraDirectory, "SumatraPDF.exe");

                var process = ProcessRunner.Start(executablePath, argument);

                process.EnableRaisingEvents = true;

                // Copies run strictly one after another, and each run must exit before the next
                // starts.
                process.WaitForExit();

                int exitCode = process.ExitCode;

                // The first non-zero exit code stops the loop and is returned. Copies already
                // printed stay printed.
                if (exitCode != 0)
                {
                    return exitCode;
                }
            }
            return 0;
        }
    }
}
