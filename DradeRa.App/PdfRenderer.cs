/*
 * Renders a PDF's pages to frozen bitmaps through the Windows.Data.Pdf API. RenderAsync opens the
 * file and draws up to MaxPages pages at the requested width into memory streams. FromBytes turns
 * each stream's bytes into a BitmapImage. Any failure becomes a readable message from Describe in
 * the returned RenderResult.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace DradeRa.App;

/// <summary>PDF 쪽을 그림으로 뜬 결과</summary>
public sealed class RenderResult
{
    /// <summary>
    /// True only when at least one page image was produced.
    /// </summary>
    public bool Ok { get; set; }
    /// <summary>
    /// The document's real page count, which can be larger than the number of rendered Pages.
    /// </summary>
    public int PageCount { get; set; }
    /// <summary>그린 쪽 그림 — Ok 가 아닐 때는 비어 있을 수 있다</summary>
    public List<BitmapImage> Pages { get; set; } = new();
    public string? Error { get; set; }
}

/// <summary>PDF 를 윈도에 든 PDF 그리기 기능으로 읽어 쪽 그림을 만든다</summary>
public static class PdfRenderer
{
    /// <summary>기본 쪽 그림 너비</summary>
    public const int ThumbnailWidth = 300;
    /// <summary>그릴 쪽 수의 윗한</summary>
    public const int MaxPages = 500;

    public static async Task<RenderResult> RenderAsync(string path, int width)
    {
        var result = new RenderResult();
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            result.Error = "PDF 파일을 찾을 수 없습니다";
            return result;
        }
        // Zero or negative widths fall back to ThumbnailWidth.
        if (width <= 0) width = ThumbnailWidth;
        try
        {
            // GetFileFromPathAsync needs an absolute path, hence GetFullPath.
            var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(Path.GetFullPath(path));
            var doc = await Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(file);
            result.PageCount = (int)doc.PageCount;
            // A 620-page file reports PageCount 620 but renders only 500 pages.
            int count = result.PageCount > MaxPages ? MaxPages : result.PageCount;
            for (int i = 0; i < count; i++)
            {
                using var page = doc.GetPage((uint)i);
                var options = new Windows.Data.Pdf.PdfPageRenderOptions { DestinationWidth = (uint)width };
                using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
                await page.RenderToStreamAsync(stream, options);
                var bytes = new byte[stream.Size];
                using (var reader = new Windows.Storage.Streams.DataReader(stream.GetInputStreamAt(0)))
                {
                    await reader.LoadAsync((uint)stream.Size);
                    reader.ReadBytes(bytes);
                }
                result.Pages.Add(FromBytes(bytes));
            }
            // A zero-page document ends up not Ok, with its own error.
            result.Ok = result.Pages.Count > 0;
            if (!result.Ok) result.Error = "쪽을 하나도 그리지 못했습니다";
            return result;
        }
        catch (Exception ex)
        {
            // Pages drawn before the exception stay in Pages, but Ok stays false.
            result.Error = Describe(ex);
            return result;
        }
    }

    /// <summary>그림 바이트를 다 읽어 얼린 그림으로 만든다</summary>
    private static BitmapImage FromBytes(byte[] bytes)
    {
        var img = new BitmapImage();
        using var mem = new MemoryStream(bytes, writable: false);
        img.BeginInit();
        // OnLoad decodes during EndInit, so the memory stream can be disposed when the method
        // returns; Freeze lets the image cross threads.
        img.CacheOption = BitmapCacheOption.OnLoad;
        img.StreamSource = mem;
        img.EndInit();
        img.Freeze();
        return img;
    }

    /// <summary>예외를 사람이 읽을 말로</summary>
    private static string Describe(Exception ex)
    {
        // Missing platform support and access denial get fixed messages; anything else keeps only
        // the first line of its message.
        if (ex is TypeLoadException || ex is DllNotFoundException || ex is EntryPointNotFoundException
            || ex is PlatformNotSupportedException)
            return "이 윈도우에서는 쪽 그림을 그리지 못합니다 (윈도우 10 2004 이상 필요)";
        if (ex is UnauthorizedAccessException)
            return "그 파일을 열 권한이 없습니다";
        string m = ex.Message ?? string.Empty;
        // A message that starts with a newline is kept whole, and an empty one falls back to a
        // generic text.
        int nl = m.IndexOf('\n');
        if (nl > 0) m = m.Substring(0, nl);
        return m.Length > 0 ? m : "쪽을 그리지 못했습니다";
    }
}
