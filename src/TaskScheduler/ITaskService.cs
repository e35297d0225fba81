/*
 * Entry point to the Task Scheduler: Connect must succeed before GetFolder is used, and Connected
 * reports whether it has. Connect's four optional arguments are marshalled as VARIANTs, so
 * omitting them all connects to the local machine as the current user.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace TaskScheduler
{
    [ComImport, Guid("2FABA4C7-4DA9-4013-9697-20CC3FD40F85"),
     CompilerGenerated, TypeIdentifier("2faba4c7-4da9-4013-9697-20cc3fd40f85", "TaskScheduler.Interop.ITaskService"), DefaultMember("TargetServer")]
    public interface ITaskService
    {
        [DispId(1)]
        [return: MarshalAs(UnmanagedType.Interface)]
        ITaskFolder GetFolder([In, MarshalAs(UnmanagedType.BStr)] string Path);
        
        [DispId(4)]
        void Connect(
            [In, MarshalAs(UnmanagedType.Struct), Optional] object serverName,
            [In, MarshalAs(UnmanagedType.Struct), Optional] object user,
            [In, MarshalAs(UnmanagedType.Struct), Optional] object domain,
            [In, MarshalAs(UnmanagedType.Struct), Optional] object password);

        [DispId(5)]
        bool Connected { get; }
    }
}
