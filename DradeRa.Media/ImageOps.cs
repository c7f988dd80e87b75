using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DradeRa.Core.Media;

namespace DradeRa.Media;

/// <summary>
/// 그림 읽기·고치기·저장. WPF 디코더를 씁니다 — 윈도우에 이미 있는 형식
/// (PNG·JPEG·BMP·GIF·TIFF·WebP·AVIF·HEIC)을 추가 닷넷 없이 다룹니다.
/// WebP·AVIF·HEIC 는 윈도우의 그림 확장 기능이 깔려 있어야 해독하고,
/// 없으면 <see cref="System.IO.FileFormatException"/> 로 알림니다.
/// </summary>
public static class ImageOps
{
    /// <summary>알려진 그림 확장자</summary>
    public static readonly string[] Extensions =
    {
        ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff", ".webp", ".avif", ".heic", ".heif", ".jxl",
    };

    /// <summary>확장자로 그림인지 갈음니다</summary>
    public static bool IsSupported(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }

        var ext = Path.GetExtension(path).ToLowerInvariant();
        foreach (var extension in Extensions)
        {
            if (extension == ext)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// 그림을 불러옴니다. EXIF 회전을 픽셀 쪽으로 굽고, 원값은 본 값에도 담습니다.
    /// WebP·AVIF·HEIC 를 윈도우가 해독하지 못하면 <see cref="System.IO.FileFormatException"/>
    /// 이 나옵니다 — 일부러 삼키지 않고 던집니다.
    /// </summary>
    public static LoadedImage Load(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            throw new ArgumentNullException(nameof(path));
        }

        if (!File.Exists(path))
        {
            throw new FileNotFoundException("그림 파일이 없습니다", path);
        }

        using var stream = new MemoryStream(File.ReadAllBytes(path), writable: false);
        var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        if (decoder.Frames.Count == 0)
        {
            throw new InvalidDataException("그림에 그림틀이 하나도 없습니다");
        }

        var frame = decoder.Frames[0];
        var loaded = new LoadedImage
        {
            OriginalWidth = frame.PixelWidth,
            OriginalHeight = frame.PixelHeight,
            FrameCount = decoder.Frames.Count,
            DpiX = frame.DpiX <= 0 ? 96 : frame.DpiX,
            DpiY = frame.DpiY <= 0 ? 96 : frame.DpiY,
            Format = FormatNameOf(decoder),
            ExifOrientation = ReadExifOrientation(frame),
        };

        // 보던 그대로 띄우도록 EXIF 회전을 픽셀에 굽습니다. 원값은 본 값에 남김니다.
        var baked = ApplyOrientation(frame, loaded.ExifOrientation);
        if (baked.CanFreeze && !baked.IsFrozen)
        {
            baked.Freeze();
        }

        loaded.Bitmap = baked;
        return loaded;
    }

    private static string FormatNameOf(BitmapDecoder decoder)
    {
        var name = decoder.GetType().Name;
        if (name.EndsWith("BitmapDecoder", StringComparison.Ordinal))
        {
            name = name.Substring(0, name.Length - "BitmapDecoder".Length);
        }

        return name.ToUpperInvariant();
    }

    /// <summary>
    /// EXIF Orientation 을 읽습니다. JPEG 의 APP1(EXIF) 태그 274 입니다.
    /// 메타데이터가 없거나 쿼리가 틀어지면 회전 없음(1).
    /// </summary>
    private static int ReadExifOrientation(BitmapFrame frame)
    {
        try
        {
            if (frame.Metadata is not BitmapMetadata metadata)
            {
                return 1;
            }

            // JPEG 는 app1 안에 Orientation(274)이 왕으로 들어깁니다. WebP 도 대개 비슷함니다.
            var raw = metadata.GetQuery("/app1/ifd/{ushort=274}");
            if (raw is ushort orientation && orientation >= 1 && orientation <= 8)
            {
                return orientation;
            }
        }
        catch (Exception)
        {
            // 읽기 실패 — 회전 없음으로
        }

        return 1;
    }

