using DradeRa.Core.Config;
using DradeRa.Core.Formats.Zip;
using DradeRa.Core.Text;

namespace DradeRa.Ui;

/// <summary>
/// 압축파일 이름을 읽을 글자표 번호(0 이면 알아서 가림). 설정에서 읽되, 압축파일을 연 동안에는
/// 연 때의 번호를 쥐고 있어 그 파일의 풀기 · 검사 · 고치기가 모두 같은 번호로 읽습니다.
/// </summary>
public static class CodePageChoice
{
    private static readonly object Gate = new();
    private static string _heldFor = string.Empty;
    private static int _held;

    /// <summary>설정에 적힌 번호.</summary>
    public static int FromSettings() => SettingsStore.Current.ForcedCodePage;

    /// <summary>지금 쓸 번호 — 쥔 것이 있으면 그것, 없으면 설정.</summary>
    public static int Current()
    {
        lock (Gate) { if (_heldFor.Length > 0) return _held; }
        return FromSettings();
    }

    /// <summary>이 압축파일에 쓸 번호 — 이 파일을 쥐고 있으면 쥔 번호, 아니면 설정.</summary>
    public static int For(string? archivePath)
    {
        lock (Gate)
        {
            if (_heldFor.Length > 0 && string.Equals(_heldFor, archivePath, StringComparison.OrdinalIgnoreCase)) return _held;
        }
        return FromSettings();
    }

    /// <summary>압축파일을 열며 설정의 번호를 쥡니다. 쥔 번호를 돌려줍니다.</summary>
    public static int Hold(string archivePath)
    {
        int codePage = FromSettings();
        lock (Gate)
        {
            _heldFor = archivePath ?? string.Empty;
            _held = codePage;
        }
        return codePage;
    }

    /// <summary>쥔 번호가 이 경로의 것이라고 고쳐 적습니다(조각으로 연 파일이 첫 조각으로 바뀐 때).</summary>
    public static void HeldIs(string archivePath)
    {
        lock (Gate) { _heldFor = archivePath ?? string.Empty; }
    }

    /// <summary>쥔 번호를 놓습니다 — 압축파일을 닫은 때.</summary>
    public static void Release()
    {
        lock (Gate) { _heldFor = string.Empty; _held = 0; }
    }

    /// <summary>이름이 하나라도 있고 그 글자표가 짐작한 것인지.</summary>
    public static bool IsGuess(CodePageDecision decision, int count) => count > 0 && ZipNames.IsGuess(decision);

    /// <summary>글자표 한 줄 — 짐작이면 " · 짐작" 을 붙입니다.</summary>
    public static string Line(CodePageDecision decision, int count) =>
        Labels.CodePageName(decision.CodePage) + (IsGuess(decision, count) ? " · 짐작" : string.Empty);
}
