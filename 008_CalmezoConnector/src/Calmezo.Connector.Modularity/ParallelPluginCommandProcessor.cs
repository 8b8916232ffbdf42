/*
 * Spreads plugin commands over one PluginCommandProcessor per device id, so each device's commands
 * run one after another while different devices have separate queues and tasks. A processor is
 * made the first time a command names its device and is kept in a dictionary guarded by syncRoot.
 * Each processor's CommandChanged is forwarded through this class's own CommandChanged. Listing,
 * cancelling, clearing and starting the queues all fan out over every stored processor.
 */
using System;
using System.Collections.Generic;
using Calmezo.Connector.Collections;
using Calmezo.Connector.Linq;
using Calmezo.Connector.Modularity.Commands;
using System.Linq;

namespace Calmezo.Connector.Modularity
{
    public class ParallelPluginCommandProcessor
    {
        private readonly Action<PluginCommand> processAction;
        private readonly Func<IHostInfo> hostInfoProvider;

        private readonly object syncRoot = new object();
        /// <summary>
        /// Keyed by PluginCommand.DeviceId; entries are only added, never removed, so a device's
        /// processor lives as long as this object.
        /// </summary>
        private readonly IDictionary<string, PluginCommandProcessor> processors = new Dictionary<string, PluginCommandProcessor>();

        public ParallelPluginCommandProcessor(Action<PluginCommand> action, Func<IHostInfo> provider)
        {
            Check.ThrowIfArgIsNull(action, nameof(action));
            Check.ThrowIfArgIsNull(provider, nameof(provider));

            processAction = action;
            hostInfoProvider = provider;
        }

        public event EventHandler<ValueEventArgs<PluginCommand>> CommandChanged;

        public PluginCommand[] GetCommands()
        {
            lock (syncRoot)
            {
                // Flattens each device queue's snapshot into one array, device by device.
                return processors.Values.ExceptNulls()
                    .SelectMany(p => p.GetCommands(), (p, cmd) => cmd)
                    .ToArray();
            }
        }

        public void AcceptCommand(PluginCommand command)
        {
            Check.ThrowIfArgIsNull(command, nameof(command));

            var deviceId = command.DeviceId;
            // An empty device id is rejected before any processor is created for it.
            if (deviceId.IsEmpty()) throw new ArgumentNullException("command.DeviceId");

            PluginCommandProcessor processor;
            // Lookup and creation share the lock, so two commands arriving at once for a new
            // device end up in the same processor instead of racing to Add the same key.
            lock (syncRoot)
            {
                processor = processors.FindOrDefault(deviceId);
                if (Check.IsNull(processor))
                {
                    processor = new PluginCommandProcessor(processAction, hostInfoProvider);
                    processor.CommandChanged += Processor_CommandChanged;
                    processors.Add(deviceId, processor);
                }
            }

            // Called outside the lock so one device's queuing and notifications do not block work
            // on other devices.
            processor.AcceptCommand(command);
        }

        public bool TryCancelCommand(string id)
        {
            lock (syncRoot)
            {
                // Ids are searched across all devices; the first processor that knows the id
                // decides the result, and the rest are not asked.
                var processors = this.processors.Values.ExceptNulls().ToArray();

                foreach (var processor in processors)
                {
                    if (processor.TryCancelCommand(id))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public void ClearCommands()
        {
            PluginCommandProcessor[] processors;
            lock (syncRoot)
            {
                // Only the snapshot is taken under the lock; clearing and its notifications run
                // after the lock is released.
                processors = this.processors.Values.ToArray();
            }

            foreach (var processor in processors)
            {
                processor.ClearCommands();
            }
        }

        public void ProcessQueueAsync()
        {
            lock (syncRoot)
            {
                // Each call only starts a background task if needed and returns without waiting
                // for it.
                foreach (var processor in processors.Values.ExceptNulls())
                {
                    processor.ProcessQueueAsync();
                }
            }
        }

        protected virtual void OnCommandChanged(ValueEventArgs<PluginCommand> args) =>
            CommandChanged.Raise(this, args);

        private void Processor_CommandChanged(object sender, ValueEventArgs<PluginCommand> e) =>
            OnCommandChanged(e);
    }
}
