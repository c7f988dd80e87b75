using System;
using System.IO;

namespace DradeRa.Core.Formats;

/// <summary>
/// 해체기(codec)가 앞에서부터 읽어 들이는 입력.
///
/// 통째로 읽은 배열 대신 창(기본 4MB) 하나만큼을 들고, 해체기가 더 필요로 하면 남은 바이트를 앞으로 옮긴 뒤 파일에서 이어 채웁니다.
/// 이미 메모리에 있는 배열은 그대로 감싸 한 번에 내줍니다.
/// </summary>
public sealed class PackedSource : IDisposable
{
    /// <summary>
    /// The window is re-filled on demand from the file, so decoded input never has to fit in memory
    /// at once.
    /// </summary>
    public const int DefaultWindow = 4 * 1024 * 1024;

    private Stream? _file;
    private long _base;
    private bool _eof;
    private readonly int _window;

    public byte[] Buffer { get; private set; }

    public string? Path { get; private set; }

    /// <summary>
    /// Length stays -1 for a stream that cannot seek, because its size is never asked for.
    /// </summary>
    public long Length { get; private set; } = -1;

    private PackedSource(byte[] whole)
    {
        Buffer = whole;
        _eof = true;
        _window = whole.Length;
        Length = whole.Length;
    }

    private PackedSource(Stream file, int window)
    {
        _file = file;
        // A window below 16 bytes is raised to 16, so a tiny configured value still gives a usable
        // window.
        _window = Math.Max(16, window);
        Buffer = Array.Empty<byte>();
        if (file.CanSeek)
        {
            Length = file.Length;
        }

        // Buffer starts empty, so asking for one byte at 0 always loads the first window.
        Need(0, 1);
    }

    /// <summary>
    /// 이미 메모리에 있는 배열을 그대로 감쌉니다.
    /// </summary>
    public static PackedSource FromArray(byte[] data)
    {
        return new PackedSource(data ?? throw new ArgumentNullException(nameof(data)));
    }

    public static PackedSource OpenFile(string path)
    {
        int window = DefaultWindow;
        string? env = Environment.GetEnvironmentVariable("DRADERA_WINDOW_BYTES");
        // Only a positive whole number overrides the default; anything else leaves 4MB.
        if (!string.IsNullOrEmpty(env) && int.TryParse(env, out int parsed) && parsed > 0)
        {
            window = parsed;
        }

        return new PackedSource(Io.ArchiveBytes.OpenRead(path), window) { Path = path };
    }

    public static PackedSource FromStream(Stream stream)
    {
        return new PackedSource(stream ?? throw new ArgumentNullException(nameof(stream)), DefaultWindow);
    }

    /// <summary>로컬 위치 + 이 번호 = 전체 흐름에서의 번호.</summary>
    public long Offset(int pos)
    {
        return _base + pos;
    }

    /// <summary>
    /// 최소 <paramref name="need"/> 바이트가 머리에 있게 표본을 채웁니다.
    /// 반환하는 위치(pos)는 건너뛴 만큼 앞으로 간 값입니다 — <c>pos = Need(pos, n)</c> 으로 받으세요.
    /// 흐름이 끝나면 남은 만큼만 들고 있으니, 부른 쪽이 버퍼 길이를 다시 확인해야 합니다.
    /// </summary>
    public int Need(int pos, int need)
    {
        // The sum is taken in long so a position near int.MaxValue plus need cannot wrap and look
        // satisfied.
        if (_eof || pos + (long)need <= Buffer.Length)
        {
            return pos;
        }

        if (pos > Buffer.Length)
        {
            // 위치가 버퍼 끝을 넘었으니 그만큼 건너뛴 뒤 다시 채웁니다.
            int moved = Skip(Buffer.Length, pos - Buffer.Length);
            // If the skip runs past the end, Buffer.Length is returned so the caller sees no bytes
            // left.
            return moved >= 0 ? Need(moved, need) : Buffer.Length;
        }

        int have = Buffer.Length - pos;
        // The new buffer is at least one window, at least need and at least the bytes kept; e.g.
        // window 4MB, 10 kept and need 20 gives 4MB.
        int size = Math.Max(Math.Max(_window, need), have);
        byte[] into = Buffer.Length >= size ? Buffer : new byte[size];
        if (have > 0)
        {
            System.Buffer.BlockCopy(Buffer, pos, into, 0, have);
        }

        // Local index 0 now stands for the old pos, so Offset(local) still gives the position in
        // the whole stream.
        _base += pos;
        Fill(into, have);
        // The kept bytes were moved to index 0, so the caller's position becomes 0.
        return 0;
    }

    /// <summary>
    /// 이 번호에서 띈 번호. 흐름의 끝보다 멀면 -1.
    /// 파일에서는 자리만 옮깁니다 — 자리를 옮길 수 없는 흐름은 표본을 다시 채우면서 실제로 지나갑니다.
    /// </summary>
    public int Skip(int pos, long count)
    {
        if (count < 0)
        {
            return -1;
        }

        long target = pos + count;
        if (target <= Buffer.Length)
        {
            return (int)target;
        }

        if (_eof || _file == null)
        {
            return -1;
        }

        long at = _base + target;
        if (!_file.CanSeek)
        {
            // A stream that cannot seek is read through window by window; left counts the bytes
            // still to pass beyond the current buffer.
            long left = target - Buffer.Length;
            int at2 = Need(Buffer.Length, 1);
            while (left > 0)
            {
                int room = Buffer.Length - at2;
                if (room <= 0)
                {
                    // An empty buffer here means the stream ended before the target.
                    return -1;
                }

                int move = (int)Math.Min(left, room);
                at2 += move;
                left -= move;
                if (left > 0)
                {
                    // The refill happens only while bytes remain to pass, so the result points
                    // into the current buffer and may equal its length.
                    at2 = Need(at2, 1);
                }
            }

            return at2;
        }

        // A target exactly at the file length is allowed and yields an empty buffer at the end.
        if (at > _file.Length)
        {
            return -1;
        }

        _file.Position = at;
        _base = at;
        // After seeking, the buffer holds bytes from the target onward, so the position returned
        // is 0.
        Fill(Buffer.Length >= _window ? Buffer : new byte[_window], 0);
        return 0;
    }

    private void Fill(byte[] into, int have)
    {
        int filled = have;
        while (filled < into.Length)
        {
            int read = _file!.Read(into, filled, into.Length - filled);
            if (read <= 0)
            {
                _eof = true;
                break;
            }

            filled += read;
        }

        // A short read trims the array so Buffer.Length is always the count of valid bytes, which
        // callers use as the end.
        if (filled < into.Length)
        {
            byte[] trimmed = new byte[filled];
            System.Buffer.BlockCopy(into, 0, trimmed, 0, filled);
            into = trimmed;
        }

        Buffer = into;
    }

    public void Dispose()
    {
        _file?.Dispose();
        _file = null;
    }
}
