/*
 * Declares managed counterparts of Direct2D enums and structs plus part of the ID2D1Bitmap COM
 * interface, so Direct2D can be called through interop. Enum members carry the native numeric
 * values, and the structs use sequential layout so their fields marshal in the same order as the
 * native definitions; reordering fields or changing a field's type would shift the memory layout
 * the native side reads.
 */
using System;
using System.Runtime.InteropServices;

namespace WindowCapture.Native
{
	public enum D2D1_FACTORY_TYPE
	{
		SINGLE_THREADED = 0x00000000,
		MULTI_THREADED = 0x00000001,
	}

	public enum D2D1_RENDER_TARGET_TYPE
	{
		DEFAULT = 0x00000000,
		SOFTWARE = 0x00000001,
		HARDWARE = 0x00000002,
	}

	/// <summary>
	/// A uint-based set of bit flags that can be combined with bitwise OR, e.g.
	/// FORCE_BITMAP_REMOTING | GDI_COMPATIBLE gives 3.
	/// </summary>
	public enum D2D1_RENDER_TARGET_USAGE : uint
	{
		NONE = 0x00000000,
		FORCE_BITMAP_REMOTING = 0x00000001,
		GDI_COMPATIBLE = 0x00000002,
	}

	public enum D2D1_FEATURE_LEVEL
	{
		DEFAULT = 0,
		LEVEL_9 = 0x9100,
		LEVEL_10 = 0xA000,
	}

	public enum D2D1_ANTIALIAS_MODE
	{
		PER_PRIMITIVE = 0,
		ALIASED = 1,
	}

	public enum D2D1_TEXT_ANTIALIAS_MODE
	{
		DEFAULT = 0,
		CLEARTYPE = 1,
		GRAYSCALE = 2,
		ALIASED = 3,
	}

	public enum D2D1_BITMAP_INTERPOLATION_MODE
	{
		NEAREST_NEIGHBOR = 0,
		LINEAR = 1,
	}

	public enum D2D1_CAP_STYLE
	{
		FLAT = 0,
		SQUARE = 1,
		ROUND = 2,
		TRIANGLE = 3,
	}

	public enum D2D1_DASH_STYLE
	{
		SOLID = 0,
		DASH = 1,
		DOT = 2,
		DASH_DOT = 3,
		DASH_DOT_DOT = 4,
		CUSTOM = 5,
	}

	public enum D2D1_LINE_JOIN
	{
		MITER = 0,
		BEVEL = 1,
		ROUND = 2,
		MITER_OR_BEVEL = 3,
	}

	public enum DXGI_FORMAT : uint
	{
		UNKNOWN = 0,
		/// <summary>
		/// B8G8R8A8 stores four bytes per pixel, blue first and alpha last.
		/// </summary>
		B8G8R8A8_UNORM = 87,
	}

	public enum D2D1_ALPHA_MODE : uint
	{
		UNKNOWN = 0,
		PREMULTIPLIED = 1,
		STRAIGHT = 2,
		IGNORE = 3,
	}

	public enum D2D1_PRESENT_OPTIONS : uint
	{
		NONE = 0x00000000,
		RETAIN_CONTENTS = 0x00000001,
		IMMEDIATELY = 0x00000002,
	}

	public enum D2D1_EXTEND_MODE
	{
		CLAMP = 0,
		WRAP = 1,
		MIRROR = 2,
	}

	public enum D2D1_GAMMA
	{
		GAMMA_2_2 = 0,
		GAMMA_1_0 = 1,
	}

	public enum D2D1_OPACITY_MASK_CONTENT
	{
		GRAPHICS = 0,
		TEXT_NATURAL = 1,
		TEXT_GDI_COMPATIBLE = 2,
	}

	/// <summary>
	/// Bit flags like the usage enum; NONE being listed last does not change its value of zero.
	/// </summary>
	public enum D2D1_DRAW_TEXT_OPTIONS
	{
		NO_SNAP = 0x00000001,
		CLIP = 0x00000002,
		ENABLE_COLOR_FONT = 0x00000004,
		NONE = 0x00000000,
	}

