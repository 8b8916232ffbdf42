/*
 * Logs in to the platform over REST, keeps a websocket connection alive, and passes the platform's
 * device commands to plugins, reporting their state changes back. Init hooks up the heartbeat,
 * ReloadSettings builds the clients and the optional FIAS server, and Login signs in and sets
 * IsLoggedIn. Changing IsLoggedIn starts or stops the five-minute heartbeat, and each heartbeat
 * pings or (re)connects the socket. A socket connect, a "Pending" socket message or
 * ForceDownloadCommands fetches active commands and routes each one to a plugin. Plugin state
 * changes come back through CommandsChanged, and any 401 reply sets IsLoggedIn to false, which
 * stops the heartbeat and clears plugin commands.
 */
using log4net;
using Calmezo.Connector.Linq;
using Calmezo.Connector.Modularity;
using Calmezo.Connector.Modularity.Commands;
using Calmezo.Connector.Modularity.Fias;
using Calmezo.Connector.ServerApi.V1;
using Calmezo.Connector.ServerApi.V1.Commands;
using Calmezo.Connector.ServerApi.V1.Result;
using Calmezo.Connector.Threading;
using NodaTime;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;

namespace Calmezo.Connector
{
    public class Broker
    {
        /// <summary>
        /// Raised with the old and new value; the constructor subscribes the broker itself, so
        /// login state changes always drive the heartbeat.
        /// </summary>
        public event EventHandler<ValueChangeEventArgs<Boolean>> IsLoggedInChanged;
        public event EventHandler IsDownloadingCommandsChanged;
        public event EventHandler<ValueEventArgs<LoginData>> LoginSucceeded;
        public event EventHandler LoginFailed;

        private Boolean isLoggedIn;
        /// <summary>
        /// Passed by ref to Helpers.FlaggedAction around each download; IsDownloadingCommands
        /// treats any value above zero as a download in progress.
        /// </summary>
        private Int32 processingCommandsFlag;

        private readonly SocketApiClient socketClient = new SocketApiClient();
        /// <summary>
        /// A System.Timers.Timer, so Elapsed runs on a thread-pool thread, not on the caller's
        /// thread.
        /// </summary>
        private readonly Timer heartbeat = new Timer();
        private TimeSpan RefreshInterval { get; } = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Rebuilt on every ReloadSettings and handed to plugins with each command; it stays null
        /// when FIAS server mode is off.
        /// </summary>
        private FiasServer fiasServer = null;

        private PluginManager plugins;
        /// <summary>
        /// Built with ConnectorToken and used only for SignIn; later platform calls go through
        /// PlatformClient with the session accessToken.
        /// </summary>
        private RestApiClient restClient = null;
        private String accessToken = null;

        public Broker()
        {
            IsLoggedInChanged += Broker_IsLoggedInChanged;
            socketClient.Connected += SocketClient_Connected;
            socketClient.Disconnected += SocketClient_Disconnected;
            socketClient.ErrorOccured += SocketClient_ErrorOccured;
            socketClient.MessageReceived += SocketClient_MessageReceived;
        }

        #region Properties

        public String ConnectorToken
        {
            get { return ConnectorSettings.Instance.ConnectorToken; }
        }

        public String ClientToken
        {
            get { return ConnectorSettings.Instance.ClientToken; }
        }

        public Boolean IsLoggedIn
        {
            get { return isLoggedIn; }
            // Raises only on a real change, and because the value is a Boolean the old value is
            // always !value.
            set { if (value != isLoggedIn) { isLoggedIn = value; IsLoggedInChanged.Raise(this, new ValueChangeEventArgs<Boolean>(!value, value)); } }
        }

        /// <summary>
        /// A new client is created on every access, so each call uses the accessToken stored by the
        /// latest successful Login.
        /// </summary>
        private RestApiClient PlatformClient => new RestApiClient(ConnectorSettings.Instance.GetRestPlatformAddress(), ClientToken, accessToken);

        public Boolean IsDownloadingCommands
        {
            get { return processingCommandsFlag > 0; }
        }

        public ILog Log
        {
            get { return LogManager.GetLogger(this.GetType()); }
        }

        public PluginManager Plugins
        {
            get { return plugins; }
            set
            {
                // The reference check stops the same manager from being subscribed twice; the old
                // manager is unsubscribed first so it no longer reports commands.
                if (!ReferenceEquals(plugins, value))
                {
                    UnsubscribePluginManagerEvents(plugins);

                    plugins = value;

                    SubscribePluginManagerEvents(value);
                }
            }
        }

        #endregion

        #region Methods

        public void ForceDownloadCommands()
        {
            // Fire-and-forget: the download runs on a background task and this call returns at
            // once.
            DownloadAndProcessActiveCommandsAsync();
        }

