using System.Diagnostics;

namespace DradeRa.Core.Media.Encode;

/// <summary>미리 재 보기의 한 차례를 실제로 돌린다. 끝이 나지 않으면 시간이 다 되었을 때 끊는다.</summary>
public static class PreflightRunner
{
    public static PreflightResult RunStep(string ffmpegPath, PreflightStep step, int timeoutSeconds)
    {
        var psi = new ProcessStartInfo
        {
            FileName = ffmpegPath, UseShellExecute = false,
            RedirectStandardError = true, RedirectStandardOutput = true, CreateNoWindow = true,
        };
        foreach (string a in step.Arguments) psi.ArgumentList.Add(a);
        try
        {
            using Process? proc = Process.Start(psi);
            if (proc is null) return new PreflightResult { Error = "프로세스를 시작할 수 없습니다" };
            Task<string> err = proc.StandardError.ReadToEndAsync();
            Task<string> output = proc.StandardOutput.ReadToEndAsync();
            if (!proc.WaitForExit(Math.Max(1, timeoutSeconds) * 1000))
            {
                try { proc.Kill(entireProcessTree: true); } catch { /* 이미 끝났다 */ }
                return new PreflightResult { Error = timeoutSeconds + "초 안에 끝나지 않았습니다" };
            }
            proc.WaitForExit();
            output.Wait(2000);
            if (proc.ExitCode == 0) return new PreflightResult { Ok = true };
            return new PreflightResult { Error = FfmpegErrorText.Explain(err.Result) };
        }
        catch (Exception ex)
        {
            return new PreflightResult { Error = "돌리지 못했습니다: " + ex.Message };
        }
    }
}
