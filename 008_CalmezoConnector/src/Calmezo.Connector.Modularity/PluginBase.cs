/*
 * Base for plugins: it turns incoming command data into PluginCommand objects, stamps them with
 * server and connection settings, and hands them to a ParallelPluginCommandProcessor that calls
 * ProcessCommand on a per-device background task. Change events from the processor come back as
 * CommandsChanged with read-only copies, and failures while accepting are logged and raised as
 * ErrorOccurred. Subclasses supply SupportedDeviceTypes and override ProcessCommand, and may
 * override CreatePluginCommand. HostInfo should be set before commands arrive, because the
 * processor checks its IsLoggedIn before queuing.
 */
using System;
using System.Collections.Generic;
using log4net;
using Calmezo.Connector.Linq;
using Calmezo.Connector.Modularity.Commands;
using Calmezo.Connector.Modularity.Fias;
using Calmezo.Connector.ServerApi.V1.Commands;
using System.Linq;


namespace Calmezo.Connector.Modularity
{
    public abstract class PluginBase : IPlugin
    {
        readonly ParallelPluginCommandProcessor processor;

        protected PluginBase(string uniqueIdentifier)
        {
            // GetHostInfo is passed as a delegate and reads HostInfo on each call, so a HostInfo
            // set after construction is still seen.
            processor = new ParallelPluginCommandProcessor(ProcessCommand, GetHostInfo);
            processor.CommandChanged += Processor_CommandChanged;
            
            UniqueIdentifier = uniqueIdentifier;
        }
        
        public event EventHandler<ExceptionEventArgs> ErrorOccurred;
        public event EventHandler<ReadOnlyPluginCommandEventArgs> CommandsChanged;
        public event EventHandler CommandsCleared;

        public IHostInfo HostInfo { get; set; }
        public abstract IEnumerable<string> SupportedDeviceTypes { get; }
        public string UniqueIdentifier { get; }
        
        /// <summary>
        /// The logger is looked up by runtime type, so a subclass logs under its own type name.
        /// </summary>
        protected ILog Log => LogManager.GetLogger(GetType());

        /// <summary>
        /// Each queued command is wrapped in a ReadOnlyPluginCommand, so callers get a read-only
        /// view of the queue.
        /// </summary>
        public ReadOnlyPluginCommand[] GetCommands() => processor.GetCommands()
            .Select(cmd => new ReadOnlyPluginCommand(cmd))
            .ToArray();

        public void AcceptCommandData(object commandData, FiasServer server, ConnectionConfiguration configuration)
        {
            // This check is outside the try block, so a null commandData throws ConnectorException
            // to the caller instead of raising ErrorOccurred.
            this.Check(commandData, "Invalid commandData.");

            try
            {
                var command = CreatePluginCommand(commandData);
                // A null result from an overridden CreatePluginCommand becomes an error that is
                // reported through ErrorOccurred.
                if (command == null) throw new InvalidOperationException("No command was created for '" + commandData + "'.");

                try
                {
                    command.Server = server;
                    command.ConnectionConfiguration = configuration;
                    // Pending is only a transient state here: PluginCommandProcessor.AcceptCommand
                    // resets a newly queued command to Received, which is the state its worker
                    // looks for.
                    command.State = PluginCommandState.Pending;
                    
                    Log.LogDebug($"Queuing command '{command.Id}'.");
                    processor.AcceptCommand(command);
                    Log.LogDebug($"Command '{command.Id}' accepted.");
                }
                catch (Exception exc)
                {
                    // Wraps any failure from queuing with the command id, so the logged error
                    // names the command.
                    throw new InvalidOperationException($"Unhandled exception was thrown during processing command (Id: {command.Id}).", exc);
                }
            }
            catch (Exception exc)
            {
                // Every failure, including an InvalidCastException from CreatePluginCommand, ends
                // here: it is logged and raised as ErrorOccurred, and nothing is thrown to the
                // caller.
                Log.LogError(exc);
                OnErrorOccured(new ExceptionEventArgs(exc));
            }
        }

        /// <summary>
        /// Requests cancellation of specified command. The cancellation may fail
        /// </summary>
        /// <param name="id">Identifier of the command.</param>
        /// <returns>
        /// <c>false</c> if failed - unknown command or command is being processed. 
        /// <c>true</c> if the command was cancelled or removed from the queue.
        /// </returns>
        public bool TryCancelCommand(string id) => processor.TryCancelCommand(id);