        #endregion

        #region Initialization

        public void Init()
        {
            // Removing the handler before adding it keeps repeated Init calls from attaching it
            // more than once.
            heartbeat.Elapsed -= this.Heartbeat_Elapsed;
            heartbeat.Elapsed += this.Heartbeat_Elapsed;
            ReloadSettings();
            Login();
        }

        public void ReloadSettings()
        {
            // Five minutes, so the timer interval is 300000 ms.
            heartbeat.Interval = RefreshInterval.TotalMilliseconds;
            // Rebuilt here so changed addresses or tokens take effect on the next Login.
            this.restClient = new RestApiClient(ConnectorSettings.Instance.GetRestPlatformAddress(), ClientToken, ConnectorToken);
            this.socketClient.PlatformAddress = ConnectorSettings.Instance.GetSocketPlatformAddress();
            this.socketClient.AccessToken = ConnectorSettings.Instance.ConnectorToken;
            this.socketClient.ClientToken = ConnectorSettings.Instance.ClientToken;
            // Any running FIAS server is stopped before a new one is created from the current
            // settings.
            InitializeFiasServer();
        }

        protected virtual void OnIsDownloadingCommandsChanged(EventArgs args)
        {
            IsDownloadingCommandsChanged.Raise(this, args);
        }

        protected virtual void OnLoginSucceeded(ValueEventArgs<LoginData> args)
        {
            LoginSucceeded.Raise(this, args);
        }

        protected virtual void OnLoginFailed(EventArgs args)
        {
            LoginFailed.Raise(this, args);
        }

        #endregion

        #region Network connection

