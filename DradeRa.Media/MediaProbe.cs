using System.Text;

namespace DradeRa.Media;

/// <summary>
/// 미디어 한 트랙의 생김새.
/// </summary>
public sealed class MediaTrack
{
    /// <summary>영상·오디오·자막 등 종류 이름</summary>
    public string Kind { get; set; } = string.Empty;

    /// <summary>코덱 4글자 (avc1·mp4a 등). 모르면 빔니다.</summary>
    public string Codec { get; set; } = string.Empty;

    /// <summary>영상 픽셀 크기 (영상 트랙만)</summary>
    public int Width { get; set; }

    public int Height { get; set; }

    /// <summary>오디오 채널 수 (오디오 트랙만)</summary>
    public int Channels { get; set; }

    /// <summary>오디오 초당 표본 (Hz)</summary>
    public int SampleRate { get; set; }
}

/// <summary>
/// 미디어 파일을 읽어 본 결과.
/// </summary>
public sealed class MediaFacts
{
    /// <summary>상자(컨테이너) 이름 — MP4·MOV·WAV·AVI·MKV·FLAC·MP3·OGG</summary>
    public string Container { get; set; } = string.Empty;

    /// <summary>재생 시간 (초). 잴 수 없으면 0.</summary>
    public double Seconds { get; set; }

    /// <summary>파일 크기 (바이트)</summary>
    public long Bytes { get; set; }

    /// <summary>든 트랙들</summary>
    public List<MediaTrack> Tracks { get; set; } = new();

    /// <summary>없는 것·유의할 것을 사람 말로</summary>
    public string Note { get; set; } = string.Empty;
}

/// <summary>
/// 미디어 파일의 머리만 읽어 본디다(MP4 상자, WAV 자리, FLAC 머리, MP3 첫 마디).
/// 코덱을 해독하지도 길이를 다시 셈하지도 않습니다 — 상자에 적힌 그대로.
/// 영상 프레임을 풀어야 하는 일은 우리가 안 합니다.
/// </summary>
public static class MediaProbe
{
    /// <summary>알려진 미디어 확장자</summary>
    public static readonly string[] Extensions =
    {
        ".mp4", ".m4v", ".m4a", ".mov", ".mkv", ".webm", ".avi", ".mp3", ".wav", ".flac", ".ogg",
    };

    /// <summary>확장자로 미디어인지 갈음니다</summary>
    public static bool IsSupported(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }

        var ext = Path.GetExtension(path).ToLowerInvariant();
        foreach (var extension in Extensions)
        {
            if (extension == ext)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>파일을 본다. 앞 머리(상자 셈·정점까지)만 읽습니다.</summary>
    public static MediaFacts Read(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            throw new ArgumentNullException(nameof(path));
        }

        if (!File.Exists(path))
        {
            throw new FileNotFoundException("미디어 파일이 없습니다", path);
        }

        byte[] data;
        long length;
        using (var stream = File.OpenRead(path))
        {
            length = stream.Length;

            // 보는 데 드는 머리만 읽습니다 — 상자 셈·정점은 보통 앞이나 맨 뒤
            var head = (int)Math.Min(length, 4 * 1024 * 1024);
            data = new byte[head];
            var got = 0;
            while (got < head)
            {
                var n = stream.Read(data, got, head - got);
                if (n <= 0)
                {
                    break;
                }

                got += n;
            }
        }

        var facts = new MediaFacts { Bytes = length };

        // MP4 · M4A · MOV — "ftyp" 상자로 갈음니다 (오프셋 4)
        if (TryIsoBmff(data, facts))
        {
            return facts;
        }

        // WAV · AVI — "RIFF" 머리
        if (TryRiff(data, facts))
        {
            return facts;
        }

        // MKV · WebM — EBML 머리 (자세히는 아직 못 읽습니다 — 말로 알림니다)
        if (TryMatroska(data, facts))
        {
            return facts;
        }

        // FLAC — "fLaC" 마크
        if (TryFlac(data, facts))
        {
            return facts;
        }

        // MP3 — ID3 머리나 첫 마디
        if (TryMp3(data, facts))
        {
            return facts;
        }

        // Ogg — "OggS" 머리 (형식 이름만 봅니다)
        if (TryOgg(data, facts))
        {
            return facts;
        }

        throw new InvalidDataException("아는 미디어 파일 형식이 아닙니다");
    }

    // === MP4·MOV ===

