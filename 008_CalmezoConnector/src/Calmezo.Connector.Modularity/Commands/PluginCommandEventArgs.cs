/*
 * Carries one command to event handlers as a read-only wrapper, either built around a mutable
 * PluginCommand or reused as given, and lets a handler set Cancel.
 */
namespace Calmezo.Connector.Modularity.Commands
{
    public class PluginCommandEventArgs : System.EventArgs
    {
        public PluginCommandEventArgs(PluginCommand command)
        {
            Check.ThrowIfArgIsNull(command, nameof(command));

            // The wrapper reads the source command on each access, so handlers see later changes
            // to it.
            this.Command = new ReadOnlyPluginCommand(command);
        }
        public PluginCommandEventArgs(ReadOnlyPluginCommand command)
        {
            Check.ThrowIfArgIsNull(command, nameof(command));

            this.Command = command;
        }

        public ReadOnlyPluginCommand Command { get; }

        public bool Cancel { get; set; }
    }
}
