/*
 * Draws into a window with Direct2D, using one set of shared static state. The order of calls is
 * Initialize, then Resize as needed, then UploadBitmap per frame, then BeginDraw, primitives and
 * EndDraw. Initialize creates the factory and the window render target. UploadBitmap copies a GDI+
 * bitmap into a cached GPU bitmap. BeginDraw opens the main target and, when one can be made, a
 * GDI-compatible offscreen target of the same size; each primitive routes to the offscreen target
 * when it is active. EndDraw closes the offscreen target, copies its bitmap onto the window target
 * and presents. A lost device drops the device resources until Reinitialize runs.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using WindowCapture.Native;

namespace WindowCapture.Effects
{
    public static class D2DRenderer
    {
        // === Core state ===
        private static ID2D1Factory factory;
        /// <summary>
        /// Window-bound target and the fallback for every primitive when no offscreen target is
        /// active. It is null after Dispose or device loss, which IsAvailable and the draw entry
        /// points check.
        /// </summary>
        private static ID2D1HwndRenderTarget renderTarget;
        /// <summary>
        /// Obtained by casting renderTarget. It stays null when that cast fails, and GetGdiGraphics
        /// then returns null unless offscreen interop is in use.
        /// </summary>
        private static ID2D1GdiInteropRenderTarget gdiInterop;

        // Offscreen render target (GDI-compatible)
        private static ID2D1BitmapRenderTarget offscreenRT;
        /// <summary>
        /// Preferred over gdiInterop by GetGdiGraphics and ReleaseGdiGraphics while the offscreen
        /// target is active.
        /// </summary>
        private static ID2D1GdiInteropRenderTarget offscreenGdiInterop;
        /// <summary>
        /// Size offscreenRT was created at, compared with targetWidth/targetHeight to decide
        /// whether to rebuild it. Both are reset to 0 when it is released.
        /// </summary>
        private static int offscreenW, offscreenH;

        // Cached frame bitmap on GPU (only upload on frame change)
        private static ID2D1Bitmap cachedBitmap;

        // Reusable brush for dim overlay
        private static ID2D1SolidColorBrush dimBrush;

        // Flags
        private static bool initialized;
        /// <summary>
        /// Set only after both the factory and the render target are created. It is cleared by
        /// Dispose, HandleDeviceLost or an init exception.
        /// </summary>
        private static bool available;
        /// <summary>
        /// Clamped to at least 1 when the target is created. Used as the offscreen size and as the
        /// rectangle EndDraw copies back.
        /// </summary>
        private static int targetWidth;
        private static int targetHeight;

        // Cached bitmap allocation width/height (for CopyFromMemory check)
        private static int bitmapWidth;
        /// <summary>
        /// Size of the last source given to UploadBitmap. DrawImageBlurred uses it to size its
        /// scratch targets.
        /// </summary>
        private static int bitmapHeight;

        // BeginDraw/EndDraw pairing
        private static bool inDraw;

        // Are we drawing to offscreen or main RT? (set after EnsureOffscreenTarget in BeginDraw)
        private static bool useOffscreen;

        public static int TargetWidth { get { return targetWidth; } }
        public static int TargetHeight { get { return targetHeight; } }
        /// <summary>
        /// False after device loss even though initialized stays true, so callers can detect that
        /// Reinitialize is needed.
        /// </summary>
        public static bool IsAvailable { get { return available && renderTarget != null; } }

        // === Initialization ===
        public static bool Initialize(IntPtr hwnd, int width, int height)
        {
            // Only the first call does any work. Later calls return the stored outcome, including
            // a failure, until Dispose clears initialized, which is what Reinitialize does.
            if (initialized) return available;
            initialized = true;

            try
            {
                // 1. D2D factory
                int hr = D2DApi.D2D1CreateFactory(
                    D2D1_FACTORY_TYPE.SINGLE_THREADED,
                    D2DApi.IID_ID2D1Factory,
                    IntPtr.Zero,
                    out factory);

                // Any nonzero HRESULT counts as failure, not only negative error codes.
                if (hr != 0 || factory == null)
                {
                    Log("D2D1CreateFactory failed: 0x" + hr.ToString("X8"));
                    return false;
                }

                Log("D2D factory created");

                // 2. Render target
                if (!CreateRenderTarget(hwnd, width, height))
                    return false;

                // 3. Mark available
                available = true;
                Log("D2D initialized successfully (" + width + "x" + height + ")");
                return true;
            }
            catch (Exception ex)
            {
                Log("D2D init exception: " + ex.Message);
                available = false;
                return false;
            }
        }

        /// <summary>
        /// Creates the window target at 96 DPI, so one DIP equals one pixel and the RectangleF
        /// values callers pass map directly to pixels. It uses BGRA with premultiplied alpha,
        /// matching the format UploadBitmap locks. GDI_COMPATIBLE usage is required for the GetDC
        /// interop used by GetGdiGraphics.
        /// </summary>
        private static bool CreateRenderTarget(IntPtr hwnd, int width, int height)
        {
            // A minimized window that reports 0x0 still gets a valid 1x1 target.
            if (width < 1) width = 1;
            if (height < 1) height = 1;

            targetWidth = width;
            targetHeight = height;

            // Pixel format: BGRA + premultiplied alpha
            var pixelFormat = new D2D1_PIXEL_FORMAT
            {
                format = DXGI_FORMAT.B8G8R8A8_UNORM,
                alphaMode = D2D1_ALPHA_MODE.PREMULTIPLIED
            };

            // Render target properties
            var rtProps = new D2D1_RENDER_TARGET_PROPERTIES
            {
                type = D2D1_RENDER_TARGET_TYPE.DEFAULT,
                pixelFormat = pixelFormat,
                dpiX = 96f,
                dpiY = 96f,
                usage = D2D1_RENDER_TARGET_USAGE.GDI_COMPATIBLE,
                minLevel = D2D1_FEATURE_LEVEL.DEFAULT
            };

            // HWND render target properties
            var hwndProps = new D2D1_HWND_RENDER_TARGET_PROPERTIES
            {
                hwnd = hwnd,
                pixelSize = new D2D1_SIZE_U((uint)width, (uint)height),
                presentOptions = D2D1_PRESENT_OPTIONS.RETAIN_CONTENTS
            };

            int hr = factory.CreateHwndRenderTarget(ref rtProps, ref hwndProps, out renderTarget);

            if (hr != 0 || renderTarget == null)
            {
                Log("CreateHwndRenderTarget failed: 0x" + hr.ToString("X8"));
                available = false;
                return false;
            }

            // QI for GDI interop (optional, enhanced path)
            try
            {
                // Casting a COM object to another interface performs QueryInterface. An
                // unsupported interface throws InvalidCastException, which is caught below.
                gdiInterop = (ID2D1GdiInteropRenderTarget)renderTarget;
            }
            catch
            {
                Log("GDI interop not available, D2D-only mode");
                gdiInterop = null;
            }

            return true;
        }

        /// <summary>
        /// Returns true at once when the existing offscreen target already matches the current
        /// size. Otherwise it releases the old one and creates a GDI-compatible bitmap target from
        /// renderTarget. BeginDraw calls it after renderTarget.BeginDraw, and a false result makes
        /// the frame draw straight to the window target.
        /// </summary>
        private static bool EnsureOffscreenTarget()
        {
            if (offscreenRT != null && offscreenW == targetWidth && offscreenH == targetHeight)
                return true;

            // This also drops dimBrush; EnsureDimBrush recreates it on next use.
            ReleaseOffscreen();

            D2D1_SIZE_F sizeF = new D2D1_SIZE_F(targetWidth, targetHeight);
            // The native call takes the desired size by pointer, so the struct is copied into
            // unmanaged memory that the finally block frees.
            IntPtr ptrSize = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(D2D1_SIZE_F)));
            try
            {
                Marshal.StructureToPtr(sizeF, ptrSize, false);
                int hr = renderTarget.CreateCompatibleRenderTarget(
                    ptrSize, IntPtr.Zero, IntPtr.Zero,
                    D2D1_COMPATIBLE_RENDER_TARGET_OPTIONS.GDI_COMPATIBLE,
                    out offscreenRT);

                if (hr != 0 || offscreenRT == null)
                {
                    Log("CreateCompatibleRenderTarget (offscreen) failed: 0x" + hr.ToString("X8"));
                    offscreenRT = null;
                    return false;
                }

                try
                {
                    offscreenGdiInterop = (ID2D1GdiInteropRenderTarget)offscreenRT;
                }
                catch
                {
                    Log("Offscreen GDI interop not available");
                    offscreenGdiInterop = null;
                }

                offscreenW = targetWidth;
                offscreenH = targetHeight;
                Log("Offscreen target created (" + targetWidth + "x" + targetHeight + ")");
                return true;
            }
            finally
            {
                Marshal.FreeHGlobal(ptrSize);
            }
        }

        private static void ReleaseOffscreen()
        {
            // The brush is created by renderTarget but released with the offscreen resources, so
            // every resize or device loss forces a new brush.
            if (dimBrush != null)
            {
                try { Marshal.ReleaseComObject(dimBrush); } catch { }
                dimBrush = null;
            }
            // This reference came from casting offscreenRT, so it is only cleared here and not
            // released separately.
            offscreenGdiInterop = null;
            if (offscreenRT != null)
            {
                try { Marshal.ReleaseComObject(offscreenRT); } catch { }
                offscreenRT = null;
            }
            offscreenW = 0;
            offscreenH = 0;
        }

        // === Resize ===
        public static void Resize(int width, int height)
        {
            // Ignores calls before init or after device loss, zero sizes such as a minimized
            // window, and calls that do not change the size.
            if (!available || renderTarget == null) return;
            if (width < 1 || height < 1) return;
            if (width == targetWidth && height == targetHeight) return;

            targetWidth = width;
            targetHeight = height;
            // Releasing here makes the next BeginDraw rebuild the offscreen target at the new
            // size.
            ReleaseOffscreen();

            D2D1_SIZE_U sizeU = new D2D1_SIZE_U((uint)width, (uint)height);
            // The stored size has already changed, so even if this call fails the offscreen target
            // is built at the new size.
            int hr = renderTarget.Resize(ref sizeU);
            if (hr != 0)
            {
                Log("Resize failed: 0x" + hr.ToString("X8"));
                // Don't fail - next BeginDraw may recover
            }
        }

        // === Upload frame bitmap (cache on GPU) ===
        public static void UploadBitmap(Bitmap source)
        {
            // Reuses the GPU bitmap through CopyFromMemory when the size is unchanged, and
            // otherwise releases it and creates a new one. Format32bppPArgb has the same in-memory
            // byte order as B8G8R8A8 premultiplied, so the locked bytes go to Direct2D unchanged;
            // LockBits converts sources stored in another format.
            if (!available || renderTarget == null || source == null) return;
            using (App.PerformanceLogger.Measure("D2D.UploadBitmap"))
            {

            // Check if we can reuse existing cached bitmap
            bool canReuse = (cachedBitmap != null &&
                           bitmapWidth == source.Width && bitmapHeight == source.Height);

            try
            {
                // Recorded before creation, so a failed creation leaves the new size with a null
                // cachedBitmap. The next call then sees no bitmap to reuse and creates one.
                bitmapWidth = source.Width;
                bitmapHeight = source.Height;

                // Lock source bitmap pixels
                Rectangle rect = new Rectangle(0, 0, source.Width, source.Height);
                System.Drawing.Imaging.BitmapData bd = source.LockBits(rect,
                    System.Drawing.Imaging.ImageLockMode.ReadOnly,
                    System.Drawing.Imaging.PixelFormat.Format32bppPArgb);

                try
                {
                    // Reuse existing bitmap if dimensions match
                    if (canReuse)
                    {
                        // IntPtr.Zero as the destination rectangle means the whole bitmap, and
                        // passing the lock's stride handles padded rows. Returning here still runs
                        // the finally that unlocks the source.
                        int hrCopy = cachedBitmap.CopyFromMemory(IntPtr.Zero, bd.Scan0, (uint)bd.Stride);
                        if (hrCopy == 0) return; // Success
                        // If CopyFromMemory failed, fall through to recreate
                    }

                    // Release old bitmap
                    ReleaseBitmap();

                    // Create bitmap
                    D2D1_BITMAP_PROPERTIES bpTarget = new D2D1_BITMAP_PROPERTIES
                    {
                        pixelFormat = new D2D1_PIXEL_FORMAT
                        {
                            format = DXGI_FORMAT.B8G8R8A8_UNORM,
                            alphaMode = D2D1_ALPHA_MODE.PREMULTIPLIED
                        },
                        dpiX = 96f,
                        dpiY = 96f
                    };

                    D2D1_SIZE_U sizeUT = new D2D1_SIZE_U((uint)source.Width, (uint)source.Height);
                    // Creates the bitmap and fills it from the locked pixels in one call.
                    int hr = renderTarget.CreateBitmap(
                        sizeUT,
                        bd.Scan0,
                        (uint)bd.Stride,
                        ref bpTarget,
                        out cachedBitmap);

                    if (hr != 0)
                    {
                        Log("CreateBitmap failed: 0x" + hr.ToString("X8"));
                        cachedBitmap = null;
                    }
                }
                finally
                {
                    source.UnlockBits(bd);
                }
            }
            catch (Exception ex)
            {
                Log("UploadBitmap exception: " + ex.Message);
                // After any exception no cached bitmap remains, so DrawImage and DrawImageBlurred
                // draw nothing until an upload succeeds.
                cachedBitmap = null;
            }
            } // end using
        }

        // === Begin/End Draw ===
        public static bool BeginDraw()
        {
            // The main target's BeginDraw comes first, then the offscreen one. useOffscreen is
            // decided once per frame, and every primitive reads it, so all drawing in a frame goes
            // to the same target.
            if (!available || renderTarget == null) return false;

            try
            {
                renderTarget.BeginDraw();
                useOffscreen = EnsureOffscreenTarget();
                if (useOffscreen)
                {
                    offscreenRT.BeginDraw();
                }
                // Set only after every BeginDraw succeeds; all primitives and EndDraw check it.
                inDraw = true;
                return true;
            }
            catch (Exception ex)
            {
                Log("BeginDraw exception: " + ex.Message);
                inDraw = false;
                return false;
            }
        }

        public static bool EndDraw()
        {
            // Clearing inDraw first means a repeated EndDraw, or one after a failed BeginDraw,
            // returns false without touching either target.
            if (!inDraw || renderTarget == null) return false;
            inDraw = false;

            try
            {
                // If we drew to offscreen, blit back to main RT first
                if (useOffscreen && offscreenRT != null)
                {
                    ulong offTag1, offTag2;
                    // The offscreen target has to finish drawing before its bitmap can be drawn
                    // onto another target.
                    offscreenRT.EndDraw(out offTag1, out offTag2);

                    ID2D1Bitmap offBitmap;
                    // Returns the offscreen target's backing bitmap. This reference is released
                    // once the copy is issued.
                    offscreenRT.GetBitmap(out offBitmap);

                    if (offBitmap != null)
                    {
                        // Offscreen and main targets share targetWidth/targetHeight, so this
                        // rectangle at opacity 1 copies the frame pixel for pixel.
                        D2D1_RECT_F fullRect = new D2D1_RECT_F(0, 0, targetWidth, targetHeight);
                        IntPtr ptrRect = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(D2D1_RECT_F)));
                        try
                        {
                            Marshal.StructureToPtr(fullRect, ptrRect, false);
                            renderTarget.DrawBitmap(offBitmap, ptrRect, 1.0f,
                                D2D1_BITMAP_INTERPOLATION_MODE.LINEAR, IntPtr.Zero);
                        }
                        finally
                        {
                            Marshal.FreeHGlobal(ptrRect);
                            Marshal.ReleaseComObject(offBitmap);
                        }
                    }
                }

                ulong tag1, tag2;
                int hr = renderTarget.EndDraw(out tag1, out tag2);

                if (hr == unchecked((int)0x8899000C)) // D2DERR_RECREATE_TARGET
                {
                    Log("Device lost - need to recreate");
                    // Leaves available false and renderTarget null. Initialize alone would return
                    // early because initialized is still true, so Reinitialize is the way back.
                    HandleDeviceLost();
                    return false;
                }

                // Other failure HRESULTs return false without tearing anything down.
                return hr == 0;
            }
            catch (Exception ex)
            {
                Log("EndDraw exception: " + ex.Message);
                return false;
            }
        }

        // === Drawing primitives ===
        public static void Clear(float r, float g, float b, float a)
        {
            if (!inDraw) return;
            D2D1_COLOR_F color = new D2D1_COLOR_F(r, g, b, a);
            if (useOffscreen && offscreenRT != null)
                offscreenRT.Clear(ref color);
            else
                renderTarget.Clear(ref color);
        }

        /// <summary>
        /// Stretches cachedBitmap into dest at the given opacity with linear filtering. It does
        /// nothing when no bitmap has been uploaded.
        /// </summary>
        public static void DrawImage(RectangleF dest, float opacity)
        {
            if (!inDraw || cachedBitmap == null) return;

            D2D1_RECT_F destRect = new D2D1_RECT_F(dest.Left, dest.Top, dest.Right, dest.Bottom);
            // DrawBitmap takes the destination by pointer, so the rectangle is copied to unmanaged
            // memory for the call.
            IntPtr ptrDest = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(D2D1_RECT_F)));
            try
            {
                Marshal.StructureToPtr(destRect, ptrDest, false);
                if (useOffscreen && offscreenRT != null)
                    offscreenRT.DrawBitmap(cachedBitmap, ptrDest, opacity,
                        D2D1_BITMAP_INTERPOLATION_MODE.LINEAR, IntPtr.Zero);
                else
                    renderTarget.DrawBitmap(cachedBitmap, ptrDest, opacity,
                        D2D1_BITMAP_INTERPOLATION_MODE.LINEAR, IntPtr.Zero);
            }
            finally
            {
                Marshal.FreeHGlobal(ptrDest);
            }
        }

        /// <summary>
        /// Approximates a blur by shrinking the frame and letting linear filtering smooth it as it
        /// is stretched back over dest. Any failure falls back to the unblurred image.
        /// </summary>
        public static void DrawImageBlurred(RectangleF dest, int strength)
        {
            if (!inDraw || cachedBitmap == null) return;
            if (strength < 1) strength = 1;
            if (strength > 10) strength = 10;

            // Blur by downsampling into small targets and stretching back up with linear filtering
            float scale = 1f / (1 + strength);
            // For example, a 1920x1080 frame at strength 4 gives scale 1/5, so 384x216; strength 1
            // gives scale 1/2, so 960x540.
            int smallW = Math.Max(1, (int)(bitmapWidth * scale));
            int smallH = Math.Max(1, (int)(bitmapHeight * scale));

            ID2D1BitmapRenderTarget smallRT = null;
            ID2D1BitmapRenderTarget smallerRT = null;

            try
            {
                try
                {
                    // Scratch targets are made compatible with the active target, so their bitmaps
                    // can be drawn onto it.
                    int hr = CreateScratchTarget(smallW, smallH, out smallRT);
                    if (hr != 0 || smallRT == null)
                    {
                        DrawImage(dest, 1.0f);
                        return;
                    }

                    // Pass 1: downsample the cached frame
                    ID2D1Bitmap blurred = RenderScaled(smallRT, cachedBitmap, smallW, smallH);
                    if (blurred == null)
                    {
                        DrawImage(dest, 1.0f);
                        return;
                    }

                    // Pass 2 (strong blur): downsample once more
                    if (strength > 3)
                    {
                        // Halves the first pass again: 384x216 becomes 192x108, making the result
                        // blurrier.
                        int smallerW = Math.Max(1, smallW / 2);
                        int smallerH = Math.Max(1, smallH / 2);

                        hr = CreateScratchTarget(smallerW, smallerH, out smallerRT);
                        if (hr == 0 && smallerRT != null)
                        {
                            ID2D1Bitmap smaller = RenderScaled(smallerRT, blurred, smallerW, smallerH);
                            // The first-pass bitmap is no longer needed once the second pass
                            // exists; smallRT itself is released in the finally block.
                            Marshal.ReleaseComObject(blurred);
                            blurred = smaller;
                        }
                    }

                    // Stretch the small bitmap back over the destination
                    if (blurred != null)
                    {
                        D2D1_RECT_F destRect = new D2D1_RECT_F(dest.Left, dest.Top, dest.Right, dest.Bottom);
                        IntPtr ptrDest = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(D2D1_RECT_F)));
                        try
                        {
                            Marshal.StructureToPtr(destRect, ptrDest, false);
                            if (useOffscreen && offscreenRT != null)
                                offscreenRT.DrawBitmap(blurred, ptrDest, 1.0f,
                                    D2D1_BITMAP_INTERPOLATION_MODE.LINEAR, IntPtr.Zero);
                            else
                                renderTarget.DrawBitmap(blurred, ptrDest, 1.0f,
                                    D2D1_BITMAP_INTERPOLATION_MODE.LINEAR, IntPtr.Zero);
                        }
                        finally
                        {
                            Marshal.FreeHGlobal(ptrDest);
                        }
                        Marshal.ReleaseComObject(blurred);
                    }
                }
                catch (Exception ex)
                {
                    Log("DrawImageBlurred exception: " + ex.Message);
                    DrawImage(dest, 1.0f);
                }
            }
            finally
            {
                // Scratch targets are released on every path, after their bitmaps have been drawn.
                if (smallerRT != null) Marshal.ReleaseComObject(smallerRT);
                if (smallRT != null) Marshal.ReleaseComObject(smallRT);
            }
        }

        /// <summary>
        /// Uses NONE options because these targets never need GDI interop. The return value is the
        /// HRESULT of the creation call.
        /// </summary>
        private static int CreateScratchTarget(int width, int height, out ID2D1BitmapRenderTarget target)
        {
            D2D1_SIZE_F sizeF = new D2D1_SIZE_F(width, height);
            IntPtr ptrSize = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(D2D1_SIZE_F)));
            try
            {
                Marshal.StructureToPtr(sizeF, ptrSize, false);
                if (useOffscreen && offscreenRT != null)
                    return offscreenRT.CreateCompatibleRenderTarget(
                        ptrSize, IntPtr.Zero, IntPtr.Zero,
                        D2D1_COMPATIBLE_RENDER_TARGET_OPTIONS.NONE,
                        out target);
                return renderTarget.CreateCompatibleRenderTarget(
                    ptrSize, IntPtr.Zero, IntPtr.Zero,
                    D2D1_COMPATIBLE_RENDER_TARGET_OPTIONS.NONE,
                    out target);
            }
            finally
            {
                Marshal.FreeHGlobal(ptrSize);
            }
        }

        /// <summary>
        /// Draws source stretched to fill width by height and ends the pass. It then returns the
        /// target's backing bitmap, which the caller must release and must use before releasing
        /// target.
        /// </summary>
        private static ID2D1Bitmap RenderScaled(ID2D1BitmapRenderTarget target, ID2D1Bitmap source, int width, int height)
        {
            target.BeginDraw();

            D2D1_RECT_F rect = new D2D1_RECT_F(0, 0, width, height);
            IntPtr ptrRect = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(D2D1_RECT_F)));
            try
            {
                Marshal.StructureToPtr(rect, ptrRect, false);
                target.DrawBitmap(source, ptrRect, 1.0f,
                    D2D1_BITMAP_INTERPOLATION_MODE.LINEAR, IntPtr.Zero);
            }
            finally
            {
                Marshal.FreeHGlobal(ptrRect);
            }

            ulong tag1, tag2;
            target.EndDraw(out tag1, out tag2);

            ID2D1Bitmap result;
            target.GetBitmap(out result);
            return result;
        }

        // === Dim overlay ===
        public static void DrawDimOverlay(RectangleF area, float alpha)
        {
            // Fills area with black at the given alpha. A single shared brush is recoloured on
            // every call.
            if (!inDraw) return;

            EnsureDimBrush();
            if (dimBrush == null) return;

            D2D1_COLOR_F color = new D2D1_COLOR_F(0f, 0f, 0f, alpha);
            dimBrush.SetColor(ref color);

            D2D1_RECT_F rect = new D2D1_RECT_F(area.Left, area.Top, area.Right, area.Bottom);
            if (useOffscreen && offscreenRT != null)
                offscreenRT.FillRectangle(ref rect, (ID2D1Brush)dimBrush);
            else
                renderTarget.FillRectangle(ref rect, (ID2D1Brush)dimBrush);
        }

        // === Clipping ===
        public static void PushClip(RectangleF clipRect)
        {
            // Each push must be matched by PopClip in the same frame. Because useOffscreen does
            // not change within a frame, both go to the same target.
            if (!inDraw) return;
            D2D1_RECT_F rect = new D2D1_RECT_F(clipRect.Left, clipRect.Top, clipRect.Right, clipRect.Bottom);
            if (useOffscreen && offscreenRT != null)
                offscreenRT.PushAxisAlignedClip(ref rect, D2D1_ANTIALIAS_MODE.PER_PRIMITIVE);
            else
                renderTarget.PushAxisAlignedClip(ref rect, D2D1_ANTIALIAS_MODE.PER_PRIMITIVE);
        }

        public static void PopClip()
        {
            if (!inDraw) return;
            if (useOffscreen && offscreenRT != null)
                offscreenRT.PopAxisAlignedClip();
            else
                renderTarget.PopAxisAlignedClip();
        }

        // === Transform ===
        public static void SetTransform(float scaleX, float scaleY, float translateX, float translateY)
        {
            // Maps a point (x, y) to (x*scaleX + translateX, y*scaleY + translateY), with no
            // rotation. For example, scale 2 and translate 10 take (5, 5) to (20, 20).
            if (!inDraw) return;
            D2D1_MATRIX_3X2_F t = new D2D1_MATRIX_3X2_F
            {
                _11 = scaleX, _12 = 0,
                _21 = 0,      _22 = scaleY,
                _31 = translateX, _32 = translateY
            };
            if (useOffscreen && offscreenRT != null) offscreenRT.SetTransform(ref t);
            else renderTarget.SetTransform(ref t);
        }

        public static void ResetTransform()
        {
            if (!inDraw) return;
            D2D1_MATRIX_3X2_F identity = D2D1_MATRIX_3X2_F.Identity;
            if (useOffscreen && offscreenRT != null) offscreenRT.SetTransform(ref identity);
            else renderTarget.SetTransform(ref identity);
        }

        // === GDI interop for text/cursor/search box ===
        public static System.Drawing.Graphics GetGdiGraphics()
        {
            // Gets a DC from the active target's interop. COPY mode loads the content drawn so far
            // into the DC. The Graphics must go back through ReleaseGdiGraphics before any further
            // Direct2D drawing or EndDraw on that target.
            if (!inDraw) return null;
            var gdi = (useOffscreen && offscreenGdiInterop != null) ? offscreenGdiInterop : gdiInterop;
            if (gdi == null) return null;

            try
            {
                IntPtr hdc;
                int hr = gdi.GetDC(D2D1_DC_INITIALIZE_MODE.COPY, out hdc);
                if (hr != 0 || hdc == IntPtr.Zero)
                {
                    Log("GetDC failed: 0x" + hr.ToString("X8"));
                    return null;
                }

                return Graphics.FromHdc(hdc);
            }
            catch (Exception ex)
            {
                Log("GetGdiGraphics exception: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Disposes the Graphics first so GDI+ flushes into the DC, then calls ReleaseDC with a
        /// null rectangle, which marks the whole surface as updated. It chooses the interop the
        /// same way GetGdiGraphics does.
        /// </summary>
        public static void ReleaseGdiGraphics(System.Drawing.Graphics g)
        {
            if (g == null) return;

            var gdi = (useOffscreen && offscreenGdiInterop != null) ? offscreenGdiInterop : gdiInterop;

            try
            {
                g.Dispose();
                if (gdi != null) gdi.ReleaseDC(IntPtr.Zero);
            }
            catch (Exception ex)
            {
                Log("ReleaseGdiGraphics exception: " + ex.Message);
                try { g.Dispose(); } catch { }
            }
        }

        // === Cleanup ===
        public static void Dispose()
        {
            // Releases the cached bitmap, offscreen resources and brush, then the window target,
            // then the factory that created them. Clearing initialized lets Initialize run again.
            inDraw = false;
            available = false;

            ReleaseBitmap();
            ReleaseOffscreen();
            gdiInterop = null;

            if (renderTarget != null)
            {
                try { Marshal.ReleaseComObject(renderTarget); } catch { }
                renderTarget = null;
            }

            if (factory != null)
            {
                try { Marshal.ReleaseComObject(factory); } catch { }
                factory = null;
            }

            initialized = false;
            Log("D2D disposed");
        }

        /// <summary>
        /// The recovery path after device loss or a failed Initialize, since Initialize alone
        /// returns early while initialized is set.
        /// </summary>
        public static void Reinitialize(IntPtr hwnd, int width, int height)
        {
            Dispose();
            Initialize(hwnd, width, height);
        }

        private static void ReleaseBitmap()
        {
            if (cachedBitmap != null)
            {
                try { Marshal.ReleaseComObject(cachedBitmap); } catch { }
                cachedBitmap = null;
            }
        }

        /// <summary>
        /// Creates the brush once from renderTarget. Its starting colour is replaced by
        /// DrawDimOverlay on every use.
        /// </summary>
        private static void EnsureDimBrush()
        {
            if (dimBrush != null) return;
            if (renderTarget == null) return;

            D2D1_COLOR_F color = new D2D1_COLOR_F(0f, 0f, 0f, 0.5f);
            int hr = renderTarget.CreateSolidColorBrush(ref color, IntPtr.Zero, out dimBrush);
            if (hr != 0)
            {
                Log("CreateSolidColorBrush failed: 0x" + hr.ToString("X8"));
                dimBrush = null;
            }
        }

        /// <summary>
        /// Drops every device resource and the window target but keeps the factory and initialized.
        /// Clearing available stops BeginDraw, Resize and UploadBitmap until Reinitialize.
        /// </summary>
        private static void HandleDeviceLost()
        {
            Log("Handling device loss...");
            ReleaseBitmap();
            ReleaseOffscreen();
            gdiInterop = null;

            if (renderTarget != null)
            {
                try { Marshal.ReleaseComObject(renderTarget); } catch { }
                renderTarget = null;
            }

            available = false;
            // Don't fully reinitialize here - let the next frame trigger it
            // This avoids recursive issues during drawing
        }

        private static void Log(string message)
        {
            // No-op. Kept as entry point; call sites use .Measure() inline for per-section timing.
        }
    }
}