        public void Login()
        {
            Boolean success = true;
            var loginData = new LoginData();

            // Without a connector token no sign-in request is sent and login fails at once.
            if (ConnectorToken.IsEmptyOrWhitespace())
            {
                success = false;
            }
            else
            {
                try
                {
                    var result = restClient.SignIn();

                    // A null result, an empty access token or a 401 status each count as a failed
                    // login.
                    if (result == null || result.AccessToken.IsEmptyOrWhitespace() || result.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    {
                        success = false;
                    }
                    else
                    {
                        // The Tzdb indexer throws for an unknown zone id; the catch below then
                        // turns that into a failed login.
                        var timeZone = DateTimeZoneProviders.Tzdb[result.Enterprise.TimeZoneIdentifier];

                        loginData.AccessToken = result.AccessToken;

                        result.Enterprise.IfDefined(e =>
                        {
                            loginData.EnterpriseId = e.Id;
                            loginData.EnterpriseName = e.Name;
                            loginData.TimeZoneIdentifier = e.TimeZoneIdentifier;
                        });

                        this.accessToken = result.AccessToken;
                        // If Plugins is still null here, the exception is caught below and login
                        // counts as failed, so Plugins must be set before Login.
                        this.Plugins.LocalTimeZone = timeZone;
                    }
                }
                catch (Exception e)
                {
                    Log.LogWarning("[Broker] Connection failed.", new { Exception = e });
                    success = false;
                }
            }

            // The events are raised before IsLoggedIn is updated, so their handlers still see the
            // previous login state.
            if (!success)
            {
                Log.LogWarning("[Broker] Login failed.");
                OnLoginFailed(EventArgs.Empty);
            }
            else
            {
                Log.LogInfo("Login succeeded.");
                OnLoginSucceeded(new ValueEventArgs<LoginData>(loginData));
            }

            // The change handler runs only when the state actually changes, so a second successful
            // login does not restart the heartbeat.
            IsLoggedIn = success;
        }

        /// <summary>
        /// sends a ping request to the websocket-API
        /// </summary>
        /// <param name="thrownException">
        ///     outputs the exception if one was thrown, otherwise output is null
        /// </param>
        /// <returns>if the ping was successfully send</returns>
        public Boolean PingWebsocket(out Exception thrownException)
        {
            return socketClient.TryPing(out thrownException);
        }

        private void InitializeFiasServer()
        {
            if (fiasServer != null)
            {
                fiasServer.Stop();
                fiasServer = null;
            }

            // A local FIAS server runs only when the FIAS protocol is used and FIAS client mode is
            // disabled.
            var fias = ConnectorSettings.Instance.FiasProtocolUsed == true && ConnectorSettings.Instance.FiasClientModeEnabled == false;

            // Only the true branch is given, so in every other case fiasServer stays null after
            // the reset above.
            fias.Match(
                t =>
                {
                    fiasServer = new FiasServer(ConnectorSettings.Instance.PortNumber, ConnectorSettings.Instance.FiasBindAddress, this.Log);
                    fiasServer.Start();
                });
        }

        private void Broker_IsLoggedInChanged(Object sender, ValueChangeEventArgs<Boolean> e)
        {
            var isLoggedIn = e.NewValue;

            // Reads the property rather than e.NewValue; both match here, because the setter
            // assigns the field before raising the event.
            Plugins.IfDefined(p => p.IsLoggedIn = IsLoggedIn);

            if (isLoggedIn)
            {
                this.heartbeat.Start();
                // Runs one heartbeat at once so the socket connects without waiting for the first
                // timer tick.
                HandleHeartbeat();
            }
            else
            {
                this.heartbeat.Stop();
                // Clearing runs on a background task and is not awaited.
                ClearCommandsAsync();
            }
        }

        private void ClearCommands()
        {
            Plugins.IfDefined(p => p.ClearCommands());
        }

        private Task ClearCommandsAsync()
        {
            return Task.Run(() => ClearCommands());
        }

        private async void DownloadAndProcessActiveCommandsAsync()
        {
            // The whole body runs on the thread pool and catches its own exceptions, so nothing
            // escapes this async void method.
            await Task.Run(() =>
             {
                 try
                 {
                     // IsDownloadingCommandsChanged is raised inside the flagged action and again
                     // in finally, so listeners are told both when a download starts and when it
                     // ends, even if it fails.
                     Helpers.FlaggedAction(ref processingCommandsFlag, () =>
                     {
                         OnIsDownloadingCommandsChanged(EventArgs.Empty);
                         DownloadAndProcessActiveCommandsCore();
                     });
                 }
                 catch (Exception e)
                 {
                     Log.LogError(e, "[Broker] Processing commands failed.");
                 }
                 finally
                 {
                     OnIsDownloadingCommandsChanged(EventArgs.Empty);
                 }
             });
        }
        private void DownloadAndProcessActiveCommandsCore()
        {
            // Commands are fetched only while logged in; a socket message can arrive after logout.
            if (!IsLoggedIn)
            {
                return;
            }

            DeviceCommand[] commands = null;

            try
            {
                this.Log.LogDebug("fetching active commands.");
                var response = PlatformClient.GetAllActive();

                if (response != null)
                {
                    // A 401 logs the broker out, which stops the heartbeat and clears plugin
                    // commands, so no commands are dispatched.
                    if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    {
                        IsLoggedIn = false;
                        return;
                    }

                    commands = response.Commands;

                    this.Log.LogDebug($"fetched '{response.Commands.IfDefined(c => c.Length)}' commands.");
                }
            }
            catch (Exception e)
            {
                // On a failed request commands stays null and no command is dispatched.
                Log.LogError(e, "[Broker] Processing commands failed.");
            }

            foreach (var serverCommand in commands.ExceptNulls())
            {
                this.Log.LogDebug($"Searching for device for command '{serverCommand.Id}'");
                var plugin = GetPlugin(serverCommand);

                // A command no plugin can handle is reported to the server with the Error state.
                if (plugin == null)
                {
                    Log.LogWarning("[Broker] Command cannot be processed. No suitable plugin found.", new { Command = serverCommand });
                    UpdateCommandStateOnServer(
                        new ReadOnlyPluginCommand(new PluginCommand
                        {
                            Id = serverCommand.Id,
                            State = PluginCommandState.Error,
                            ClientSideErrorMessage = "Error: There is no device which could process this command."
                        })
                    );
                }
                else
                {
                    // The plugin receives the FIAS server (null when not in server mode) and the
                    // current session token with the platform address.
                    plugin.AcceptCommandData(serverCommand, fiasServer, new ConnectionConfiguration(ConnectorSettings.Instance.PlatformAddress, accessToken, ClientToken));
                }
            }
        }

        #endregion

        #region Heartbeat

        private void Heartbeat_Elapsed(Object sender, ElapsedEventArgs e)
        {
            HandleHeartbeat();
        }

        /// <summary>
        /// Three cases: logged out does nothing, connected pings, and disconnected connects.
        /// </summary>
        private void HandleHeartbeat()
        {
            if (!IsLoggedIn)
            {
                return;
            }
            else if (socketClient.IsConnected)
            {
                var pingResult = socketClient.TryPing(out Exception exception);

                if (Check.IsNotNull(exception))
                {
                    Log.LogError(exception, "[Broker] Ping failed.");
                }

                // Any false ping result forces a reconnect, whether or not an exception was
                // returned; the exception is only logged above.
                if (!pingResult)
                {
                    Log.LogWarning("[Broker] Ping failed. Reconecting.");
                    this.socketClient.Reconnect();
                }
            }
            else
            {
                // A successful connect raises Connected, which in turn downloads the active
                // commands.
                this.socketClient.Connect();
            }
        }

        #endregion

        #region SocketApiClient events

        private void SocketClient_ErrorOccured(Object sender, ExceptionEventArgs e)
        {
            Log.LogError(e.Exception ?? new ApplicationException("Unkown error in SocketApiClient."));
        }

        private void SocketClient_Disconnected(Object sender, EventArgs e)
        {
            Log.LogDebug("WebSocketClient disconnected.");
        }

        private void SocketClient_Connected(Object sender, EventArgs e)
        {
            Log.LogDebug("WebSocketClient connected.");

            // Every connect or reconnect downloads active commands, so commands issued while the
            // socket was down are picked up.
            DownloadAndProcessActiveCommandsAsync();
        }

        private void SocketClient_MessageReceived(Object sender, ValueEventArgs<WsResult> args)
        {
            //Because dynamic types cannot be interpreted correctly at compile time
            //they must first be converted to static types to access them
            //in this case they're first converted to object, then to the event type and then to the object[] type. Only then can its attributes be called
            var events = args
               .IfDefined(a => a.Value)
               .IfDefined(e => (Object[])e.Events);

            // The fold is true if any event's State is "Pending"; for events with states Done and
            // Pending it gives false | true = true.
            var queryCommands = events
                .IfDefined(e => e.Aggregate(false, (r, ev) => r |= ((String)((dynamic)ev).State.Value).SafeEquals("Pending")));

            if (queryCommands)
            {
                //download commands only if the message was a command send notification
                ThreadExtensions.EnUsUICultureAction(() => DownloadAndProcessActiveCommandsAsync());
            }
        }
        #endregion

        #region PluginManager events

        private void OnPluginsManagerCommandsChanged(Object sender, ReadOnlyPluginCommandEventArgs e)
        {
            // After logout, plugin state changes are not reported; the plugin commands are cleared
            // instead.
            if (!IsLoggedIn)
            {
                plugins.IfDefined(p => p.ClearCommands());
                return;
            }

            var commands = e.Commands;

            if (commands.IsEmpty())
                return;

            foreach (var command in commands)
            {
                UpdateCommandStateOnServer(command);
            }
        }

        private void SubscribePluginManagerEvents(PluginManager manager)
        {
            manager.IfDefined(m => m.CommandsChanged += OnPluginsManagerCommandsChanged);
        }

        private void UnsubscribePluginManagerEvents(PluginManager manager)
        {
            manager.IfDefined(m => m.CommandsChanged -= OnPluginsManagerCommandsChanged);
        }

        private void UpdateCommandStateOnServer(ReadOnlyPluginCommand command)
        {
            // Only sends when the state differs from the last reported one: with Pending reported
            // and the command now in Processing it sends, and after SetPreviousReportedState a
            // repeated Processing event sends nothing.
            if (command.State != command.PreviousReportedServerState)
            {
                var parameters = new UpdateCommandParameters()
                {
                    CommandId = command.Id,
                    State = command.State.ToString(),
                    Notes = command.ErrorMessage
                };

                try
                {
                    Log.LogInfo($"Updating command state on server. State: '{command.State}' CommandID: '{command.Id}'");
                    var result = PlatformClient.UpdateCommand(parameters);

                    if (result != null && result.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    {
                        IsLoggedIn = false;
                        // On 401 or an exception the reported state is not updated, so the next
                        // change event for this command tries again.
                        return;
                    }

                    command.SetPreviousReportedState(command.State);
                    Log.LogDebug($"Command state updated. CommandID: '{command.Id}'");
                }
                catch (Exception e)
                {
                    Log.LogError(e, "[Broker] Updating command failed.", new { Command = command });
                }
            }
        }

        #endregion

        private IPlugin GetPlugin(DeviceCommand command)
        {
            // A plugin matching the command's device type wins; the key-cutter lookup is only the
            // fallback.
            return FindTypedPlugin(command) ?? FindKeyCutterPlugin(command);
        }

        private IPlugin FindTypedPlugin(DeviceCommand command)
        {
            var device = command?.Device;
            var deviceType = device?.Type;

            return Plugins
                ?.FindPluginByDeviceType(deviceType);
        }

        /// <summary>
        /// Reads Data.KeyCutterData.Value as a JSON string and looks up the plugin by its Type
        /// field; a missing member, bad JSON or unknown type gives null.
        /// </summary>
        private IPlugin FindKeyCutterPlugin(DeviceCommand command)
        {
            try
            {
                dynamic data = command.Data;
                dynamic keyCutterCommandValue = data.KeyCutterData;

                if (keyCutterCommandValue.Value != null)
                {
                    var parsedData = JObject.Parse(keyCutterCommandValue.Value);

                    return plugins.FindPluginByDeviceType(parsedData.Type.ToString());
                }
            }
            catch (Exception) /* might fail, ignore */{
            }

            return null;
        }
    }
}
