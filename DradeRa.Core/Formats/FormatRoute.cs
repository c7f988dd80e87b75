namespace DradeRa.Core.Formats;

/// <summary>
/// 이름이 내용과 어긋나는 파일(7z 인데 .zip 으로 붙은 따위)을 내용대로 읽게 돌려 보내는 길잡이.
/// <see cref="Open"/> 으로 파일을 빌려 두는 동안에는, 이름으로 형식을 고르는 곳이
/// <see cref="Routed"/>·<see cref="AliasOf"/> 로 내용에 맞는 이름을 받습니다.
/// 빌림은 겹쳐도 되고, 모두 돌려주면 그 파일의 길은 잊습니다.
/// </summary>
public static class FormatRoute
{
    private const int HeadBytes = 512;

    /// <summary>조각 번호(.001)를 뗀 온전한 경로마다 빌려 둔 길.</summary>
    private static readonly Dictionary<string, Route> Routes = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>빌린 길 하나. 돌려주면(Dispose) 그 파일을 하나 덜 빌린 것으로 칩니다.</summary>
    public sealed class Lease : IDisposable
    {
        private readonly string? _key;
        private bool _returned;

        internal Lease(string? key, bool rerouted, string? note)
        {
            _key = key;
            Rerouted = rerouted;
            Note = note;
        }

        /// <summary>내용이 이름과 달라, 내용에 맞는 이름으로 읽힙니다.</summary>
        public bool Rerouted { get; }

        /// <summary>머리를 읽지 못해 이름만 보고 정했을 때 그 까닭. 없으면 null.</summary>
        public string? Note { get; }

        public void Dispose()
        {
            if (_key == null || _returned)
            {
                return;
            }

            _returned = true;
            lock (Routes)
            {
                if (Routes.TryGetValue(_key, out Route? route) && --route.Leases == 0)
                {
                    Routes.Remove(_key);
                }
            }
        }
    }

    private sealed class Route
    {
        public ArchiveContent Content;

        /// <summary>내용에 맞는 확장자. 이름이 내용과 맞으면 null.</summary>
        public string? Extension;

        public string? Note;

        public int Leases;
    }

    /// <summary>파일의 머리를 읽어 길을 정하고 빌립니다. 이미 빌린 파일이면 그 길을 함께 씁니다.</summary>
    public static Lease Open(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return new Lease(null, false, null);
        }

        string key = Path.GetFullPath(Stem(path));
        lock (Routes)
        {
            if (Routes.TryGetValue(key, out Route? held))
            {
                held.Leases++;
                return new Lease(key, held.Extension != null, held.Note);
            }
        }

