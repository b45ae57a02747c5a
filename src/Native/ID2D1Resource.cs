using System;
using System.Runtime.InteropServices;

namespace WindowCapture.Native
{
    /// <summary>
    /// ID2D1Resource is the base interface for all resources that are device independent
    /// and not tied to a particular HWND.
    /// </summary>
    [ComImport]
    [Guid("2cd90691-12e2-11dc-9fed-001143a055f9")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ID2D1Resource
    {
        /// <summary>
        /// Every Direct2D interface here begins with this slot, which is why each one repeats
        /// GetFactory first.
        /// </summary>
        void GetFactory([Out] out ID2D1Factory factory);
    }
}
