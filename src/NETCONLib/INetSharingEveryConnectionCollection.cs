using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace NETCONLib
{
	/// <summary>
	/// COM import of all connections of the machine. DispId -4 is the standard enumerator id; the
	/// custom marshaler wraps the COM enumerator so foreach yields the INetConnection objects.
	/// </summary>
	[ComImport, Guid("33C4643C-7811-46FA-A89A-768597BD7223"), TypeIdentifier, CompilerGenerated]
	public interface INetSharingEveryConnectionCollection : IEnumerable
	{
		[DispId(-4), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
		[return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
		new IEnumerator GetEnumerator();
	}
}
