/*
 * Sends the program's log calls to one shared logger built from app settings. It also wraps a
 * network client that connects to a bridge port on a given IP and passes remote parameter changes
 * to a VSParameterManager. VSCom keeps three linked objects: the controller list, the network
 * client and the manager built on both. StartConnect wires the client's events and connects,
 * BridgeReady marks the link usable and raises ConnectionEstablished, and Disconnect closes the
 * link, raises ConnectionDisconnected and rebuilds all three objects. Two static helpers turn
 * state codes into translated text.
 */
using Lleap.Common.Logger.Enums;
using System;
using System.Net;
using VsComLibPort;

namespace ObbeNor
{

    /// <summary>
    /// Each level method writes through the shared logger, and the Error overloads also set
    /// Tools.IsError. Failures inside the logger never reach the caller; they go to Serilog's
    /// self-log.
    /// </summary>
    public static class Log
    {
        
        /// <summary>
        /// Reads the path from the logger's configuration, so touching it runs the static setup of
        /// _logger like any other member.
        /// </summary>
        public static string FilePath { get { return _logger.Config.CompleteLoggingFilePath; } }
        /// <summary>
        /// The overloads without args pass an empty array, so they take the same path as the params
        /// versions.
        /// </summary>
        public static void Info(string format)
        {
            Log.SendToLogger(format, new object[0], LoggingLevel.Information);
        }

        public static void Info(string format, params object[] args)
        {
            Log.SendToLogger(format, args, LoggingLevel.Information);
        }

        public static void Info(Exception ex, string message)
        {
            Log.SendExceptionToLogger(message, ex, LoggingLevel.Information);
        }

        public static void Warning(string format)
        {
            Log.SendToLogger(format, new object[0], LoggingLevel.Warning);
        }

        public static void Warning(string format, params object[] args)
        {
            Log.SendToLogger(format, args, LoggingLevel.Warning);
        }

        public static void Warning(Exception ex, string message)
        {
            Log.SendExceptionToLogger(message, ex, LoggingLevel.Warning);
        }

        /// <summary>
        /// The flag is set even when the write failed, because SendToLogger swallows its own
        /// errors.
        /// </summary>
        public static void Error(string format)
        {
            SendToLogger(format, new object[0], LoggingLevel.Error);
            Tools.IsError = true;
        }

        public static void Error(string format, params object[] args)
        {
            SendToLogger(format, args, LoggingLevel.Error);
            Tools.IsError = true;
        }

        public static void Error(Exception ex, string message)
        {
            SendExceptionToLogger(message, ex, LoggingLevel.Error);
            Tools.IsError = true;
        }

        /// <summary>
        /// Trace maps to the logger's Debug method, and any level not named in the switch writes
        /// nothing.
        /// </summary>
        private static void SendToLogger(string format, object[] args, LoggingLevel level)
        {
            try
            {
                switch (level)
                {
                    case LoggingLevel.Trace:
                        _logger.Debug(format, args);
                        break;
                    case LoggingLevel.Warning:
                        _logger.Warn(format, args);
                        break;
                    case LoggingLevel.Information:
                        _logger.Info(format, args);
                        break;
                    case LoggingLevel.Error:
                        _logger.Error(format, args);
                        break;
                }
            }
            catch (Exception e)
            {
                // Falls back to Serilog's internal self-log so a broken logger cannot throw into
                // the calling code.
                Serilog.Debugging.SelfLog.WriteLine(string.Format("Failed to write to log. Original Message: {0}, Args: {1}. Logger Error: {2}", format, args, e.Message));
            }
        }

