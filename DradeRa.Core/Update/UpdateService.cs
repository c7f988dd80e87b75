using System.Net.Http;
using System.Text.Json;

namespace DradeRa.Core.Update;

/// <summary>
/// 우리 봉우리의 알림표(latest.json)를 읽어 지금 판보다 새 판이 있는지 본다.
/// 못 읽으면(망이 없거나 알림표가 깨졌으면) 조용히 「없음」이다.
/// </summary>
public sealed class UpdateService : IDisposable
{
    /// <summary>알림표의 자리 — 설치 파일과 같은 봉우리에 있다.</summary>
    private const string ManifestUrl = UpdateDownloader.AllowedPrefix + "latest.json";

    private readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <param name="nowVersion">지금 이것의 판(「1.2.0」·「1.2.0.0」).</param>
    public async Task<UpdateCheck> CheckAsync(string nowVersion, CancellationToken ct)
    {
        try
        {
            string json = await http.GetStringAsync(ManifestUrl, ct).ConfigureAwait(false);
            UpdateManifest? m = JsonSerializer.Deserialize<UpdateManifest>(json);
            AppVersion? next = AppVersion.Parse(m?.Version);
            if (m is null || next is null) return new UpdateCheck();
            // 알림표의 판은 「v1.1.7」 꼴로 적힌다 — 앞의 v는 떼고 넘긴다.
            m = m with { Version = next.Value.ToString() };
            AppVersion now = AppVersion.Parse(nowVersion) ?? new AppVersion(0, 0, 0, 0);
            return new UpdateCheck { Available = next.Value > now, Manifest = m };
        }
        catch
        {
            return new UpdateCheck();
        }
    }

    /// <summary>받은 파일의 SHA-256 이 알림표의 지문과 같은가(검사는 AutoUpdate 와 같다).</summary>
    public static bool HashMatches(string path, string? sha256) => AutoUpdate.CanInstallNow(path, sha256, 0) is null;

    public void Dispose() => http.Dispose();
}
