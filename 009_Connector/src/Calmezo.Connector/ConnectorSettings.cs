using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using Calmezo.Connector.Constants;

namespace Calmezo.Connector
{
    /// <summary>
    /// A model of settings that Calmezo.Connector must remember between process starts.
    /// </summary>
    public class ConnectorSettings
    {
        /// <summary>
        /// Holds a singleton of the current <see cref="ConnectorSettings"/> object.
        /// Do not create additional instance of this class!
        /// </summary>
        public static ConnectorSettings Instance { get; } = new ConnectorSettings();

        private const string FileName = "Connector.settings";

        private const string DefaultPlatformAddress = "https://platform.example";
        private const string DefaultClientToken = "Put the testing ClientToken here.";
        private const string DefaultFiasBindAddress = "0.0.0.0";

        /// <summary>
        /// The Eic token for of the property for which to run the Connector.
        /// </summary>
        public string ConnectorToken { get; set; }

        /// <summary>
        /// The clientToken to use when running against a demo environment.
        /// </summary>
        public string TestingClientToken { get; set; }

        /// <summary>
        /// The address of the Calmezo platform the Connector is connected to.
        /// </summary>
        public string PlatformAddress { get; set; }

        /// <summary>
        /// True if the connector functions as a FIAS client and polls a FIAS server for events.
        /// </summary>
        /// <remarks>
        /// This mode is used for non-FIAS compliant PMSs.
        /// </remarks>
        public bool FiasClientModeEnabled { get; set; }

        /// <summary>
        /// True if a socket to the PMS will be openned and wired to the Calmezo Connector FIAS infrastructure that can process FIAS comunication.
        /// </summary>
        /// <remarks>
        /// This will only create TCP server connections untill its explicitly supported.
        /// </remarks>
        public bool FiasProtocolUsed { get; set; }
        
        /// <summary>
        /// The port at which the open socket will connect to <see cref="PlatformAddress"/>.
        /// Implicitly <see cref="FiasProtocolUsed"/> is required for this to have an effect.
        /// </summary>
        public int PortNumber { get; set; }

        /// <summary>
        /// The address the FIAS server listens on.
        /// </summary>
        public string FiasBindAddress { get; set; }

        /// <summary>
        /// Gets the client token based on the <see cref="PlatformAddress"/>.
        /// </summary>
        public string ClientToken
        {
            get
            {
                // Compared with the resolved address, so an empty PlatformAddress also counts as
                // production.
                if (Instance.GetRestPlatformAddress().SafeEquals(DefaultPlatformAddress))
                {
                    // For the production environment, Connector client token never changes.
                    return "<PRODUCTION_CLIENT_TOKEN>";
                }

                // A test environment is one listed in GlobalConstants or any address containing
                // "localhost".
                var isTestEnv = GlobalConstants.TestingEnvironments.Contains(Instance.PlatformAddress)
                                || Instance.PlatformAddress.Contains("localhost");

                if (isTestEnv)
                {
                    return Instance.TestingClientToken;
                }

                // Any other address has no client token.
                return null;
            }
        }

        public static string GetConfigurationFilePath()
        {
            var assemblyPath = Assembly.GetEntryAssembly().Location; // \Mews.Connector.WinForms\bin\Debug\xxx.dll
            var folderPath = Path.GetDirectoryName(assemblyPath); // \Mews.Connector.WinForms\bin\Debug
            // The file sits one level above the executable's folder; at a drive root the parent is
            // null and the bare file name is used, relative to the working directory.
            var solutionPath = Path.GetDirectoryName(folderPath) ?? string.Empty;  // \Mews.Connector.WinForms\bin

            return Path.Combine(solutionPath, FileName);
        }

        public string GetRestPlatformAddress()
        {
            var address = PlatformAddress;
            if (string.IsNullOrWhiteSpace(address))
            {
                address = DefaultPlatformAddress;
            }
            return address;
        }

        public string GetSocketPlatformAddress()
        {
            var address = GetRestPlatformAddress();
            if (address.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                address = $"ws{address.Substring(4)}";
            }
            return address;
        }

        public void Save()
        {
            var filePath = GetConfigurationFilePath();

            Save(filePath);
        }

        public void Save(string filePath)
        {
            var serializer = new XmlSerializer(typeof(ConnectorSettings));
            // FileMode.Create truncates an existing file.
            using (var stream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
            {
                serializer.Serialize(stream, this);
            }
        }

        public void Reset()
        {
            ConnectorToken = null;
            // A placeholder text, not a usable token.
            TestingClientToken = DefaultClientToken;
            PlatformAddress = DefaultPlatformAddress;
            FiasProtocolUsed = false;
            FiasClientModeEnabled = false;
            PortNumber = 3333;
            FiasBindAddress = DefaultFiasBindAddress;
        }

        public void LoadOrReset()
        {
            var filePath = GetConfigurationFilePath();
            if (!File.Exists(filePath))
            {
                Reset();
                return;
            }

            Load(filePath);
        }

        public void Load(string filePath)
        {
            var serializer = new XmlSerializer(typeof(ConnectorSettings));
            using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Values are copied into this object rather than replacing Instance, so every
                // holder of the singleton sees them.
                var obj = (ConnectorSettings)serializer.Deserialize(stream);

                ConnectorToken = obj.ConnectorToken;
                TestingClientToken = obj.TestingClientToken;
                PlatformAddress = obj.PlatformAddress;
                FiasProtocolUsed = obj.FiasProtocolUsed;
                FiasClientModeEnabled = obj.FiasClientModeEnabled;
                PortNumber = obj.PortNumber;
                // A file without FiasBindAddress binds on all interfaces; other absent elements
                // keep the deserializer's defaults, such as PortNumber 0.
                FiasBindAddress = obj.FiasBindAddress ?? DefaultFiasBindAddress;
            }
        }
    }
}
