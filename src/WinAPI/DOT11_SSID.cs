/*
 * Native SSID layout: a length and a fixed 32-byte buffer, packed without padding.
 */
using System;
using System.Runtime.InteropServices;

namespace WinAPI
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct DOT11_SSID
    {

        public uint uSSIDLength;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public Byte[] SSID;
    }

}
