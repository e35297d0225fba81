using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using WinAPI;

namespace Beet {
    /// <summary>
    /// The Wi-Fi hosted network of wlanapi.dll. Nothing native is touched before IsAvailable, so it
    /// can be created where WLAN is missing.
    /// </summary>
    public class HostedNetwork {

        private static Logger logger = LogManager.GetLogger("HostedNetwork");

        private IntPtr handle = IntPtr.Zero;

        /// <summary>
        /// Held in a field because native code calls it after registration; a collected delegate
        /// would crash the process.
        /// </summary>
        private readonly WlanNotificationCallback notificationCallback;

        private readonly ClientManager clientManager = new ClientManager();
        private readonly object clientsLock = new object();
        private List<Client> clients = new List<Client>();

        /// <summary>
        /// Last known state, to tell whether a radio going off stopped a running network.
        /// </summary>
        private volatile bool networkOn;

        public event EventHandler<EventArgsNetwork> NetworkEvent;

        /// <summary>
        /// The connected peers. Changes replace the list instead of altering it, so a list once
        /// returned stays as it was.
        /// </summary>
        public List<Client> Clients {
            get { return clients; }
        }

        public HostedNetwork() {
            notificationCallback = OnNotification;
        }

        /// <summary>
        /// Opens the WLAN handle, registers for hosted network notifications and queries the status.
        /// False if any of these fails, e.g. where wlanapi.dll is absent.
        /// </summary>
        public bool IsAvailable() {
            try {
                uint negotiatedVersion;
                Check(WlanApi.WlanOpenHandle(WlanApi.WLAN_CLIENT_VERSION_2, IntPtr.Zero, out negotiatedVersion, out handle));
                WlanNotificationSource previousSource;
                Check(WlanApi.WlanRegisterNotification(handle, WlanNotificationSource.WLAN_NOTIFICATION_SOURCE_HNWK,
                    true, notificationCallback, IntPtr.Zero, IntPtr.Zero, out previousSource));
                HostedNetworkQueryStatus();
                return true;
            } catch (Exception e) {
                logger.Warn(e, "hosted network not available");
                if (handle != IntPtr.Zero) {
                    WlanApi.WlanCloseHandle(handle, IntPtr.Zero);
                    handle = IntPtr.Zero;
                }
                return false;
            }
        }

        /// <summary>
        /// An SSID longer than the 32 bytes the API holds is rejected as bad parameters, as the API
        /// rejects other invalid SSIDs.
        /// </summary>
        public WLAN_HOSTED_NETWORK_REASON HostedNetworkSetConnectionSettings(string ssid, int maxPeers) {
            byte[] ssidBytes = Encoding.UTF8.GetBytes(ssid);
            if (ssidBytes.Length > 32) {
                return WLAN_HOSTED_NETWORK_REASON.wlan_hosted_network_reason_bad_parameters;
            }
            var settings = new WLAN_HOSTED_NETWORK_CONNECTION_SETTINGS();
            settings.hostedNetworkSSID.uSSIDLength = (uint)ssidBytes.Length;
            settings.hostedNetworkSSID.SSID = new byte[32];
            Array.Copy(ssidBytes, settings.hostedNetworkSSID.SSID, ssidBytes.Length);
            settings.dwMaxNumberOfPeers = (uint)maxPeers;
            WLAN_HOSTED_NETWORK_REASON reason;
            return Reason(WlanApi.WlanHostedNetworkSetProperty(handle,
                WLAN_HOSTED_NETWORK_OPCODE.wlan_hosted_network_opcode_connection_settings,
                Marshal.SizeOf(settings), ref settings, out reason, IntPtr.Zero), reason);
        }

        /// <summary>
        /// The API counts a passphrase's terminating null in the key length.
        /// </summary>
        public WLAN_HOSTED_NETWORK_REASON HostedNetworkSetSecondaryKey(string key, bool isPassPhrase, bool persistent) {
            byte[] keyData = Encoding.UTF8.GetBytes(isPassPhrase ? key + "\0" : key);
            WLAN_HOSTED_NETWORK_REASON reason;
            return Reason(WlanApi.WlanHostedNetworkSetSecondaryKey(handle, keyData.Length, keyData, isPassPhrase,
                persistent, out reason, IntPtr.Zero), reason);
        }

        public void HostedNetworkForceStart() {
            WLAN_HOSTED_NETWORK_REASON reason;
            Check(WlanApi.WlanHostedNetworkForceStart(handle, out reason, IntPtr.Zero), reason);
        }

        public void HostedNetworkForceStop() {
            WLAN_HOSTED_NETWORK_REASON reason;
            Check(WlanApi.WlanHostedNetworkForceStop(handle, out reason, IntPtr.Zero), reason);
        }

        public void HostedNetworkStartUsing() {
            WLAN_HOSTED_NETWORK_REASON reason;
            Check(WlanApi.WlanHostedNetworkStartUsing(handle, out reason, IntPtr.Zero), reason);
        }

        public void HostedNetworkStopUsing() {
            WLAN_HOSTED_NETWORK_REASON reason;
            Check(WlanApi.WlanHostedNetworkStopUsing(handle, out reason, IntPtr.Zero), reason);
        }

        public void HostedNetworkRefreshSecuritySettings() {
            WLAN_HOSTED_NETWORK_REASON reason;
            Check(WlanApi.WlanHostedNetworkRefreshSecuritySettings(handle, out reason, IntPtr.Zero), reason);
        }

