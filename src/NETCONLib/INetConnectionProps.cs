/*
 * Read-only COM view of one network connection: GUID string, name, device name, status and media
 * type, with the strings marshalled as BSTR. ComImport and the Guid bind it to the native
 * interface, so the members must keep their declared order to match its slots.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace NETCONLib
{
	[ComImport, Guid("F4277C95-CE5B-463D-8167-5662D9BCAA72"), CompilerGenerated, System.Runtime.InteropServices.TypeIdentifier]
	public interface INetConnectionProps
	{
		[DispId(1)]
		string Guid
		{
			[DispId(1), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
		}

		[DispId(2)]
		string Name
		{
			[DispId(2), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
		}

		[DispId(3)]
		string DeviceName
		{
			[DispId(3), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
		}

		/// <summary>
		/// Values arrive as tagNETCON_STATUS, for example 2 for NCS_CONNECTED.
		/// </summary>
		[DispId(4)]
		tagNETCON_STATUS Status
		{
			[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(4)]
			get;
		}

		[DispId(5)]
		tagNETCON_MEDIATYPE MediaType
		{
			[DispId(5), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
			get;
		}
	}
}
