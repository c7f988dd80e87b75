using System;

namespace DradeRa.Core.Media
{
    /// <summary>
    /// 비파괴 보정·자르기의 픽셀 연산.
    ///
    /// = 밝기·대비·채도·자르기 계산을 UI 와 떼어 둔다.
    /// = 입력은 32bpp BGRA 바이트열. 보정은 새 배열을 만들지 않고 입력을 그대로
    ///   고친다 (큰 이미지를 다루므로 복사본을 만들지 않는다).
    /// = 값은 건드리기 전에 전부 범위로 막는다.
    /// </summary>
    public static class ImageAdjust
    {
        /// <summary>bgra = 32bpp 픽셀열. 밝기/대비/채도를 한꺼번에 건다.</summary>
        public static void ApplyInPlace(byte[] bgra, AdjustOptions? options)
        {
            // Input whose length is not a multiple of 4 is left untouched rather than partly
            // adjusted.
            if (bgra == null || bgra.Length == 0 || bgra.Length % 4 != 0) return;
            if (options == null) return;

            int brightness = Math.Clamp(options.Brightness, -100, 100);
            int contrast   = Math.Clamp(options.Contrast,   -100, 100);
            int saturation = Math.Clamp(options.Saturation, -100, 100);
            // All three at zero means no change, so the pixel loop is skipped entirely.
            if (brightness == 0 && contrast == 0 && saturation == 0) return;

            // Clamping keeps contrastAmount in -255..255, so 259 - contrastAmount is at least 4
            // and never divides by zero. Examples: -100 gives factor 0 (every channel becomes
            // 128), 0 gives factor 1, and 100 gives about 129.5.
            int contrastAmount = contrast * 255 / 100;
            double factor      = 259.0 * (contrastAmount + 255) / (255.0 * (259 - contrastAmount));
            // The multiplier runs from 0 to 2. At -100 every channel collapses to gray.
            double sat         = 1.0 + saturation / 100.0;

            for (int i = 0; i < bgra.Length; i += 4)
            {
                int r = bgra[i];
                int g = bgra[i + 1];
                int b = bgra[i + 2];

                // Each step clamps to 0..255, so the byte casts below never wrap. The order
                // matters: brightness, then contrast, then saturation.
                r = ApplyBrightness(r, brightness);
                g = ApplyBrightness(g, brightness);
                b = ApplyBrightness(b, brightness);

                r = ApplyContrast(r, factor);
                g = ApplyContrast(g, factor);
                b = ApplyContrast(b, factor);

                // The weights sum to 1000, so gray stays within 0..255.
                int gray = (299 * b + 587 * g + 114 * r) / 1000;
                r = ApplySaturation(r, gray, sat);
                g = ApplySaturation(g, gray, sat);
                b = ApplySaturation(b, gray, sat);

                bgra[i]     = (byte)r;
                bgra[i + 1] = (byte)g;
                bgra[i + 2] = (byte)b;
                // bgra[i+3] = Alpha 는 건드리지 않는다.
            }
        }

        /// <summary>
        /// 잘라내기. 영역을 그림 안으로 막고 새 배열을 돌려준다.
        /// 완전히 비면 null = 호출한 쪽이 적용을 거른다.
        /// </summary>
        public static byte[]? Crop(byte[] bgra, int width, int height, int x, int y, int w, int h)
        {
            if (bgra == null || width < 1 || height < 1) return null;
            if (bgra.Length != width * height * 4) return null;

            // ClampRect rewrites x, y, w and h, so the copy below uses the clamped rectangle.
            if (!ClampRect(width, height, ref x, ref y, ref w, ref h)) return null;

            byte[] cut = new byte[w * h * 4];
            for (int row = 0; row < h; row++)
            {
                // Example: width 10, x 2, y 1, row 0 gives a source offset of (1*10+2)*4 = 48.
                int src = ((y + row) * width + x) * 4;
                int dst = row * w * 4;
                Buffer.BlockCopy(bgra, src, cut, dst, w * 4);
            }
            return cut;
        }

        /// <summary>
        /// 잘라내기 네모를 그림 안으로 막는다. 안 겹쳐 비면 false.
        /// (UI 표시용과 Crop 이 같은 기준을 쓰도록 한 곳에 둔다.)
        /// </summary>
        public static bool ClampRect(int width, int height, ref int x, ref int y, ref int w, ref int h)
        {
            if (width < 1 || height < 1) return false;
            // Example: x -3 with w 10 becomes x 0 with w 7. A start beyond the image makes w or h
            // zero or negative, which returns false.
            if (x < 0) { w += x; x = 0; }
            if (y < 0) { h += y; y = 0; }
            if (x + w > width)  w = width - x;
            if (y + h > height) h = height - y;
            return w > 0 && h > 0;
        }

        /// <summary>
        /// Integer division: brightness 50 adds 127, not 127.5.
        /// </summary>
        private static int ApplyBrightness(int v, int brightness)
            => Math.Clamp(v + brightness * 255 / 100, 0, 255);

        private static int ApplyContrast(int v, double f)
            => Math.Clamp((int)Math.Round(f * (v - 128) + 128, MidpointRounding.AwayFromZero), 0, 255);

        private static int ApplySaturation(int v, int gray, double s)
            => Math.Clamp((int)Math.Round(gray + (v - gray) * s, MidpointRounding.AwayFromZero), 0, 255);
    }
}
