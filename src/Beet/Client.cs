/*
 * Represents a network client identified by its MAC address, and fills in its IP address and host
 * name when asked. The constructor stores the MAC as a string and leaves the IP and name empty.
 * Resolve scans an ARP table for that MAC, takes the entry's IP, and tries reverse DNS, falling
 * back to an mDNS resolver. It then raises PropertyChanged for both values.
 */
using System;
using System.Net;
using System.ComponentModel;
using Beet.net;
using NLog;


namespace Beet
{
    public class Client : INotifyPropertyChanged
    {
        private static Logger logger = LogManager.GetLogger("Client");
        private WinAPI.DOT11_MAC_ADDRESS rawMacAddr = new WinAPI.DOT11_MAC_ADDRESS();
        public string MacAddress { get; private set; }
        public string IpAddress { get; private set; }
        public string Name { get; private set; }
        public DateTime CreationTime { get; private set; }

        public Client(WinAPI.DOT11_MAC_ADDRESS macAddr)
        {
            rawMacAddr = macAddr;
            MacAddress = Utils.ConvertToString(macAddr);
            IpAddress = "";
            Name = "";
            CreationTime = DateTime.Now;
        }

        public void Resolve(IpToMacAddress[] arpTable, MdnsNameResolver mdnsNameResolver)
        {
            // Skips only when both values are filled, so a client whose name stayed empty or null
            // is looked up again on every call.
            if (!string.IsNullOrEmpty(IpAddress) && !string.IsNullOrEmpty(Name))
            {
                return;
            }
            foreach (IpToMacAddress arpEntry in arpTable)
            {
                if (arpEntry.MacAddress == null)
                {
                    continue;
                }
                // Matching relies on ConvertToString giving the same text format as the one stored
                // in the constructor.
                string strMac = Utils.ConvertToString(arpEntry.MacAddress);
                if (strMac.Equals(MacAddress))
                {
                    IpAddress = arpEntry.IpAddress.ToString();
                    try
                    {
                        Name = Dns.GetHostEntry(IpAddress).HostName;
                    }
                    catch (Exception)
                    {
                        // Without a resolver, a failed DNS lookup leaves Name at its previous
                        // value.
                        if (mdnsNameResolver != null)
                        {
                            Name = mdnsNameResolver.GetHostEntry(IpAddress);
                        }
                    }
                    if (Name != null)
                    {
                        // Keeps only the first label, so "laptop.local" becomes "laptop".
                        Name = Name.Split('.')[0];
                    }
                    onPropertyChanged(this, "IpAddress");
                    onPropertyChanged(this, "Name");
                    // Only the first matching ARP entry is used.
                    break;
                }
            }
        }

        public override string ToString()
        {
            return MacAddress;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void onPropertyChanged(object sender, string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(sender, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
