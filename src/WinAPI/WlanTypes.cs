/*
 * Managed mirrors of native WLAN API structures and flag enumerations, shaped so P/Invoke can
 * marshal them to and from native memory. Sequential layout keeps field order the same as the
 * native definitions. The two list headers describe the count-and-index prefix of native
 * variable-length lists, whose items follow the header in memory.
 */
using System;
using System.Runtime.InteropServices;

namespace WinAPI
{
    [StructLayout(LayoutKind.Sequential)]
    public struct WLAN_SECURITY_ATTRIBUTES
    {
        /// <summary>
        /// Marshaled as a 4-byte Win32 BOOL rather than a 1-byte value, so the offsets of the later
        /// fields line up with the native struct.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)] public bool securityEnabled;

        [MarshalAs(UnmanagedType.Bool)] public bool oneXEnabled;

        public DOT11_AUTH_ALGORITHM dot11AuthAlgorithm;

        public DOT11_CIPHER_ALGORITHM dot11CipherAlgorithm;
    }


    [Flags]
    public enum WlanAvailableNetworkFlags
    {
        WLAN_AVAILABLE_NETWORK_CONNECTED = 1,
        WLAN_AVAILABLE_NETWORK_HAS_PROFILE = 2,
        WLAN_AVAILABLE_NETWORK_CONSOLE_USER_PROFILE = 4
    }


    [Flags]
    public enum WlanConnectionParametersFlags
    {
        WLAN_CONNECTION_HIDDEN_NETWORK = 1,
        WLAN_CONNECTION_ADHOC_JOIN_ONLY = 2,
        WLAN_CONNECTION_IGNORE_PRIVACY_BIT = 4,
        WLAN_CONNECTION_EAPOL_PASSTHROUGH = 8
    }


    [Flags]
    public enum WlanGetAvailableNetworkListFlags
    {
        WLAN_AVAILABLE_NETWORK_INCLUDE_ALL_ADHOC_PROFILES = 1,
        WLAN_AVAILABLE_NETWORK_INCLUDE_ALL_MANUAL_HIDDEN_PROFILES = 2
    }


    [Flags]
    public enum WlanGetProfileFlags
    {
        WLAN_PROFILE_GET_PLAINTEXT_KEY = 4,
        WLAN_PROFILE_GROUP_POLICY = 1,
        WLAN_PROFILE_USER = 2
    }


    [Flags]
    public enum WlanGetProfileAccessFlags
    {
        WLAN_READ_ACCESS = 131073,
        WLAN_EXECUTE_ACCESS = 131105,
        WLAN_WRITE_ACCESS = 458787
    }


    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WlanHostedNetworkStatusHeader
    {
        public WLAN_HOSTED_NETWORK_STATE HostedNetworkState;

        public Guid IPDeviceID;

        public DOT11_MAC_ADDRESS wlanHostedNetworkBSSID;

        public DOT11_PHY_TYPE dot11PhyType;

        public uint ChannelFrequency;

        public uint NumberOfPeers;

        /// <summary>
        /// SizeConst = 1 marshals only the first peer entry; NumberOfPeers gives the real count,
        /// and any further peers have to be read from native memory past this header.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)] public WLAN_HOSTED_NETWORK_PEER_STATE[] PeerList;
    }

    /// <summary>
    /// Without a StructLayout attribute a C# struct still defaults to sequential layout, so
    /// numberOfItems comes before index.
    /// </summary>
    public struct WlanInterfaceInfoListHeader
    {
        public uint numberOfItems;
        public uint index;
    }


    [Flags]
    public enum WlanNotificationSource
    {
        WLAN_NOTIFICATION_SOURCE_NONE = 0,
        /// <summary>
        /// 65535 sets all low 16 bits, so it includes every other source bit listed here.
        /// </summary>
        WLAN_NOTIFICATION_SOURCE_ALL = 65535,
        WLAN_NOTIFICATION_SOURCE_ACM = 8,
        WLAN_NOTIFICATION_SOURCE_MSM = 16,
        WLAN_NOTIFICATION_SOURCE_SECURITY = 32,
        WLAN_NOTIFICATION_SOURCE_IHV = 64,
        WLAN_NOTIFICATION_SOURCE_HNWK = 128,
        WLAN_NOTIFICATION_SOURCE_ONEX = 4
    }


    public struct WlanProfileInfoListHeader
    {
        public uint numberOfItems;
        public uint index;
    }
}
