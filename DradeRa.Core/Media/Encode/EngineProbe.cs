namespace DradeRa.Core.Media.Encode;

/// <summary>동시 시험의 한 차례.</summary>
public sealed class EngineProbeStep
{
    public int Count { get; set; }        // 그 차례에서 한꺼번에 돌리는 인코딩 수
    public string Title { get; set; } = string.Empty;
}

/// <summary>이 PC 에서 몇 개를 동시에 돌려도 되나를 실제로 재어 본 것이다.</summary>
public sealed class EngineProbeResult
{
    public List<int> Tried { get; set; } = new();
    public List<int> Worked { get; set; } = new();
    public bool Measured { get; set; }   // 한 번이라도 재 봤나
    public int Concurrent { get; set; }            // 지켜본 것 중에 전부 된 가장 큰 수(= 재어 본 것)
    public string Summary { get; set; } = string.Empty;
}

public static class EngineProbePlanner
{
    /// <summary>1·2·3·4·6·8·12·16 중 maxToTry(1~16) 이하인 것만 차례로 낸다.</summary>
    public static List<EngineProbeStep> Steps(int maxToTry)
    {
        // Out-of-range input is clamped, so 0 still yields the step of 1. For example, maxToTry 5
        // gives 1, 2, 3, 4.
        int cap = Math.Clamp(maxToTry, 1, 16);
        int[] all = { 1, 2, 3, 4, 6, 8, 12, 16 };
        var steps = new List<EngineProbeStep>();
        foreach (int n in all)
        {
            // The array is ascending, so the first value above cap ends the loop.
            if (n > cap) break;
            steps.Add(new EngineProbeStep { Count = n, Title = n + "개를 한꺼번에 눌러 봅니다" });
        }
        return steps;
    }

    /// <summary>시험차 돈 것들의 결과에서 동시 처리 개수를 끌어온다(된 것 중 가장 큰 수).</summary>
    public static EngineProbeResult Judge(List<int>? tried, List<int>? worked)
    {
        // The lists are copied, so later changes to the caller's lists do not alter the result.
        var r = new EngineProbeResult
        {
            Tried = tried is { Count: > 0 } ? tried.ToList() : new(),
            Worked = worked is { Count: > 0 } ? worked.ToList() : new()
        };
        if (tried is null || tried.Count == 0)
        {
            r.Measured = false; r.Concurrent = 0; r.Summary = "재 보지 못했습니다"; return r;
        }
        r.Measured = true;
        if (worked is null || worked.Count == 0)
        {
            // Measured is true here but Concurrent is 0, because even the smallest step failed.
            r.Concurrent = 0; r.Summary = "하나도 동시에 못 눌렀습니다"; return r;
        }
        // Measure stops at the first failure, so the worked list is a prefix of tried and its max
        // is its last entry.
        r.Concurrent = worked.Max();
        r.Summary = r.Concurrent == 1 ? "한 번에 하나씩만 됩니다" : "한꺼번에 " + r.Concurrent + "개까지 됩니다";
        return r;
    }

    /// <summary>짐작하는 값이 아니라 실제 재어 본 동시 처리 수로 추천한다.</summary>
    public static int Recommend(int concurrent, int coreCount)
    {
        // An unmeasured or failed probe (0) still recommends one at a time.
        if (concurrent < 1) return 1;
        int cap = Math.Max(1, coreCount - 1);   // 코어 하나는 비워 둔다
        // For example, 8 measured on a 4-core machine gives 3, and a 1-core machine still gives 1.
        return Math.Min(concurrent, cap);
    }
}

/// <summary>
/// 실제로 인코더 하나로 시험 인코딩 N개를 동시에 돌려 보고, 전부 되나 가른다.
/// Task.WaitAll 로 자식 ffmpeg N개를 스레드 풀에서 기다린다.
/// </summary>
public static class EngineProbeRunner
{
    /// <summary>동시에 눌러 본다. 하나라도 못 하거나 끝이 나지 않으면 거짓이다.</summary>
    public static bool TryConcurrent(string ffmpegPath, string encoderName, int count, int timeoutSeconds)
    {
        if (count < 1) return false;
        var step = new PreflightStep
        {
            Title = "동시 시험",
            Why = "한꺼번에 몇 개까지 되는지 봅니다",
            Arguments = PreflightPlanner.TestEncodeArgs(encoderName),
            EncoderName = encoderName
        };
        var tasks = new List<Task<PreflightResult>>();
        for (int i = 0; i < count; i++)
        {
            // Every task runs the same step with the same arguments and timeout.
            tasks.Add(Task.Run(() => PreflightRunner.RunStep(ffmpegPath, step, timeoutSeconds)));
        }
        try
        {
            var arr = tasks.ToArray();
            // WaitAll waits for every task and throws if any of them faulted. That is treated as a
            // failure.
            Task.WaitAll(arr);
        }
        catch { return false; }
        foreach (Task<PreflightResult> t in tasks)
            if (t.Result.Ok == false) return false;
        return true;
    }

    /// <summary>1·2·3·4·6·8·12·16 을 차례로 써 보고, 제일 큰 것까지 되는 수를 남긴다.</summary>
    public static EngineProbeResult Measure(string ffmpegPath, string encoderName, int maxToTry, int timeoutSeconds)
    {
        var tried = new List<int>();
        var worked = new List<int>();
        foreach (EngineProbeStep? step in EngineProbePlanner.Steps(maxToTry))
        {
            tried.Add(step.Count);
            // Stop at the first count that fails. That count stays in tried but not in worked, and
            // larger counts are not tried.
            if (!TryConcurrent(ffmpegPath, encoderName, step.Count, timeoutSeconds)) break;
            worked.Add(step.Count);
        }
        return EngineProbePlanner.Judge(tried, worked);
    }
}