	public enum D2D1_DC_INITIALIZE_MODE
	{
		COPY = 0,
		CLEAR = 1,
	}

	public enum D2D1_COMPATIBLE_RENDER_TARGET_OPTIONS
	{
		NONE = 0x00000000,
		GDI_COMPATIBLE = 0x00000001,
	}

	/// <summary>
	/// A pixel format is a format followed by an alpha mode, each four bytes wide, eight bytes in
	/// total, and every struct embedding it depends on that size.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct D2D1_PIXEL_FORMAT
	{
		public DXGI_FORMAT format;
		public D2D1_ALPHA_MODE alphaMode;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct D2D1_RENDER_TARGET_PROPERTIES
	{
		public D2D1_RENDER_TARGET_TYPE type;
		public D2D1_PIXEL_FORMAT pixelFormat;
		public float dpiX;
		public float dpiY;
		public D2D1_RENDER_TARGET_USAGE usage;
		public D2D1_FEATURE_LEVEL minLevel;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct D2D1_HWND_RENDER_TARGET_PROPERTIES
	{
		public IntPtr hwnd;
		public D2D1_SIZE_U pixelSize;
		public D2D1_PRESENT_OPTIONS presentOptions;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct D2D1_BRUSH_PROPERTIES
	{
		public float opacity;
		public D2D1_MATRIX_3X2_F transform;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct D2D1_BITMAP_PROPERTIES
	{
		public D2D1_PIXEL_FORMAT pixelFormat;
		public float dpiX;
		public float dpiY;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct D2D1_STROKE_STYLE_PROPERTIES
	{
		public D2D1_CAP_STYLE startCap;
		public D2D1_CAP_STYLE endCap;
		public D2D1_CAP_STYLE dashCap;
		public D2D1_LINE_JOIN lineJoin;
		public float miterLimit;
		public D2D1_DASH_STYLE dashStyle;
		public float dashOffset;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct D2D1_GRADIENT_STOP
	{
		public float position;
		public D2D1_COLOR_F color;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct D2D1_POINT_2U
	{
		public uint x;
		public uint y;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct D2D1_RECT_U
	{
		public uint left;
		public uint top;
		public uint right;
		public uint bottom;
	}

	/// <summary>
	/// The Guid is the interface identifier COM matches when this interface is requested, and the
	/// methods must stay in native vtable order, since interop calls them by slot position rather
	/// than by name.
	/// </summary>
	[ComImport]
	[Guid("a2296057-ea42-4099-983b-539fb6505426")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface ID2D1Bitmap
	{
		void GetFactory(out ID2D1Factory factory);
		D2D1_SIZE_F GetSize();
		D2D1_SIZE_U GetPixelSize();
		D2D1_PIXEL_FORMAT GetPixelFormat();
		void GetDpi(out float dpiX, out float dpiY);

		/// <summary>
		/// With PreserveSig the native HRESULT comes back as an int instead of becoming an
		/// exception, so a negative value signals failure and the caller must check it; the IntPtr
		/// parameters take pointers to D2D1_POINT_2U or D2D1_RECT_U values, or zero.
		/// </summary>
		[PreserveSig]
		int CopyFromBitmap(IntPtr destPoint, ID2D1Bitmap bitmap, IntPtr srcRect);

		[PreserveSig]
		int CopyFromRenderTarget(IntPtr destPoint, IntPtr renderTarget, IntPtr srcRect);

		/// <summary>
		/// pitch is the byte length of one source row: a 100-pixel-wide B8G8R8A8 row needs 400,
		/// more if the source rows are padded.
		/// </summary>
		[PreserveSig]
		int CopyFromMemory(IntPtr dstRect, IntPtr srcData, uint pitch);
	}
}
