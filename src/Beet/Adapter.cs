/*
 * Wraps one Windows network connection, obtained as an INetConnection, and gives the rest of the
 * program its status, traffic counters, sharing mode, wireless details and an enable switch.
 * ResetConfiguration runs from the constructor and can be called again. It reads the connection's
 * name, device name and GUID, then uses that GUID to look up the matching .NET NetworkInterface,
 * the WMI Win32_NetworkAdapter object and the WLAN interface held by the AdapterManager. Any of
 * the three may end up null, and the members that use them then fall back to a neutral value.
 * Connection properties and the sharing configuration are fetched anew through the manager's
 * NetSharingManager on every call, so status and sharing reflect the present state. Traffic is
 * sampled by repeated calls to SampleAndReturnDiffVolumeBytes, which keep a byte baseline and a
 * stopwatch between calls until ResetSampling clears them.
 */
using System;
using System.Diagnostics;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using NativeWifi;
using NETCONLib;

namespace Beet
{
    public class Adapter
    {
        #region types

        /// <summary>
        /// The coarse states the program works with; GetStatus maps the many connection states onto
        /// these four.
        /// </summary>
        public enum Status
        {
            Connected,
            Active,
            Deactivated,
            TurnedOff
        }

        /// <summary>
        /// How Internet Connection Sharing is set for this connection; GetSharingType and
        /// SetSharingType pair EnabledAsSource with the public sharing type and EnabledAsTarget
        /// with the private one.
        /// </summary>
        public enum SharingType
        {
            Disabled,
            EnabledAsSource,
            EnabledAsTarget
        }

        #endregion

        private readonly AdapterManager adapterManager;

        /// <summary>
        /// The combined sent plus received byte count at the moment sampling took its baseline;
        /// VolumeBytes is measured from here.
        /// </summary>
        private long baseVolumeBytes;

        /// <summary>
        /// stopwatch to calibrate current throughput
        /// </summary>
        private Stopwatch calibrationStopwatch;

        /// <summary>
        /// Set after the first GetStatus call, so adapter properties are logged once per Adapter
        /// instance; ResetConfiguration does not clear it.
        /// </summary>
        private bool adapterPropertiesLogged;
        private readonly static NLog.Logger logger = NLog.LogManager.GetLogger("Adapter");

        public string Name { get; private set; }

        public string DeviceName { get; private set; }

        public bool IsVirtualWifi { get; private set; }

        public string Id { get; private set; }

        /// <summary>
        /// Link speed taken from NetworkInterface.Speed, or -1 while no network interface was
        /// found.
        /// </summary>
        public long MaxThroughputBps { get; private set; }

        /// <summary>
        /// Bits per second over the interval between the last two samples.
        /// </summary>
        public long CurrentThroughputBps { get; private set; }

        /// <summary>
        /// Bytes sent and received since the sampling baseline.
        /// </summary>
        public long VolumeBytes { get; private set; }

        public INetConnection netConnection { get; private set; }
        public NetworkInterface networkInterface { get; private set; }
        public ManagementObject wmiObj { get; private set; }
        public WlanClient.WlanInterface wlanInterface { get; private set; }

        public bool IsWlan
        {
            get { return wlanInterface != null; }
        }

        /// <summary>
        /// The manager is stored before ResetConfiguration because that call immediately reads the
        /// manager's NetSharingManager and WLAN interface list.
        /// </summary>
        public Adapter(AdapterManager adapterManager, INetConnection netConnection)
        {
            this.adapterManager = adapterManager;
            this.netConnection = netConnection;
            ResetConfiguration();
        }

