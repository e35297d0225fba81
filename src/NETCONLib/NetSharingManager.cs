using System;
using System.Runtime.InteropServices;

namespace NETCONLib
{
	/// <summary>
	/// Coclass interface of the connection sharing manager: <c>new NetSharingManager()</c> creates
	/// NetSharingManagerClass and casts it here. Not a TypeIdentifier type, as it shares the GUID of
	/// INetSharingManager.
	/// </summary>
	[ComImport, Guid("C08956B7-1CD3-11D1-B1C5-00805FC1270E"), CoClass(typeof(NetSharingManagerClass))]
	public interface NetSharingManager : INetSharingManager
	{
	}

	/// <summary>
	/// The Windows connection sharing manager (HNetCfg.HNetShare); creating it fails where COM is
	/// missing.
	/// </summary>
	[ComImport, Guid("5C63C1AD-3956-4FF8-8486-40034758315B")]
	public class NetSharingManagerClass
	{
	}
}
