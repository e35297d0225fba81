/*
 * Enumerable COM collection of registered tasks. GetEnumerator uses DispId -4, the standard
 * enumerator ID, and EnumeratorToEnumVariantMarshaler turns the native IEnumVARIANT into an
 * IEnumerator, so foreach yields objects that callers cast to IRegisteredTask.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace TaskScheduler
{
    [ComImport, Guid("86627EB4-42A7-41E4-A4D9-AC33A72F2D52"), CompilerGenerated,
     TypeIdentifier("86627eb4-42a7-41e4-a4d9-ac33a72f2d52", "TaskScheduler.Interop.IRegisteredTaskCollection"), DefaultMember("Item")]
    public interface IRegisteredTaskCollection : IEnumerable
    {
        [DispId(-4), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        new IEnumerator GetEnumerator();
    }
}