        public void ResetConfiguration()
        {
            INetConnectionProps connectionProps = GetProps();
            DeviceName = connectionProps.DeviceName;
            Name = connectionProps.Name;
            Id = connectionProps.Guid;
            // A null device name becomes empty, so every keyword check below simply fails.
            string normalizedDeviceName = DeviceName == null ? "" : DeviceName.ToLower();
            // Matches either of two keyword sets in any letter case, e.g. a name containing
            // "virtual", "wifi" and "miniport"; GetStatus treats such adapters as Active while
            // their media is disconnected.
            IsVirtualWifi = normalizedDeviceName.Contains("wifi") && normalizedDeviceName.Contains("miniport")
                            && normalizedDeviceName.Contains("virtual")
                            ||
                            normalizedDeviceName.Contains("hosted") && normalizedDeviceName.Contains("network")
                            && normalizedDeviceName.Contains("virtual");

            // Each lookup keys on Id, so Id must be assigned first; Guid.Parse throws if the GUID
            // string is null or malformed.
            networkInterface = FindNetworkInterface();
            wmiObj = FindWmiObject();
            wlanInterface = FindWlanInterface(Guid.Parse(Id));
        }

        /// <summary>
        /// Makes the next sample take a new baseline instead of computing a difference.
        /// </summary>
        public void ResetSampling()
        {
            baseVolumeBytes = 0;
            calibrationStopwatch = null;
        }

        /// <returns>the diff volume</returns>
        public long SampleAndReturnDiffVolumeBytes()
        {
            // Without an interface only MaxThroughputBps changes; VolumeBytes and
            // CurrentThroughputBps keep their last values.
            if (networkInterface == null)
            {
                // interface cannot be connected (yet), dummy values will be returned
                MaxThroughputBps = -1;
            }
            else
            {
                MaxThroughputBps = networkInterface.Speed;

                try
                {
                    IPv4InterfaceStatistics statistics = networkInterface.GetIPv4Statistics();
                    if (statistics != null)
                    {
                        // The statistics are cumulative for the interface, so only differences
                        // against baseVolumeBytes carry meaning.
                        long volumeBytesNow = statistics.BytesReceived + statistics.BytesSent;
                        // This branch covers the first sample after construction or ResetSampling,
                        // and a counter that went backwards. It takes a new baseline and falls
                        // through to return 0.
                        if (calibrationStopwatch == null || volumeBytesNow < baseVolumeBytes)
                        {
                            // reset values on counter overflow
                            calibrationStopwatch = Stopwatch.StartNew();
                            baseVolumeBytes = volumeBytesNow;
                            VolumeBytes = 0;
                            CurrentThroughputBps = 0;
                        }
                        else
                        {
                            long oldVolumeBytes = VolumeBytes;
                            VolumeBytes = volumeBytesNow - baseVolumeBytes;
                            // Example: VolumeBytes was 1,000,000 and the counters are now
                            // 1,250,000 above base, 2000 ms after the last sample. The diff is
                            // 250,000 bytes, throughput is 8*250000*1000/2000 = 1,000,000 bits per
                            // second, and 250,000 is returned.
                            long diffVolumeBytes = VolumeBytes - oldVolumeBytes;
                            long elapsedMilliseconds = calibrationStopwatch.ElapsedMilliseconds;
                            // Multiplies bytes by 8 for bits and by 1000 to turn milliseconds into
                            // seconds; zero elapsed milliseconds yields 0 rather than a division
                            // by zero.
                            CurrentThroughputBps = elapsedMilliseconds == 0
                                ? 0
                                : 8*diffVolumeBytes*1000/elapsedMilliseconds;
                            // Restarting makes the next throughput cover only the interval since
                            // this sample.
                            calibrationStopwatch.Restart();
                            return diffVolumeBytes;
                        }
                    }
                }
                catch (Exception)
                {
                    // Any failure leaves the sampling state as it was and the method returns 0.
                    logger.Warn("no IP4 statistic available on adapter " + Name);
                }
            }
            // Also reached by a baseline sample and when the statistics object is null.
            return 0;
        }

