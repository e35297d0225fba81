/*
 * Sequential layout for a native rate set: a length in bytes, then a fixed array of 126 16-bit
 * rates.
 */
using System;
using System.Runtime.InteropServices;



namespace WinAPI
{
  #region Structures
   [StructLayout(LayoutKind.Sequential)]
	public struct WLAN_RATE_SET {
    uint rateSetLength;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 126)]
    private UInt16[] rateSet;

    public UInt16[] Rates {
      get {
        // The length counts bytes, so 16 bytes yields 8 rates.
        UInt16[] result = new UInt16[rateSetLength/2];
        Array.Copy(rateSet, result, result.Length);
        return result;
      }
    }

    public double GetRateInMbps(int rate) {
      // The top bit is masked off and the rest counts half-megabits: 0x8016 gives 22 * 0.5 = 11
      // Mbps.
      return (rateSet[rate] & 0x7fff) * (0.5);
    }

  } 
  #endregion

}
