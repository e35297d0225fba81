/*
 * COM view of a registered scheduled task, exposing its name and an Enabled flag that can be read
 * or written. Instances come from enumerating an IRegisteredTaskCollection, and setting Enabled
 * enables or disables the task through the Task Scheduler service.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace TaskScheduler
{
    [ComImport, Guid("9C86F320-DEE3-4DD1-B972-A303F26B061E"),
     CompilerGenerated, TypeIdentifier("9c86f320-dee3-4dd1-b972-a303f26b061e", "TaskScheduler.Interop.IRegisteredTask"), DefaultMember("Path")]
    public interface IRegisteredTask
    {
        [DispId(1)]
        string Name
        {
            [DispId(1), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        [DispId(3)]
        bool Enabled
        {
            [DispId(3), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
            // Both accessors share DispId 3, so late-bound callers see Enabled as one property.
            [DispId(3), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            set;
        }
    }
}
