using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DradeRa.Core.Config;

/// <summary>
/// 설정 파일 하나 — 내 앱 자료 폴더의 DradeRa\settings.json. DRADERA_SETTINGS 에 폴더가 적혀 있으면
/// 그 폴더의 settings.json 을 씁니다(자기검사가 사용자의 설정을 건드리지 않게 따로 둡니다).
/// <see cref="Load"/> 는 늘 파일을 새로 읽고, <see cref="Current"/> 는 한 번 읽은 것을 함께 씁니다.
/// </summary>
public static class SettingsStore
{
    private const int RecentKept = 20;

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };
    private static readonly object Gate = new();
    private static AppSettings? _current;

    /// <summary>설정 파일의 경로.</summary>
    public static string Path
    {
        get
        {
            string isolated = Environment.GetEnvironmentVariable("DRADERA_SETTINGS") ?? string.Empty;
            string folder = isolated.Length > 0
                ? isolated
                : System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DradeRa");
            return System.IO.Path.Combine(folder, "settings.json");
        }
    }

    /// <summary>함께 쓰는 설정. 처음 물을 때 파일에서 읽습니다.</summary>
    public static AppSettings Current
    {
        get { lock (Gate) { return _current ??= Load(); } }
    }

    /// <summary>파일을 새로 읽습니다. 파일이 없거나 읽지 못하면 처음 값.</summary>
    public static AppSettings Load()
    {
        string path = Path;
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), Json) ?? new AppSettings()
                : new AppSettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new AppSettings();
        }
    }

    /// <summary>설정을 파일에 쓰고 함께 쓰는 설정으로 삼습니다.</summary>
    /// <returns>잘 썼으면 null, 아니면 까닭.</returns>
    public static string? Save(AppSettings settings)
    {
        string path = Path;
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
                string temp = path + ".tmp";
                File.WriteAllText(temp, JsonSerializer.Serialize(settings, Json), new UTF8Encoding(false));
                File.Move(temp, path, overwrite: true);
                _current = settings;
                return null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return "설정을 저장하지 못했습니다: " + ex.Message;
            }
        }
    }

    /// <summary>자주 푸는 곳에 폴더를 더합니다(이미 있으면 그대로). 더한 뒤의 목록.</summary>
    public static IReadOnlyList<string> AddFavorite(string folder)
    {
        AppSettings s = Current;
        lock (Gate)
        {
            if (!s.Favorites.Exists(f => string.Equals(f, folder, StringComparison.OrdinalIgnoreCase))) s.Favorites.Add(folder);
        }
        Save(s);
        return s.Favorites;
    }

    /// <summary>자주 푸는 곳을 이 목록으로 바꿉니다.</summary>
    public static void SetFavorites(List<string> folders)
    {
        AppSettings s = Current;
        s.Favorites = new List<string>(folders);
        Save(s);
    }

    /// <summary>연 것을 최근 목록 맨 앞에 둡니다. 같은 경로는 한 번만, 최근 20개까지.</summary>
    public static void AddRecent(string path, DateTime openedUtc)
    {
        AppSettings s = Current;
        lock (Gate)
        {
            s.Recent.RemoveAll(r => string.Equals(r.Path, path, StringComparison.OrdinalIgnoreCase));
            s.Recent.Insert(0, new RecentEntry { Path = path, OpenedUtc = openedUtc });
            if (s.Recent.Count > RecentKept) s.Recent.RemoveRange(RecentKept, s.Recent.Count - RecentKept);
        }
        Save(s);
    }

    /// <summary>최근 목록을 비웁니다.</summary>
    public static void ClearRecent()
    {
        AppSettings s = Current;
        s.Recent = new List<RecentEntry>();
        Save(s);
    }

    /// <summary>폴더 나무 칸의 폭을 기억합니다.</summary>
    public static void SetFolderTreeWidth(int width)
    {
        AppSettings s = Current;
        s.FolderTreeWidth = width;
        Save(s);
    }

    /// <summary>이름 바꾸기 창의 찾을 글과 바꿀 글을 기억합니다.</summary>
    public static void RememberRenameWords(string find, string replace)
    {
        AppSettings s = Current;
        s.RenameFind = find ?? string.Empty;
        s.RenameReplace = replace ?? string.Empty;
        Save(s);
    }
}
