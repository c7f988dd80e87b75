using DradeRa.Core.Config;

namespace DradeRa.Core.Media;

/// <summary>
/// 이미 깔려 있는 ffmpeg 를 찾는다. 받아 오지는 않는다 — 없으면 어디서 받는지만 안내한다.
/// 차례: 설정의 ffmpeg 자리(settings.json 의 FfmpegPath — 앱의 설정 창에서 고름) → 럭스집 곁 → PATH.
/// </summary>
public static class FfmpegLocator
{
    private static readonly string ExeName = OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg";

    /// <summary>못 찾았을 때의 안내 — 첫 줄만 보여 주는 곳도 있어 첫 줄에 할 말을 다 한다.</summary>
    public static string Guidance() =>
        "ffmpeg 가 없어 영상·소리를 다루지 못합니다. ffmpeg 를 깔아 주시면 럭스집이 알아서 찾습니다.\n"
        + (OperatingSystem.IsWindows()
            ? "https://ffmpeg.org/download.html 에서 Windows 용을 받아 ffmpeg.exe 를 럭스집 곁에 두거나 PATH 에 넣어 주십시오."
            : "배포판의 꾸러미로 까십시오 (예: sudo apt install ffmpeg).")
        + "\n찾아본 곳: 설정의 ffmpeg 자리, 럭스집 곁, PATH. 다른 곳에 깔려 있으면 설정 창의 「ffmpeg 자리」(settings.json 의 FfmpegPath)에 " + ExeName + " 자리를 적어 주십시오.";

    public static FfmpegFound Find()
    {
        try
        {
            string given = SettingsStore.Current.FfmpegPath;
            if (!string.IsNullOrWhiteSpace(given) && File.Exists(given))
                return new FfmpegFound { Path = given, Where = "설정" };

            string beside = Path.Combine(AppContext.BaseDirectory, ExeName);
            if (File.Exists(beside)) return new FfmpegFound { Path = beside, Where = "곁에 둔 것" };

            string path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
            foreach (string part in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            {
                string exe;
                try { exe = Path.Combine(part.Trim().Trim('"'), ExeName); }
                catch { continue; }
                if (File.Exists(exe)) return new FfmpegFound { Path = exe, Where = "PATH" };
            }
        }
        catch
        {
            // 찾다가 깨지면 못 찾은 것으로 여기고 안내를 낸다.
        }
        return new FfmpegFound { Guide = Guidance() };
    }
}