        /// <summary>
        /// Also replaces Clients with the peers of an active network. The returned header holds only
        /// the first peer; the others follow it in native memory.
        /// </summary>
        public WlanHostedNetworkStatusHeader HostedNetworkQueryStatus() {
            IntPtr pStatus;
            Check(WlanApi.WlanHostedNetworkQueryStatus(handle, out pStatus, IntPtr.Zero));
            try {
                var status = (WlanHostedNetworkStatusHeader)Marshal.PtrToStructure(pStatus, typeof(WlanHostedNetworkStatusHeader));
                networkOn = status.HostedNetworkState == WLAN_HOSTED_NETWORK_STATE.wlan_hosted_network_active;
                // Peers are valid only while the network is active.
                uint peerCount = networkOn ? status.NumberOfPeers : 0;
                long peerList = pStatus.ToInt64() + Marshal.OffsetOf(typeof(WlanHostedNetworkStatusHeader), "PeerList").ToInt64();
                int peerSize = Marshal.SizeOf(typeof(WLAN_HOSTED_NETWORK_PEER_STATE));
                var peers = new List<Client>();
                for (int i = 0; i < peerCount; i++) {
                    var peer = (WLAN_HOSTED_NETWORK_PEER_STATE)Marshal.PtrToStructure(
                        new IntPtr(peerList + i * peerSize), typeof(WLAN_HOSTED_NETWORK_PEER_STATE));
                    peers.Add(clientManager.GetOrCreate(peer.PeerMacAddress));
                }
                lock (clientsLock) {
                    clients = peers;
                }
                return status;
            } finally {
                WlanApi.WlanFreeMemory(pStatus);
            }
        }

        /// <summary>
        /// Runs on a WLAN service thread while pData is valid.
        /// </summary>
        private void OnNotification(ref WLAN_NOTIFICATION_DATA data, IntPtr context) {
            switch ((WLAN_HOSTED_NETWORK_NOTIFICATION_CODE)data.NotificationCode) {
                case WLAN_HOSTED_NETWORK_NOTIFICATION_CODE.wlan_hosted_network_state_change:
                    var stateChange = (WLAN_HOSTED_NETWORK_STATE_CHANGE)Marshal.PtrToStructure(
                        data.pData, typeof(WLAN_HOSTED_NETWORK_STATE_CHANGE));
                    networkOn = stateChange.NewState == WLAN_HOSTED_NETWORK_STATE.wlan_hosted_network_active;
                    if (networkOn) {
                        Raise(NetworkEventType.Start);
                    } else if (stateChange.StateChangeReason == WLAN_HOSTED_NETWORK_REASON.wlan_hosted_network_reason_ap_start_failed) {
                        Raise(NetworkEventType.StartFail);
                    } else {
                        Raise(NetworkEventType.Stop);
                    }
                    break;
                case WLAN_HOSTED_NETWORK_NOTIFICATION_CODE.wlan_hosted_network_peer_state_change:
                    OnPeerStateChange((WLAN_HOSTED_NETWORK_DATA_PEER_STATE_CHANGE)Marshal.PtrToStructure(
                        data.pData, typeof(WLAN_HOSTED_NETWORK_DATA_PEER_STATE_CHANGE)));
                    break;
                case WLAN_HOSTED_NETWORK_NOTIFICATION_CODE.wlan_hosted_network_radio_state_change:
                    var radio = (WLAN_HOSTED_NETWORK_RADIO_STATE)Marshal.PtrToStructure(
                        data.pData, typeof(WLAN_HOSTED_NETWORK_RADIO_STATE));
                    // The radio works only when both its switches are on.
                    if (radio.dot11SoftwareRadioState == DOT11_RADIO_STATE.dot11_radio_state_on
                        && radio.dot11HardwareRadioState == DOT11_RADIO_STATE.dot11_radio_state_on) {
                        Raise(NetworkEventType.WifiStart);
                    } else {
                        Raise(networkOn ? NetworkEventType.WifiStopWhileNetworkOn : NetworkEventType.WifiStopWhileNetworkOff);
                    }
                    break;
            }
        }

        /// <summary>
        /// A peer that authenticated joins Clients; any other new state means it left, and its Client
        /// is forgotten so a later visit resolves its name again.
        /// </summary>
        private void OnPeerStateChange(WLAN_HOSTED_NETWORK_DATA_PEER_STATE_CHANGE change) {
            lock (clientsLock) {
                var peers = new List<Client>(clients);
                if (change.NewState.PeerAuthState == WLAN_HOSTED_NETWORK_PEER_AUTH_STATE.wlan_hosted_network_peer_state_authenticated) {
                    Client client = clientManager.GetOrCreate(change.NewState.PeerMacAddress);
                    if (!peers.Contains(client)) {
                        peers.Add(client);
                    }
                } else {
                    peers.Remove(clientManager.Remove(change.OldState.PeerMacAddress));
                }
                clients = peers;
            }
        }

        private void Raise(NetworkEventType networkEventType) {
            NetworkEvent?.Invoke(this, new EventArgsNetwork(networkEventType));
        }

        /// <summary>
        /// A failed call that gives no reason, e.g. on a handle that was never opened, throws instead
        /// of passing for success.
        /// </summary>
        private static WLAN_HOSTED_NETWORK_REASON Reason(int error, WLAN_HOSTED_NETWORK_REASON reason) {
            if (reason == WLAN_HOSTED_NETWORK_REASON.wlan_hosted_network_reason_success) {
                Check(error);
            }
            return reason;
        }

        private static void Check(int error) {
            if (error != 0) {
                throw new Win32Exception(error);
            }
        }

        /// <summary>
        /// The hosted network's reason is added to the message, as it often says more than the error.
        /// </summary>
        private static void Check(int error, WLAN_HOSTED_NETWORK_REASON reason) {
            if (error != 0) {
                throw new Win32Exception(error, new Win32Exception(error).Message + " (" + reason + ")");
            }
        }
    }
}
