/*
 * COM view of one connection's sharing setup: whether sharing is on and as which type, with
 * methods to disable it or enable it as public or private.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace NETCONLib
{
	[ComImport, TypeIdentifier, CompilerGenerated, Guid("C08956B6-1CD3-11D1-B1C5-00805FC1270E")]
	public interface INetSharingConfiguration
	{
		[DispId(1)]
		bool SharingEnabled
		{
			[DispId(1), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
			get;
		}

		[DispId(2)]
		tagSHARINGCONNECTIONTYPE SharingConnectionType
		{
			[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(2)]
			get;
		}

		[DispId(3), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		void DisableSharing();
		/// <summary>
		/// Type picks the side, ICSSHARINGTYPE_PUBLIC (0) or ICSSHARINGTYPE_PRIVATE (1).
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(4)]
		void EnableSharing([In] tagSHARINGCONNECTIONTYPE Type);
	}
}