        /// <summary>
        /// Each removed command is first reported through CommandsChanged by the processor, then
        /// CommandsCleared is raised once.
        /// </summary>
        public void ClearCommands()
        {
            processor.ClearCommands();
            OnCommandsCleared(EventArgs.Empty);
        }

        protected IHostInfo GetHostInfo() => HostInfo;

        protected PluginLogger GetLogger(PluginCommand command) =>
            new PluginLogger(Log, command, SupportedDeviceTypes.MkString());

        /// <summary>
        /// The default only logs. An override runs on the device's worker task; if it leaves the
        /// state at Processing, the processor marks the command Processed, and an exception marks
        /// it as an error.
        /// </summary>
        protected virtual void ProcessCommand(PluginCommand command) =>
            GetLogger(command).LogInfo("Command is being processed.");
        
        protected virtual void OnErrorOccured(ExceptionEventArgs args) =>
            ErrorOccurred.Raise(this, args);

        protected virtual void OnCommandsCleared(EventArgs args) =>
            CommandsCleared.Raise(this, args);

        protected virtual void OnCommandsChanged(ReadOnlyPluginCommandEventArgs args) =>
            CommandsChanged.Raise(this, args);

        protected virtual void NotifyPluginCommandsChange(params PluginCommand[] commands)
        {
            this.Check(commands, "Invalid commands.");
            
            // Handlers get read-only copies, not the live commands the worker changes.
            var args = new ReadOnlyPluginCommandEventArgs(commands.Select(x => new ReadOnlyPluginCommand(x)).ToArray());
            // Handler exceptions are logged and swallowed so they do not escape into the
            // processor's worker task.
            try
            {
                OnCommandsChanged(args);
            }
            catch (Exception exc)
            {
                Log.LogError(exc);
            }
        }

        protected void ProcessCommandsAsync() => processor.ProcessQueueAsync();
 
        /// <summary>
        /// The Check helpers throw ConnectorException, which PluginCommandProcessor logs as a
        /// warning instead of an error when it escapes ProcessCommand.
        /// </summary>
        protected T Check<T>(T obj, string errorMessage) where T: class
        {
            Check(obj.IsNotNull(), errorMessage);
            return obj;
        }

        /// <summary>
        /// Returns the unwrapped value once the check has shown it is present.
        /// </summary>
        protected T Check<T>(T? obj, string errorMessage) where T: struct
        {
            Check(obj.HasValue, errorMessage);
            return obj.Value;
        }

        protected void Check(bool condition, string errorMessage)
        {
            if (!condition) throw new ConnectorException(errorMessage);
        }

        /// <summary>
        /// The data must be a DeviceCommand, because the cast throws for any other type. The
        /// command starts in Received and is filled from the data.
        /// </summary>
        protected virtual PluginCommand CreatePluginCommand(object commandData)
        {
            this.Check(commandData, "Invalid commandData value.");
            
            var devCommand = (DeviceCommand)commandData;
            
            var result = new PluginCommand
            {
                State = PluginCommandState.Received
            };
            
            UpdatePluginCommand(result, devCommand);
            
            return result;
        }

        /// <summary>
        /// data.Device must be non-null because its fields are read directly. DisplayName starts as
        /// the command id and may later be replaced when a duplicate is merged.
        /// </summary>
        void UpdatePluginCommand(PluginCommand command, DeviceCommand data)
        {
            this.Check(command, "Invalid command value.");
            this.Check(data, "Invalid data value.");
            
            command.InputData = data;
            command.Id = data.Id;
            command.DeviceId = data.Device.Id;
            command.DeviceName = data.Device.Name;
            command.DeviceTypeName = data.Device.Type;
            command.DisplayName = data.Id;
            command.CreatedUtc = data.CreatedUtc;
        }

        /// <summary>
        /// Forwards each single command change from the processor as a one-item CommandsChanged.
        /// </summary>
        void Processor_CommandChanged(object sender, ValueEventArgs<PluginCommand> e)
            => NotifyPluginCommandsChange(e.Value);
    }
}
