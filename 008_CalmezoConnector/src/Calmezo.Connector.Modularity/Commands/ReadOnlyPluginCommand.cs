/*
 * Exposes a PluginCommand through getters that read the wrapped instance on every access, so
 * values follow later changes to that command. Only PreviousReportedServerState can be written
 * back, through SetPreviousReportedState. Equality and hash code come from the wrapped command, so
 * two wrappers around the same command compare equal and collide in hash sets.
 */
using System;
using Calmezo.Connector.Modularity.Fias;

namespace Calmezo.Connector.Modularity.Commands
{
	public class ReadOnlyPluginCommand
	{
		PluginCommand command;
		public ReadOnlyPluginCommand(PluginCommand source)
		{
			Check.ThrowIfArgIsNull(source, nameof(source));

			this.command = source;
		}

		public string Id => this.command.Id;

		public string DisplayName => this.command.DisplayName;

        public string DeviceName => this.command.DeviceName;

        public string DeviceTypeName => this.command.DeviceTypeName;

        public int SequenceNumber => this.command.SequenceNumber;

        public bool IsRemoved => this.command.IsRemoved;

        public PluginCommandState State => this.command.State;

        public PluginCommandState PreviousReportedServerState => this.command.PreviousReportedServerState;

        /// <summary>
        /// Surfaces ClientSideErrorMessage, which PluginCommand.SetErrorState sets together with
        /// the Error state.
        /// </summary>
        public string ErrorMessage => this.command.ClientSideErrorMessage;

        public string CreatedUtc => this.command.CreatedUtc;

        public override int GetHashCode()
        {
            return this.command.GetHashCode();
        }

        public void SetPreviousReportedState(PluginCommandState state)
        {
            this.command.PreviousReportedServerState = state;
        }

        public override bool Equals(object obj)
        {
            if (obj is ReadOnlyPluginCommand other)
            {
                return object.Equals(this.command, other.command);
            }
            else
                return base.Equals(obj);
        }
    }
}
