/*
 * Collects what one extraction run produced, together with the bookkeeping the extract code shares
 * while it runs. ExtractResult exposes counts and lists for callers: successes, failures, renames,
 * replaced or kept files and link copies. Alongside these it holds internal sets and maps of
 * folders, written paths and tickets that the extract path reads and updates as it goes. Raising
 * OkCount calls ExtractOperation.EntryLanded before the new value is stored, so successes should
 * be counted through that setter. KeptOld is mirrored by a lookup set that is built lazily,
 * cleared by DropKeptOld and rebuilt by KeptOldHas when the count changes.
 */
using DradeRa.Core.Text;

namespace DradeRa.Core.Ops;

/// <summary>못 푼 항목 하나 — 어째서인지까지입니다.</summary>
public sealed class ExtractFailure
{
    public string Name { get; set; } = string.Empty;

    public string Reason { get; set; } = string.Empty;

    /// <summary>묶음 정보(주석)에 걸린 일입니다.</summary>
    public bool AboutArchive { get; set; }
}

/// <summary>이름을 새로 붙인 항목 하나 — 어떻게 바꿨는지까지입니다.</summary>
public sealed class ExtractRename
{
    public string Name { get; set; } = string.Empty;

    public string SavedAs { get; set; } = string.Empty;

    public string Why { get; set; } = string.Empty;

    public bool KeptBeside { get; set; }

    public string WrittenTo { get; set; } = string.Empty;

    public bool NameFixed { get; set; }
}

public sealed class ExtractResult
{
    private int _okCount;

    public int TotalCount { get; set; }

    public int OkCount
    {
        get => _okCount;
        set
        {
            // Only an increase calls EntryLanded, and it runs while _okCount still holds the old
            // count. Setting the same or a lower value, such as a reset to 0, is stored without
            // any call.
            if (value > _okCount)
                ExtractOperation.EntryLanded(this);
            _okCount = value;
        }
    }
    public int FailCount { get; set; }
    public int VerifiedFolders { get; set; }
    public int NameRefusedInVerify { get; set; }

    /// <summary>남겨 둔 이름 하나를 목록에서 뺍니다.</summary>
    internal void DropKeptOld(string name)
    {
        // 뒤에서부터 찾아야 이름이 같은 것까지 다룹니다.
        int at = KeptOld == null ? -1 : KeptOld.LastIndexOf(name);
        // If the name is not found, nothing is removed. The cached set is still dropped below.
        if (at >= 0) KeptOld.RemoveAt(at);
        // 목록이 바뀌었으니 표는 다시 짓습니다.
        _keptOldSeen = null;
    }

    /// <summary>목록에 든 이름인지.</summary>
    internal bool KeptOldHas(string name)
    {
        if (KeptOld == null || KeptOld.Count == 0) return false;
        // The set is rebuilt when it is missing or when KeptOld's count differs from the count it
        // was built from. Because DropKeptOld clears the set, a removal made there always forces a
        // rebuild.
        if (_keptOldSeen == null || _keptOldSeenCount != KeptOld.Count)
        {
            // The comparison is ordinal, so names that differ only in case are distinct here. The
            // folder and path sets in this class ignore case instead.
            _keptOldSeen = new HashSet<string>(KeptOld, StringComparer.Ordinal);
            _keptOldSeenCount = KeptOld.Count;
        }
        return _keptOldSeen.Contains(name);
    }

    private HashSet<string>? _keptOldSeen;

    /// <summary>
    /// Starts at -1, a count KeptOld can never have, so the first lookup on a non-empty list always
    /// builds the set.
    /// </summary>
    private int _keptOldSeenCount = -1;

    public bool SinglePacked { get; set; }

    /// <summary>풀면서 새로 만든 폴더.</summary>
    internal HashSet<string> MadeDirectories { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>이번 풀기에서 쓴 파일 경로.</summary>
    internal HashSet<string> WrittenPaths { get; } = new(StringComparer.OrdinalIgnoreCase);

    public string TargetDirectory { get; set; } = string.Empty;

    /// <summary>
    /// The public lists start empty, so a caller can read them without null checks unless it
    /// assigns null to one.
    /// </summary>
    public List<string> Replaced { get; set; } = [];
    public List<string> Skipped { get; set; } = [];
    public List<ExtractFailure> Failures { get; set; } = [];
    public List<ExtractRename> Renamed { get; set; } = [];
    public List<ExtractRename> KeptBoth { get; set; } = [];
    public List<ExtractRename> SkippedOver { get; set; } = [];
    public List<ExtractRename> ReplacedFiles { get; set; } = [];

    internal HashSet<string>? ArchiveFiles { get; set; }

    /// <summary>우리 읽기 도구가 읽지 못한 항목 수.</summary>
    internal int UnreadByOurReader { get; set; }

    internal ExtractOverwrite? Overwrite { get; set; }

    /// <summary>
    /// Like the other folder sets here, this one compares paths ignoring case, so "A\b" and "a\B"
    /// are one entry.
    /// </summary>
    internal HashSet<string> TouchedDirectories { get; } = new(StringComparer.OrdinalIgnoreCase);
    internal string? LastReserved { get; set; }
    internal HashSet<string> SeenDirectories { get; } = new(StringComparer.OrdinalIgnoreCase);

    public List<string> KeptOld { get; set; } = [];

    /// <summary>이미 지나온 폴더 — 대소문자로만 다른 이름도 한 자리로 모입니다.</summary>
    internal Dictionary<string, string> ResolvedDirectories { get; } = new(StringComparer.OrdinalIgnoreCase);
    internal Dictionary<string, Dictionary<string, string>> SpellingCache { get; } = new(StringComparer.OrdinalIgnoreCase);
    public CodePageDecision? NameEncoding { get; set; }
    public bool HandedToSevenZip { get; set; }

    internal Dictionary<string, EntryMeta> PendingDirectories { get; } = new(StringComparer.OrdinalIgnoreCase);

    internal List<KeyValuePair<string, string>> KeptOldAt { get; } = [];

    internal ExtractOperation.EntryTicket? OpenTicket { get; set; }

    internal List<ExtractOperation.EntryTicket> DeadTickets { get; } = [];

    /// <summary>받아 온 표시(Zone.Identifier).</summary>
    internal byte[]? ZoneMark { get; set; }

    /// <summary>읽기 전용·숨김 표시를 붙일지.</summary>
    internal bool RestoreAttributes { get; set; }
    public string? Error { get; set; }
    public bool HandedToBandizip { get; set; }
    public bool Cancelled { get; set; }
    public string FormatNote { get; set; } = string.Empty;

    /// <summary>여러 부분 자립형 — 첫 조각 주소(나머지는 같은 폴더·같은 이름에 번호만 달리).</summary>
    public string SplitFirstVolume { get; set; } = string.Empty;

    /// <summary>이어받을 조각을 못 찾았을 때의 말.</summary>
    public string VolumeNote { get; set; } = string.Empty;

    /// <summary>
    /// This list has no setter, so callers can add to it but cannot swap it out, unlike the lists
    /// above.
    /// </summary>
    public List<ExtractLinkCopy> LinkCopies { get; } = [];

}

public sealed class ExtractLinkCopy
{
    public string Name { get; set; } = string.Empty;
    public bool IsFolder { get; set; }
    public int FileCount { get; set; }

    public string PointsTo { get; set; } = string.Empty;
}