    /// <summary>EXIF 방향값에 맞춰 픽셀을 긁음니다</summary>
    private static BitmapSource ApplyOrientation(BitmapSource src, int orientation)
    {
        if (orientation <= 1 || orientation > 8)
        {
            return src;
        }

        var group = new TransformGroup();

        // 미러는 2·4·5·7 방향에만 옵니다
        if (orientation == 2 || orientation == 4 || orientation == 5 || orientation == 7)
        {
            group.Children.Add(new ScaleTransform(-1, 1));
        }

        // 각 방향이 시계 방향으로 몇 도 돌렸는지
        var degrees = orientation switch
        {
            2 => 0,
            3 => 180,
            4 => 180,
            5 => 270,
            6 => 90,
            7 => 90,
            8 => 270,
            _ => 0,
        };

        if (degrees != 0)
        {
            group.Children.Add(new RotateTransform(degrees));
        }

        if (group.Children.Count == 0)
        {
            return src;
        }

        var result = new TransformedBitmap(src, group);
        result.Freeze();
        return result;
    }

    /// <summary>
    /// 가로 세로 안쪽의 최대 크기로 줄임니다. 비율은 유지. 이미 작으면 그대로.
    /// 변형 묶음의 "수출" 축으로 씁니다.
    /// </summary>
    public static BitmapSource Resize(BitmapSource src, int maxWidth, int maxHeight)
    {
        if (src is null)
        {
            throw new ArgumentNullException(nameof(src));
        }

        if (maxWidth < 0 || maxHeight < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxWidth));
        }

        if (maxWidth == 0 && maxHeight == 0)
        {
            return src;
        }

        var sx = maxWidth > 0 ? (double)maxWidth / src.PixelWidth : double.MaxValue;
        var sy = maxHeight > 0 ? (double)maxHeight / src.PixelHeight : double.MaxValue;
        var scale = Math.Min(sx, sy);
        if (scale >= 1.0)
        {
            return src;
        }

        var w = Math.Max(1, (int)Math.Round(src.PixelWidth * scale));
        var h = Math.Max(1, (int)Math.Round(src.PixelHeight * scale));
        var result = new TransformedBitmap(src, new ScaleTransform((double)w / src.PixelWidth, (double)h / src.PixelHeight));
        result.Freeze();
        return result;
    }

    /// <summary>90도 단위로 돌리고 좌우·상하로 뒤집음니다</summary>
    public static BitmapSource Rotate(BitmapSource src, int degrees, bool flipHorizontal, bool flipVertical)
    {
        if (src is null)
        {
            throw new ArgumentNullException(nameof(src));
        }

        var d = ((degrees % 360) + 360) % 360;
        if (d != 0 && d != 90 && d != 180 && d != 270)
        {
            throw new ArgumentOutOfRangeException(nameof(degrees), "각도는 0·90·180·270 만 됩니다");
        }

        var group = new TransformGroup();
        if (flipHorizontal || flipVertical)
        {
            group.Children.Add(new ScaleTransform(flipHorizontal ? -1 : 1, flipVertical ? -1 : 1));
        }

        if (d != 0)
        {
            group.Children.Add(new RotateTransform(d));
        }

        if (group.Children.Count == 0)
        {
            return src;
        }

        var result = new TransformedBitmap(src, group);
        result.Freeze();
        return result;
    }

    /// <summary>
    /// 투명 부분을 흰색으로 깝니다. JPEG 는 투명을 담지 못해 이렇게 합니다.
    /// 알파가 없는 그림도 안전하게 흰 바탕 한 장으로 나옵니다.
    /// </summary>
    public static BitmapSource FlattenOntoWhite(BitmapSource src)
    {
        if (src is null)
        {
            throw new ArgumentNullException(nameof(src));
        }

        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            var bounds = new Rect(0, 0, src.PixelWidth, src.PixelHeight);
            dc.DrawRectangle(Brushes.White, null, bounds);
            dc.DrawImage(src, bounds);
        }

        var bitmap = new RenderTargetBitmap(src.PixelWidth, src.PixelHeight, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>픽셀 포맷에 투명값(알파)이 있는지</summary>
    public static bool HasAlpha(BitmapSource src)
    {
        if (src is null)
        {
            return false;
        }

        var format = src.Format;
        return format == PixelFormats.Bgra32 || format == PixelFormats.Pbgra32 || format == PixelFormats.Rgba64
            || format == PixelFormats.Prgba64 || format == PixelFormats.Indexed8 || format == PixelFormats.Indexed4
            || format == PixelFormats.Indexed2 || format == PixelFormats.Indexed1;
    }

    /// <summary>
    /// 확장자로 저장 인코더를 골라 줍니다. JPEG 는 품질 (1~100), 나머지는 무손실.
    /// 보낼 수 없는 확장자면 <see cref="NotSupportedException"/>.
    /// </summary>
    public static BitmapEncoder EncoderFor(string outputPath, int quality)
    {
        var ext = Path.GetExtension(outputPath).ToLowerInvariant();
        switch (ext)
        {
            case ".png":
                return new PngBitmapEncoder();
            case ".jpg":
            case ".jpeg":
                return new JpegBitmapEncoder { QualityLevel = quality is >= 1 and <= 100 ? quality : 90 };
            case ".bmp":
                return new BmpBitmapEncoder();
            case ".gif":
                return new GifBitmapEncoder();
            case ".tif":
            case ".tiff":
                return new TiffBitmapEncoder();
            default:
                throw new NotSupportedException("이 확장자로는 저장하지 못합니다: " + ext);
        }
    }

    /// <summary>그림을 파일로 씁니다. JPEG 는 투명을 흰 바탕으로 깝니다.</summary>
    public static void Save(BitmapSource src, string outputPath, int quality)
    {
        if (src is null)
        {
            throw new ArgumentNullException(nameof(src));
        }

        if (string.IsNullOrEmpty(outputPath))
        {
            throw new ArgumentNullException(nameof(outputPath));
        }

        var encoder = EncoderFor(outputPath, quality);
        var image = src;
        if (encoder is JpegBitmapEncoder && HasAlpha(src))
        {
            image = FlattenOntoWhite(src);
        }

        encoder.Frames.Add(BitmapFrame.Create(image));

        var dir = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        // 원자적으로 쓰기 — 임시 파일에 쓴 뒤 바꾸기
        var temp = outputPath + ".tmp";
        using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            encoder.Save(stream);
        }

        if (File.Exists(outputPath))
        {
            File.Delete(outputPath);
        }

        File.Move(temp, outputPath);
    }

    /// <summary>
    /// 입력 경로(파일·폴더)를 그림 파일 목록으로 모읍니다.
    /// 폴더는 하위까지 모으고, 지원하지 않는 확장자는 뺌니다.
    /// </summary>
    public static List<string> CollectImages(IEnumerable<string>? inputs)
    {
        var result = new List<string>();
        if (inputs is null)
        {
            return result;
        }

        foreach (var input in inputs)
        {
            if (File.Exists(input))
            {
                if (IsSupported(input))
                {
                    result.Add(input);
                }
            }
            else if (Directory.Exists(input))
            {
                foreach (var file in Directory.GetFiles(input, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 }))
                {
                    if (IsSupported(file))
                    {
                        result.Add(file);
                    }
                }
            }
        }

        return result;
    }

    /// <summary>
    /// 밝기·대비·채도를 매김니다. 0 은 변화 없음, 범위는 ±100.
    /// </summary>
    public static System.Windows.Media.Imaging.BitmapSource Adjust(
        System.Windows.Media.Imaging.BitmapSource source, int brightness, int contrast, int saturation)
    {
        if (source is null)
        {
            throw new ArgumentNullException(nameof(source));
        }

        if (brightness == 0 && contrast == 0 && saturation == 0)
        {
            return source;
        }

        // 32비트 ARGB 로 정규화합니다 (PNG 의 Indexed8 등이 와도 같은 길로)
        var converted = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        var width = converted.PixelWidth;
        var height = converted.PixelHeight;
        var stride = width * 4;
        var bytes = new byte[stride * height];
        converted.CopyPixels(bytes, stride, 0);

        ImageAdjust.ApplyInPlace(bytes, new AdjustOptions
        {
            Brightness = brightness,
            Contrast = contrast,
            Saturation = saturation,
        });

        var result = BitmapSource.Create(width, height, source.DpiX, source.DpiY, PixelFormats.Bgra32, null, bytes, stride);
        result.Freeze();
        return result;
    }

    /// <summary>
    /// 잘라 냅니다. 사각은 그림 밑바닥으로 잘림니다. WPF 의
    /// <see cref="CroppedBitmap"/> 은 범위를 넘으면 <see cref="System.Runtime.InteropServices.COMException"/>
    /// 을 던지는데, 그것이 기본창 밖으로 새지 않게 먼저 갇혀 냄니다.
    /// </summary>
    public static BitmapSource CropTo(
        BitmapSource source, int x, int y, int w, int h)
    {
        if (source is null)
        {
            throw new ArgumentNullException(nameof(source));
        }

        var sw = source.PixelWidth;
        var sh = source.PixelHeight;
        if (!ImageAdjust.ClampRect(sw, sh, ref x, ref y, ref w, ref h))
        {
            return source;
        }

        var cropped = new CroppedBitmap(source, new Int32Rect(x, y, w, h));
        cropped.Freeze();
        return cropped;
    }
}
