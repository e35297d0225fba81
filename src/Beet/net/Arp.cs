using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace Beet.net
{
    /// <summary>
    /// MAC addres of the node identified by an IP address.
    /// </summary>
    public struct IpToMacAddress
    {
        private IPAddress ipAddress;
        private byte[] macAddress;

        /// <summary>
        /// IP address of the node.
        /// </summary>
        public IPAddress IpAddress
        {
            get { return ipAddress; }
        }

        /// <summary>
        /// MAC address of the node.
        /// </summary>
        public byte[] MacAddress
        {
            // The array is returned as is, so callers share it with this entry.
            get { return macAddress; }
        }

        /// <summary>
        /// Create new object.
        /// </summary>
        /// <param name="ip">IP address of the node.</param>
        /// <param name="mac">MAC address of the node.</param>
        public IpToMacAddress(IPAddress ip, byte[] mac)
        {
            ipAddress = ip;
            macAddress = mac;
        }

        public override string ToString()
        {
            return String.Format("IP={0} MAC={1}", ipAddress, BitConverter.ToString(macAddress));
        }
    }

    /// <summary>
    /// Obtain the Address Resolution Protocol (ARP) table from kernel using
    /// the GetIpNetTable API.
    /// </summary>
    public class Arp
    {
        [System.Runtime.InteropServices.DllImport("iphlpapi.dll", EntryPoint = "GetIpNetTable")]
        private static extern int GetIpNetTable(IntPtr pIpNetTable,
            ref int pdwSize,
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Bool)]
            bool bOrder);

        /// <summary>
        /// Get the ARP table from kernel.
        /// </summary>
        /// <returns>The ARP table.</returns>
        public static IpToMacAddress[] GetArpTable()
        {
            return GetArpTable(null, null);
        }

        /// <summary>
        /// Get the ARP table from kernel.
        /// </summary>
        /// <param name="subnetAddress">Subnet address to filter the entries.</param>
        /// <param name="subnetMask">Subnet mask to filter the entries.</param>
        /// <returns>The ARP table.</returns>
        public static IpToMacAddress[] GetArpTable(IPAddress subnetAddress, IPAddress subnetMask)
        {
            IntPtr buffer = IntPtr.Zero;

            try
            {
                int buffSize = 0;
                // A call with no buffer only reports the required size in buffSize.
                int retVal = GetIpNetTable(IntPtr.Zero, ref buffSize, false);

                // Allocate memory from unmanaged memory 
                buffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(buffSize);

                // Obtain IP-to-MAC table from kernel
                retVal = GetIpNetTable(buffer, ref buffSize, false);
                // Not NO_ERROR: the table is empty, or it grew since the size query; the next call
                // reads it anew.
                if (0 != retVal)
                {
                    return new IpToMacAddress[0];
                }

                MIB_IPNETTABLE st = (MIB_IPNETTABLE)System.Runtime.InteropServices.Marshal.PtrToStructure(buffer, typeof(MIB_IPNETTABLE));
                List<IpToMacAddress> table = new List<IpToMacAddress>();

                // Calculate the pointer to the start of the table data storage
                IntPtr ptrTable = new IntPtr(buffer.ToInt64() + System.Runtime.InteropServices.Marshal.OffsetOf(typeof(MIB_IPNETTABLE), "table").ToInt64());
                int cbTableRowSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(MIB_IPNETROW));

                // Parse data rows in the buffer array
                for (int i = 0; i < st.dwNumEntries; ++i)
                {
                    IntPtr ptrEntry = new IntPtr(ptrTable.ToInt64() + cbTableRowSize * i);
                    MIB_IPNETROW ipNetTable = (MIB_IPNETROW)System.Runtime.InteropServices.Marshal.PtrToStructure(ptrEntry, typeof(MIB_IPNETROW));

                    // Type 2 means an invalid entry, which is skipped.
                    if (2 != ipNetTable.dwType)
                    {
                        IPAddress ip = new IPAddress(BitConverter.GetBytes(ipNetTable.dwAddr));
                        // Only dwPhysAddrLen bytes of the 8-byte field are used, which is 6 for
                        // Ethernet.
                        byte[] mac = new byte[ipNetTable.dwPhysAddrLen];
                        if (mac != null)
                        {
                            // An entry is kept when its network address under the mask equals the
                            // given subnet address.
                            if (null == subnetAddress
                                || null == subnetMask
                                || subnetAddress.Equals(NetUtils.GetIPv4NetworkAddress(ip, subnetMask)))
                            {
                                Array.Copy(ipNetTable.bPhysAddr, mac, ipNetTable.dwPhysAddrLen);
                                table.Add(new IpToMacAddress(ip, mac));
                            }
                        }
                    }
                }
                return table.ToArray();
            }
            finally
            {
                // Release the memory
                if (IntPtr.Zero != buffer)
                {
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(buffer);
                }
            }
        }

        /// <summary>
        /// Field order and sizes must match the native row layout, since rows are read by pointer
        /// arithmetic.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        private struct MIB_IPNETROW
        {
            public int dwIndex;
            public int dwPhysAddrLen;
            /// <summary>
            /// Fixed at 8 bytes, so the marshalled row size equals the native one.
            /// </summary>
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 8)]
            public byte[] bPhysAddr;
            // The IP of the physical address.
            public int dwAddr;
            public int dwType;
        }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        private struct MIB_IPNETTABLE
        {
            public int dwNumEntries;
            /// <summary>
            /// Marks where the rows begin: they hold only 4-byte fields, so natively they follow
            /// dwNumEntries without padding in 32-bit and 64-bit processes alike.
            /// </summary>
            public int table;
        }
    }
}
