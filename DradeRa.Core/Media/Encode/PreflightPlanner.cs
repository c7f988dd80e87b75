namespace DradeRa.Core.Media.Encode;

/// <summary>미리 재 보기의 명령 줄 — ffmpeg 가 만든 검은 화면 몇 장을 그 인코더로 눌러 버린다(파일은 남지 않는다).</summary>
public static class PreflightPlanner
{
    public static List<string> TestEncodeArgs(string encoderName) =>
    [
        "-hide_banner", "-loglevel", "error",
        // 하드웨어 인코더는 너무 작은 화면을 받지 않는다 — 640x360 이면 어느 것이든 받는다.
        "-f", "lavfi", "-i", "color=c=black:s=640x360:r=30:d=1",
        "-frames:v", "5", "-c:v", encoderName,
        "-f", "null", "-",
    ];
}