    private static bool TryIsoBmff(byte[] d, MediaFacts f)
    {
        if (d.Length < 12 || d[4] != 'f' || d[5] != 't' || d[6] != 'y' || d[7] != 'p')
        {
            return false;
        }

        // 메이저 브랜드 4글자 — "qt  " 면 MOV 계통
        var major = Encoding.ASCII.GetString(d, 8, 4).Trim();
        f.Container = major.StartsWith("qt", StringComparison.Ordinal) ? "MOV" : "MP4";

        // moov > mvhd — 시간 마디·길이
        var moov = FindChild(d, 0, d.Length, "moov");
        if (moov is null)
        {
            f.Note = "길이 정보가 파일 뒤쪽에 있어 읽지 못했습니다";
            return true;
        }

        var mvhd = FindChild(d, moov.Value.Start, moov.Value.End, "mvhd");
        if (mvhd is not null)
        {
            var p = mvhd.Value.Start;
            var version = d[p];
            p += 4; // version(1)+flags(3)

            if (version == 1)
            {
                p += 16; // 생성·변경 시각(8+8)
                var timeScale = ReadU32(d, p);
                var duration = ReadU64(d, p + 4);
                if (timeScale > 0)
                {
                    f.Seconds = duration / (double)timeScale;
                }
            }
            else
            {
                p += 8; // 생성·변경 시각(4+4)
                var timeScale = ReadU32(d, p);
                var duration = ReadU32(d, p + 4);
                if (timeScale > 0)
                {
                    f.Seconds = duration / (double)timeScale;
                }
            }
        }

        // 트랙들 (trak)
        var searchFrom = moov.Value.Start;
        while (true)
        {
            var trak = FindChild(d, searchFrom, moov.Value.End, "trak");
            if (trak is null)
            {
                break;
            }

            searchFrom = trak.Value.End;
            var track = new MediaTrack();

            // 종류는 mdia > hdlr, 코덱은 mdia > minf > stbl > stsd 안 첫 항목
            // ("sample entry" 상자 이름이 곧 코덱)
            var mdia = FindChild(d, trak.Value.Start, trak.Value.End, "mdia");
            if (mdia is not null)
            {
                var hdlr = FindChild(d, mdia.Value.Start, mdia.Value.End, "hdlr");
                if (hdlr is not null && hdlr.Value.Start + 12 <= d.Length)
                {
                    var handler = Encoding.ASCII.GetString(d, hdlr.Value.Start + 8, 4);
                    track.Kind = handler == "vide" ? "영상" :
                        handler == "soun" ? "오디오" :
                        handler == "sbtl" || handler == "text" || handler == "subt" ? "자막" : handler.Trim();
                }

                var minf = FindChild(d, mdia.Value.Start, mdia.Value.End, "minf");
                if (minf is not null)
                {
                    var stbl = FindChild(d, minf.Value.Start, minf.Value.End, "stbl");
                    if (stbl is not null)
                    {
                        var stsd = FindChild(d, stbl.Value.Start, stbl.Value.End, "stsd");
                        if (stsd is not null && stsd.Value.Start + 16 <= d.Length)
                        {
                            // stsd: 버전·개수(8바이트) 다음이 첫 항목 — 항목 머리에 곧 코덱
                            var entry = stsd.Value.Start + 8;
                            if (entry + 8 <= d.Length)
                            {
                                track.Codec = Encoding.ASCII.GetString(d, entry + 4, 4).Trim();
                            }
                        }
                    }
                }
            }

            // 픽셀 크기 — tkhd 끝의 16.16 고정 소수 (정점)
            var tkhd = FindChild(d, trak.Value.Start, trak.Value.End, "tkhd");
            if (tkhd is not null && tkhd.Value.End - 8 >= 0 && tkhd.Value.End <= d.Length)
            {
                track.Width = (int)(ReadU32(d, tkhd.Value.End - 8) >> 16);
                track.Height = (int)(ReadU32(d, tkhd.Value.End - 4) >> 16);
            }

            if (track.Kind.Length > 0 || track.Codec.Length > 0)
            {
                f.Tracks.Add(track);
            }
        }

        return true;
    }

    /// <summary>구간(start..end) 안의 "이름" 상자 (시작, 끝) — 머리(8바이트) 뒤</summary>
    private static (int Start, int End)? FindChild(byte[] d, int from, int to, string name)
    {
        var want = Encoding.ASCII.GetBytes(name);
        var p = Math.Max(0, from);
        var limit = Math.Min(to, d.Length);
        while (p + 8 <= limit)
        {
            long size = ReadU32(d, p);
            var bodyStart = p + 8;
            if (size == 0)
            {
                size = limit - p; // 맨 끝까지
            }
            else if (size == 1)
            {
                // 64비트 크기
                if (p + 16 > limit)
                {
                    return null;
                }

                size = (long)ReadU64(d, p + 8);
                bodyStart = p + 16;
            }

            if (size < 8 || p + size > limit)
            {
                return null;
            }

            var same = d[p + 4] == want[0] && d[p + 5] == want[1] && d[p + 6] == want[2] && d[p + 7] == want[3];
            if (same)
            {
                return (bodyStart, (int)(p + size));
            }

            p = (int)(p + size);
        }

        return null;
    }