        /// <summary>
        /// Same level mapping as SendToLogger, but the exception is passed to the logger along with
        /// the message.
        /// </summary>
        private static void SendExceptionToLogger(string message, Exception exception, LoggingLevel level)
        {

            try
            {
                switch (level)
                {
                    case LoggingLevel.Trace:
                        _logger.Debug(message, exception);
                        break;
                    case LoggingLevel.Warning:
                        _logger.Warn(message, exception);
                        break;
                    case LoggingLevel.Information:
                        _logger.Info(message, exception);
                        break;
                    case LoggingLevel.Error:
                        _logger.Error(message, exception);
                        break;
                }
            }
            catch (Exception e)
            {
                Serilog.Debugging.SelfLog.WriteLine("Failed to write to log. Original Message: " + message + ". Logger Error: " + e.Message);
            }
        }

        /// <summary>
        /// Takes the appSettings collection, stores the log folder from the shared config store
        /// under the Logger:LogLocation key, replacing any value already there, then builds the
        /// logger configuration from the whole collection.
        /// </summary>
        private static Lleap.Common.Logger.Models.Configuration GetLoggerConfiguration()
        {
            var settings = System.Configuration.ConfigurationManager.AppSettings;
            settings["Logger:LogLocation"] = new Lleap.Common.Configs.ConfigStore().Build<Lleap.Common.Configs.SharedConfigurations.IBaseFolders>().LogFolder;
            return new Lleap.Common.Logger.Models.Configuration(settings);
        }

        /// <summary>
        /// Built once by the static initializer, before the first use of any Log member; if
        /// building throws, every later use of Log fails with a TypeInitializationException.
        /// </summary>
        private static Lleap.Common.Logger.ILogger _logger = Lleap.Common.Logger.LoggerFactory.Logger(GetLoggerConfiguration());
    }

    /// <summary>
    /// The manager, client and controller list are replaced together in Reset, so ParameterManager
    /// returns a different object after each Disconnect; callers must read the property again
    /// rather than keep an old reference.
    /// </summary>
    class VSCom
    {

        public delegate void ConnectionDisconnectedHandler(object sender, EventArgs e);
        /// <summary>
        /// Both events are raised with null EventArgs, so handlers must not read the second
        /// argument.
        /// </summary>
        public event ConnectionDisconnectedHandler ConnectionDisconnected;

        public delegate void ConnectionEstablishedHandler(object sender, EventArgs e);
        public event ConnectionEstablishedHandler ConnectionEstablished;

        private string ip;

        public VSParameterManager ParameterManager
        {
            get
            {
                return sink;
            }
        }

        private VSParameterManager sink;

        private NetworkClient vsNetworkClient;
        private ParameterControllerList parameterControllerList;

        /// <summary>
        /// The same port is passed to Initialize and to ConnectToServer.
        /// </summary>
        private const int BrigdeListenPort = 7558;

        /// <summary>
        /// The manager gets the same client and list that the connection uses, so all parameter
        /// data goes through this one shared list.
        /// </summary>
        public VSCom()
        {
            Log.Info("VSCom.ctor()");

            this.parameterControllerList = new ParameterControllerList();
            this.vsNetworkClient = new NetworkClient();
            this.sink = new VSParameterManager(this.vsNetworkClient, this.parameterControllerList);
        }

        /// <summary>
        /// Handlers are attached to the current client on each call; after Disconnect the rebuilt
        /// client has none until StartConnect runs again. The result of ConnectToServer is only
        /// logged, and the link counts as usable only when BridgeReady fires later.
        /// </summary>
        public void StartConnect(string ip)
        {
            Log.Info("VSCom.StartConnect({0})", ip);

            this.ip = ip;

            vsNetworkClient.ConnectedToServer += new NetworkClient.ConnectedToServerHandler(this.vsNetworkClient_ConnectedToServer);
            vsNetworkClient.BridgeVS2ParameterChanged += new NetworkClient.BridgeVS2ParameterChangedHandler(vsNetworkClient_BridgeVS2ParameterChanged);
            vsNetworkClient.BridgeReady += new NetworkClient.BridgeReadyHandler(this.vsNetworkClient_BridgeReady);
            vsNetworkClient.CommErrorException += new NetworkBase.CommErrorExceptionHandler(this.vsNetworkClient_CommErrorException);
            // Initialize gets this machine's host name from DNS, the bridge port, the WebUI client
            // type and the shared list; errors the library reports through the callback are logged
            // at Info level.
            vsNetworkClient.Initialize(Dns.GetHostEntry("localhost").HostName, BrigdeListenPort, NetworkClientTypes.WebUI, this.parameterControllerList, new Action<Exception, string>((Exception e, string msg) =>
            {
                Log.Info("VSComLibPort: " + e.ToString() + " " + msg);
            }));

            if(vsNetworkClient.ConnectToServer(ip, BrigdeListenPort))
            {
                Log.Info("VSCom.StartConnect() Success", ip);
            } else
            {
                Log.Info("VSCom.StartConnect() Fail", ip);
            }
        }

