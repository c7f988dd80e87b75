namespace DradeRa.Core.Formats.SevenZip;

/// <summary>
/// 7z 머리에서 읽은 것: 항목, 묶음(folder), 자료 흐름(pack stream)의 크기와 자리, 묶음·항목의 CRC.
/// </summary>
public sealed class SevenZipArchiveInfo
{
    public List<SevenZipEntry> Entries { get; } = new List<SevenZipEntry>();

    public List<SevenZipFolder> Folders { get; } = new List<SevenZipFolder>();

    /// <summary>자료 흐름마다 눌린 크기.</summary>
    public List<ulong> PackSizes { get; } = new List<ulong>();

    /// <summary>
    /// 첫 자료 흐름의 자리. 머리에는 시작 머리 뒤로부터 적혀 있고,
    /// <see cref="SevenZipReader.ReadInfo"/> 가 앞붙이(스스로 풀리는 파일의 풀이 프로그램)와 시작 머리를 더해 파일 안 자리로 바꿔 둔다.
    /// </summary>
    public ulong PackPosition { get; set; }

    /// <summary>묶음마다 그 묶음이 쓰는 첫 자료 흐름의 번호.</summary>
    public List<int> FolderFirstPackStream { get; } = new List<int>();

    public List<uint?> FolderCrcs { get; set; } = new List<uint?>();

    /// <summary>항목 자료(하위 흐름)마다의 CRC. 적히지 않았으면 null.</summary>
    public List<uint?> StreamCrcs { get; set; } = new List<uint?>();

    /// <summary>묶음마다 들어 있는 항목 자료의 수.</summary>
    public List<int> StreamsPerFolder { get; set; } = new List<int>();

    /// <summary>항목 자료마다의 풀린 크기.</summary>
    public List<ulong> SubStreamSizes { get; set; } = new List<ulong>();

    /// <summary><see cref="SevenZipReader.LoadFolderPack"/> 로 읽은 덩이의 첫 바이트가 파일에서 놓인 자리.</summary>
    public long DataShift { get; set; }

    private long[]? _packStarts;
    private Dictionary<int, Dictionary<int, long>>? _entryStarts;

    /// <summary>자료 흐름마다 첫 자료 흐름에서 떨어진 자리(앞 흐름들의 크기 합). 처음 물을 때 한 번 센다.</summary>
    internal long[] PackStarts
    {
        get
        {
            if (_packStarts == null)
            {
                var starts = new long[PackSizes.Count + 1];
                for (int i = 0; i < PackSizes.Count; i++) starts[i + 1] = starts[i] + (long)PackSizes[i];
                _packStarts = starts;
            }
            return _packStarts;
        }
    }

    /// <summary>묶음 번호 → 그 묶음 안 항목 자료 번호 → 풀린 묶음에서 그 자료가 시작하는 자리. 처음 물을 때 한 번 센다.</summary>
    internal Dictionary<int, Dictionary<int, long>> EntryStarts
    {
        get
        {
            if (_entryStarts == null)
            {
                var starts = new Dictionary<int, Dictionary<int, long>>();
                var at = new Dictionary<int, long>();
                foreach (var e in Entries)
                {
                    if (!e.HasStream) continue;
                    if (!starts.TryGetValue(e.FolderIndex, out var folder)) starts[e.FolderIndex] = folder = new Dictionary<int, long>();
                    long here = at.GetValueOrDefault(e.FolderIndex);
                    folder[e.IndexInFolder] = here;
                    at[e.FolderIndex] = here + (long)e.Size;
                }
                _entryStarts = starts;
            }
            return _entryStarts;
        }
    }
}
