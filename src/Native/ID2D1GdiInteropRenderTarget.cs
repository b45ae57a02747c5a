using System;
using System.Runtime.InteropServices;

namespace WindowCapture.Native
{
    /// <summary>
    /// An app can retrieve the GDI interop interface by calling the ID2D1RenderTarget::QueryInterface method.
    /// Pass the GUID value IID_ID2D1GdiInteropRenderTarget for the riid parameter. 
    /// </summary>
    [ComImport]
    [Guid("e0db51c3-6f77-4bae-b3d5-e47509b35838")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ID2D1GdiInteropRenderTarget
    {
        /// <summary>
        /// GetDC only works between BeginDraw and EndDraw, and the target must be created with GDI
        /// compatibility.
        /// </summary>
        [PreserveSig]
        Int32 GetDC([In] D2D1_DC_INITIALIZE_MODE mode, [Out] out IntPtr hdc);
        /// <summary>
        /// Every successful GetDC needs a ReleaseDC before drawing resumes or EndDraw is called;
        /// IntPtr.Zero marks the whole area as changed.
        /// </summary>
        [PreserveSig]
        Int32 ReleaseDC([In] IntPtr updateRect);
    }
}