    // === WAV · AVI ===

    private static bool TryRiff(byte[] d, MediaFacts f)
    {
        if (d.Length < 12 || d[0] != 'R' || d[1] != 'I' || d[2] != 'F' || d[3] != 'F')
        {
            return false;
        }

        var form = Encoding.ASCII.GetString(d, 8, 4);
        if (form == "AVI ")
        {
            f.Container = "AVI";

            var avih = IndexOfAscii(d, "avih", 0);
            if (avih >= 0 && avih + 8 + 40 <= d.Length)
            {
                var p = avih + 8;
                var microSec = ReadU32Le(d, p); // 프레임 당 마이크로초
                var totalFrames = ReadU32Le(d, p + 16);
                if (microSec > 0)
                {
                    f.Seconds = totalFrames * (microSec / 1_000_000.0);
                }

                // 픽셀 크기는 avih 안 40바이트 머리의 끝줄
                var width = (int)ReadU32Le(d, p + 32);
                var height = (int)ReadU32Le(d, p + 36);
                f.Tracks.Add(new MediaTrack { Kind = "영상", Width = width, Height = height });
            }

            return true;
        }

        if (form == "WAVE")
        {
            f.Container = "WAV";

            // fmt — 오디오 꼴. 채널(2)·표본율(4)·초당 바이트(4, Byterate).
            var fmt = IndexOfAscii(d, "fmt ", 0);
            if (fmt >= 0 && fmt + 8 + 16 <= d.Length)
            {
                var p = fmt + 8;
                var channels = d[p + 2] | (d[p + 3] << 8);
                var sampleRate = ReadU32Le(d, p + 4);
                var byteRate = ReadU32Le(d, p + 8);
                f.Tracks.Add(new MediaTrack { Kind = "오디오", Codec = "PCM", Channels = channels, SampleRate = (int)sampleRate });

                // 자료 크기 → 길이 (초당 바이트 나누기)
                var data = IndexOfAscii(d, "data", 0);
                if (data >= 0 && data + 8 <= d.Length && byteRate > 0)
                {
                    var size = ReadU32Le(d, data + 4);
                    f.Seconds = size / (double)byteRate;
                }
            }

            return true;
        }

        return false;
    }

    // === MKV · WebM ===

    private static bool TryMatroska(byte[] d, MediaFacts f)
    {
        // EBML 머리: 0x1A45DFA3
        if (d.Length < 4 || d[0] != 0x1A || d[1] != 0x45 || d[2] != 0xDF || d[3] != 0xA3)
        {
            return false;
        }

        // DocType 자리를 찾아 WebM/Matroska 를 가름니다(부러지면 Matroska)
        f.Container = IndexOfAscii(d, "webm", 0) >= 0 ? "WebM" : "MKV";
        f.Note = "MKV 는 파일 형식 이름만 봅니다 (길이·스트림은 아직 못 읽습니다)";
        return true;
    }

    // === Ogg ===

    private static bool TryOgg(byte[] d, MediaFacts f)
    {
        if (d.Length < 4 || d[0] != 'O' || d[1] != 'g' || d[2] != 'g' || d[3] != 'S')
        {
            return false;
        }

        f.Container = "OGG";
        f.Note = "OGG 는 파일 형식 이름만 봅니다 (길이·스트림은 아직 못 읽습니다)";
        return true;
    }

    // === FLAC ===

    private static bool TryFlac(byte[] d, MediaFacts f)
    {
        if (d.Length < 42 || d[0] != 'f' || d[1] != 'L' || d[2] != 'a' || d[3] != 'C')
        {
            return false;
        }

        f.Container = "FLAC";

        // STREAMINFO 머리블록(4바이트 머리 다음 34바이트)을 찾습니다. 보통 첫 블록.
        var p = 8;
        if (p + 18 <= d.Length)
        {
            // 표본율(20비트)·채널(3비트+1)·총 표본 수(36비트) — 표준산식 간格대로
            var sampleRate = (d[p + 10] << 12) | (d[p + 11] << 4) | (d[p + 12] >> 4);
            var channels = ((d[p + 12] >> 1) & 0x07) + 1;
            long total = ((long)(d[p + 13] & 0x0F) << 32) | ((long)d[p + 14] << 24) | ((long)d[p + 15] << 16) | ((long)d[p + 16] << 8) | d[p + 17];
            if (sampleRate > 0)
            {
                f.Seconds = total / (double)sampleRate;
            }

            f.Tracks.Add(new MediaTrack { Kind = "오디오", Codec = "FLAC", Channels = channels, SampleRate = sampleRate });
        }

        return true;
    }

