// Stands in for the Managed Wifi API (namespace NativeWifi), which no package registry serves.
// Only the members Beet calls, doing their work through wlanapi.dll.
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace NativeWifi
{
    /// <summary>
    /// A WLAN client handle. Its interfaces raise the ACM and MSM notifications meant for them.
    /// Creating it throws where wlanapi.dll is missing or the WLAN service is not running.
    /// </summary>
    public class WlanClient
    {
        /// <summary>
        /// One WLAN interface of the machine. The client hands out one instance per GUID, so
        /// event handlers stay attached across enumerations.
        /// </summary>
        public class WlanInterface
        {
            public delegate void WlanNotificationEventHandler(Wlan.WlanNotificationData notifyData);

            /// <summary>
            /// Raised on a thread of the WLAN service.
            /// </summary>
            public event WlanNotificationEventHandler WlanNotification;

            private readonly WlanClient client;

            public Guid InterfaceGuid { get; private set; }

            internal WlanInterface(WlanClient client, Guid interfaceGuid)
            {
                this.client = client;
                InterfaceGuid = interfaceGuid;
            }

            /// <summary>
            /// Throws when the interface is not connected.
            /// </summary>
            public Wlan.WlanConnectionAttributes CurrentConnection
            {
                get { return Query(OpcodeCurrentConnection, Marshal.PtrToStructure<Wlan.WlanConnectionAttributes>); }
            }

            public int Channel
            {
                get { return Query(OpcodeChannelNumber, Marshal.ReadInt32); }
            }

            internal void OnNotification(Wlan.WlanNotificationData notifyData)
            {
                WlanNotificationEventHandler handler = WlanNotification;
                if (handler != null) { handler(notifyData); }
            }

            private T Query<T>(int opcode, Func<IntPtr, T> read)
            {
                int dataSize;
                IntPtr data;
                int valueType;
                ThrowIfError(WlanQueryInterface(client.clientHandle, InterfaceGuid, opcode, IntPtr.Zero, out dataSize, out data, out valueType));
                try
                {
                    return read(data);
                }
                finally
                {
                    WlanFreeMemory(data);
                }
            }
        }

        /// <summary>
        /// WLAN_INTERFACE_INFO, the items of WLAN_INTERFACE_INFO_LIST.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WlanInterfaceInfo
        {
            public Guid interfaceGuid;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string interfaceDescription;
            public Wlan.WlanInterfaceState isState;
        }

        private delegate void WlanNotificationCallback(ref Wlan.WlanNotificationData notifyData, IntPtr context);

        private const int OpcodeCurrentConnection = 7;
        private const int OpcodeChannelNumber = 8;

        private readonly IntPtr clientHandle;

        /// <summary>
        /// Kept in a field so it is not collected while wlanapi.dll still calls it.
        /// </summary>
        private readonly WlanNotificationCallback notificationCallback;

        private readonly ConcurrentDictionary<Guid, WlanInterface> interfaceByGuid = new ConcurrentDictionary<Guid, WlanInterface>();

        public WlanClient()
        {
            uint negotiatedVersion;
            ThrowIfError(WlanOpenHandle(2, IntPtr.Zero, out negotiatedVersion, out clientHandle));
            notificationCallback = OnNotification;
            uint previousSource;
            // Only the ACM and MSM sources are registered, while the Managed Wifi API registers
            // all sources, so notifications from other sources, such as the hosted network's,
            // never reach this client's interfaces.
            ThrowIfError(WlanRegisterNotification(clientHandle, Wlan.NotificationSourceAcm | Wlan.NotificationSourceMsm, false,
                                                  notificationCallback, IntPtr.Zero, IntPtr.Zero, out previousSource));
        }

        ~WlanClient()
        {
            if (clientHandle != IntPtr.Zero) { WlanCloseHandle(clientHandle, IntPtr.Zero); }
        }

        public WlanInterface[] Interfaces
        {
            get
            {
                IntPtr list;
                ThrowIfError(WlanEnumInterfaces(clientHandle, IntPtr.Zero, out list));
                try
                {
                    // WLAN_INTERFACE_INFO_LIST: dwNumberOfItems, dwIndex, then the items.
                    int count = Marshal.ReadInt32(list);
                    int itemSize = Marshal.SizeOf(typeof(WlanInterfaceInfo));
                    var interfaces = new WlanInterface[count];
                    for (int i = 0; i < count; i++)
                    {
                        var info = Marshal.PtrToStructure<WlanInterfaceInfo>(list + 8 + i * itemSize);
                        interfaces[i] = interfaceByGuid.GetOrAdd(info.interfaceGuid, guid => new WlanInterface(this, guid));
                    }
                    return interfaces;
                }
                finally
                {
                    WlanFreeMemory(list);
                }
            }
        }

        private void OnNotification(ref Wlan.WlanNotificationData notifyData, IntPtr context)
        {
            WlanInterface wlanInterface;
            if (interfaceByGuid.TryGetValue(notifyData.interfaceGuid, out wlanInterface))
            {
                wlanInterface.OnNotification(notifyData);
            }
        }

        private static void ThrowIfError(int error)
        {
            if (error != 0) { throw new Win32Exception(error); }
        }

        [DllImport("wlanapi.dll")]
        private static extern int WlanOpenHandle(uint clientVersion, IntPtr reserved, out uint negotiatedVersion, out IntPtr clientHandle);

        [DllImport("wlanapi.dll")]
        private static extern int WlanCloseHandle(IntPtr clientHandle, IntPtr reserved);

        [DllImport("wlanapi.dll")]
        private static extern int WlanEnumInterfaces(IntPtr clientHandle, IntPtr reserved, out IntPtr interfaceList);

        [DllImport("wlanapi.dll")]
        private static extern int WlanQueryInterface(IntPtr clientHandle, [In, MarshalAs(UnmanagedType.LPStruct)] Guid interfaceGuid, int opcode,
                                                     IntPtr reserved, out int dataSize, out IntPtr data, out int opcodeValueType);

        [DllImport("wlanapi.dll")]
        private static extern int WlanRegisterNotification(IntPtr clientHandle, uint notificationSource, bool ignoreDuplicate, WlanNotificationCallback callback,
                                                           IntPtr context, IntPtr reserved, out uint previousNotificationSource);

        [DllImport("wlanapi.dll")]
        private static extern void WlanFreeMemory(IntPtr memory);
    }

    /// <summary>
    /// Native WLAN types; values and layouts as in wlanapi.h.
    /// </summary>
    public static class Wlan
    {
        internal const uint NotificationSourceAcm = 0x08;
        internal const uint NotificationSourceMsm = 0x10;

        public enum WlanInterfaceState
        {
            NotReady = 0,
            Connected = 1,
            AdHocNetworkFormed = 2,
            Disconnecting = 3,
            Disconnected = 4,
            Associating = 5,
            Discovering = 6,
            Authenticating = 7
        }

        /// <summary>
        /// Only the codes Beet reacts to; the others arrive as unnamed values.
        /// </summary>
        public enum WlanNotificationCodeAcm
        {
            InterfaceArrival = 13,
            InterfaceRemoval = 14,
            NetworkNotAvailable = 18,
            NetworkAvailable = 19
        }

        /// <summary>
        /// Only the codes Beet reacts to; the others arrive as unnamed values.
        /// </summary>
        public enum WlanNotificationCodeMsm
        {
            RadioStateChange = 7,
            AdapterRemoval = 13
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct WlanNotificationData
        {
            public uint notificationSource;
            public int notificationCode;
            public Guid interfaceGuid;
            public int dataSize;
            public IntPtr dataPtr;

            /// <summary>
            /// The boxed WlanNotificationCodeMsm for MSM notifications, else the boxed
            /// WlanNotificationCodeAcm (only those two sources are registered).
            /// </summary>
            public object NotificationCode
            {
                get
                {
                    // Any source other than MSM is read as ACM here, while the library returns the
                    // plain int for sources other than ACM and MSM. With only these two sources
                    // registered, the result is the same.
                    return notificationSource == NotificationSourceMsm
                        ? (object) (WlanNotificationCodeMsm) notificationCode
                        : (WlanNotificationCodeAcm) notificationCode;
                }
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct Dot11Ssid
        {
            public uint SSIDLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] SSID;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct WlanAssociationAttributes
        {
            public Dot11Ssid dot11Ssid;
            public int dot11BssType;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public byte[] dot11Bssid;
            public int dot11PhyType;
            public uint dot11PhyIndex;
            public uint wlanSignalQuality;
            public uint rxRate;
            public uint txRate;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct WlanSecurityAttributes
        {
            public bool securityEnabled;
            public bool oneXEnabled;
            public int dot11AuthAlgorithm;
            public int dot11CipherAlgorithm;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WlanConnectionAttributes
        {
            public WlanInterfaceState isState;
            public int wlanConnectionMode;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string profileName;
            public WlanAssociationAttributes wlanAssociationAttributes;
            public WlanSecurityAttributes wlanSecurityAttributes;
        }
    }
}
