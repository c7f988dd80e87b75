using DradeRa.Core.Ops;

namespace DradeRa.Ui;

/// <summary>
/// 압축 창에서 형식 하나가 받는 칸 — 조각 · 세기 · 일꾼 · 이미 눌린 파일 건너뛰기 · 암호 — 와,
/// 받지 않는 칸에 적을 까닭. 무엇을 받는지는 만드는 쪽(<see cref="CompressOperation"/>)이 하는 대로입니다.
/// </summary>
public sealed class CompressChoices
{
    private readonly string _format;

    private CompressChoices(string format) => _format = format;

    /// <summary>조각으로 나눠 만들 수 있는지.</summary>
    public bool CanSplit => CompressOperation.VolumeSupported(_format);

    /// <summary>조각 칸을 잠근 까닭.</summary>
    public string SplitNote => CanSplit ? string.Empty
        : _format == "sfx" ? "스스로 풀리는 파일은 조각으로 나눌 수 없습니다" : "이 형식은 조각으로 나누지 못합니다";

    /// <summary>세기를 고를 수 있는지 — 7z · tar · xz 는 늘 같은 세기입니다.</summary>
    public bool LevelApplies => _format is "zip" or "sfx" or "tgz" or "gz" or "tzst" or "zst" or "tbz2" or "bz2";

    /// <summary>고른 세기에 붙일 말. 할 말이 없으면 빈 글.</summary>
    public string LevelNoteFor(int level)
    {
        if (!LevelApplies)
        {
            return _format switch
            {
                "tar" => "tar 는 누르지 않고 묶기만 합니다",
                "7z" => "7z 는 LZMA 로 늘 가장 작게 누릅니다",
                "txz" or "xz" => "xz 는 늘 같은 세기로 누릅니다",
                _ => "이 형식은 세기를 고르지 않습니다",
            };
        }

        // 0 은 deflate 에서 「누르지 않음」입니다. zstd · bzip2 는 가장 약한 세기로 누릅니다.
        return level <= 0 && _format is "zip" or "sfx" or "tgz" or "gz"
            ? "약하게는 누르지 않고 담기만 합니다 — 가장 빠르지만 크기가 그대로입니다"
            : string.Empty;
    }

    /// <summary>일꾼 수를 고를 수 있는지 — ZIP 만 여러 일꾼으로 누릅니다.</summary>
    public bool ThreadsApply => _format is "zip" or "sfx";

    /// <summary>일꾼 칸을 잠근 까닭.</summary>
    public string ThreadsNote => ThreadsApply ? string.Empty : "이 형식은 일꾼 하나로 누릅니다";

    /// <summary>이미 눌린 파일(그림 · 영상 따위)을 다시 누르지 않고 담는 고름을 받는지.</summary>
    public bool FastApplies => _format is "zip" or "sfx";

    /// <summary>건너뛰기 칸을 잠근 까닭.</summary>
    public string FastNote => FastApplies ? string.Empty : "이미 눌린 파일 건너뛰기는 ZIP 에서만 씁니다";

    /// <summary>암호를 걸 수 있는지.</summary>
    public bool CanLock => CompressOperation.PasswordSupported(_format);

    /// <summary>암호 칸의 말.</summary>
    public string PasswordNote => _format switch
    {
        "zip" => "AES-256 으로 잠급니다",
        "7z" => "7zAES(AES-256)로 잠급니다",
        "sfx" => "스스로 풀리는 파일에는 암호를 걸 수 없습니다 (받는 PC 의 윈도가 암호 걸린 ZIP 을 못 풉니다)",
        _ => "이 형식에는 암호를 걸 수 없습니다 — 암호는 ZIP 이나 7Z 로 만들어 주세요",
    };

    /// <summary>파일을 하나만 담는 형식인지.</summary>
    public bool SingleFileOnly => _format is "gz" or "bz2" or "xz" or "zst";

    /// <summary>형식 이름(zip · 7z · tgz …)의 칸들.</summary>
    public static CompressChoices For(string format) => new((format ?? string.Empty).Trim().ToLowerInvariant());

    /// <summary>압축파일 하나를 끌고 올 때의 제목 — 열 수 있으면 열기, 아니면 압축할 것으로 담기.</summary>
    public static string DropTitle(bool canOpen) =>
        canOpen ? "놓으면 압축파일을 엽니다" : "열 수 없는 압축 형식입니다 — 놓으면 압축할 것으로 담습니다";
}
