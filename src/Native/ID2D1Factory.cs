using System;
using System.Runtime.InteropServices;

namespace WindowCapture.Native
{
    /// <summary>
    /// ID2D1Factory is the root factory for Direct2D.
    /// 
    /// You create factories so that you can create Direct2D resources, like render targets. 
    /// When you create a resource, you also associate that resource with the factory that 
    /// created it. You cannot use a resource with a different factory than the factory that
    /// created the resource. You must consider the life times of factories, resources, and
    /// the factories that created the resources. You can think of factories as being at the
    /// top of a logical tree. Below the factories are the resources that the factory created.
    /// To manage the resources, you can cache them. To optimize caching, keep in mind that the
    /// resources created from a factory must have the same lifetime (or shorter) as the
    /// factory.
    /// 
    /// Consider the following implications of the way you use your factory. A factory employs
    /// free-threading. Resources that are created from a factory share an affinity with that
    /// factory. This implies that resources do not have thread affinity. What do you do if you
    /// want a resource to have thread affinity? In that case, you should create a separate
    /// factory for each thread. Simply ensure that any resources that are created from a given
    /// factory belong to only one thread because the factory does not provide synchronization
    /// across resources. If you have multiple threads, remember the following two points.
    /// First, in addition to creating render targets for different threads, you should also
    /// make sure that different threads do not draw to the same window. Second, allocate a
    /// separate factory for each thread. Using a separate factory per thread will also ensure
    /// that all resources are created on the same thread as its factory.
    /// 
    /// If you want to share resources (such as bitmaps and brushes) between render targets,
    /// keep in mind that the requirements of a particular render target might limit sharing
    /// resources with a render target. For example, resources created for a render target that
    /// has a device context as its backing store might not be able to be shared with other
    /// resources. Similarly, resources created for a WIC bitmap render target might not be
    /// able to be shared with other types of resources.
    /// </summary>
    [ComImport]
    [Guid("06152247-6f50-465a-9245-118bfd3b6007")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ID2D1Factory
    {
        /// <summary>
        /// Slots must stay in native vtable order; CreateWicBitmapRenderTarget and others are kept
        /// as placeholders even where returned as IntPtr.
        /// </summary>
        [PreserveSig]
        Int32 ReloadSystemMetrics();
        /// <summary>
        /// Values here are DPI, 96 meaning 100 percent scale; divide by 96 to turn pixels into
        /// device-independent units, e.g. 144 gives a 1.5 factor.
        /// </summary>
        void GetDesktopDpi([Out] out Single dpiX, [Out] out Single dpiY);
        [PreserveSig]
        Int32 CreateRectangleGeometry(ref D2D1_RECT_F rectangle, [Out] out IntPtr rectangleGeometry);
        [PreserveSig]
        Int32 CreateRoundedRectangleGeometry([In] IntPtr roundedRectangle, [Out] out IntPtr roundedRectangleGeometry);
        [PreserveSig]
        Int32 CreateEllipseGeometry([In] IntPtr ellipse, [Out] out IntPtr ellipseGeometry);
        [PreserveSig]
        Int32 CreateGeometryGroup([In] Int32 fillMode, [In] IntPtr geometries, [In] UInt32 geometriesCount, [Out] out IntPtr geometryGroup);
        [PreserveSig]
        Int32 CreateTransformedGeometry([In] IntPtr sourceGeometry, ref D2D1_MATRIX_3X2_F transform, [Out] out IntPtr transformedGeometry);
        [PreserveSig]
        Int32 CreatePathGeometry([Out] out IntPtr pathGeometry);
        /// <summary>
        /// dashes may be IntPtr.Zero with dashesCount 0 unless the properties ask for a custom dash
        /// style.
        /// </summary>
        [PreserveSig]
        Int32 CreateStrokeStyle(ref D2D1_STROKE_STYLE_PROPERTIES strokeStyleProperties, [In] IntPtr dashes, [In] UInt32 dashesCount, [Out] out ID2D1StrokeStyle strokeStyle);
        [PreserveSig]
        Int32 CreateDrawingStateBlock([In] IntPtr drawingStateDescription, [In] IntPtr textRenderingParams, [Out] out IntPtr drawingStateBlock);
        [PreserveSig]
        Int32 CreateWicBitmapRenderTarget([In] IntPtr target, ref D2D1_RENDER_TARGET_PROPERTIES renderTargetProperties, [Out] out IntPtr renderTarget);
        /// <summary>
        /// Everything drawn through the returned target belongs to this factory and must not be
        /// used with another factory's targets.
        /// </summary>
        [PreserveSig]
        Int32 CreateHwndRenderTarget(ref D2D1_RENDER_TARGET_PROPERTIES renderTargetProperties, ref D2D1_HWND_RENDER_TARGET_PROPERTIES hwndRenderTargetProperties, [Out] out ID2D1HwndRenderTarget hwndRenderTarget);
        [PreserveSig]
        Int32 CreateDxgiSurfaceRenderTarget([In] IntPtr dxgiSurface, ref D2D1_RENDER_TARGET_PROPERTIES renderTargetProperties, [Out] out IntPtr renderTarget);
        /// <summary>
        /// Left as a raw IntPtr; the caller owns the reference and must release it.
        /// </summary>
        [PreserveSig]
        Int32 CreateDCRenderTarget(ref D2D1_RENDER_TARGET_PROPERTIES renderTargetProperties, [Out] out IntPtr dcRenderTarget);
    }
}
