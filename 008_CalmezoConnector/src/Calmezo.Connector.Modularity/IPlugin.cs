/*
 * Defines the contract between the connector host and a plugin. The host sets HostInfo and passes
 * command data, the FIAS server and the connection settings to AcceptCommandData. The plugin
 * reports commands through events and through read-only wrappers, whose states come from
 * PluginCommandState.
 */
using System;
using System.Collections.Generic;
using Calmezo.Connector.Modularity.Commands;
using Calmezo.Connector.Modularity.Fias;

namespace Calmezo.Connector.Modularity
{
	public interface IHostInfo
	{
		bool IsLoggedIn { get; }

		NodaTime.DateTimeZone LocalTimeZone { get; }
	}

    public interface IPlugin
    {
        event EventHandler<ExceptionEventArgs> ErrorOccurred;

        /// <summary>
        /// Handlers must allow for Commands being null in the event arguments.
        /// </summary>
        event EventHandler<ReadOnlyPluginCommandEventArgs> CommandsChanged;

        event EventHandler CommandsCleared;

        IHostInfo HostInfo { get; set; }

        string UniqueIdentifier { get; }

        IEnumerable<String> SupportedDeviceTypes { get; }

        /// <summary>
        /// Through the server, a plugin can get the client connection with GetConnection and wait
        /// for the reply with ReadAnswer.
        /// </summary>
        void AcceptCommandData(object commandData, FiasServer server, ConnectionConfiguration configuration);

        /// <summary>
        /// Gets the commands.
        /// </summary>
        /// <returns></returns>
        ReadOnlyPluginCommand[] GetCommands();

        /// <summary>
        /// Tries the cancel command.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <returns></returns>
        bool TryCancelCommand(string id);

        /// <summary>
        /// Clears commands
        /// </summary>
        void ClearCommands();
    }
}

namespace Calmezo.Connector.Modularity.Commands
{
    /// <summary>
    /// Command state types
    /// </summary>
    public enum PluginCommandState
    {
        /// <summary>
        /// As the first member, Unknown is the default value, so a command whose State was never
        /// set reports Unknown.
        /// </summary>
        Unknown,
        Pending,
        Received,
        Processing,
        Processed,
        Cancelled,
        /// <summary>
        /// PluginCommand.SetErrorState sets this state together with the client-side error message.
        /// </summary>
        Error
    }
}
