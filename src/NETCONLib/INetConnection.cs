using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace NETCONLib
{
	/// <summary>
	/// COM import of a network connection; only passed back to the sharing manager, so no members
	/// are declared.
	/// </summary>
	[ComImport, Guid("C08956A1-1CD3-11D1-B1C5-00805FC1270E"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), TypeIdentifier, CompilerGenerated]
	public interface INetConnection
	{
	}
}
