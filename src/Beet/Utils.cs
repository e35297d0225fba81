using System;

namespace Beet {
    public static class Utils {
        /// <summary>
        /// Upper-case hex pairs joined by dashes, e.g. "00-1A-2B-3C-4D-5E".
        /// </summary>
        public static string ConvertToString(byte[] macAddress) {
            return BitConverter.ToString(macAddress);
        }

        /// <summary>
        /// Same text as the byte array form, so addresses from WLAN and from the ARP table compare equal.
        /// </summary>
        public static string ConvertToString(WinAPI.DOT11_MAC_ADDRESS macAddress) {
            return ConvertToString(macAddress.ucDot11MacAddress);
        }
    }
}
