/*
 * Declares the OLE message filter callback so a managed object can implement it and be registered
 * with COM. COM then asks that object how to treat incoming calls and calls the other side
 * rejected. All three methods use PreserveSig, so each returned Int32 goes back to COM unchanged.
 * dwTickCount reports time elapsed since the call began.
 */
using System;
using System.Runtime.InteropServices;

namespace WindowCapture.Native
{
    /// <summary>
    /// OLE interface used to handle message filtering for incoming and rejected COM calls.
    /// </summary>
    [ComImport()]
    [Guid("00000016-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IOleMessageFilter
    {
        [PreserveSig]
        Int32 HandleInComingCall(
            Int32 dwCallType,
            IntPtr hTaskCaller,
            Int32 dwTickCount,
            IntPtr lpInterfaceInfo);

        [PreserveSig]
        Int32 RetryRejectedCall(
            IntPtr hTaskCallee,
            Int32 dwTickCount,
            Int32 dwRejectType);

        [PreserveSig]
        Int32 MessagePending(
            IntPtr hTaskCallee,
            Int32 dwTickCount,
            Int32 dwPendingType);
    }
}