        /// <summary>
        /// The connection is closed and the field cleared before the manager and subscribers are
        /// told, then Reset builds new instances; because the field is already null, Reset skips
        /// Dispose on this path.
        /// </summary>
        public void Disconnect()
        {
            Log.Info("VSCom.Disconnect()");
            
            try
            {
                if(vsNetworkClient != null)
                    vsNetworkClient.CloseConnection();
            }
            catch (Exception ex)
            {
                // Logged as Error, so a failed close also sets Tools.IsError, while the rest of
                // the teardown still runs.
                Log.Error(ex, "Failed to disconnect vscom, due to being a SimPad?");
            }

            vsNetworkClient = null;

            if(sink != null)
            {
                sink.disconnectedOut();
            }

            if (ConnectionDisconnected != null)
            {
                ConnectionDisconnected(this, null);
            }

            Reset();
        }

        /// <summary>
        /// Disposes the current client if there is one and detaches the old manager's events before
        /// new objects are wired the same way as in the constructor.
        /// </summary>
        public void Reset()
        {
            if (vsNetworkClient != null)
            {
                vsNetworkClient.Dispose();
            }

            if (sink != null)
            {
                sink.DisconnectEvents();
            }

            // Restart the instances
            this.vsNetworkClient = new NetworkClient();
            this.parameterControllerList = new ParameterControllerList();
            this.sink = new VSParameterManager(this.vsNetworkClient, this.parameterControllerList);
        }

        /// <summary>
        /// The manager is notified before subscribers, so it has handled the connect by the time
        /// ConnectionEstablished handlers run.
        /// </summary>
        private void vsNetworkClient_BridgeReady(object sender, EventArgs e)
        {
            this.sink.connectionEstablishedOut();

            if(ConnectionEstablished != null)
            {
                ConnectionEstablished(this, null);
            }
        }

        /// <summary>
        /// Attached in StartConnect but does nothing; the usable-link signal comes from
        /// BridgeReady.
        /// </summary>
        private void vsNetworkClient_ConnectedToServer(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Passes the raw name and value of each remote change to the manager.
        /// </summary>
        private void vsNetworkClient_BridgeVS2ParameterChanged(object sender, NewBridgeParameterEventArgs e)
        {
            this.sink.parameterChangedOutStr(e.name, e.value);
        }

        /// <summary>
        /// Client errors are only logged at Info; they neither set Tools.IsError nor change
        /// connection state here.
        /// </summary>
        private void vsNetworkClient_CommErrorException(object sender, CommErrorParameterEventArgs e)
        {
            Log.Info("VSCom Exception from interface. " + e.header + ". Msg: " + e.message);
        }

    }

