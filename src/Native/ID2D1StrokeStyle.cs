using System;
using System.Runtime.InteropServices;

namespace WindowCapture.Native
{
    /// <summary>
    /// ID2D1StrokeStyle describes the caps, miter limit, line join and dash information of a stroke.
    /// </summary>
    [ComImport]
    [Guid("2cd9069d-12e2-11dc-9fed-001143a055f9")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ID2D1StrokeStyle
    {
        /// <summary>
        /// ID2D1Resource slot first; the getters follow in native vtable order and return their
        /// values directly, with no HRESULT.
        /// </summary>
        void GetFactory([Out] out ID2D1Factory factory);
        [PreserveSig]
        UInt32 GetStartCap();
        [PreserveSig]
        UInt32 GetEndCap();
        [PreserveSig]
        UInt32 GetDashCap();
        [PreserveSig]
        Single GetMiterLimit();
        [PreserveSig]
        UInt32 GetLineJoin();
        [PreserveSig]
        Single GetDashOffset();
        [PreserveSig]
        UInt32 GetDashStyle();
        [PreserveSig]
        UInt32 GetDashesCount();
        [PreserveSig]
        void GetDashes([Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] Single[] dashes, [In] UInt32 dashesCount);
    }
}
