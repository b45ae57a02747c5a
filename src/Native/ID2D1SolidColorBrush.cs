using System;
using System.Runtime.InteropServices;

namespace WindowCapture.Native
{
    /// <summary>
    /// ID2D1SolidColorBrush defines the color that fills geometry. This brush type fills the surface with the specified solid color and alpha values.
    /// </summary>
    [ComImport]
    [Guid("2cd906a9-12e2-11dc-9fed-001143a055f9")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ID2D1SolidColorBrush
    {
        /// <summary>
        /// First five slots mirror ID2D1Brush exactly; SetColor and GetColor must follow them in
        /// this order.
        /// </summary>
        void GetFactory([Out] out ID2D1Factory factory);
        void SetOpacity([In] Single opacity);
        void SetTransform(ref D2D1_MATRIX_3X2_F transform);
        [PreserveSig]
        Single GetOpacity();
        void GetTransform([Out] out D2D1_MATRIX_3X2_F transform);
        /// <summary>
        /// Changing the color keeps the brush, so one brush can be reused for several colors.
        /// </summary>
        void SetColor(ref D2D1_COLOR_F color);
        D2D1_COLOR_F GetColor();
    }
}
