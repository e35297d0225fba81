/*
 * Declares, for P/Invoke, the hosted network enums and structs of wlanapi.h. The opcode and the
 * connection settings go to WlanHostedNetworkSetProperty, and the reason enum comes back as the
 * fail reason of the hosted network calls. Each notification code tells which of the three data
 * structs WLAN_NOTIFICATION_DATA.pData points to. Enums without a base type are 4-byte ints, the
 * size the native fields have, so each struct's layout follows from its fields in order.
 */
using System.Runtime.InteropServices;

namespace WinAPI
{
    /// <summary>
    /// Numbers match wlanapi.h; do not renumber.
    /// </summary>
    public enum WLAN_HOSTED_NETWORK_STATE
    {
        wlan_hosted_network_unavailable = 0,
        wlan_hosted_network_idle = 1,
        wlan_hosted_network_active = 2
    }

    /// <summary>
    /// Numbers match wlanapi.h, counting up from 0 in this order.
    /// </summary>
    public enum WLAN_HOSTED_NETWORK_REASON
    {
        wlan_hosted_network_reason_success = 0,
        wlan_hosted_network_reason_unspecified,
        wlan_hosted_network_reason_bad_parameters,
        wlan_hosted_network_reason_service_shutting_down,
        wlan_hosted_network_reason_insufficient_resources,
        /// <summary>
        /// Implicit numbering makes this 5 (success 0, unspecified 1, bad_parameters 2,
        /// service_shutting_down 3, insufficient_resources 4). Inserting or removing any member
        /// above it shifts every later value, so a returned fail reason of 22 would no longer read
        /// as peer_timeout.
        /// </summary>
        wlan_hosted_network_reason_elevation_required,
        wlan_hosted_network_reason_read_only,
        wlan_hosted_network_reason_persistence_failed,
        wlan_hosted_network_reason_crypt_error,
        wlan_hosted_network_reason_impersonation,
        wlan_hosted_network_reason_stop_before_start,
        wlan_hosted_network_reason_interface_available,
        wlan_hosted_network_reason_interface_unavailable,
        wlan_hosted_network_reason_miniport_stopped,
        wlan_hosted_network_reason_miniport_started,
        wlan_hosted_network_reason_incompatible_connection_started,
        wlan_hosted_network_reason_incompatible_connection_stopped,
        wlan_hosted_network_reason_user_action,
        wlan_hosted_network_reason_client_abort,
        wlan_hosted_network_reason_ap_start_failed,
        wlan_hosted_network_reason_peer_arrived,
        wlan_hosted_network_reason_peer_departed,
        wlan_hosted_network_reason_peer_timeout,
        wlan_hosted_network_reason_gp_denied,
        wlan_hosted_network_reason_service_unavailable,
        wlan_hosted_network_reason_device_change,
        wlan_hosted_network_reason_properties_change,
        wlan_hosted_network_reason_virtual_station_blocking_use,
        wlan_hosted_network_reason_service_available_on_virtual_station
    }

    public enum WLAN_HOSTED_NETWORK_OPCODE
    {
        /// <summary>
        /// Only connection_settings fits WlanApi.WlanHostedNetworkSetProperty, whose data argument
        /// is declared as WLAN_HOSTED_NETWORK_CONNECTION_SETTINGS; the other opcodes expect other
        /// data.
        /// </summary>
        wlan_hosted_network_opcode_connection_settings = 0,
        wlan_hosted_network_opcode_security_settings = 1,
        wlan_hosted_network_opcode_station_profile = 2,
        wlan_hosted_network_opcode_enable = 3
    }

    /// <summary>
    /// Codes of notifications from WLAN_NOTIFICATION_SOURCE_HNWK; they start at 0x1000.
    /// </summary>
    public enum WLAN_HOSTED_NETWORK_NOTIFICATION_CODE
    {
        /// <summary>
        /// WLAN_NOTIFICATION_DATA.NotificationCode is a plain int, so it is compared with these
        /// values after a cast, and only for notifications from the hosted network source.
        /// </summary>
        wlan_hosted_network_state_change = 0x1000,
        wlan_hosted_network_peer_state_change = 0x1001,
        wlan_hosted_network_radio_state_change = 0x1002
    }

    public enum WLAN_HOSTED_NETWORK_PEER_AUTH_STATE
    {
        wlan_hosted_network_peer_state_invalid = 0,
        wlan_hosted_network_peer_state_authenticated = 1
    }

    /// <summary>
    /// The 6-byte address is followed by 2 bytes of padding, so the auth state sits at offset 8.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct WLAN_HOSTED_NETWORK_PEER_STATE
    {
        public DOT11_MAC_ADDRESS PeerMacAddress;
        public WLAN_HOSTED_NETWORK_PEER_AUTH_STATE PeerAuthState;
    }

    /// <summary>
    /// 36 bytes of SSID, then the peer limit: 40 bytes in all.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct WLAN_HOSTED_NETWORK_CONNECTION_SETTINGS
    {
        public DOT11_SSID hostedNetworkSSID;
        public uint dwMaxNumberOfPeers;
    }

    /// <summary>
    /// Data of wlan_hosted_network_state_change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct WLAN_HOSTED_NETWORK_STATE_CHANGE
    {
        /// <summary>
        /// Three 4-byte enums make 12 bytes, with NewState at offset 4 and the reason at offset 8.
        /// </summary>
        public WLAN_HOSTED_NETWORK_STATE OldState;
        public WLAN_HOSTED_NETWORK_STATE NewState;
        public WLAN_HOSTED_NETWORK_REASON StateChangeReason;
    }

    /// <summary>
    /// Data of wlan_hosted_network_peer_state_change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct WLAN_HOSTED_NETWORK_DATA_PEER_STATE_CHANGE
    {
        /// <summary>
        /// Each peer state is 12 bytes (a 6-byte address, 2 bytes of padding and a 4-byte auth
        /// state). NewState therefore starts at offset 12 and the reason at offset 24, for 28 bytes
        /// in all.
        /// </summary>
        public WLAN_HOSTED_NETWORK_PEER_STATE OldState;
        public WLAN_HOSTED_NETWORK_PEER_STATE NewState;
        public WLAN_HOSTED_NETWORK_REASON PeerStateChangeReason;
    }

    /// <summary>
    /// Data of wlan_hosted_network_radio_state_change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct WLAN_HOSTED_NETWORK_RADIO_STATE
    {
        public DOT11_RADIO_STATE dot11SoftwareRadioState;
        public DOT11_RADIO_STATE dot11HardwareRadioState;
    }
}
