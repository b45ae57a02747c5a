/*
 * Declares the Direct2D window render target as a COM interface so managed code can draw straight
 * into a window's client area. As with the other render target declarations, slots are matched by
 * position. After IUnknown come the inherited GetFactory, then every shared render target method
 * in native order, and last the three window-specific methods. PreserveSig methods hand back the
 * HRESULT or native value as is, so callers must test it. The others raise an exception on a
 * failing HRESULT. A drawing pass runs BeginDraw, then drawing calls, then EndDraw, whose result
 * decides whether the target must be rebuilt.
 */
using System;
using System.Runtime.InteropServices;

namespace WindowCapture.Native
{
    /// <summary>
    /// ID2D1HwndRenderTarget is a render target that renders to a window.
    /// 
    /// You can create and initialize an HWnd render target by using the
    /// ID2D1Factory::CreateHwndRenderTarget method. For more information about how to best use this interface, see the remarks for
    /// ID2D1RenderTarget.
    /// </summary>
    [ComImport]
    [Guid("2cd90698-12e2-11dc-9fed-001143a055f9")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ID2D1HwndRenderTarget
    {
        /// <summary>
        /// GetFactory is listed again because interop interfaces do not inherit base interface
        /// slots. It returns the factory that created this target, and resources from it must not
        /// be mixed with another factory's.
        /// </summary>
        void GetFactory([Out] out ID2D1Factory factory);
        /// <summary>
        /// A failure comes back as a negative Int32 rather than an exception. The bitmap made here
        /// is tied to this target's device and must be recreated whenever the target is.
        /// </summary>
        [PreserveSig]
        Int32 CreateBitmap([In] D2D1_SIZE_U size, [In] IntPtr srcData, [In] UInt32 pitch, ref D2D1_BITMAP_PROPERTIES bitmapProperties, [Out] out ID2D1Bitmap bitmap);
        [PreserveSig]
        Int32 CreateBitmapFromWicBitmap([In] IntPtr wicBitmapSource, [In] IntPtr bitmapProperties, [Out] out ID2D1Bitmap bitmap);
        [PreserveSig]
        Int32 CreateSharedBitmap(ref Guid riid, [In] IntPtr data, [In] IntPtr bitmapProperties, [Out] out ID2D1Bitmap bitmap);
        [PreserveSig]
        Int32 CreateBitmapBrush([In] ID2D1Bitmap bitmap, [In] IntPtr bitmapBrushProperties, [In] IntPtr brushProperties, [Out] out IntPtr bitmapBrush);
        /// <summary>
        /// The color is read through a reference. A failed call leaves solidColorBrush unusable, so
        /// check the result before drawing with it.
        /// </summary>
        [PreserveSig]
        Int32 CreateSolidColorBrush(ref D2D1_COLOR_F color, [In] IntPtr brushProperties, [Out] out ID2D1SolidColorBrush solidColorBrush);
        [PreserveSig]
        Int32 CreateGradientStopCollection([In] IntPtr gradientStops, [In] UInt32 gradientStopsCount, [In] D2D1_GAMMA colorInterpolationGamma, [In] D2D1_EXTEND_MODE extendMode, [Out] out IntPtr gradientStopCollection);
        [PreserveSig]
        Int32 CreateLinearGradientBrush([In] IntPtr linearGradientBrushProperties, [In] IntPtr brushProperties, [In] IntPtr gradientStopCollection, [Out] out IntPtr linearGradientBrush);
        [PreserveSig]
        Int32 CreateRadialGradientBrush([In] IntPtr radialGradientBrushProperties, [In] IntPtr brushProperties, [In] IntPtr gradientStopCollection, [Out] out IntPtr radialGradientBrush);
        [PreserveSig]
        Int32 CreateCompatibleRenderTarget([In] IntPtr desiredSize, [In] IntPtr desiredPixelSize, [In] IntPtr desiredFormat, [In] D2D1_COMPATIBLE_RENDER_TARGET_OPTIONS options, [Out] out ID2D1BitmapRenderTarget bitmapRenderTarget);
        [PreserveSig]
        Int32 CreateLayer([In] IntPtr size, [Out] out IntPtr layer);
        [PreserveSig]
        Int32 CreateMesh([Out] out IntPtr mesh);
        void DrawLine([In] D2D1_POINT_2F point0, [In] D2D1_POINT_2F point1, [In, MarshalAs(UnmanagedType.Interface)] ID2D1Brush brush, [In] Single strokeWidth, [In] ID2D1StrokeStyle strokeStyle);
        void DrawRectangle(ref D2D1_RECT_F rect, [In, MarshalAs(UnmanagedType.Interface)] ID2D1Brush brush, [In] Single strokeWidth, [In] ID2D1StrokeStyle strokeStyle);
        void FillRectangle(ref D2D1_RECT_F rect, [In, MarshalAs(UnmanagedType.Interface)] ID2D1Brush brush);
        void DrawRoundedRectangle([In] IntPtr roundedRect, [In, MarshalAs(UnmanagedType.Interface)] ID2D1Brush brush, [In] Single strokeWidth, [In] ID2D1StrokeStyle strokeStyle);
        void FillRoundedRectangle([In] IntPtr roundedRect, [In, MarshalAs(UnmanagedType.Interface)] ID2D1Brush brush);
        void DrawEllipse([In] IntPtr ellipse, [In, MarshalAs(UnmanagedType.Interface)] ID2D1Brush brush, [In] Single strokeWidth, [In] ID2D1StrokeStyle strokeStyle);
        void FillEllipse([In] IntPtr ellipse, [In, MarshalAs(UnmanagedType.Interface)] ID2D1Brush brush);
        void DrawGeometry([In] IntPtr geometry, [In, MarshalAs(UnmanagedType.Interface)] ID2D1Brush brush, [In] Single strokeWidth, [In] ID2D1StrokeStyle strokeStyle);
        void FillGeometry([In] IntPtr geometry, [In, MarshalAs(UnmanagedType.Interface)] ID2D1Brush brush, [In, MarshalAs(UnmanagedType.Interface)] ID2D1Brush opacityBrush);
        void FillMesh([In] IntPtr mesh, [In, MarshalAs(UnmanagedType.Interface)] ID2D1Brush brush);
        void FillOpacityMask([In] ID2D1Bitmap opacityMask, [In, MarshalAs(UnmanagedType.Interface)] ID2D1Brush brush, [In] D2D1_OPACITY_MASK_CONTENT content, [In] IntPtr destinationRectangle, [In] IntPtr sourceRectangle);
        /// <summary>
        /// Both rectangles are raw pointers, so IntPtr.Zero selects the whole bitmap and draws it
        /// at its own size at the origin. Opacity runs from 0 to 1.
        /// </summary>
        void DrawBitmap([In] ID2D1Bitmap bitmap, [In] IntPtr destinationRectangle, [In] Single opacity, [In] D2D1_BITMAP_INTERPOLATION_MODE interpolationMode, [In] IntPtr sourceRectangle);
        void DrawText([In, MarshalAs(UnmanagedType.LPWStr)] string str, [In] UInt32 stringLength, [In] IntPtr textFormat, ref D2D1_RECT_F layoutRect, [In, MarshalAs(UnmanagedType.Interface)] ID2D1Brush defaultFillBrush, [In] D2D1_DRAW_TEXT_OPTIONS options, [In] Int32 measuringMode);
        void DrawTextLayout([In] D2D1_POINT_2F origin, [In] IntPtr textLayout, [In, MarshalAs(UnmanagedType.Interface)] ID2D1Brush defaultFillBrush, [In] D2D1_DRAW_TEXT_OPTIONS options);
        void DrawGlyphRun([In] D2D1_POINT_2F baselineOrigin, [In] IntPtr glyphRun, [In, MarshalAs(UnmanagedType.Interface)] ID2D1Brush foregroundBrush, [In] Int32 measuringMode);
        void SetTransform(ref D2D1_MATRIX_3X2_F transform);
        void GetTransform([Out] out D2D1_MATRIX_3X2_F transform);
        void SetAntialiasMode([In] D2D1_ANTIALIAS_MODE antialiasMode);
        [PreserveSig]
        D2D1_ANTIALIAS_MODE GetAntialiasMode();
        void SetTextAntialiasMode([In] D2D1_TEXT_ANTIALIAS_MODE textAntialiasMode);
        [PreserveSig]
        D2D1_TEXT_ANTIALIAS_MODE GetTextAntialiasMode();
        void SetTextRenderingParams([In] IntPtr textRenderingParams);
        void GetTextRenderingParams([Out] out IntPtr textRenderingParams);
        /// <summary>
        /// Tag values stay in force for later drawing calls. They come back from Flush or EndDraw
        /// when one of those calls fails, which points to the failing step.
        /// </summary>
        void SetTags([In] UInt64 tag1, [In] UInt64 tag2);
        void GetTags([Out] out UInt64 tag1, [Out] out UInt64 tag2);
        void PushLayer([In] IntPtr layerParameters, [In] IntPtr layer);
        void PopLayer();
        [PreserveSig]
        Int32 Flush([Out] out UInt64 tag1, [Out] out UInt64 tag2);
        void SaveDrawingState([In] IntPtr drawingStateBlock);
        void RestoreDrawingState([In] IntPtr drawingStateBlock);
        void PushAxisAlignedClip(ref D2D1_RECT_F clipRect, [In] D2D1_ANTIALIAS_MODE antialiasMode);
        void PopAxisAlignedClip();
        void Clear(ref D2D1_COLOR_F clearColor);
        void BeginDraw();
        /// <summary>
        /// A failing result here can mean the device was lost. In that case this target and every
        /// resource it created must be released and rebuilt before the next frame.
        /// </summary>
        [PreserveSig]
        Int32 EndDraw([Out] out UInt64 tag1, [Out] out UInt64 tag2);
        D2D1_PIXEL_FORMAT GetPixelFormat();
        /// <summary>
        /// Drawing coordinates are in device-independent units scaled by this DPI. At 96 DPI one
        /// unit is one pixel, while at 144 DPI a 100-unit rectangle covers 150 pixels.
        /// </summary>
        void SetDpi([In] Single dpiX, [In] Single dpiY);
        void GetDpi([Out] out Single dpiX, [Out] out Single dpiY);
        D2D1_SIZE_F GetSize();
        D2D1_SIZE_U GetPixelSize();
        [PreserveSig]
        UInt32 GetMaximumBitmapSize();
        [PreserveSig]
        Int32 IsSupported(ref D2D1_RENDER_TARGET_PROPERTIES renderTargetProperties);
        /// <summary>
        /// PreserveSig is used because the native method returns window state flags, not an
        /// HRESULT. It lets a caller skip drawing while the window is occluded.
        /// </summary>
        [PreserveSig]
        Int32 CheckWindowState();
        /// <summary>
        /// Without a resize, Direct2D stretches the old surface to the window. For example, after a
        /// window grows from 800x600 to 1024x768, pass 1024x768 here so the drawing stays unscaled.
        /// </summary>
        [PreserveSig]
        Int32 Resize(ref D2D1_SIZE_U pixelSize);
        IntPtr GetHwnd();
    }
}
