using DradeRa.Core.Ops;

namespace DradeRa.Ui;

/// <summary>
/// 압축파일 하나에 넣은 암호와 그 판결 — 틀린 것으로 드러나면 다시 여쭙고, 기억해 두기로 한 암호는
/// 맞는 것으로 드러난 뒤에야 보관함에 넘깁니다.
/// </summary>
public sealed class PasswordRetry
{
    private string? _held;
    private bool _remember;
    private PasswordVerdict _verdict;

    /// <summary>다시 여쭐 때 결과 문구 끝에 붙는 말.</summary>
    public const string AskAgainText = "다음에 할 때 암호를 다시 여쭙니다";

    /// <summary>이 암호를 쥐고 있는지.</summary>
    public bool Holds(string? password) => _held != null && string.Equals(_held, password, StringComparison.Ordinal);

    /// <summary>쥔 암호를 잊습니다.</summary>
    public void Forget()
    {
        _held = null;
        _remember = false;
        _verdict = PasswordVerdict.Unknown;
    }

    /// <summary>새로 받은 암호를 쥡니다 — 기억해 둘지와 지금까지의 판결을 함께.</summary>
    public void Take(string password, bool remember, PasswordVerdict verdict)
    {
        _held = password;
        _remember = remember;
        _verdict = verdict;
    }

    /// <summary>일이 끝나 나온 판결을 적습니다. 쥔 암호가 아니거나 알 수 없음이면 그대로 둡니다.</summary>
    public void Note(string password, PasswordVerdict verdict)
    {
        if (!Holds(password) || verdict == PasswordVerdict.Unknown) return;
        _verdict = verdict;
    }

    /// <summary>쥔 암호가 틀린 것으로 드러나 다시 여쭤야 하는지.</summary>
    public bool MustAskAgain => _held != null && _verdict == PasswordVerdict.Wrong;

    /// <summary>기억해 두기로 했고 맞는 것으로 드러난 암호를 한 번만 내줍니다. 없으면 null.</summary>
    public string? TakeToRemember()
    {
        if (_held == null || !_remember || _verdict != PasswordVerdict.Worked) return null;
        _remember = false;
        return _held;
    }

    /// <summary>
    /// 풀기의 답으로 넣은 암호를 판결합니다 — 틀렸다는 말이 있으면 틀림, 막힘 없이 다 풀렸으면 맞음,
    /// 그 밖은 알 수 없음.
    /// </summary>
    public static PasswordVerdict Judge(ExtractResult result, bool usedPassword)
    {
        if (result is null || !usedPassword) return PasswordVerdict.Unknown;
        if (IsWrongPassword(result.Error)) return PasswordVerdict.Wrong;
        for (int i = 0; i < result.Failures.Count; i++)
        {
            if (IsWrongPassword(result.Failures[i].Reason)) return PasswordVerdict.Wrong;
        }

        if (result.Cancelled || result.Error != null || result.FailCount > 0 || result.OkCount <= 0) return PasswordVerdict.Unknown;
        return PasswordVerdict.Worked;
    }

    /// <summary>말이 「암호가 틀렸다」는 것인지 — 손상일 수도 있다는 말(「…거나」)은 치지 않습니다.</summary>
    public static bool IsWrongPassword(string? said)
    {
        if (string.IsNullOrEmpty(said)) return false;
        return said.Contains(ExtractOperation.WrongPasswordText, StringComparison.Ordinal)
            || said.Contains("암호가 맞지 않습니다", StringComparison.Ordinal)
            || said.Contains("Wrong password", StringComparison.Ordinal);
    }

    /// <summary>끝난 일의 문구가 암호가 틀렸다고 하는지.</summary>
    public static bool SaysWrongPassword(string said) => IsWrongPassword(said);

    /// <summary>문구 끝에 다시 여쭙는다는 말을 붙입니다.</summary>
    public static string WithAskAgain(string said) =>
        string.IsNullOrEmpty(said) ? AskAgainText : said + " — " + AskAgainText;
}
