using System;

namespace DradeRa.Ui;

/// <summary>
/// 읽기 실패(다른 프로그램이 쓰는 중·권한 없음)를 한 벌의 글로 바꾼다.
/// </summary>
public static class ReadErrors
{
    /// <summary>파일이 다른 프로그램에 쓰이고 있을 때의 말.</summary>
    public const string InUseText = "다른 프로그램이 쓰고 있어 읽지 못했습니다 (그 프로그램을 닫고 다시 해 보세요)";

    /// <summary>읽을 권한이 없을 때의 말.</summary>
    public const string DeniedText = "읽을 권한이 없어 읽지 못했습니다";

    /// <summary>상했는지 온전한지 정할 수 없을 때의 말.</summary>
    public const string CannotTellText = "상했는지 아닌지는 알 수 없습니다";

    /// <summary><see cref="CannotTellText"/> 를 한 줄로 보일 때.</summary>
    public const string CannotTellLine = "⚠ " + CannotTellText + ".";

    /// <summary>검사하지 못했을 때 앞에 붙이는 말.</summary>
    public const string TestNotReadHead = "검사하지 못했습니다: ";

    /// <summary>다른 프로세스가 파일을 쓰고 있을 때 시스템이 건네는 글의 머리.</summary>
    private const string InUseHead = "The process cannot access the file";

    /// <summary>권한이 없을 때 시스템이 건네는 글의 머리.</summary>
    private const string DeniedHead = "Access to the path";

    /// <summary>
    /// Matches the start of the English system message with an ordinal comparison, so localized
    /// messages do not match.
    /// </summary>
    public static bool SaysInUse(string? raw) => !string.IsNullOrEmpty(raw) && raw!.StartsWith(InUseHead, StringComparison.Ordinal);

    public static bool SaysDenied(string? raw) => !string.IsNullOrEmpty(raw) && raw!.StartsWith(DeniedHead, StringComparison.Ordinal);

    /// <summary>
    /// 읽기 실패면 "검사하지 못했습니다: " 로 시작하는 글, 아니면 null.
    /// </summary>
    public static string? TestNotRead(string? raw)
    {
        var inner = FromMessage(raw);
        // Returns null when the text is not a read failure, so callers can fall through to other
        // handling.
        return inner != null ? TestNotReadHead + inner : null;
    }

    /// <summary>
    /// 까닭 글 — 비면 빈 글, 아니면 <see cref="Text"/>.
    /// </summary>
    public static string SourceReason(string? raw) => string.IsNullOrEmpty(raw) ? string.Empty : Text(raw);

    /// <summary>
    /// 예외를 읽기 실패 글로 — 권한 거부와 공유·잠금 위반을 가리고, 나머지는 메시지로 판단한다.
    /// </summary>
    public static string? From(Exception? ex)
    {
        if (ex == null) return null;
        if (ex is UnauthorizedAccessException) return DeniedText;
        if (ex is System.IO.IOException io)
        {
            // These are the Win32 sharing-violation and lock-violation codes, taken from the low
            // 16 bits of HResult.
            const int sharingViolation = 0x20;
            const int lockViolation = 0x21;
            var code = io.HResult & 0xFFFF;
            if (code == sharingViolation || code == lockViolation) return InUseText;
        }

        // Other IO errors and all remaining exceptions are judged by their message alone.
        return FromMessage(ex.Message);
    }

    /// <summary>메시지가 읽기 실패면 그 글, 아니면 null.</summary>
    public static string? FromMessage(string? raw)
    {
        if (string.IsNullOrEmpty(raw)) return null;
        if (SaysInUse(raw)) return InUseText;
        if (SaysDenied(raw)) return DeniedText;
        // 이미 바뀐 글이면 그대로
        if (string.Equals(raw, InUseText, StringComparison.Ordinal) || string.Equals(raw, DeniedText, StringComparison.Ordinal)) return raw;
        return null;
    }

    public static bool IsReadTrouble(string? raw) => FromMessage(raw) != null;

    /// <summary>보여 줄 글 — 읽기 실패가 아니면 <see cref="Labels.ErrorText"/>.</summary>
    public static string Text(string? raw) => FromMessage(raw) ?? Labels.ErrorText(raw);
}
