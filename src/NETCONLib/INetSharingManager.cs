/*
 * COM manager that maps a connection to its sharing configuration and properties, and enumerates
 * every connection. The indexer, exposed under the name INetSharingConfigurationForINetConnection,
 * takes an INetConnection and returns its INetSharingConfiguration; get_NetConnectionProps returns
 * that connection's INetConnectionProps.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace NETCONLib
{
	[ComImport, TypeIdentifier, CompilerGenerated, Guid("C08956B7-1CD3-11D1-B1C5-00805FC1270E")]
	public interface INetSharingManager
	{
		// Holds the vtable slots of SharingInstalled, EnumPublicConnections and EnumPrivateConnections.
		void _VtblGap1_3();

		[DispId(6), IndexerName("INetSharingConfigurationForINetConnection")]
		INetSharingConfiguration this[[In, MarshalAs(UnmanagedType.Interface)] INetConnection pNetConnection]
		{
			[DispId(6), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
		}

		[DispId(7)]
		INetSharingEveryConnectionCollection EnumEveryConnection
		{
			[DispId(7), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
		}

		/// <summary>
		/// Takes a connection, so it is declared as a get_ method rather than a property.
		/// </summary>
		[DispId(8), SpecialName]
		[return: MarshalAs(UnmanagedType.Interface)]
		INetConnectionProps get_NetConnectionProps([In, MarshalAs(UnmanagedType.Interface)] INetConnection pNetConnection);
	}
}
