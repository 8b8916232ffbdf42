/*
 * Handles printer device commands. It checks under a shared lock that the named printer exists,
 * decodes the base64 file into a temp file, and passes it to a SumatraPrinter. A missing printer
 * or a nonzero exit code puts the command into an error state and notifies the change. Once the
 * temp file is created, it is deleted whether printing succeeds or throws. SumatraPDF.exe is
 * looked for beside the entry assembly, falling back to that folder's parent.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using System.Reflection;
using Calmezo.Connector.IO;
using Calmezo.Connector.Linq;
using Calmezo.Connector.Modularity;
using Calmezo.Connector.Modularity.Commands;
using Calmezo.Connector.ServerApi.V1.Commands;

namespace Calmezo.Connector.Modules.PrintingModule
{
    public class PrintingPlugin
        : PluginBase
    {
        /// <summary>
        /// Available with default constructor.
        /// </summary>
        public PrintingPlugin()
            : base("{9DCF4064-EF9F-4117-AC97-647AD3B05633}")
        {
            
        }

        /// <summary>
        /// Constant for defining device type of printers.
        /// </summary>
        public const string PrinterDeviceType = "Printer";

        private static readonly PrintingPlugin DefaultInstance
            = new PrintingPlugin();

        /// <summary>
        /// Mono's printing services are not safe for several threads: printer settings are made one at a time.
        /// </summary>
        private static readonly object PrinterSettingsLock
            = new object();

        /// <summary>
        /// Default singleton instance of the plugin (properties set in plugins config file).
        /// </summary>
        [Plugin]
        public static PrintingPlugin Default
            => DefaultInstance;

        /// <inheritdoc />
        public override IEnumerable<string> SupportedDeviceTypes => PrinterDeviceType.ToEnumerable();

        /// <inheritdoc />
        protected override void ProcessCommand(PluginCommand command)
        {
            base.ProcessCommand(command);
            var logger = GetLogger(command);

            var basicCommand = (DeviceCommand)command.InputData;
            dynamic data = basicCommand.Data;

            string printerName = (string)data.PrinterName;

            bool printerFound;
            lock (PrinterSettingsLock)
            {
                var printerSettings = new PrinterSettings();
                try { printerSettings.PrinterName = printerName; }
                catch (NullReferenceException) { /* Mono throws for a printer CUPS doesn't know; IsValid answers false below. */ }
                // The validity result is copied out so the settings object is not touched after
                // the lock is released.
                printerFound = printerSettings.IsValid;
            }

            // A missing printer fails the command before any file data is decoded or written to
            // disk.
            if (!printerFound)
            {
                string reason = $"Printer '{printerName}' not found.";
                logger.LogWarning(reason);
                command.SetErrorState(reason);
                NotifyPluginCommandsChange(command);
                return;
            }

            var worker = new SumatraPrinter(GetSumatraPath());

            int copyCount = (int) data.CopyCount;
            string fileDataBase64 = (string) data.FileData;

            byte[] fileData = Convert.FromBase64String(fileDataBase64);
            // GetTempFileName creates an empty file on disk, which is why the finally block must
            // remove it even if writing or printing throws.
            string tempFilePath = Path.GetTempFileName();

            try
            {
                File.WriteAllBytes(tempFilePath, fileData);

                // Print starts one Sumatra process per copy and stops at the first nonzero exit
                // code. For example, with copyCount 3 and the second run exiting with 1, it
                // returns 1 and the third copy never prints. A copyCount of 0 or less returns 0
                // and is logged as success.
                int exitCode = worker.Print(tempFilePath, copyCount, printerName, string.Empty);

                if (exitCode != 0)
                {
                    command.SetErrorState(string.Format(
                        "Print failed. Exit code: '{0}', CommandID: '{1}'",
                        exitCode,
                        command.Id));
                    logger.LogError(null, "Printing failed.");
                    NotifyPluginCommandsChange(command);
                }
                else
                {
                    logger.LogDebug("Print successfully finished.");
                }
            }
            finally
            {
                tempFilePath.DeleteFileIfExists();
            }
        }

        /// <summary>
        /// Returns a directory, not the executable path. For example, if the entry assembly is
        /// /opt/app/bin/Connector.exe and bin has no SumatraPDF.exe, the result is /opt/app.
        /// </summary>
        private string GetSumatraPath()
        {
            string applicationPath = Assembly.GetEntryAssembly().Location;
            // The fallback to an empty string covers a root path with no parent; the later Combine
            // then yields the relative name SumatraPDF.exe.
            string applicationDirectory = Path.GetDirectoryName(applicationPath) ?? string.Empty;

            string bundledSumatraExe = Path.Combine(applicationDirectory, "SumatraPDF.exe");

            if (File.Exists(bundledSumatraExe))
            {
                return applicationDirectory;
            }
            else
            {
                return Path.GetDirectoryName(applicationDirectory) ?? string.Empty;
            }
        }
    }
}
