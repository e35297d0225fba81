/*
 * Keeps a concurrent map from MAC address strings to Client objects, and also holds a console
 * entry point that reads the Windows IPv4 ARP table through GetIpNetTable and prints each entry's
 * IP and MAC. Main calls GetIpNetTable twice: first with no buffer to learn the size, then into
 * memory from AllocCoTaskMem. It reads that buffer as an entry count followed by MIB_IPNETROW
 * records and frees it in finally. The map and Main share no state.
 */
using System.Collections.Concurrent;

namespace Beet
{
    public class ClientManager
    {
        const int MAXLEN_PHYSADDR = 8;
        const int ERROR_INSUFFICIENT_BUFFER = 122;

        [System.Runtime.InteropServices.DllImport
        ("IpHlpApi.dll", EntryPoint = "GetIpNetTable")]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)]
        private static extern int GetIpNetTable(
            System.IntPtr pIpNetTable,
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)]
                ref int pdwSize,
            bool bOrder);

        /// <summary>
        /// Mirrors the native row field for field: index, address length, eight MAC bytes, IPv4
        /// address, entry type. Sequential layout makes 4+4+8+4+4 = 24 bytes, and Main's row stride
        /// comes from Marshal.SizeOf of this struct, so the field order must match the native one.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(
            System.Runtime.InteropServices.LayoutKind.Sequential)]
        private struct MIB_IPNETROW
        {
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)]
            public System.UInt32 dwIndex;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)]
            public System.UInt32 dwPhysAddrLen;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
            public System.Byte mac0;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
            public System.Byte mac1;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
            public System.Byte mac2;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
            public System.Byte mac3;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
            public System.Byte mac4;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
            public System.Byte mac5;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
            public System.Byte mac6;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
            public System.Byte mac7;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)]
            public System.UInt32 dwAddr;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)]
            public System.UInt32 dwType;
        };

        /// <summary>
        /// Keyed by the string Utils.ConvertToString makes from the address, so two address values
        /// giving the same string share one Client.
        /// </summary>
        private readonly ConcurrentDictionary<string, Client> clientByMacAddr =
            new ConcurrentDictionary<string, Client>();

        private string KeyFor(WinAPI.DOT11_MAC_ADDRESS macAddr)
        {
            return Utils.ConvertToString(macAddr);
        }

        /// <summary>
        /// Returns the stored Client when the key exists; otherwise it stores and returns the new
        /// one. The Client argument is constructed on every call, before GetOrAdd looks at the key.
        /// </summary>
        public Client GetOrCreate(WinAPI.DOT11_MAC_ADDRESS macAddr)
        {
            return clientByMacAddr.GetOrAdd(KeyFor(macAddr), new Client(macAddr));
        }

        /// <summary>
        /// Returns the removed Client, or null when no entry had that key.
        /// </summary>
        public Client Remove(WinAPI.DOT11_MAC_ADDRESS macAddr)
        {
            Client c;
            clientByMacAddr.TryRemove(KeyFor(macAddr), out c);
            return c;
        }

        static void Main(string[] args)
        {
            // Starting at zero with a null buffer makes the first call write the needed byte count
            // into iBytes instead of filling a table.
            int iBytes = 0;

            // Get required buffer size
            int ret = GetIpNetTable(System.IntPtr.Zero, ref iBytes, false);

            // returns 122 (ERROR_INSUFFICIENT_BUFFER) if OK...
            if (ret != ERROR_INSUFFICIENT_BUFFER)
                throw new System.ComponentModel.Win32Exception(ret);

            // Get the table
            System.IntPtr pTable = System.IntPtr.Zero;
            // pTable is still IntPtr.Zero if AllocCoTaskMem throws, and FreeCoTaskMem does nothing
            // for a zero pointer, so finally has nothing to release then.
            try
            {
                pTable = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(iBytes);

                // The second call fills the allocated buffer, and only a return of 0 counts as
                // success here.
                ret = GetIpNetTable(pTable, ref iBytes, false);
                if (ret != 0)
                    throw new System.ComponentModel.Win32Exception(ret);

                // Get the number of entries in the table
                int iNumEntry = System.Runtime.InteropServices.Marshal.ReadInt32(pTable);

                // Buffer is now pointing to the first row...
                System.IntPtr pCurrRow = new System.IntPtr(
                    pTable.ToInt64() + System.Runtime.InteropServices.Marshal.SizeOf(typeof(int))
                );

                MIB_IPNETROW[] rows = new MIB_IPNETROW[iNumEntry];
                // manually marshall each row...
                for (int i = 0; i < iNumEntry; i++)
                {
                    // Row i starts i * SizeOf(MIB_IPNETROW) bytes past the first row; for example,
                    // row 2 sits at 4 + 2*24 = 52 bytes from pTable.
                    rows[i] = (MIB_IPNETROW)System.Runtime.InteropServices.Marshal.PtrToStructure(
                        new System.IntPtr(pCurrRow.ToInt64() + (i * System.Runtime.InteropServices.Marshal.SizeOf(typeof(MIB_IPNETROW)))),
                        typeof(MIB_IPNETROW)
                    );
                }

                // Display the rows...
                for (int i = 0; i < iNumEntry; i++)
                {
                    // dwAddr goes in unconverted, because IPAddress(long) takes the address in
                    // network byte order, the order the table stores it in.
                    System.Net.IPAddress addr = new System.Net.IPAddress(rows[i].dwAddr);
                    System.Console.Write("IP:" + addr.ToString() + "\t\tMAC:");

                    // Each MAC byte prints as uppercase hex with a leading 0 below 0x10, so 0x0A
                    // gives "0A". Every byte after the first is preceded by "-", and mac0 through
                    // mac5 are printed.
                    System.Byte b = rows[i].mac0;
                    if (b < 0x10)
                        System.Console.Write("0");
                    else
                        System.Console.Write("");
                    System.Console.Write(b.ToString("X"));
                    b = rows[i].mac1;
                    if (b < 0x10)
                        System.Console.Write("-0");
                    else
                        System.Console.Write("-");
                    System.Console.Write(b.ToString("X"));
                    b = rows[i].mac2;
                    if (b < 0x10)
                        System.Console.Write("-0");
                    else
                        System.Console.Write("-");
                    System.Console.Write(b.ToString("X"));
                    b = rows[i].mac3;
                    if (b < 0x10)
                        System.Console.Write("-0");
                    else
                        System.Console.Write("-");
                    System.Console.Write(b.ToString("X"));
                    b = rows[i].mac4;
                    if (b < 0x10)
                        System.Console.Write("-0");
                    else
                        System.Console.Write("-");
                    System.Console.Write(b.ToString("X"));
                    b = rows[i].mac5;
                    if (b < 0x10)
                        System.Console.Write("-0");
                    else
                        System.Console.Write("-");
                    System.Console.Write(b.ToString("X"));
                    System.Console.WriteLine();
                }
            }
            finally
            {
                // Free the memory...
                System.Runtime.InteropServices.Marshal.FreeCoTaskMem(pTable);
            }
            // Waits for Enter before Main returns.
            System.Console.ReadLine();
        }
    }
}
