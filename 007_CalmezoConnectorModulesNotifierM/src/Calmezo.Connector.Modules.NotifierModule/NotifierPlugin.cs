namespace Calmezo.Connector.Modules.NotifierModule
{
    using Modularity;
    using Modularity.Commands;
    using ServerApi.V1.Commands;

    /// <summary>Plugin adapter for notifier module</summary>
    public sealed class NotifierPlugin : PluginBase
    {
        /// <summary>
        /// Private so that Default, exposed through the Plugin attribute, is the only instance.
        /// </summary>
        private NotifierPlugin()
        {
            
        }

        private static readonly NotifierPlugin DefaultInstance = new NotifierPlugin();

        /// <summary>Gets the default plugin.</summary>
        [Plugin]
        public static NotifierPlugin Default
        {
            get { return DefaultInstance; }
        }

        /// <summary>Gets the unique identifier of this plugin.</summary>
        public override string UniqueIdentifier
        {
            get { return "{4AA07788-7AAF-4A36-94F0-CBD8687EF0AD}"; }
        }
        
        /// <summary>Gets the display name of this plugin.</summary>
        public override string DisplayName
        {
            get { return "Notifier"; }
        }

        /// <summary>Gets the description of this plugin.</summary>
        public override string Description
        {
            get { return "Shows notifications from server."; }
        }

        /// <summary>Gets the display version of this plugin.</summary>
        public override string DisplayVersion
        {
            get { return "0.1"; }
        }

        /// <summary>
        /// Gets the device types supported by this plugin.
        /// If null is returned or array is empty, this plugin is treated as supporting all device types.
        /// </summary>
        public override string[] SupportedDeviceTypes
        {
            get { return null; }
        }

        /// <summary>Converts generic object received from server to the PluginCommand class.</summary>
        /// <param name="commandData">Data from server.</param>
        protected override PluginCommand CreatePluginCommand(object commandData)
        {
            Check.ThrowIfArgIsNull(commandData, "commandData");

            // A direct cast, so any payload that is not a V1 DeviceCommand throws
            // InvalidCastException rather than yielding null.
            var data = (DeviceCommand)commandData;

            // Commands built from server data always start as Confirmed.
            var command = new PluginCommand() { State = PluginCommandState.Confirmed };
            UpdatePluginCommand(command, data);

            return command;
        }

        /// <summary>Updates all mutable properties of PluginCommand from the server data.</summary>
        private void UpdatePluginCommand(PluginCommand command, DeviceCommand data)
        {
            Check.ThrowIfArgIsNull(command, "command");
            Check.ThrowIfArgIsNull(data, "v1Data");

            command.InputData = data;
            command.Id = data.Id;
            // Check only guards data itself, so a command whose Device is null throws
            // NullReferenceException here.
            command.DeviceId = data.Device.Id;
            command.DeviceName = data.Device.Name;
            command.DeviceTypeName = data.Device.Type;

            // The server data carries no name, so the Id is shown instead; an Id of 42 gives
            // "missing name (42)".
            command.DisplayName = "missing name (" + data.Id + ")";
        }
    }
}
