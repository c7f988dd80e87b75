/*
 * Loads PDF bytes into an in-memory stream with the Windows.Data.Pdf engine and renders single
 * pages to frozen WPF bitmaps. OpenAsync always returns a session: on empty input or a load
 * failure Ok is false and Error holds a message instead of an exception. RenderAsync uses the
 * loaded document and reports its own failures through Error and a null result. After Dispose, Ok
 * is false and RenderAsync returns null.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Windows.Data.Pdf;
using Windows.Storage.Streams;

namespace DradeRa.App
{
    /// <summary>
    /// 윈도우 내장 PDF 엔진(Windows.Data.Pdf, 윈도우 10 2004+) 으로 한 쪽씩 그림을 그린다.
    /// </summary>
    internal sealed class PdfRenderSession : IDisposable
    {
        private PdfDocument? _doc;
        /// <summary>
        /// Holds the stream the document was loaded from for the whole session; only Dispose
        /// releases it.
        /// </summary>
        private InMemoryRandomAccessStream? _stream;

        public int PageCount { get; private set; }
        public string? Error { get; private set; }
        public bool Ok => _doc is not null;

        private PdfRenderSession() { }

        public static async Task<PdfRenderSession> OpenAsync(byte[] bytes)
        {
            var s = new PdfRenderSession();
            if (bytes == null || bytes.Length == 0)
            {
                s.Error = "PDF 가 비었습니다";
                return s;
            }
            try
            {
                var ras = new InMemoryRandomAccessStream();
                s._stream = ras;
                using (var writer = new DataWriter(ras.GetOutputStreamAt(0)))
                {
                    writer.WriteBytes(bytes);
                    await writer.StoreAsync();
                    await writer.FlushAsync();
                }
                // Rewinds the stream so loading starts at the first written byte.
                ras.Seek(0);
                var doc = await PdfDocument.LoadFromStreamAsync(ras);
                s._doc = doc;
                s.PageCount = (int)s._doc.PageCount;
            }
            catch (Exception ex)
            {
                // Clearing the document makes Ok false for any failure, even one thrown after the
                // document was assigned.
                s._doc = null;
                s.Error = Describe(ex);
            }
            return s;
        }

        public async Task<BitmapSource?> RenderAsync(int pageIndex, int width)
        {
            var doc = _doc;
            // With PageCount 3, only indexes 0 to 2 pass.
            if (doc == null || pageIndex < 0 || pageIndex >= PageCount) return null;
            // A zero or negative width falls back to the thumbnail width.
            if (width <= 0) width = PdfRenderer.ThumbnailWidth;
            try
            {
                using var page = doc.GetPage((uint)pageIndex);
                var options = new PdfPageRenderOptions { DestinationWidth = (uint)width };
                using var ras = new InMemoryRandomAccessStream();
                await page.RenderToStreamAsync(ras, options);

                // The rendered page arrives as encoded image bytes, copied out here so WPF can
                // decode them.
                var bytes = new byte[ras.Size];
                using (var reader = new DataReader(ras.GetInputStreamAt(0)))
                {
                    await reader.LoadAsync((uint)ras.Size);
                    reader.ReadBytes(bytes);
                }

                var bmp = new BitmapImage();
                using var ms = new MemoryStream(bytes, writable: false);
                bmp.BeginInit();
                // OnLoad decodes during EndInit, so the MemoryStream can be disposed when the
                // method returns; Freeze lets other threads use the bitmap.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = ms;
                bmp.EndInit();
                bmp.Freeze();
                return bmp;
            }
            catch (Exception ex)
            {
                // Overwrites any earlier Error; a later successful render does not clear it.
                Error = Describe(ex);
                return null;
            }
        }

        public void Dispose()
        {
            _doc = null;
            try { _stream?.Dispose(); } catch { }
            _stream = null;
        }

        private static string Describe(Exception ex)
        {
            if (ex is TypeLoadException
                || ex is DllNotFoundException
                || ex is EntryPointNotFoundException
                || ex is PlatformNotSupportedException)
            {
                return "이 윈도우에서는 쪽 그림을 그리지 못합니다 (윈도우 10 2004 이상 필요)";
            }
            const int WrongPassword = unchecked((int)0x8007052B);
            if (ex.HResult == WrongPassword)
            {
                return "열 때 암호를 묻는 PDF 라 쪽 그림을 못 그립니다";
            }
            // Keeps only the first line, so "A\nB" becomes "A"; a blank message gets the generic
            // text.
            var first = (ex.Message ?? string.Empty);
            var line = first.IndexOf('\n');
            if (line > 0) first = first.Substring(0, line);
            return string.IsNullOrWhiteSpace(first) ? "쪽을 그리지 못했습니다" : first.Trim();
        }
    }
}
