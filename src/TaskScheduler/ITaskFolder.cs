/*
 * Task folder view whose GetTasks returns the folder's registered tasks as a collection; the
 * integer flags are passed straight to the native call.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace TaskScheduler
{
    [ComImport, Guid("8CFAC062-A080-4C15-9A88-AA7C2AF80DFC"),
     CompilerGenerated, TypeIdentifier("8cfac062-a080-4c15-9a88-aa7c2af80dfc", "TaskScheduler.Interop.ITaskFolder"), DefaultMember("Path")]
    public interface ITaskFolder
    {
        [DispId(8)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IRegisteredTaskCollection GetTasks([In] int flags);
    }
}
