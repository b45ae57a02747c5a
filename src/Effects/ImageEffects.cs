/*
 * Applies pixel effects to System.Drawing bitmaps in place: Gaussian and horizontal motion blur,
 * darkening, alpha feathering, and composites that blur a frame while keeping a rectangle sharp.
 * The per-pixel effects share one pattern: clip the rectangle to the bitmap, lock it as 32bpp
 * ARGB, copy its bytes into a managed array, read from one buffer and write to another so a pass
 * never reads its own output, then copy back and unlock. The inverted variants save the sharp
 * rectangle first, blur the whole bitmap and paint the saved pixels back. ApplyFadeBlur and
 * ApplyBorderFeather lock whole frames instead of a sub-rectangle.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace WindowCapture.Effects
{
    public static class ImageEffects
    {
        // Размытие области (Gaussian approximation)
        public static void ApplyBlur(Bitmap bmp, Rectangle area, int radius)
        {
            // A radius below 1 leaves the bitmap untouched.
            if (radius < 1) return;
            
            // Clipping to the bitmap keeps LockBits from being handed a rectangle outside the
            // image. An area wholly outside the bitmap, or one with zero width or height, becomes
            // a no-op.
            area = Rectangle.Intersect(area, new Rectangle(0, 0, bmp.Width, bmp.Height));
            if (area.Width <= 0 || area.Height <= 0) return;
            
            // Используем гауссов блур вместо box blur для лучшего качества и скорости
            ApplyGaussianBlur(bmp, area, radius);
        }
        
        // Гауссов блур — реалистичное мягкое размытие
        private static void ApplyGaussianBlur(Bitmap bmp, Rectangle area, int radius)
        {
            // Expects an area already clipped to the bitmap, as ApplyBlur provides, because
            // LockBits below is called on it unchanged.
            if (radius < 1) return;
            
            // Вычисляем ядро Гаусса
            float sigma = (radius - 1) / 9.0f;
            // The kernel width comes from c, which acts as the standard deviation in pixels.
            // Radius 1 gives a = 0, c = 0.5 and ceil(1.5)*2+1 = 5 taps. Radius 10 gives cos(pi) =
            // -1, a = 1, c = 8.5 and ceil(25.5)*2+1 = 53 taps.
            float a = (float)(1.0 - Math.Cos(sigma * Math.PI)) / 2.0f;
            float c = 0.5f + a * 8.0f;
            int kernelSize = (int)Math.Ceiling(c * 3) * 2 + 1;
            // The formula always yields an odd size, so tap halfKernel sits on the pixel itself.
            // The floor of 3 keeps at least one neighbour on each side.
            if (kernelSize < 3) kernelSize = 3;
            
            float[] kernel = new float[kernelSize];
            float sum = 0;
            int halfKernel = kernelSize / 2;
            
            for (int i = 0; i < kernelSize; i++)
            {
                float x = i - halfKernel;
                kernel[i] = (float)(Math.Exp(-(x * x) / (2 * c * c)));
                sum += kernel[i];
            }
            
            // Dividing by the total makes the weights sum to 1, so a flat region keeps its exact
            // colour after blurring.
            for (int i = 0; i < kernelSize; i++)
                kernel[i] /= sum;
            
            // The locked data begins at the area's top-left corner, so every index below is
            // relative to area, not to the bitmap. Stride is the length of one row in bytes,
            // including any padding.
            var bmpData = bmp.LockBits(area, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            int stride = bmpData.Stride;
            int bytes = Math.Abs(stride) * area.Height;
            byte[] buffer = new byte[bytes];
            byte[] tempBuffer = new byte[bytes];
            // buffer holds the source pixels. The horizontal pass writes into tempBuffer, and the
            // vertical pass reads tempBuffer and writes back into buffer. Splitting the 2D
            // Gaussian into two 1D passes costs kernelSize taps per pixel per pass instead of
            // kernelSize squared.
            Marshal.Copy(bmpData.Scan0, buffer, 0, bytes);

            // Горизонтальный проход
            for (int y = 0; y < area.Height; y++)
            {
                for (int x = 0; x < area.Width; x++)
                {
                    float r = 0, g = 0, b = 0, alpha = 0;
                    float weightSum = 0;
                    
                    for (int k = 0; k < kernelSize; k++)
                    {
                        int sampleX = x + k - halfKernel;
                        // Taps falling outside the area are skipped rather than clamped, so pixels
                        // beyond the area never bleed in. The centre tap is always in range, so
                        // weightSum never reaches zero.
                        if (sampleX < 0 || sampleX >= area.Width) continue;
                        
                        int idx = y * stride + sampleX * 4;
                        float weight = kernel[k];
                        
                        // Format32bppArgb stores each pixel in memory as blue, green, red, alpha,
                        // which is why offsets 0 to 3 map to b, g, r and alpha.
                        b += buffer[idx] * weight;
                        g += buffer[idx + 1] * weight;
                        r += buffer[idx + 2] * weight;
                        alpha += buffer[idx + 3] * weight;
                        weightSum += weight;
                    }
                    
                    int dstIdx = y * stride + x * 4;
                    // Dividing by the weight of only the taps actually used renormalises near the
                    // area's edges, so border pixels don't fade toward black or transparency. The
                    // (byte) cast truncates the fraction.
                    tempBuffer[dstIdx] = (byte)(b / weightSum);
                    tempBuffer[dstIdx + 1] = (byte)(g / weightSum);
                    tempBuffer[dstIdx + 2] = (byte)(r / weightSum);
                    tempBuffer[dstIdx + 3] = (byte)(alpha / weightSum);
                }
            }

            // Вертикальный проход
            for (int y = 0; y < area.Height; y++)
            {
                for (int x = 0; x < area.Width; x++)
                {
                    float r = 0, g = 0, b = 0, alpha = 0;
                    float weightSum = 0;

                    for (int k = 0; k < kernelSize; k++)
                    {
                        int sampleY = y + k - halfKernel;
                        // Same edge rule as the horizontal pass, applied along columns of the
                        // already horizontally blurred data.
                        if (sampleY < 0 || sampleY >= area.Height) continue;
                        
                        int idx = sampleY * stride + x * 4;
                        float weight = kernel[k];
                        
                        b += tempBuffer[idx] * weight;
                        g += tempBuffer[idx + 1] * weight;
                        r += tempBuffer[idx + 2] * weight;
                        alpha += tempBuffer[idx + 3] * weight;
                        weightSum += weight;
                    }

                    int dstIdx = y * stride + x * 4;
                    buffer[dstIdx] = (byte)(b / weightSum);
                    buffer[dstIdx + 1] = (byte)(g / weightSum);
                    buffer[dstIdx + 2] = (byte)(r / weightSum);
                    buffer[dstIdx + 3] = (byte)(alpha / weightSum);
                }
            }

            // The data must be written back before UnlockBits, because edits to the managed array
            // don't touch the bitmap by themselves.
            Marshal.Copy(buffer, 0, bmpData.Scan0, bytes);
            bmp.UnlockBits(bmpData);
        }

        // Размытие фона с сохранением чёткой области
        public static void ApplyInvertedBlur(Bitmap bmp, Rectangle clearArea, int radius)
        {
            // Passing null makes the sharp rectangle come from bmp itself, captured before bmp is
            // blurred.
            ApplyInvertedBlur(bmp, null, clearArea, radius);
        }

        // Размытие фона для режима "Спот": весь кадр размывается, а чёткая область
        // возвращается поверх из исходного кадра.
        // original — кадр БЕЗ учёта/маски/плашек; если null, используется сам bmp (почищенный кадр).
        public static void ApplyInvertedBlur(Bitmap bmp, Bitmap original, Rectangle clearArea, int radius)
        {
            // original lets the sharp area come from a frame without overlays, while the blur is
            // still applied to bmp.
            Bitmap srcForClear = original ?? bmp;
            // The sharp pixels must be copied out before ApplyBlur overwrites bmp, since bmp may
            // itself be the source.
            Bitmap clearCopy = new Bitmap(clearArea.Width, clearArea.Height);
            using (Graphics g = Graphics.FromImage(clearCopy))
            {
                // Nearest-neighbour sampling with a half-pixel offset makes DrawImage copy pixels
                // 1:1 instead of interpolating across neighbours, which would soften the sharp
                // area.
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                g.DrawImage(srcForClear, 0, 0, clearArea, GraphicsUnit.Pixel);
            }
            
            // The whole frame is blurred, including the clear area, which is then overwritten by
            // the saved copy.
            ApplyBlur(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height), radius);
            
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                // SourceCopy replaces destination pixels, alpha included, instead of
                // alpha-blending. Translucent pixels in the saved copy therefore don't pick up the
                // blurred layer underneath.
                g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                g.DrawImage(clearCopy, clearArea.X, clearArea.Y);
            }
            
            clearCopy.Dispose();
        }

        // Направленное размытие (Motion Blur) - размытие только вдоль горизонтальной линии
        public static void ApplyMotionBlur(Bitmap bmp, Rectangle area, int distance)
        {
            // Same guards as ApplyBlur: no-op for a distance below 1 or for an area that doesn't
            // overlap the bitmap.
            if (distance < 1) return;
            
            area = Rectangle.Intersect(area, new Rectangle(0, 0, bmp.Width, bmp.Height));
            if (area.Width <= 0 || area.Height <= 0) return;

            // A single horizontal pass, so only tempBuffer is written back and vertical neighbours
            // never mix.
            var bmpData = bmp.LockBits(area, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            int stride = bmpData.Stride;
            int bytes = Math.Abs(stride) * area.Height;
            byte[] buffer = new byte[bytes];
            byte[] tempBuffer = new byte[bytes];
            Marshal.Copy(bmpData.Scan0, buffer, 0, bytes);

            // Горизонтальный motion blur - только по ширине
            for (int y = 0; y < area.Height; y++)
            {
                for (int x = 0; x < area.Width; x++)
                {
                    int r = 0, g = 0, b = 0, a = 0;
                    int count = 0;

                    // An unweighted box of 2*distance+1 taps along the row. For distance 2 at x =
                    // 0, only x = 0, 1 and 2 are in range, so count is 3 and the sum is divided by
                    // 3. The centre tap keeps count above zero, and the integer division
                    // truncates.
                    for (int dx = -distance; dx <= distance; dx++)
                    {
                        int sampleX = x + dx;
                        if (sampleX < 0 || sampleX >= area.Width) continue;

                        int idx = y * stride + sampleX * 4;
                        b += buffer[idx];
                        g += buffer[idx + 1];
                        r += buffer[idx + 2];
                        a += buffer[idx + 3];
                        count++;
                    }

                    int dstIdx = y * stride + x * 4;
                    tempBuffer[dstIdx] = (byte)(b / count);
                    tempBuffer[dstIdx + 1] = (byte)(g / count);
                    tempBuffer[dstIdx + 2] = (byte)(r / count);
                    tempBuffer[dstIdx + 3] = (byte)(a / count);
                }
            }

            // tempBuffer holds every output pixel of the area, so it replaces the locked bytes
            // wholesale.
            Marshal.Copy(tempBuffer, 0, bmpData.Scan0, bytes);
            bmp.UnlockBits(bmpData);
        }

        // Направленное размытие с сохранением области
        public static void ApplyInvertedMotionBlur(Bitmap bmp, Rectangle clearArea, int distance)
        {
            ApplyInvertedMotionBlur(bmp, null, clearArea, distance);
        }

        /// <summary>
        /// Same save, blur and restore sequence as ApplyInvertedBlur, but with the horizontal
        /// motion blur over the whole frame.
        /// </summary>
        public static void ApplyInvertedMotionBlur(Bitmap bmp, Bitmap original, Rectangle clearArea, int distance)
        {
            Bitmap srcForClear = original ?? bmp;
            Bitmap clearCopy = new Bitmap(clearArea.Width, clearArea.Height);
            using (Graphics g = Graphics.FromImage(clearCopy))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                g.DrawImage(srcForClear, 0, 0, clearArea, GraphicsUnit.Pixel);
            }
            
            // The whole frame is blurred here, after the clear area has been copied out.
            ApplyMotionBlur(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height), distance);
            
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                // SourceCopy keeps the saved pixels' alpha exactly instead of blending them with
                // the blurred layer.
                g.DrawImage(clearCopy, clearArea.X, clearArea.Y);
            }
            
            clearCopy.Dispose();
        }

        // Затемнение области
        public static void ApplyDim(Bitmap bmp, Rectangle area, int alpha)
        {
            // alpha is passed to Color.FromArgb, which throws ArgumentException outside 0..255.
            // Under the default SourceOver compositing the black fill blends in, so alpha 128
            // roughly halves each colour channel.
            area = Rectangle.Intersect(area, new Rectangle(0, 0, bmp.Width, bmp.Height));
            if (area.Width <= 0 || area.Height <= 0) return;
            
            using (Graphics g = Graphics.FromImage(bmp))
            using (SolidBrush brush = new SolidBrush(Color.FromArgb(alpha, 0, 0, 0)))
            {
                g.FillRectangle(brush, area);
            }
        }

        // Растушёвка границ (feather)
        public static void ApplyFeather(Bitmap bmp, Rectangle area, int featherWidth)
        {
            // A feather width below 1 or an area that doesn't overlap the bitmap leaves it
            // unchanged.
            if (featherWidth < 1) return;
            
            area = Rectangle.Intersect(area, new Rectangle(0, 0, bmp.Width, bmp.Height));
            if (area.Width <= 0 || area.Height <= 0) return;

            var bmpData = bmp.LockBits(area, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            int stride = bmpData.Stride;
            int bytes = Math.Abs(stride) * area.Height;
            byte[] buffer = new byte[bytes];
            Marshal.Copy(bmpData.Scan0, buffer, 0, bytes);

            for (int y = 0; y < area.Height; y++)
            {
                for (int x = 0; x < area.Width; x++)
                {
                    // Вычисляем расстояние от края прямоугольника
                    int distLeft = x;
                    // These are the distances to the four edges of area, so the outermost ring of
                    // pixels has minDist 0.
                    int distRight = area.Width - 1 - x;
                    int distTop = y;
                    int distBottom = area.Height - 1 - y;

                    int minDist = Math.Min(Math.Min(distLeft, distRight), Math.Min(distTop, distBottom));

                    if (minDist < featherWidth)
                    {
                        // Only alpha is scaled; colour bytes stay as they were. With featherWidth
                        // 4, edge pixels become fully transparent, and a pixel one step in gets
                        // factor 0.25, so alpha 255 becomes 63. Pixels at depth 4 or more are
                        // untouched.
                        float alphaFactor = (float)minDist / featherWidth;
                        int idx = y * stride + x * 4;
                        buffer[idx + 3] = (byte)(buffer[idx + 3] * alphaFactor);
                    }
                }
            }

            Marshal.Copy(buffer, 0, bmpData.Scan0, bytes);
            bmp.UnlockBits(bmpData);
        }

        /// <summary>
        /// Two-pass box blur with equal weights over 2*radius+1 taps per axis, using the same
        /// buffer swap and edge renormalising as the Gaussian. area isn't clipped here, so it must
        /// already lie inside the bitmap.
        /// </summary>
        private static void ApplyBoxBlur(Bitmap bmp, Rectangle area, int radius)
        {
            if (radius < 1) return;

            var bmpData = bmp.LockBits(area, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            int stride = bmpData.Stride;
            int bytes = Math.Abs(stride) * area.Height;
            byte[] buffer = new byte[bytes];
            byte[] tempBuffer = new byte[bytes];
            Marshal.Copy(bmpData.Scan0, buffer, 0, bytes);

            // Горизонтальный проход
            for (int y = 0; y < area.Height; y++)
            {
                for (int x = 0; x < area.Width; x++)
                {
                    int r = 0, g = 0, b = 0, a = 0;
                    int count = 0;

                    // The dx = 0 tap is always in range, so count is at least 1 before the
                    // division.
                    for (int dx = -radius; dx <= radius; dx++)
                    {
                        int sampleX = x + dx;
                        if (sampleX < 0 || sampleX >= area.Width) continue;

                        int idx = y * stride + sampleX * 4;
                        b += buffer[idx];
                        g += buffer[idx + 1];
                        r += buffer[idx + 2];
                        a += buffer[idx + 3];
                        count++;
                    }

                    int dstIdx = y * stride + x * 4;
                    tempBuffer[dstIdx] = (byte)(b / count);
                    tempBuffer[dstIdx + 1] = (byte)(g / count);
                    tempBuffer[dstIdx + 2] = (byte)(r / count);
                    tempBuffer[dstIdx + 3] = (byte)(a / count);
                }
            }

            // Вертикальный проход
            for (int y = 0; y < area.Height; y++)
            {
                for (int x = 0; x < area.Width; x++)
                {
                    int r = 0, g = 0, b = 0, a = 0;
                    int count = 0;

                    // This pass reads the horizontal result from tempBuffer, so the two passes
                    // compose into a square box.
                    for (int dy = -radius; dy <= radius; dy++)
                    {
                        int sampleY = y + dy;
                        if (sampleY < 0 || sampleY >= area.Height) continue;

                        int idx = sampleY * stride + x * 4;
                        b += tempBuffer[idx];
                        g += tempBuffer[idx + 1];
                        r += tempBuffer[idx + 2];
                        a += tempBuffer[idx + 3];
                        count++;
                    }

                    int dstIdx = y * stride + x * 4;
                    buffer[dstIdx] = (byte)(b / count);
                    buffer[dstIdx + 1] = (byte)(g / count);
                    buffer[dstIdx + 2] = (byte)(r / count);
                    buffer[dstIdx + 3] = (byte)(a / count);
                }
            }

            Marshal.Copy(buffer, 0, bmpData.Scan0, bytes);
            bmp.UnlockBits(bmpData);
        }

        // ============= РЕГИОН: НОВЫЕ ФУНКЦИИ ДЛЯ FADE И BORDER =============

        // Скопировать регион из источника
        public static Bitmap CopyRegion(Bitmap source, Rectangle area)
        {
            // Returns null when the area doesn't overlap the source. Otherwise the caller receives
            // a new bitmap of the clipped size and is responsible for disposing it.
            area = Rectangle.Intersect(area, new Rectangle(0, 0, source.Width, source.Height));
            if (area.Width <= 0 || area.Height <= 0) return null;
            
            Bitmap result = new Bitmap(area.Width, area.Height);
            using (Graphics g = Graphics.FromImage(result))
            {
                // Copies the clipped source rectangle to the origin of the result, using default
                // Graphics settings.
                g.DrawImage(source, 0, 0, area, GraphicsUnit.Pixel);
            }
            return result;
        }

        // Восстановить регион из резервной копии
        public static void RestoreRegion(Bitmap target, Bitmap backup, Rectangle area)
        {
            // The whole backup is drawn with its top-left corner at area's top-left; area's width
            // and height are not used. Default SourceOver compositing blends translucent backup
            // pixels over the target instead of replacing them.
            using (Graphics g = Graphics.FromImage(target))
            {
                g.DrawImage(backup, area.X, area.Y);
            }
        }

        // Fade + Blur: размытый фон вокруг выделенной области.
        // В центре выделенной области — чёткий текст, у её краёв он плавно переходит
        // в размытый фон, вне области — только размытый фон.
        public static void ApplyFadeBlur(Bitmap bmp, Bitmap original, Rectangle highlightArea, int fadeWidth, int blurRadius)
        {
            // Zero or negative widths and a missing bitmap leave bmp unchanged.
            if (fadeWidth < 1 || blurRadius < 1) return;
            if (bmp == null || original == null) return;

            // Делаем полностью размытую копию оригинального кадра для фонового слоя вне области.
            Bitmap blurredBg = (Bitmap)original.Clone();
            // A separate blurred clone is needed because original must still be read sharp inside
            // the highlight.
            ApplyBlur(blurredBg, new Rectangle(0, 0, blurredBg.Width, blurredBg.Height), blurRadius);

            // Lock bits
            var dataOut = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height),
                ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            // All three buffers are sized and indexed with bmp's stride and height, so original,
            // and its clone blurredBg, must have the same dimensions as bmp.
            var dataOrig = original.LockBits(new Rectangle(0, 0, original.Width, original.Height),
                ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            var dataBlur = blurredBg.LockBits(new Rectangle(0, 0, blurredBg.Width, blurredBg.Height),
                ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);

            int stride = dataOut.Stride;
            int bytes = Math.Abs(stride) * bmp.Height;
            byte[] bufOut = new byte[bytes];
            byte[] bufOrig = new byte[bytes];
            byte[] bufBlur = new byte[bytes];

            // bmp's current pixels are read, but the loop overwrites every pixel. The result
            // therefore depends only on original and its blur.
            Marshal.Copy(dataOut.Scan0, bufOut, 0, bytes);
            Marshal.Copy(dataOrig.Scan0, bufOrig, 0, bytes);
            Marshal.Copy(dataBlur.Scan0, bufBlur, 0, bytes);

            // Проходим по всему кадру: внутри выделенной области чётко (с растушёвкой к краям
            // самой области, чтобы чёткость не обрывалась резко о размытый фон), вне — размытый фон.
            for (int y = 0; y < bmp.Height; y++)
            {
                for (int x = 0; x < bmp.Width; x++)
                {
                    int idx = y * stride + x * 4;

                    // Определяем положение пикселя: внутри выделенной области или в фоне.
                    int distOutsideX = 0, distOutsideY = 0;
                    // Right and Bottom are exclusive edges, so the first column past the highlight
                    // gets distance 1 and pixels inside get 0 on both axes.
                    if (x < highlightArea.Left) distOutsideX = highlightArea.Left - x;
                    else if (x >= highlightArea.Right) distOutsideX = x - highlightArea.Right + 1;
                    if (y < highlightArea.Top) distOutsideY = highlightArea.Top - y;
                    else if (y >= highlightArea.Bottom) distOutsideY = y - highlightArea.Bottom + 1;
                    
                    bool inHighlight = (distOutsideX == 0 && distOutsideY == 0);

                    if (inHighlight)
                    {
                        // Внутри выделенной области: четко видно, но края растушёваны
                        // (фоновый слой "виден" на самых краях — визуальный переход).
                        int distFromBorderX = Math.Min(x - highlightArea.Left, highlightArea.Right - 1 - x);
                        int distFromBorderY = Math.Min(y - highlightArea.Top, highlightArea.Bottom - 1 - y);
                        int minDistBorder = Math.Min(distFromBorderX, distFromBorderY);
                        
                        if (minDistBorder < fadeWidth)
                        {
                            // У края — смесь чёткого пикселя и размытого фона.
                            float highlightAlpha = (float)minDistBorder / fadeWidth;
                            bufOut[idx] = (byte)(bufOrig[idx] * highlightAlpha + bufBlur[idx] * (1 - highlightAlpha));
                            bufOut[idx + 1] = (byte)(bufOrig[idx + 1] * highlightAlpha + bufBlur[idx + 1] * (1 - highlightAlpha));
                            bufOut[idx + 2] = (byte)(bufOrig[idx + 2] * highlightAlpha + bufBlur[idx + 2] * (1 - highlightAlpha));
                            bufOut[idx + 3] = (byte)(bufOrig[idx + 3] * highlightAlpha + bufBlur[idx + 3] * (1 - highlightAlpha));
                        }
                        else
                        {
                            // Полностью чёткая внутренняя часть области.
                            bufOut[idx] = bufOrig[idx];
                            bufOut[idx + 1] = bufOrig[idx + 1];
                            bufOut[idx + 2] = bufOrig[idx + 2];
                            bufOut[idx + 3] = bufOrig[idx + 3];
                        }
                    }
                    else
                    {
                        // Вне выделенной области: целиком взят размытый фон.
                        bufOut[idx] = bufBlur[idx];
                        bufOut[idx + 1] = bufBlur[idx + 1];
                        bufOut[idx + 2] = bufBlur[idx + 2];
                        bufOut[idx + 3] = bufBlur[idx + 3];
                    }
                }
            }

            // Unlock
            Marshal.Copy(bufOut, 0, dataOut.Scan0, bytes);
            // The output is copied back before unlocking. All three locks are released before
            // blurredBg is disposed.
            bmp.UnlockBits(dataOut);
            original.UnlockBits(dataOrig);
            blurredBg.UnlockBits(dataBlur);
            blurredBg.Dispose();
        }

        // Рамочная растушёвка (Border Feather): растушёвка наружу от края выделенной области.
        // Прозрачность фона плавно меняется в радиусе featherWidth вокруг границы выделенной области.
        public static void ApplyBorderFeather(Bitmap bmp, Rectangle clearArea, int featherWidth)
        {
            // A feather width below 1 or a null bitmap leaves it unchanged.
            if (featherWidth < 1) return;
            if (bmp == null) return;

            // Lock bits
            var data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height),
                ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);

            int stride = data.Stride;
            int bytes = Math.Abs(stride) * bmp.Height;
            byte[] buf = new byte[bytes];
            Marshal.Copy(data.Scan0, buf, 0, bytes);

            // Прямоугольная область для проверки
            int minX = Math.Max(0, clearArea.Left - featherWidth);
            int minY = Math.Max(0, clearArea.Top - featherWidth);
            int maxX = Math.Min(bmp.Width, clearArea.Right + featherWidth);
            int maxY = Math.Min(bmp.Height, clearArea.Bottom + featherWidth);
            
            // New alpha values are computed from this snapshot of the bytes as they were before
            // the loop.
            byte[] originalBuf = (byte[])buf.Clone();

            for (int y = minY; y < maxY; y++)
            {
                for (int x = minX; x < maxX; x++)
                {
                    // Внутри выделенной области — не трогаем
                    if (x >= clearArea.Left && x < clearArea.Right &&
                        y >= clearArea.Top && y < clearArea.Bottom)
                        continue;

                    // Находим кратчайшее расстояние до рамки выделенного прямоугольника
                    
                    // Расстояние по горизонтали (ось X)
                    int distX = 0;
                    // A pixel just left of clearArea gets distX 1, never 0, so even the closest
                    // outside pixel has a nonzero distance.
                    if (x < clearArea.Left) distX = clearArea.Left - x;
                    else if (x >= clearArea.Right) distX = x - clearArea.Right + 1;
                    
                    // Расстояние по вертикали (ось Y)
                    int distY = 0;
                    if (y < clearArea.Top) distY = clearArea.Top - y;
                    else if (y >= clearArea.Bottom) distY = y - clearArea.Bottom + 1;
                    
                    // Евклидово расстояние до рамки прямоугольника
                    int distToBorder = (int)Math.Sqrt(distX * distX + distY * distY);
                    
                    // Если ближайшая точка рамки в пределах ширины растушёвки
                    if (distToBorder < featherWidth)
                    {
                        // Alpha is scaled by 0.3 + 0.7*mult, rising from about 37% next to the
                        // border to unchanged at featherWidth. With featherWidth 10, distance 5
                        // gives factor 0.65, so alpha 255 becomes 165, and distance 1 gives 0.37,
                        // so alpha 255 becomes 94. Colour bytes are not changed.
                        float mult = (float)distToBorder / featherWidth;
                        
                        int idx = y * stride + x * 4;
                        byte newAlpha = (byte)(originalBuf[idx + 3] * (0.3f + 0.7f * mult));
                        buf[idx + 3] = newAlpha;
                    }
                }
            }

            // Write back
            Marshal.Copy(buf, 0, data.Scan0, bytes);
            bmp.UnlockBits(data);
        }
    }
}
