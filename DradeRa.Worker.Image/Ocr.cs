using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage;
using Windows.Storage.Streams;

namespace DradeRa.Worker.Image;

/* 글자 읽기.

   엔진은 윈도에 들어 있는 Windows.Media.Ocr 이다.
   글자를 찾지 못해도 오류가 아니라 Ok=true 에 줄 수 0 이다 — 없는 글을 있다고 하지 않는다.

   Windows.Media.Ocr 메서드는 IAsyncOperation 을 돌려준다. WindowsRuntimeSystemExtensions.AsTask 로 .NET 작업으로
   바꿔 기다린다. */

/// <summary>그림 하나의 글자 읽기 결과.</summary>
public sealed class OcrResult
{
    /// <summary>돌림이 끝났는가. 글자가 없는 것은 실패가 아니다.</summary>
    public bool Ok { get; set; }

    /// <summary>읽힌 줄 수 — 0 이면 글자를 찾지 못한 것이다.</summary>
    public int LineCount { get; set; }

    /// <summary>읽힌 글 — 줄바꿈으로 이어 붙인다.</summary>
    public string Text { get; set; } = string.Empty;

    /// <summary>쓴 말 태그 — 예 "ko-KR".</summary>
    public string Language { get; set; } = string.Empty;

    /// <summary>실패 이유, 비어 있으면 없음.</summary>
    public string Error { get; set; } = string.Empty;
}

public static class WindowsOcr
{
    /// <summary>이 기계에서 읽을 수 있는 말 태그 목록. 못 불러오면 빈 목록이다.</summary>
    public static List<string> AvailableLanguages()
    {
        var list = new List<string>();
        try
        {
            foreach (var language in OcrEngine.AvailableRecognizerLanguages)
                list.Add(language.LanguageTag);
        }
        catch { /* 엔진 표를 못 읽으면 빈 목록을 돌려준다 */ }
        return list;
    }

    /// <summary>
    /// 그림 하나에서 글자를 읽는다. <paramref name="languageTag"/> 가 비면 윈도의 기본 말을 고른다.
    /// </summary>
    public static OcrResult Read(string path, string? languageTag)
    {
        var result = new OcrResult();
        if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path))
        {
            result.Error = "그림을 찾지 못했습니다: " + path;
            return result;
        }

        try
        {
            OcrEngine? engine;

            if (!string.IsNullOrEmpty(languageTag))
            {
                Language? language = null;
                try { language = new Language(languageTag); }
                catch { language = null; }

                engine = language is null ? null : OcrEngine.TryCreateFromLanguage(language);
                if (engine is null)
                {
                    // 이 기계에서 읽을 수 없을 때는 어떤 말이 받쳐지는지 말한다
                    var available = AvailableLanguages();
                    result.Error = available.Count == 0
                        ? "이 기계에서는 글자를 읽을 수 없습니다. 윈도 설정에서 말(언어)을 더해 주세요."
                        : "「" + languageTag + "」로는 읽을 수 없습니다. 되는 말: " + string.Join(" · ", available);
                    return result;
                }
            }
            else
            {
                engine = OcrEngine.TryCreateFromUserProfileLanguages();
                if (engine is null)
                {
                    var available = AvailableLanguages();
                    result.Error = available.Count == 0
                        ? "이 기계에서는 글자를 읽을 수 없습니다. 윈도 설정에서 말(언어)을 더해 주세요."
                        : "기본 말로는 읽을 수 없습니다. -lang: 으로 골라 주세요. 되는 말: " + string.Join(" · ", available);
                    return result;
                }
            }

            result.Language = engine.RecognizerLanguage.LanguageTag;

            using (var stream = FileRandomAccessStream.OpenAsync(System.IO.Path.GetFullPath(path), FileAccessMode.Read).AsTask().GetAwaiter().GetResult())
            {
                var decoder = BitmapDecoder.CreateAsync(stream).AsTask().GetAwaiter().GetResult();
                var softwareBitmap = decoder.GetSoftwareBitmapAsync().AsTask().GetAwaiter().GetResult();
                var ocr = engine.RecognizeAsync(softwareBitmap).AsTask().GetAwaiter().GetResult();

                var text = new System.Text.StringBuilder();
                foreach (var line in ocr.Lines)
                {
                    text.AppendLine(line.Text);
                }

                result.Text = text.ToString().TrimEnd();
                result.LineCount = ocr.Lines.Count;
                result.Ok = true;
                if (result.LineCount == 0)
                {
                    result.Error = "글자를 찾지 못했습니다. 그림이 흐리거나 글자가 없을 수 있습니다.";
                }
            }
        }
        catch (Exception ex)
        {
            result.Error = "글자를 읽지 못했습니다: " + ex.Message;
        }
        return result;
    }
}
