using System.Collections.Generic;

namespace DradeRa.Core.Formats.Pdf;

/// <summary>PDF 글자 뽑기 결과.</summary>
public sealed class PdfTextResult
{
    /// <summary>
    /// Ok starts false and Error starts empty, so an empty Error alone does not mean success.
    /// </summary>
    public bool Ok { get; set; }

    /// <summary>글이 있는 쪽들을 이은 글 (줄바꿈으로 구분).</summary>
    public string Text { get; set; } = string.Empty;

    /// <summary>쪽마다의 글.</summary>
    public List<string> Pages { get; } = new();

    public int PageCount { get; set; }

    /// <summary>글을 찾지 못한 쪽 수 — 그림으로만 된 쪽이 많을 수 있습니다.</summary>
    public int EmptyPages { get; set; }

    /// <summary>풀지 못한 쪽 수 — 우리가 모르는 방식으로 눌린 쪽.</summary>
    public int UnreadablePages { get; set; }

    /// <summary>글자가 있는데 글자로 바꿀 방법이 없어 빠진 자리 — "모른다"지, "없다"가 아닙니다.</summary>
    public int UnmappedChunks { get; set; }

    public string Error { get; set; } = string.Empty;
}
