using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DradeRa.Core.Media.Encode;

/// <summary>
/// 사용자가 저장한 프리셋 — 내 앱 자료 폴더의 JSON 파일 하나(DradeRa\presets.json)에 목록으로 둔다.
/// 기본 프리셋과 같은 이름은 받지 않고, 이미 있는 이름은 덮어쓰기를 고른 때만 바꾼다.
/// </summary>
public static class UserPresetStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

    private static string FilePath => Path.Combine(
        Path.GetDirectoryName(Config.SettingsStore.Path)!, "presets.json");

    /// <summary>저장한 프리셋 전부. 파일이 없거나 못 읽으면 빈 목록.</summary>
    public static IEnumerable<EncodeProfile> LoadAll()
    {
        try
        {
            return ReadFile();
        }
        catch
        {
            return new List<EncodeProfile>();
        }
    }

    /// <summary>파일에 적힌 목록 — 없으면 빈 목록, 못 읽으면 던진다.</summary>
    private static List<EncodeProfile> ReadFile() =>
        File.Exists(FilePath)
            ? JsonSerializer.Deserialize<List<EncodeProfile>>(File.ReadAllText(FilePath), Json) ?? new List<EncodeProfile>()
            : new List<EncodeProfile>();

    public static EncodeProfile? Find(string name) =>
        LoadAll().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <returns>잘 저장했으면 null, 아니면 까닭.</returns>
    public static string? Save(EncodeProfile profile, string name, bool overwrite, IEnumerable<string> builtInNames)
    {
        string n = (name ?? string.Empty).Trim();
        if (n.Length == 0) return "프리셋 이름을 적어 주세요";
        if (builtInNames.Any(b => string.Equals(b, n, StringComparison.OrdinalIgnoreCase)))
            return "「" + n + "」은 기본 프리셋 이름이라 쓸 수 없습니다";

        List<EncodeProfile> all;
        try
        {
            all = ReadFile();
        }
        catch (Exception ex)
        {
            return "프리셋 파일을 읽지 못했습니다: " + ex.Message;
        }
        int at = all.FindIndex(p => string.Equals(p.Name, n, StringComparison.OrdinalIgnoreCase));
        if (at >= 0 && !overwrite) return "「" + n + "」 프리셋이 이미 있습니다";

        EncodeProfile saved = profile.Clone();
        saved.Name = n;
        if (at >= 0) all[at] = saved; else all.Add(saved);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            string temp = FilePath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(all, Json), new UTF8Encoding(false));
            File.Move(temp, FilePath, overwrite: true);
            return null;
        }
        catch (Exception ex)
        {
            return "프리셋을 저장하지 못했습니다: " + ex.Message;
        }
    }
}