    /// <summary>
    /// Returns translated text for each listed state; any other value falls back to the enum's
    /// ToString, which gives its name, or its number if the value is undefined.
    /// </summary>
    static class NetworkState
    {
        public static string GetDescription(NetworkStateEnum e)
        {
            if (e == NetworkStateEnum.NETWORK_STATE_UNKNOWN) return Localization.Translate("Interface is not UP or service is crashed.");
            if (e == NetworkStateEnum.NETWORK_STATE_DEACTIVATING) return Localization.Translate("Interface is going down.");
            if (e == NetworkStateEnum.NETWORK_STATE_ACTIVATING) return Localization.Translate("Interface is going up.");
            if (e == NetworkStateEnum.NETWORK_STATE_FAILED) return Localization.Translate("Interface failed for unknown reason.");
            if (e == NetworkStateEnum.NETWORK_STATE_DISCONNECTED) return Localization.Translate("Interface is UP but not connected.");
            if (e == NetworkStateEnum.NETWORK_STATE_PREPARE) return Localization.Translate("Interface preparing for use (WPA).");
            if (e == NetworkStateEnum.NETWORK_STATE_CONFIG) return Localization.Translate("Interface is being configured.");
            if (e == NetworkStateEnum.NETWORK_STATE_AUTHENTICATING) return Localization.Translate("Interface is being authenticated.");
            if (e == NetworkStateEnum.NETWORK_STATE_NEED_AUTH) return Localization.Translate("Access Point requires password or wrong password used.");
            if (e == NetworkStateEnum.NETWORK_STATE_COMPLETED) return Localization.Translate("Interface has completed the connection, need to get IP.");
            if (e == NetworkStateEnum.NETWORK_STATE_IP_CONFIG) return Localization.Translate("Configuration of IP started, set before actual during dhcp request etc.");
            if (e == NetworkStateEnum.NETWORK_STATE_ACTIVATED) return Localization.Translate("Interface is up and running and ready for use.");
            return e.ToString();
        }
    }

    /// <summary>
    /// Same scheme as NetworkState for device status codes, with ToString as the fallback.
    /// </summary>
    static class BUWifiStatus
    {
        public static string GetDescription(BUWiFiStatusEnum e)
        {
            if (e == BUWiFiStatusEnum.NM_DEVICE_STATE_UNKNOWN) return Localization.Translate("The device is in an unknown state.");
            if (e == BUWiFiStatusEnum.NM_DEVICE_STATE_UNMANAGED) return Localization.Translate("The device is recognized but not managed by NetworkManager.");
            if (e == BUWiFiStatusEnum.NM_DEVICE_STATE_UNAVAILABLE) return Localization.Translate("The device cannot be used (carrier off, rfkill, etc).");
            if (e == BUWiFiStatusEnum.NM_DEVICE_STATE_DISCONNECTED) return Localization.Translate("The device is not connected.");
            if (e == BUWiFiStatusEnum.NM_DEVICE_STATE_PREPARE) return Localization.Translate("The device is preparing to connect...");
            if (e == BUWiFiStatusEnum.NM_DEVICE_STATE_CONFIG) return Localization.Translate("The device is being configured...");
            if (e == BUWiFiStatusEnum.NM_DEVICE_STATE_NEED_AUTH) return Localization.Translate("The device is awaiting authentication...");
            if (e == BUWiFiStatusEnum.NM_DEVICE_STATE_IP_CONFIG) return Localization.Translate("The IP settings of the device are being configured...");
            if (e == BUWiFiStatusEnum.NM_DEVICE_STATE_IP_CHECK) return Localization.Translate("The IP configuration is being checked...");
            if (e == BUWiFiStatusEnum.NM_DEVICE_STATE_SECONDARIES) return Localization.Translate("The secondary configuration is being checked...");
            if (e == BUWiFiStatusEnum.NM_DEVICE_STATE_ACTIVATED) return Localization.Translate("The device is connected.");
            if (e == BUWiFiStatusEnum.NM_DEVICE_STATE_DEACTIVATING) return Localization.Translate("The device is deactivating...");
            if (e == BUWiFiStatusEnum.NM_DEVICE_STATE_FAILED) return Localization.Translate("The device is in a failure state following an attempt to activate it.");
            return e.ToString();
        }
    }
}
