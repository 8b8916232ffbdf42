/*
 * Carries zero, one or many read-only commands to event handlers.
 */
namespace Calmezo.Connector.Modularity.Commands
{
    public class ReadOnlyPluginCommandEventArgs : System.EventArgs
    {
        public ReadOnlyPluginCommandEventArgs(ReadOnlyPluginCommand command)
        {
            // A null single command leaves Commands null, as does the parameterless constructor;
            // the array constructor stores whatever array it gets, including null.
            if(Check.IsNotNull(command))
                this.Commands = new ReadOnlyPluginCommand[] { command };
        }
        public ReadOnlyPluginCommandEventArgs(ReadOnlyPluginCommand[] commands)
        {
            this.Commands = commands;
        }
        public ReadOnlyPluginCommandEventArgs()
        {
            
        }

        public ReadOnlyPluginCommand[] Commands { get; private set; }
    }
}
