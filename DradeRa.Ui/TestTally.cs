using DradeRa.Core.Ops;

namespace DradeRa.Ui;

/// <summary>
/// 풀기로 한 검사의 실패를 갈래로 나눕니다 — 압축파일 자체의 것, 암호가 걸려 읽지 못한 것,
/// 윈도우에서 쓸 수 없는 이름, 그 밖의 상한 항목. GUI 의 검사 답(<see cref="TestReport"/>)과 CLI 의 t 가 같은 잣대를 씁니다.
/// </summary>
public sealed class TestTally
{
    /// <summary>압축파일 자체에 걸린 까닭(읽는 말로 옮긴 것).</summary>
    public List<string> Archive { get; } = new();

    public List<ExtractFailure> Damaged { get; } = new();

    /// <summary>암호가 걸려 검사하지 못한 항목 이름.</summary>
    public List<string> Locked { get; } = new();

    /// <summary>「이름: 까닭」 — 내용은 성해도 풀 때 건너뛸 이름.</summary>
    public List<string> Unwritable { get; } = new();

    public static TestTally Of(ExtractResult r, Func<string, string> errorText)
    {
        var t = new TestTally();
        foreach (ExtractFailure f in r.Failures)
        {
            if (f.AboutArchive) t.Archive.Add(errorText(f.Reason));
            else if (ZipVerify.IsLockedReason(f.Reason)) t.Locked.Add(f.Name);
            else if (TestReport.NameRefused(f)) t.Unwritable.Add(f.Name + ": " + errorText(f.Reason));
            else t.Damaged.Add(f);
        }
        return t;
    }
}
