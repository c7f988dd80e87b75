using System.Windows.Media.Imaging;

namespace DradeRa.Media;

/// <summary>
/// 불러온 그림 한 장.
/// </summary>
public sealed class LoadedImage
{
    /// <summary>EXIF 회전을 이미 적용한, 화면에 보이는 그대로의 비트맵</summary>
    public BitmapSource? Bitmap { get; set; }

    /// <summary>파일에 적힌 원본 픽셀 수</summary>
    public int OriginalWidth { get; set; }

    /// <summary>
    /// Pixel height as written in the file, before EXIF rotation, so for orientations 5 to 8 it
    /// matches Bitmap's width instead.
    /// </summary>
    public int OriginalHeight { get; set; }

    /// <summary>EXIF Orientation 원값 1~8 (1 은 회전 없음)</summary>
    public int ExifOrientation { get; set; } = 1;

    /// <summary>파일 형식 이름</summary>
    public string Format { get; set; } = string.Empty;

    /// <summary>GIF 등 여러 그림틀을 가진 파일의 그림틀 수</summary>
    public int FrameCount { get; set; } = 1;

    /// <summary>DPI (가로)</summary>
    public double DpiX { get; set; } = 96;

    /// <summary>
    /// Vertical DPI, defaulting to 96 like DpiX.
    /// </summary>
    public double DpiY { get; set; } = 96;
}