        Route route = Sniff(path);
        lock (Routes)
        {
            if (Routes.TryGetValue(key, out Route? raced))
            {
                route = raced;
            }
            else
            {
                Routes[key] = route;
            }

            route.Leases++;
            return new Lease(key, route.Extension != null, route.Note);
        }
    }

    /// <summary>
    /// 형식을 고를 이름. 빌린 길이 다른 형식을 가리키면 확장자를 그 형식의 것으로 바꾼 이름을
    /// (조각 번호는 그대로 두고), 아니면 받은 경로 그 자체를 돌려줍니다.
    /// </summary>
    public static string Routed(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return path;
        }

        string stem = Stem(path);
        string? alias = AliasOf(stem);
        return alias == null ? path : alias + path[stem.Length..];
    }

    /// <summary>조각 번호를 뗀 이름이 빌린 길에서 다른 형식으로 읽히면 그 이름, 아니면 null.</summary>
    public static string? AliasOf(string stem)
    {
        string? extension;
        lock (Routes)
        {
            extension = Routes.TryGetValue(Path.GetFullPath(stem), out Route? route) ? route.Extension : null;
        }

        return extension == null ? null : Rename(stem, extension);
    }

    /// <summary>
    /// 이름과 내용이 어떻게 어긋났는지 한 줄로 풀어 줍니다. <paramref name="ext"/> 는 이름을 바꿀 때 붙일 확장자입니다.
    /// 어긋나지 않았으면 둘 다 빈 문자열입니다.
    /// </summary>
    public static string Explain(string path, out string ext)
    {
        ext = string.Empty;
        using Lease lease = Open(path);
        string stem = Stem(path);
        Route? route;
        lock (Routes)
        {
            Routes.TryGetValue(Path.GetFullPath(stem), out route);
        }

        if (route?.Extension == null)
        {
            return string.Empty;
        }

        string named = Path.GetExtension(stem).ToLowerInvariant();
        // 바꾼 이름에서 확장자 앞까지를 뗀 나머지 — .tar 에 gzip 따위가 씌워져 있으면 .tar.gz 입니다.
        ext = Rename(stem, route.Extension)[Path.ChangeExtension(stem, null).Length..];
        return (named.Length == 0 ? "이름에 확장자가 없는데" : "확장자는 " + named + " 인데")
            + " 내용은 " + NameOf(route.Content) + " 입니다";
    }

    /// <summary>머리 바이트로 본 내용의 형식.</summary>
    public static ArchiveContent KindOf(byte[] head)
    {
        if (head.Length == 0)
        {
            return ArchiveContent.EmptyFile;
        }

        if (Starts(head, 0x50, 0x4B, 0x03, 0x04) || Starts(head, 0x50, 0x4B, 0x05, 0x06) || Starts(head, 0x50, 0x4B, 0x07, 0x08))
        {
            return ArchiveContent.Zip;
        }

        if (Starts(head, 0x52, 0x61, 0x72, 0x21, 0x1A, 0x07))
        {
            return ArchiveContent.Rar;
        }

        if (Starts(head, 0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C))
        {
            return ArchiveContent.SevenZip;
        }

        if (Starts(head, 0x41, 0x4C, 0x5A, 0x01))
        {
            return ArchiveContent.Alzip;
        }

        if (Starts(head, 0x45, 0x47, 0x47, 0x41))
        {
            return ArchiveContent.EggFormat;
        }

        if (Starts(head, 0x1F, 0x8B))
        {
            return ArchiveContent.Gzip;
        }

        if (Starts(head, 0x42, 0x5A, 0x68))
        {
            return ArchiveContent.Bzip2;
        }

        if (Starts(head, 0xFD, 0x37, 0x7A, 0x58, 0x5A, 0x00))
        {
            return ArchiveContent.Xz;
        }

        if (Starts(head, 0x28, 0xB5, 0x2F, 0xFD))
        {
            return ArchiveContent.Zstd;
        }

        // tar 는 257 자리에 "ustar" 가 있습니다.
        if (head.Length >= 262 && head[257] == 'u' && head[258] == 's' && head[259] == 't' && head[260] == 'a' && head[261] == 'r')
        {
            return ArchiveContent.Tar;
        }

        return ArchiveContent.Unknown;
    }

    private static Route Sniff(string path)
    {
        if (!File.Exists(path))
        {
            // 없는 파일은 이름대로 둡니다 — 읽는 쪽이 찾지 못했다고 스스로 말합니다.
            return new Route();
        }

        byte[] head = new byte[HeadBytes];
        try
        {
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            Array.Resize(ref head, file.ReadAtLeast(head, head.Length, throwOnEndOfStream: false));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new Route { Note = "파일 머리를 읽지 못해(다른 프로그램이 쓰고 있거나 권한이 없습니다) 이름만 보고 형식을 정했습니다" };
        }

        ArchiveContent content = KindOf(head);
        return new Route
        {
            Content = content,
            Extension = Fits(content, Path.GetExtension(Stem(path)).ToLowerInvariant()) ? null : CanonicalExtension(content),
        };
    }

    /// <summary>이름의 확장자가 내용의 형식을 읽는 곳으로 가는지.</summary>
    private static bool Fits(ArchiveContent content, string ext)
    {
        switch (content)
        {
            // ZIP 껍질을 쓰는 형식이 많으니, 다른 판독기가 가져가는 확장자일 때만 어긋났다고 봅니다.
            case ArchiveContent.Zip:
                return ext is not (".7z" or ".rar" or ".alz" or ".egg" or ".gz" or ".tgz" or ".bz2" or ".tbz2" or ".tbz"
                    or ".xz" or ".txz" or ".lzma" or ".tlz" or ".zst" or ".tzst" or ".tar");
            case ArchiveContent.SevenZip: return ext == ".7z";
            case ArchiveContent.Rar: return ext == ".rar" || IsNumbered(ext, 'r');
            case ArchiveContent.Alzip: return ext == ".alz" || IsNumbered(ext, 'a') || IsNumbered(ext, 'b');
            case ArchiveContent.EggFormat: return ext == ".egg";
            case ArchiveContent.Tar: return ext == ".tar";
            case ArchiveContent.Gzip: return ext is ".gz" or ".tgz";
            case ArchiveContent.Bzip2: return ext is ".bz2" or ".tbz2" or ".tbz";
            case ArchiveContent.Xz: return ext is ".xz" or ".txz";
            case ArchiveContent.Zstd: return ext is ".zst" or ".tzst";
            default: return true;
        }
    }

    private static string CanonicalExtension(ArchiveContent content) => content switch
    {
        ArchiveContent.Zip => ".zip",
        ArchiveContent.SevenZip => ".7z",
        ArchiveContent.Rar => ".rar",
        ArchiveContent.Alzip => ".alz",
        ArchiveContent.EggFormat => ".egg",
        ArchiveContent.Tar => ".tar",
        ArchiveContent.Gzip => ".gz",
        ArchiveContent.Bzip2 => ".bz2",
        ArchiveContent.Xz => ".xz",
        _ => ".zst",
    };

    private static string NameOf(ArchiveContent content) => content switch
    {
        ArchiveContent.Zip => "ZIP",
        ArchiveContent.SevenZip => "7Z",
        ArchiveContent.Rar => "RAR",
        ArchiveContent.Alzip => "ALZ",
        ArchiveContent.EggFormat => "EGG",
        ArchiveContent.Tar => "TAR",
        ArchiveContent.Gzip => "GZIP",
        ArchiveContent.Bzip2 => "BZIP2",
        ArchiveContent.Xz => "XZ",
        _ => "ZSTD",
    };

    /// <summary>내용에 맞는 확장자로 바꾼 이름. 한 흐름만 누르는 형식이 .tar 에 씌워져 있으면 뒤에 덧붙입니다.</summary>
    private static string Rename(string stem, string extension) =>
        extension is ".gz" or ".bz2" or ".xz" or ".zst" && Path.GetExtension(stem).Equals(".tar", StringComparison.OrdinalIgnoreCase)
            ? stem + extension
            : Path.ChangeExtension(stem, extension);

    /// <summary>.r00·.a01 처럼 글자 하나와 숫자 둘로 된 조각 확장자인지.</summary>
    private static bool IsNumbered(string ext, char letter) =>
        ext.Length == 4 && ext[1] == letter && char.IsAsciiDigit(ext[2]) && char.IsAsciiDigit(ext[3]);

    /// <summary>.001 같은 조각 번호를 뗀 이름.</summary>
    private static string Stem(string path) =>
        path.Length >= 5 && path[^4] == '.' && char.IsAsciiDigit(path[^3]) && char.IsAsciiDigit(path[^2]) && char.IsAsciiDigit(path[^1])
            ? path[..^4]
            : path;

    private static bool Starts(byte[] head, params byte[] magic) => head.AsSpan().StartsWith(magic);
}
