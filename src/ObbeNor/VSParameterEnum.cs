namespace ObbeNor
{
    /// <summary>
    /// Parameters of the unit; each name is the parameter's name on the wire.
    /// </summary>
    public enum VSParameterEnum
    {
        LinkBoxName,
        BUSerial,
        BUFlightMode,
        BUFlightModeStatus,
        BUWiFiSsid,
        BUWiFiState,
        BUWiFiStatus,
        BUWiFiSignalStrength,
        BUConnectToSsid,
        BUConnectToUsername,
        BUConnectToPassword,
        BUConnectToAdhoc,
        BUEventConnectToWiFi
    }

    /// <summary>
    /// The unit's network state, as its BUWiFiState value gives it.
    /// </summary>
    public enum NetworkStateEnum
    {
        NETWORK_STATE_UNKNOWN,
        NETWORK_STATE_DEACTIVATING,
        NETWORK_STATE_ACTIVATING,
        NETWORK_STATE_FAILED,
        NETWORK_STATE_DISCONNECTED,
        NETWORK_STATE_PREPARE,
        NETWORK_STATE_CONFIG,
        NETWORK_STATE_AUTHENTICATING,
        NETWORK_STATE_NEED_AUTH,
        NETWORK_STATE_COMPLETED,
        NETWORK_STATE_IP_CONFIG,
        NETWORK_STATE_ACTIVATED
    }

    /// <summary>
    /// The Wi-Fi device's state, as its BUWiFiStatus value gives it, with NetworkManager's
    /// device-state numbers.
    /// </summary>
    public enum BUWiFiStatusEnum
    {
        NM_DEVICE_STATE_UNKNOWN = 0,
        NM_DEVICE_STATE_UNMANAGED = 10,
        NM_DEVICE_STATE_UNAVAILABLE = 20,
        NM_DEVICE_STATE_DISCONNECTED = 30,
        NM_DEVICE_STATE_PREPARE = 40,
        NM_DEVICE_STATE_CONFIG = 50,
        NM_DEVICE_STATE_NEED_AUTH = 60,
        NM_DEVICE_STATE_IP_CONFIG = 70,
        NM_DEVICE_STATE_IP_CHECK = 80,
        NM_DEVICE_STATE_SECONDARIES = 90,
        NM_DEVICE_STATE_ACTIVATED = 100,
        NM_DEVICE_STATE_DEACTIVATING = 110,
        NM_DEVICE_STATE_FAILED = 120
    }
}
