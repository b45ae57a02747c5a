/*
 * Declares the Direct2D brush base interface for COM interop. Its methods occupy fixed vtable
 * slots after IUnknown in this order, with the inherited GetFactory first.
 */
using System;
using System.Runtime.InteropServices;

namespace WindowCapture.Native
{
    /// <summary>
    /// ID2D1Brush defines the methods common to all brushes.
    /// </summary>
    [ComImport]
    [Guid("2cd906a8-12e2-11dc-9fed-001143a055f9")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ID2D1Brush
    {
        void GetFactory([Out] out ID2D1Factory factory);
        void SetOpacity([In] Single opacity);
        void SetTransform(ref D2D1_MATRIX_3X2_F transform);
        [PreserveSig]
        Single GetOpacity();
        void GetTransform([Out] out D2D1_MATRIX_3X2_F transform);
    }
}
