using DradeRa.Core.Safety;

namespace DradeRa.Core.Ops;

/// <summary>
/// 묶음 가운데 풀 항목 — 고른 파일 이름과, 고른 폴더(그 아래 모두)입니다.
/// 이름은 / 로 나누고 모아 쓴 꼴(NFC)로 견주며, 한 번도 맞지 않은 이름은 나중에 알려 줍니다.
/// </summary>
public sealed class EntrySelector
{
    private readonly Dictionary<string, string> _files = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _folders = new(StringComparer.Ordinal);
    private readonly HashSet<string> _hit = new(StringComparer.Ordinal);

    private EntrySelector()
    {
    }

    /// <summary>고른 것의 수(겹친 이름과 빈 이름은 뺍니다).</summary>
    public int Count => _files.Count + _folders.Count;

    /// <summary>적힌 이름 그대로 고릅니다. 폴더는 그 아래 항목까지 모두입니다.</summary>
    public static EntrySelector Exact(IEnumerable<string> names, IEnumerable<string>? folders)
    {
        var selector = new EntrySelector();
        foreach (string name in names)
        {
            string key = Key(name);
            if (key.Length > 0)
            {
                selector._files.TryAdd(key, name);
            }
        }

        foreach (string folder in folders ?? [])
        {
            string key = Key(folder);
            if (key.Length > 0)
            {
                selector._folders.TryAdd(key, folder);
            }
        }

        return selector;
    }

    /// <summary>묶음 속 항목 이름이 고른 것에 드는지 — 들면 그 고른 이름을 맞은 것으로 적습니다.</summary>
    public bool Matches(string entryName)
    {
        string key = Key(entryName);
        bool wanted = false;
        if (_files.ContainsKey(key))
        {
            _hit.Add(key);
            wanted = true;
        }

        // 폴더는 이름 자신과 그 위의 폴더들을 차례로 봅니다. 폴더 표시는 파일과 섞이지 않게 / 를 앞에 붙여 둡니다.
        for (int cut = key.Length; cut > 0; cut = key.LastIndexOf('/', cut - 1))
        {
            if (_folders.ContainsKey(key[..cut]))
            {
                _hit.Add("/" + key[..cut]);
                wanted = true;
            }
        }

        return wanted;
    }

    /// <summary>한 번도 맞지 않은 고른 이름 — 묶음에 없는 것입니다.</summary>
    public List<string> Unmatched()
    {
        var missing = new List<string>();
        foreach (var pair in _files)
        {
            if (!_hit.Contains(pair.Key))
            {
                missing.Add(pair.Value);
            }
        }

        foreach (var pair in _folders)
        {
            if (!_hit.Contains("/" + pair.Key))
            {
                missing.Add(pair.Value);
            }
        }

        return missing;
    }

    private static string Key(string name) => PathGuard.Nfc((name ?? string.Empty).Replace('\\', '/')).Trim('/');
}