        /// <summary>
        /// Matches on the connection GUID parsed in ResetConfiguration; when nothing is found,
        /// IsWlan reads false and GetSsid and GetChannel return their defaults.
        /// </summary>
        private WlanClient.WlanInterface FindWlanInterface(Guid guidToFind)
        {
            return adapterManager.Interfaces.Find(delegate(WlanClient.WlanInterface interfaze)
                                                    {
                                                        return interfaze.InterfaceGuid == guidToFind;
                                                    });
        }

        /// <summary>
        /// A linear scan comparing NetworkInterface.Id with the connection's GUID string; null when
        /// the adapter is not among the current interfaces.
        /// </summary>
        private NetworkInterface FindNetworkInterface()
        {
            NetworkInterface[] netInterfaces = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface iface in netInterfaces)
            {
                if (iface.Id == Id)
                {
                    return iface;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first gateway that is neither of the two IPv4 sentinel addresses. Returns
        /// null when there is no interface, the IP properties cannot be read, or no such gateway
        /// exists.
        /// </summary>
        public IPAddress GetGatewayAddress()
        {
            IPInterfaceProperties properties = GetIp();
            if (properties != null)
            {
                foreach (GatewayIPAddressInformation gatewayIpAddressInformation in properties.GatewayAddresses)
                {
                    IPAddress address = gatewayIpAddressInformation.Address;

                    // IPv4, no invalid addresses
                    if (!address.Equals(IPAddress.Any) && !address.Equals(IPAddress.None))
                    {
                        return address;
                    }
                }
            }
            return null;
        }

        public Status GetStatus()
        {
            // Logs the adapter's properties on the first call only.
            LogAdapterProperties();

            // Read fresh on each call, so the result reflects the current connection state.
            INetConnectionProps connectionProps = GetProps();
            tagNETCON_STATUS ncStatus = connectionProps.Status;
            switch (ncStatus)
            {
                    // user data are being sent/received
                case tagNETCON_STATUS.NCS_CONNECTED:
                    return Status.Connected;

                    // almost connected
                case tagNETCON_STATUS.NCS_CONNECTING:
                    // disconnection of state has been completed
                case tagNETCON_STATUS.NCS_DISCONNECTED:
                    // disconnection of state is in progress
                case tagNETCON_STATUS.NCS_DISCONNECTING:
                    // device is authenticating
                case tagNETCON_STATUS.NCS_AUTHENTICATING:
                    // device has been authenticated
                case tagNETCON_STATUS.NCS_AUTHENTICATION_SUCCEEDED:
                    // device is perhaps connected, but authentication using the 
                    // cached credentials may have been suspended pending a response
                case tagNETCON_STATUS.NCS_AUTHENTICATION_FAILED:
                case tagNETCON_STATUS.NCS_CREDENTIALS_REQUIRED:
                    return Status.Active;

                case tagNETCON_STATUS.NCS_HARDWARE_DISABLED:
                    return Status.TurnedOff;

                // Every remaining state, including media disconnected on an ordinary adapter,
                // becomes Deactivated; only a virtual Wi-Fi adapter counts a disconnected medium
                // as Active.
                default:
                    if (IsVirtualWifi && ncStatus == tagNETCON_STATUS.NCS_MEDIA_DISCONNECTED)
                    {
                        return Status.Active;
                    }

                    // see http://msdn.microsoft.com/en-us/library/windows/desktop/bb773877(v=vs.71).aspx
                    // Adapter not enabled (and may even not be detectable)
                    return Status.Deactivated;
            }
        }

        /// <summary>
        /// Builds one info line from the COM status and media type, the .NET operational status and
        /// type, IPv4 and IPv6 presence, the gateway and, when a WMI object exists, selected WMI
        /// properties.
        /// </summary>
        private void LogAdapterProperties()
        {
            if (!adapterPropertiesLogged)
            {
                INetConnectionProps connectionProps = GetProps();
                tagNETCON_STATUS ncStatus = connectionProps.Status;
                OperationalStatus opStatus = getOperationalStatus();
                NetworkInterfaceType networkInterfaceType = networkInterface == null ? NetworkInterfaceType.Unknown : networkInterface.NetworkInterfaceType;

                IPv4InterfaceProperties ip4Properties = GetIp4();
                IPv6InterfaceProperties ip6Properties = GetIp6();
                bool hasIp4 = (ip4Properties != null);
                bool hasIp6 = (ip6Properties != null);

                string wmiInfo = "";
                if (wmiObj != null)
                {
                    wmiInfo = ", Wmi.Availability=" + wmiObj["Availability"]
                             + ", Wmi.Ncs: " + wmiObj["NetConnectionStatus"] + ", Wmi.Enabled: " + wmiObj["NetEnabled"]
                             + ", Wmi.Status: " + wmiObj["Status"] + ", Wmi.StatusInfo: " + wmiObj["StatusInfo"];
                }

                logger.Info("Properties of " + Name + ": NetCon.status=" + ncStatus + ", NetCon.type="
                                + connectionProps.MediaType + ", NetIf.opStatus=" + opStatus + ", NetIf.type="
                                + networkInterfaceType + ", NetIf.IP4=" + hasIp4 + ", NetIf.IP6="
                                + hasIp6 + ", NetIf.Gateway=" + GetGatewayAddress() + wmiInfo);

                adapterPropertiesLogged = true;
            }
        }

        /// <summary>
        /// Shared by the IPv4, IPv6 and gateway lookups; any exception is logged and gives null.
        /// </summary>
        private IPInterfaceProperties GetIp()
        {
            if (networkInterface != null)
            {
                try
                {
                    return networkInterface.GetIPProperties();
                }
                catch (Exception exc)
                {
                    logger.ErrorException("cannot get IP properties", exc);
                }
            }
            return null;
        }

        /// <summary>
        /// Failures from either call are logged and give null, which the property log then reports
        /// as no IPv4.
        /// </summary>
        private IPv4InterfaceProperties GetIp4()
        {
            try
            {
                IPInterfaceProperties ipProps = GetIp();
                return ipProps == null ? null : ipProps.GetIPv4Properties();
            }
            catch (Exception exc)
            {
                logger.ErrorException("cannot get IP4 properties", exc);
            }
            return null;
        }

        /// <summary>
        /// Same pattern as GetIp4 for IPv6: any failure is logged and null is returned.
        /// </summary>
        private IPv6InterfaceProperties GetIp6()
        {
            try
            {
                IPInterfaceProperties ipProps = GetIp();
                return ipProps == null ? null : ipProps.GetIPv6Properties();
            }
            catch (Exception exc)
            {
                logger.ErrorException("cannot get IP6 properties", exc);
            }
            return null;
        }

        private OperationalStatus getOperationalStatus()
        {
            if (networkInterface != null)
            {
                return networkInterface.OperationalStatus;
            }
            return OperationalStatus.Unknown;
        }

        /// <summary>
        /// Returns the SSID only while the WLAN interface is connected, decoding SSIDLength bytes
        /// as ASCII, so non-ASCII bytes become '?'. Returns null for non-WLAN adapters, when not
        /// connected, or on error.
        /// </summary>
        public string GetSsid()
        {
            if (wlanInterface != null)
            {
                try
                {
                    Wlan.WlanConnectionAttributes connAttributes = wlanInterface.CurrentConnection;
                    if (connAttributes.isState == Wlan.WlanInterfaceState.Connected)
                    {
                        Wlan.Dot11Ssid ssid = connAttributes.wlanAssociationAttributes.dot11Ssid;
                        return Encoding.ASCII.GetString(ssid.SSID, 0, (int) ssid.SSIDLength);
                    }
                }
                catch (Exception exc)

                {
                    logger.ErrorException("cannot get ssid", exc);
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the channel of the current WLAN connection, or 0 for non-WLAN adapters, when not
        /// connected, or on error.
        /// </summary>
        public int GetChannel()
        {
            if (wlanInterface != null)
            {
                try
                {
                    if (wlanInterface.CurrentConnection.isState == Wlan.WlanInterfaceState.Connected)
                    {
                        return wlanInterface.Channel;
                    }
                }
                catch (Exception exc)
                {
                    logger.ErrorException("cannot get channel", exc);
                }
            }
            return 0;
        }

        public SharingType GetSharingType()
        {
            return GetSharingType(GetSharingConfig());
        }

        /// <summary>
        /// Sharing that is disabled, or enabled with a type other than public or private, reads as
        /// Disabled.
        /// </summary>
        private SharingType GetSharingType(INetSharingConfiguration sharingConfig)
        {
            if (sharingConfig.SharingEnabled)
            {
                switch (sharingConfig.SharingConnectionType)
                {
                        // I know that this is opposite of what Microsoft says, but all found documentation is wrong
                    case tagSHARINGCONNECTIONTYPE.ICSSHARINGTYPE_PUBLIC:
                        return SharingType.EnabledAsSource;
                    case tagSHARINGCONNECTIONTYPE.ICSSHARINGTYPE_PRIVATE:
                        return SharingType.EnabledAsTarget;
                }
            }
            return SharingType.Disabled;
        }

        /// <summary>
        /// Reads the current setting first and calls the sharing object only when it differs, so
        /// repeating the same value does nothing.
        /// </summary>
        public void SetSharingType(SharingType newSharingType)
        {
            INetSharingConfiguration sharingConfig = GetSharingConfig();
            SharingType currentSharingType = GetSharingType(sharingConfig);
            if (currentSharingType != newSharingType)
            {
                if (newSharingType == SharingType.Disabled)
                {
                    sharingConfig.DisableSharing();
                }
                else
                {
                    // The mapping mirrors GetSharingType: EnabledAsSource goes to public,
                    // EnabledAsTarget to private.
                    sharingConfig.EnableSharing(newSharingType == SharingType.EnabledAsSource
                                                    ? tagSHARINGCONNECTIONTYPE.ICSSHARINGTYPE_PUBLIC
                                                    : tagSHARINGCONNECTIONTYPE.ICSSHARINGTYPE_PRIVATE);
                }
            }
        }

        /// <summary>
        /// Calls the WMI Enable method on the adapter. It does nothing when no WMI object was
        /// found, and only ManagementException is caught and logged.
        /// </summary>
        public void Activate()
        {
            if (wmiObj != null)
            {
                try
                {
                    logger.Info("activating");
                    wmiObj.InvokeMethod("Enable", new object[] {});
                }
                catch (ManagementException exc)
                {
                    logger.ErrorException("cannot activate adapter", exc);
                }
            }
        }

        /// <summary>
        /// Queries Win32_NetworkAdapter by GUID and returns the first result, or null when nothing
        /// matches or WMI throws a ManagementException.
        /// </summary>
        private ManagementObject FindWmiObject()
        {
            try
            {
                // Backslashes and single quotes are escaped so the GUID stays inside one quoted
                // WQL string literal; a ' becomes \'.
                string escapedId = (Id ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
                using (var searcher =
                    new ManagementObjectSearcher(new SelectQuery("Win32_NetworkAdapter", "GUID = '" + escapedId + "'")))
                using (ManagementObjectCollection results = searcher.Get())
                {
                    foreach (ManagementObject managementObject in results)
                    {
                        return managementObject;
                    }
                }
            }
            catch (ManagementException exc)
            {
                logger.ErrorException("cannot invoke WMI", exc);
            }

            return null;
        }

        /// <summary>
        /// Each call asks the manager's sharing manager, so connection properties are never cached
        /// in this class.
        /// </summary>
        private INetConnectionProps GetProps()
        {
            return adapterManager.NetSharingManager.get_NetConnectionProps(netConnection);
        }

        /// <summary>
        /// Fetched on every call, like GetProps, so sharing reads and writes act on the current
        /// configuration.
        /// </summary>
        private INetSharingConfiguration GetSharingConfig()
        {
            return adapterManager.NetSharingManager[netConnection];
        }
    }
}
