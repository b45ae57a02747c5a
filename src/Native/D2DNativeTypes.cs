/*
 * Defines sequential-layout structs that mirror Direct2D's native value types, so they can be
 * passed by ref or copied to unmanaged memory in COM calls. It also imports D2D1CreateFactory, the
 * entry point that creates the factory every other Direct2D object comes from.
 */
using System;
using System.Runtime.InteropServices;

namespace WindowCapture.Native
{
    // === Basic structures (value types, not COM interfaces) ===
    // These must match the Windows SDK layout exactly.
    // Using LayoutKind.Sequential so .NET marshaler can pass them directly.

    [StructLayout(LayoutKind.Sequential)]
    public struct D2D1_POINT_2F
    {
        public float x, y;
        public D2D1_POINT_2F(float x, float y) { this.x = x; this.y = y; }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct D2D1_SIZE_F
    {
        public float width, height;
        public D2D1_SIZE_F(float w, float h) { width = w; height = h; }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct D2D1_SIZE_U
    {
        public uint width, height;
        public D2D1_SIZE_U(uint w, uint h) { width = w; height = h; }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct D2D1_RECT_F
    {
        /// <summary>
        /// Stores edges rather than width and height; D2DRenderer fills it from RectangleF Left,
        /// Top, Right and Bottom.
        /// </summary>
        public float left, top, right, bottom;
        public D2D1_RECT_F(float l, float t, float r, float b) { left=l; top=t; right=r; bottom=b; }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct D2D1_COLOR_F
    {
        public float r, g, b, a;
        public D2D1_COLOR_F(float r, float g, float b, float a) { this.r=r; this.g=g; this.b=b; this.a=a; }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct D2D1_MATRIX_3X2_F
    {
        /// <summary>
        /// _11 and _22 hold the scale and _31 and _32 the translation, so x' = x*_11 + y*_21 + _31
        /// and y' = x*_12 + y*_22 + _32.
        /// </summary>
        public float _11, _12;
        public float _21, _22;
        public float _31, _32;

        public static D2D1_MATRIX_3X2_F Identity
        {
            // A new struct starts at all zeros, so only the diagonal needs setting to get the
            // identity.
            get { return new D2D1_MATRIX_3X2_F { _11 = 1, _22 = 1 }; }
        }

        public static D2D1_MATRIX_3X2_F Scale(float sx, float sy)
        {
            // Scale and Translation each build one transform; no helper here combines them.
            return new D2D1_MATRIX_3X2_F { _11 = sx, _22 = sy };
        }

        public static D2D1_MATRIX_3X2_F Translation(float dx, float dy)
        {
            return new D2D1_MATRIX_3X2_F { _11 = 1, _22 = 1, _31 = dx, _32 = dy };
        }
    }

    // === D2D1CreateFactory P/Invoke ===
    public static class D2DApi
    {
        /// <summary>
        /// Returns an HRESULT as int. LPStruct marshals the Guid as a pointer, as the native
        /// interface ID parameter expects.
        /// </summary>
        [DllImport("d2d1.dll")]
        public static extern int D2D1CreateFactory(
            D2D1_FACTORY_TYPE factoryType,
            [MarshalAs(UnmanagedType.LPStruct)] Guid riid,
            IntPtr pFactoryOptions,
            out ID2D1Factory ppFactory);

        /// <summary>
        /// Passed as riid to D2D1CreateFactory to request this interface.
        /// </summary>
        public static readonly Guid IID_ID2D1Factory = new Guid("06152247-6f50-465a-9245-118bfd3b6007");
    }
}