    // === MP3 ===

    private static readonly int[] BitratesV1L3 = { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 0 };
    private static readonly int[] RatesV1 = { 44100, 48000, 32000, 0 };

    private static bool TryMp3(byte[] d, MediaFacts f)
    {
        // 머리 ID3v2 를 건뜁니다: "ID3" + 버전2 + 덧붙이 머리(1) + 크기(4 syncsafe)
        var start = 0;
        if (d.Length > 10 && d[0] == 'I' && d[1] == 'D' && d[2] == '3')
        {
            // syncsafe 크기: 7비트씩
            var size = (d[6] & 0x7F) << 21 | (d[7] & 0x7F) << 14 | (d[8] & 0x7F) << 7 | (d[9] & 0x7F);
            start = 10 + size;
        }

        // 첫 프레임 싱크 칸 (11비트 1)을 찾습니다. 과도 머리를 건너 닿기도 함니다.
        for (var p = start; p + 4 <= d.Length && p < start + 64 * 1024; p++)
        {
            if (d[p] != 0xFF || (d[p + 1] & 0xE0) != 0xE0)
            {
                continue;
            }

            var version = (d[p + 1] >> 3) & 0x03;
            var layer = (d[p + 1] >> 1) & 0x03;
            if (version != 3 || layer != 1)
            {
                continue; // MPEG-1 Layer III 만 칧
            }

            var bitrateIndex = (d[p + 2] >> 4) & 0x0F;
            var rateIndex = (d[p + 2] >> 2) & 0x03;
            var bitrate = BitratesV1L3[bitrateIndex];
            var rate = RatesV1[rateIndex];
            if (bitrate == 0 || rate == 0)
            {
                continue;
            }

            var mode = (d[p + 3] >> 6) & 0x03;
            f.Container = "MP3";
            f.Tracks.Add(new MediaTrack { Kind = "오디오", Codec = "MP3", Channels = mode == 0x3 ? 1 : 2, SampleRate = rate });

            // 킬로비트/초로 크기를 나누어 어림 길이 (고정 비트율일 때 딱 맞음)
            var bytes = f.Bytes - start;
            f.Seconds = bytes * 8.0 / (bitrate * 1000.0);
            f.Note = "길이는 고정 비트율로 셈한 어림값입니다";
            return true;
        }

        return false;
    }

    // === 읽기 도우미 ===

    private static int IndexOfAscii(byte[] d, string want, int from)
    {
        var w = Encoding.ASCII.GetBytes(want);
        for (var i = Math.Max(0, from); i + w.Length <= d.Length; i++)
        {
            var ok = 0;
            while (ok < w.Length && d[i + ok] == w[ok])
            {
                ok++;
            }

            if (ok == w.Length)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>높은 자리가 앞 (빅 엔디언)</summary>
    private static uint ReadU32(byte[] d, int at)
    {
        if (at + 4 > d.Length)
        {
            return 0;
        }

        return (uint)((d[at] << 24) | (d[at + 1] << 16) | (d[at + 2] << 8) | d[at + 3]);
    }

    private static ulong ReadU64(byte[] d, int at)
    {
        if (at + 8 > d.Length)
        {
            return 0;
        }

        return ((ulong)ReadU32(d, at) << 32) | ReadU32(d, at + 4);
    }

    /// <summary>낮은 자리가 앞 (리틀 엔디언)</summary>
    private static uint ReadU32Le(byte[] d, int at)
    {
        if (at + 4 > d.Length)
        {
            return 0;
        }

        return (uint)(d[at] | (d[at + 1] << 8) | (d[at + 2] << 16) | (d[at + 3] << 24));
    }

    /// <summary>
    /// 입력 경로(파일·폴더)를 미디어 파일 목록으로 모음니다 — <see cref="ImageOps.CollectImages"/> 와 같은 꼴.
    /// </summary>
    public static List<string> CollectMedia(IEnumerable<string>? inputs)
    {
        var result = new List<string>();
        if (inputs is null)
        {
            return result;
        }

        foreach (var input in inputs)
        {
            if (File.Exists(input))
            {
                if (IsSupported(input))
                {
                    result.Add(input);
                }
            }
            else if (Directory.Exists(input))
            {
                foreach (var file in Directory.GetFiles(input, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 }))
                {
                    if (IsSupported(file))
                    {
                        result.Add(file);
                    }
                }
            }
        }

        return result;
    }
}
