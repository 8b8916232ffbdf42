/*
 * Keeps one device's command queue and runs its commands one at a time on a background Task.
 * AcceptCommand appends new commands, or merges one whose Id is already queued, and starts
 * processing. ProcessQueueAsync starts at most one task; that task takes the first Received
 * command, marks it Processing, runs the process action and removes it, and a continuation calls
 * ProcessQueueAsync again until no Received command is left. syncRoot guards processingTask and
 * the queue list guards its contents, and single commands are locked while their State is read or
 * changed. Every change of state and every removal is announced through CommandChanged, and
 * exceptions thrown by handlers are logged.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using log4net;
using Calmezo.Connector.Linq;
using Calmezo.Connector.Modularity.Commands;
using Calmezo.Connector.Threading;

using System.Linq;

namespace Calmezo.Connector.Modularity
{
    public class PluginCommandProcessor
    {
        readonly Action<PluginCommand> processAction;
        readonly Func<IHostInfo> hostInfoProvider;

        /// <summary>
        /// The most recently started worker task; it is read and replaced only under syncRoot.
        /// </summary>
        Task processingTask;
        readonly object syncRoot = new object();

        /// <summary>
        /// Commands stay here until processed, cancelled or cleared; the list is also the lock
        /// object for all queue access.
        /// </summary>
        readonly IList<PluginCommand> queue = new List<PluginCommand>();

        public PluginCommandProcessor(Action<PluginCommand> processor, Func<IHostInfo> provider)
        {
            Check.ThrowIfArgIsNull(processor, nameof(processor));
            Check.ThrowIfArgIsNull(provider, nameof(provider));

            processAction = processor;
            hostInfoProvider = provider;
        }

        public event EventHandler<ValueEventArgs<PluginCommand>> CommandChanged;

        public int CommandsCount
        {
            get
            {
                lock (queue)
                {
                    return queue.Count;
                }
            }
        }

        protected ILog Log => LogManager.GetLogger(GetType());

        public PluginCommand[] GetCommands()
        {
            lock (queue)
            {
                return queue.ToArray();
            }
        }

        /// <summary>
        /// The queue is emptied under the lock, but marking and notifying happen after the lock is
        /// released, so handlers can call back into this processor without deadlock.
        /// </summary>
        public void ClearCommands()
        {
            PluginCommand[] commands;
            lock (queue)
            {
                commands = queue.ToArray();
                queue.Clear();
            }

            foreach (var command in commands)
            {
                command.IsRemoved = true;
            }

            foreach (var command in commands)
            {
                NotifyCommandChange(command);
            }
        }

        public void AcceptCommand(PluginCommand command)
        {
            Check.ThrowIfArgIsNull(command, nameof(command));
            if (command.Id.IsEmptyOrWhitespace())
            {
                throw new ArgumentException("ID of command must be properly set.", command.Id);
            }
            // While not logged in, commands are dropped silently and no event is raised.
            if (IsNotLoggedIn()) return;

            PluginCommand toMerge = null;
            lock (queue)
            {
                // A command already in the queue, as judged by Contains, is ignored.
                if (queue.Contains(command)) return;

                // A queued command with the same Id is treated as a duplicate: the incoming one is
                // merged into it and never queued itself.
                toMerge = queue.FirstOrDefault(cmd => cmd.Id == command.Id);
                if (toMerge == null)
                {
                    // The new number is one above the highest number still queued: with queued
                    // numbers 3 and 7 the new command gets 8, and with an empty queue it gets 1,
                    // so numbering starts again whenever the queue drains.
                    var maxNumber = queue.Count > 0 ? queue.Max(x => x.SequenceNumber) : 0;
                    command.SequenceNumber = maxNumber + 1;
                    command.State = PluginCommandState.Received;
                    queue.Add(command);
                }
            }

            // The merge path does not start processing, since the existing command is already
            // queued; a change is announced only when the merge succeeds.
            if (toMerge != null)
            {
                if (TryMergeDeviceCommands(command, toMerge))
                {
                    NotifyCommandChange(toMerge);
                }
                return;
            }

            NotifyCommandChange(command);

            ProcessQueueAsync();
        }

        /// <summary>
        /// Returns false for an unknown id and for any state not listed, such as Processing.
        /// Received, Pending, Unknown or Cancelled commands become Cancelled and are removed. Error
        /// or Processed commands are removed with their state unchanged. The notification is sent
        /// in finally, after both locks are released.
        /// </summary>
        public bool TryCancelCommand(string id)
        {
            PluginCommand cancellingCommand = null;
            var mustSaveActionStateAndNotify = false;
            try
            {
                lock (queue)
                {
                    cancellingCommand = queue.FirstOrDefault(c => c.Id == id);
                    if(Check.IsNull(cancellingCommand)) return false;
                    // Locking the command keeps this state check from racing the worker's switch
                    // from Received to Processing.
                    lock (cancellingCommand)
                    {
                        switch (cancellingCommand.State)
                        {
                            case PluginCommandState.Received:
                            case PluginCommandState.Pending:
                            case PluginCommandState.Unknown:
                            case PluginCommandState.Cancelled:
                                cancellingCommand.State = PluginCommandState.Cancelled;
                                mustSaveActionStateAndNotify = true;
                                queue.Remove(cancellingCommand);
                                return true;
                            case PluginCommandState.Error:
                            case PluginCommandState.Processed:

                                mustSaveActionStateAndNotify = true;
                                queue.Remove(cancellingCommand);
                                return true;
                            default:
                                return false;
                        }
                    }
                }
            }
            finally
            {
                if(mustSaveActionStateAndNotify)
                {
                    NotifyCommandChange(cancellingCommand);
                }
            }
        }

        public void ProcessQueueAsync()
        {
            lock (syncRoot)
            {
                // If the previous task has not ended, nothing is started here; that task's
                // continuation calls this method again once it finishes.
                if (processingTask.IfDefined(p => p.IsNotEnded()))
                {
                    return;
                }

                lock (queue)
                {
                    // No Received command means no task, which also ends the self-rescheduling
                    // chain.
                    if (!queue.ExceptNulls().Any(c => c.State == PluginCommandState.Received)) return;
                }

                // The task is made unstarted so that processingTask is set and the continuations
                // are attached, under syncRoot, before it can run. After it ends, its exception is
                // logged and the queue is checked again.
                var task = new Task(ProcessFirstCommand);

                processingTask = task;
                task.ContinueWith(LogExceptionIfRequired)
                    .ContinueWith(t => ProcessQueueAsync());

                task.Start();
            }
        }

        /// <summary>
        /// Asks the host info provider on every call, so a logout is noticed on the next accept or
        /// processing step.
        /// </summary>
        protected bool IsLoggedIn() => hostInfoProvider.Invoke().IfDefined(p => p.IsLoggedIn);

        protected bool IsNotLoggedIn() => !IsLoggedIn();

        /// <summary>
        /// A null command is ignored. Handler exceptions are logged and not rethrown, so a faulty
        /// subscriber cannot break accepting or processing.
        /// </summary>
        protected virtual void NotifyCommandChange(PluginCommand command)
        {
            if (command == null) return;

            var args = new ValueEventArgs<PluginCommand>(command);
            try
            {
                OnCommandChanged(args);
            }
            catch (Exception exc)
            {
                Log.LogError(exc);
            }
        }

        protected virtual void OnCommandChanged(ValueEventArgs<PluginCommand> args) =>
            CommandChanged.Raise(this, args);

        /// <summary>
        /// Override to implement your own way of handling duplicates in commands queue.
        /// </summary>
        /// <param name="source">Incoming command.</param>
        /// <param name="target">Already queued command.</param>
        /// <returns>True if merge succeeded - duplicate removed.</returns>
        protected bool TryMergeDeviceCommands(PluginCommand source, PluginCommand target)
        {
            Check.ThrowIfArgIsNull(source, nameof(source));
            Check.ThrowIfArgIsNull(target, nameof(target));

            // Only a target that is still Received or Pending is merged; one already Processing or
            // finished cannot change, and false is returned.
            lock (target)
            {
                switch (target.State)
                {
                    case PluginCommandState.Received:
                    case PluginCommandState.Pending:
                        lock (source)
                        {
                            MergeDeviceCommandsCore(source, target);
                        }
                        // If the merge put the target into Error, false is returned;
                        // MergeDeviceCommandsCore has already announced that change, so
                        // AcceptCommand does not announce it again.
                        return target.State != PluginCommandState.Error;
                    default:
                        return false;
                }
            }
        }

        protected void MergeDeviceCommandsCore(PluginCommand source, PluginCommand target)
        {
            // A duplicate Id must name the same device id, name and type; otherwise the queued
            // command is flagged as an error instead of being updated.
            if (target.DeviceId != source.DeviceId ||
                target.DeviceName != source.DeviceName ||
                target.DeviceTypeName != source.DeviceTypeName)
            {
                target.SetErrorState("Command is invalid for current specified plugin.");
                NotifyCommandChange(target);
                return;
            }

            // Only DisplayName is taken from the incoming command; all other fields of the queued
            // command stay as they were.
            target.DisplayName = source.DisplayName;
        }

        /// <summary>
        /// Runs as the task's first continuation, so a fault in the worker is logged and does not
        /// stop the next ProcessQueueAsync call.
        /// </summary>
        void LogExceptionIfRequired(Task task) =>
            task.IfDefined(t => t.Exception.IfDefined(e => Log.LogError(e)));

        /// <summary>
        /// Every command is cleared when the login has been lost, because the remaining commands
        /// may no longer be valid.
        /// </summary>
        void ProcessFirstCommand()
        {
            // Check whether we are still logged in.
            // If we are not, clear command queue because all commands may have been invalidated.
            if (IsNotLoggedIn())
            {
                ClearCommands();
                return;
            }

            PluginCommand command = null;
            try
            {
                lock (queue)
                {
                    // Picks the first Received command in list order, which is the order commands
                    // were added.
                    command = queue
                        .ExceptNulls()
                        .FirstOrDefault(c => c.State == PluginCommandState.Received);
                    if (Check.IsNull(command)) return;

                    lock (command)
                    {
                        // The state is checked again under the command's own lock before it is
                        // claimed, so only one path can move it out of Received.
                        if (command.State != PluginCommandState.Received) return;
                        command.State = PluginCommandState.Processing;
                    }
                }

                // Processing is announced outside the locks, so handlers cannot block the queue.
                NotifyCommandChange(command);

                // ClearCommands may have emptied the queue since the command was claimed; in that
                // case the command is not run.
                lock (queue)
                {
                    if (!queue.Contains(command))
                    {
                        command.IsRemoved = true;
                        return;
                    }
                }

                // The action runs with no lock held, so cancel, clear and list calls stay
                // responsive during long work.
                processAction(command);

                // An action that set its own final state, such as Error, keeps it; only a command
                // still marked Processing is promoted to Processed.
                if (command.State == PluginCommandState.Processing)
                {
                    command.State = PluginCommandState.Processed;
                }
            }
            catch (Exception exc)
            {
                (exc as ConnectorException).IfDefined(
                    e => Log.LogWarning(exc.Message, new { Exception = e, Command = command }),
                    () => Log.LogError(exc, detail: new { Command = command }));

                // The command is null if the failure came before one was picked, and then no state
                // is set.
                command.IfDefined(c => c.SetErrorState(exc.Message));
            }
            finally
            {
                // finally runs on every exit after the login check, so a picked command always
                // leaves the queue and gets a final notification; when none was picked, Remove
                // finds nothing and NotifyCommandChange ignores the null.
                lock (queue)
                {
                    queue.Remove(command);
                }

                NotifyCommandChange(command);
            }
        }
    }
}
