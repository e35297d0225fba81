using System;
using System.Runtime.InteropServices;

namespace WinAPI
{
    /// <summary>
    /// pData points to NotificationCode's data structure, dwDataSize bytes long, and is valid
    /// only during the callback.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct WLAN_NOTIFICATION_DATA
    {
        public WlanNotificationSource NotificationSource;
        public int NotificationCode;
        public Guid InterfaceGuid;
        public int dwDataSize;
        public IntPtr pData;
    }

    /// <summary>
    /// Called on a WLAN service thread; the delegate must stay referenced while registered.
    /// </summary>
    public delegate void WlanNotificationCallback(ref WLAN_NOTIFICATION_DATA notificationData, IntPtr context);

    /// <summary>
    /// wlanapi.dll functions; each returns 0 or a Win32 error code.
    /// </summary>
    public static class WlanApi
    {
        /// <summary>
        /// Client version 2 is needed for the hosted network calls.
        /// </summary>
        public const uint WLAN_CLIENT_VERSION_2 = 2;

        [DllImport("wlanapi.dll")]
        public static extern int WlanOpenHandle(uint dwClientVersion, IntPtr pReserved,
            out uint pdwNegotiatedVersion, out IntPtr phClientHandle);

        [DllImport("wlanapi.dll")]
        public static extern int WlanCloseHandle(IntPtr hClientHandle, IntPtr pReserved);

        [DllImport("wlanapi.dll")]
        public static extern int WlanRegisterNotification(IntPtr hClientHandle, WlanNotificationSource dwNotifSource,
            bool bIgnoreDuplicate, WlanNotificationCallback funcCallback, IntPtr pCallbackContext,
            IntPtr pReserved, out WlanNotificationSource pdwPrevNotifSource);

        [DllImport("wlanapi.dll")]
        public static extern void WlanFreeMemory(IntPtr pMemory);

        /// <summary>
        /// Declared for the connection settings opcode only, the one this program sets.
        /// </summary>
        [DllImport("wlanapi.dll")]
        public static extern int WlanHostedNetworkSetProperty(IntPtr hClientHandle, WLAN_HOSTED_NETWORK_OPCODE OpCode,
            int dwDataSize, [In] ref WLAN_HOSTED_NETWORK_CONNECTION_SETTINGS pvData,
            out WLAN_HOSTED_NETWORK_REASON pFailReason, IntPtr pvReserved);

        [DllImport("wlanapi.dll")]
        public static extern int WlanHostedNetworkSetSecondaryKey(IntPtr hClientHandle, int dwKeyLength,
            byte[] pucKeyData, bool bIsPassPhrase, bool bPersistent,
            out WLAN_HOSTED_NETWORK_REASON pFailReason, IntPtr pvReserved);

        [DllImport("wlanapi.dll")]
        public static extern int WlanHostedNetworkForceStart(IntPtr hClientHandle,
            out WLAN_HOSTED_NETWORK_REASON pFailReason, IntPtr pvReserved);

        [DllImport("wlanapi.dll")]
        public static extern int WlanHostedNetworkForceStop(IntPtr hClientHandle,
            out WLAN_HOSTED_NETWORK_REASON pFailReason, IntPtr pvReserved);

        [DllImport("wlanapi.dll")]
        public static extern int WlanHostedNetworkStartUsing(IntPtr hClientHandle,
            out WLAN_HOSTED_NETWORK_REASON pFailReason, IntPtr pvReserved);

        [DllImport("wlanapi.dll")]
        public static extern int WlanHostedNetworkStopUsing(IntPtr hClientHandle,
            out WLAN_HOSTED_NETWORK_REASON pFailReason, IntPtr pvReserved);

        [DllImport("wlanapi.dll")]
        public static extern int WlanHostedNetworkRefreshSecuritySettings(IntPtr hClientHandle,
            out WLAN_HOSTED_NETWORK_REASON pFailReason, IntPtr pvReserved);

        /// <summary>
        /// The status is allocated by the API and must be released with WlanFreeMemory.
        /// </summary>
        [DllImport("wlanapi.dll")]
        public static extern int WlanHostedNetworkQueryStatus(IntPtr hClientHandle,
            out IntPtr ppWlanHostedNetworkStatus, IntPtr pvReserved);
    }
}
