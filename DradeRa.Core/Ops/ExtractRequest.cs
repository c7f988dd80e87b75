using DradeRa.Core.Safety;

namespace DradeRa.Core.Ops;

/// <summary>푸는 일의 옵션입니다.</summary>
public sealed class ExtractRequest
{
    public string ArchivePath { get; set; } = string.Empty;

    /// <summary>푸는 곳의 상위 폴더.</summary>
    public string DestinationRoot { get; set; } = ".";

    public bool PreservePaths { get; set; } = true;

    /// <summary>있는 파일을 어떻게 할지.</summary>
    public ExtractOverwrite? Overwrite { get; set; }

    /// <summary>암호.</summary>
    public string? Password { get; set; }

    /// <summary>글꼴이 깨진 이름의 코드페이지 직접 지정 — 0이면 자동.</summary>
    public int ForcedCodePage { get; set; }

    /// <summary>푸는 진행률 — 들어 있는 그대로의 바이트 수. null이면 안 셉니다.</summary>
    public ByteMeter? Bytes { get; set; }

    /// <summary>풀지 않고 끝까지 읽어 맞춰 봅니다.</summary>
    public bool VerifyOnly { get; set; }

    /// <summary>읽기 전용·숨김 표시를 되살릴지.</summary>
    public bool? RestoreAttributes { get; set; }

    /// <summary>묶음 가운데 어디까지 풀지. null이면 다 풉니다.</summary>
    public EntrySelector? Selector { get; set; }
}
