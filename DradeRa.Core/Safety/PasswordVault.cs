using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace DradeRa.Core.Safety;

/// <summary>
/// 사용자가 기억해 둔 압축 암호들을 CryptProtectData(DPAPI) + 고정 엔트로피로 현재 사용자에게만 묶어 저장한다.
/// 메모리 모드에서는 파일을 쓰지 않고 프로세스 안에만 둔다.
/// </summary>
public static class PasswordVault
{
    // CRYPTPROTECT_UI_FORBIDDEN=1 — 사용자에게 어떤 창도 띄우지 않는다.
    private const int CRYPTPROTECT_UI_FORBIDDEN = 0x1;

    /// <summary>
    /// Load, Save and Forget treat this value as the in-process list rather than a file; the match
    /// is ordinal, so case must be exact.
    /// </summary>
    public const string MemoryPath = ":memory:";

    /// <summary>
    /// SetLastError is needed so that GetLastWin32Error below reports the DPAPI failure code in the
    /// Win32Exception.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = nameof(CryptProtectData), CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptProtectData(ref DATA_BLOB pDataIn, string? szDataDescr,
        ref DATA_BLOB pOptionalEntropy, nint pvReserved, nint pPromptStruct, int dwFlags, ref DATA_BLOB pDataOut);

    [DllImport("crypt32.dll", EntryPoint = nameof(CryptUnprotectData), CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptUnprotectData(ref DATA_BLOB pDataIn, nint ppszDataDescr,
        ref DATA_BLOB pOptionalEntropy, nint pvReserved, nint pPromptStruct, int dwFlags, ref DATA_BLOB pDataOut);

    [DllImport("kernel32.dll")] private static extern nint LocalFree(nint h);

    /// <summary>
    /// Changing these bytes makes every existing vault file fail to decrypt, and Load then quietly
    /// returns an empty list.
    /// </summary>
    private static readonly byte[] Entropy = System.Text.Encoding.UTF8.GetBytes("DradeRa.PasswordVault.v1");

    /// <summary>
    /// Field order and sizes mirror the native DATA_BLOB, a length followed by a pointer;
    /// reordering them breaks both calls.
    /// </summary>
    private struct DATA_BLOB
    {
        public int cbData;
        public nint pbData;
    }

    /// <summary>
    /// No machine-scope flag is passed, so the output is bound to the current Windows user and
    /// another account cannot unprotect it.
    /// </summary>
    public static byte[] Protect(byte[] plain)
    {
        var inb = new DATA_BLOB { cbData = plain.Length, pbData = Marshal.AllocHGlobal(plain.Length) };
        Marshal.Copy(plain, 0, inb.pbData, plain.Length);
        var ent = new DATA_BLOB { cbData = Entropy.Length, pbData = Marshal.AllocHGlobal(Entropy.Length) };
        Marshal.Copy(Entropy, 0, ent.pbData, Entropy.Length);
        var outb = new DATA_BLOB();
        try
        {
            if (!CryptProtectData(ref inb, null, ref ent, nint.Zero, nint.Zero, CRYPTPROTECT_UI_FORBIDDEN, ref outb))
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            var r = new byte[outb.cbData];
            Marshal.Copy(outb.pbData, r, 0, outb.cbData);
            return r;
        }
        finally
        {
            ZeroAndFree(inb); ZeroAndFree(ent);
            // DPAPI allocates pbDataOut, so it is released with LocalFree rather than FreeHGlobal;
            // it stays zero when the call fails.
            if (outb.pbData != nint.Zero) LocalFree(outb.pbData);
        }
    }

    public static byte[] Unprotect(byte[] cipher)
    {
        var inb = new DATA_BLOB { cbData = cipher.Length, pbData = Marshal.AllocHGlobal(cipher.Length) };
        Marshal.Copy(cipher, 0, inb.pbData, cipher.Length);
        var ent = new DATA_BLOB { cbData = Entropy.Length, pbData = Marshal.AllocHGlobal(Entropy.Length) };
        Marshal.Copy(Entropy, 0, ent.pbData, Entropy.Length);
        var outb = new DATA_BLOB();
        try
        {
            if (!CryptUnprotectData(ref inb, nint.Zero, ref ent, nint.Zero, nint.Zero, CRYPTPROTECT_UI_FORBIDDEN, ref outb))
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            // The returned plaintext is a managed copy, and the caller is left to clear it, as
            // Load does.
            var r = new byte[outb.cbData];
            Marshal.Copy(outb.pbData, r, 0, outb.cbData);
            return r;
        }
        finally
        {
            ZeroAndFree(inb); ZeroAndFree(ent);
            if (outb.pbData != nint.Zero) LocalFree(outb.pbData);
        }
    }

    /// <summary>HGLOBAL 블록을 0으로 덮은 다음 FreeHGlobal 한다. 평문이 네이티브 메모리에 남지 않게 한다.</summary>
    private static void ZeroAndFree(DATA_BLOB blob)
    {
        if (blob.pbData != nint.Zero && blob.cbData > 0)
            Marshal.Copy(new byte[blob.cbData], 0, blob.pbData, blob.cbData);
        if (blob.pbData != nint.Zero) Marshal.FreeHGlobal(blob.pbData);
    }

    /// <summary>기본 경로: 메모리 모드면 MemoryPath, 아니면 DRADERA_VAULT 환경변수, 없으면 LocalAppData\DradeRa\vault.bin.</summary>
    public static string DefaultPath()
    {
        // Memory mode takes priority, so DRADERA_VAULT is ignored while memory mode is on.
        if (MemoryOnly) return MemoryPath;
        var env = Environment.GetEnvironmentVariable("DRADERA_VAULT");
        if (!string.IsNullOrEmpty(env)) return env;
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DradeRa", "vault.bin");
    }

    /// <summary>
    /// 보관함을 읽는다. 파일이 없거나 머리말이 "LZV1" 이 아니거나 풀 수 없으면 빈 목록을 돌려준다.
    /// </summary>
    public static IReadOnlyList<string> Load(string path)
    {
        if (string.Equals(path, MemoryPath, StringComparison.Ordinal))
        {
            // This returns a copy, so callers never touch the shared list outside the lock.
            lock (MemoryGate) return _memory is null ? Array.Empty<string>() : _memory.ToArray();
        }
        try
        {
            if (!File.Exists(path)) return Array.Empty<string>();
            // Any failure here, including a vault written by another user, falls to the catch and
            // reads as empty.
            var plain = Unprotect(File.ReadAllBytes(path));
            var txt = System.Text.Encoding.UTF8.GetString(plain);
            Array.Clear(plain, 0, plain.Length);
            var parts = txt.Split('\n');
            if (parts.Length == 0 || parts[0] != "LZV1") return Array.Empty<string>();
            var list = new List<string>();
            for (int i = 1; i < parts.Length; i++)
                if (parts[i].Length > 0) list.Add(parts[i]);
            return list;
        }
        catch { return Array.Empty<string>(); } // 손상되었거나 풀 수 없으면 빈 목록
    }

    /// <summary>암호 목록을 암호화해 .part 파일에 쓴 뒤 제자리로 옮긴다.</summary>
    public static void Save(string path, IReadOnlyList<string> passwords)
    {
        // 메모리 모드: 파일 대신 프로세스 안의 목록을 바꾼다.
        if (string.Equals(path, MemoryPath, StringComparison.Ordinal))
        {
            // Outside memory mode, a save to MemoryPath changes nothing; the passed list is copied
            // rather than kept.
            lock (MemoryGate) { if (_memory is not null) _memory = new List<string>(passwords); }
            return;
        }
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        var plain = System.Text.Encoding.UTF8.GetBytes("LZV1\n" + string.Join("\n", passwords));
        var cipher = Protect(plain);
        Array.Clear(plain, 0, plain.Length);
        // The bytes go to a .part file that is then moved over the target, so an interrupted write
        // leaves the previous vault in place.
        var tmp = path + ".part";
        File.WriteAllBytes(tmp, cipher);
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>
    /// 암호를 목록 맨 앞에 기억한다. 이미 있으면 앞으로 옮기고, 최대 max 개만 남긴다.
    /// 비었거나 줄바꿈이 든 암호는 기억하지 않는다.
    /// </summary>
    public static IReadOnlyList<string> Remember(string path, string password, int max = 20)
    {
        if (string.IsNullOrEmpty(password)) return Load(path);
        // Entries are newline-separated on disk, so such a password would split into several
        // entries on the next Load.
        if (password.Contains('\n') || password.Contains('\r')) return Load(path);
        // Because an unreadable vault loads as empty, remembering into one rewrites it with only
        // this password.
        var list = Load(path).ToList();
        // An existing match moves to the front instead of being duplicated; the comparison is
        // ordinal and case-sensitive.
        list.Remove(password);
        list.Insert(0, password);
        // With max 20, twenty stored entries plus one new one make 21, and RemoveRange(20, 1)
        // drops the oldest. A max of 0 empties the list, and a negative max throws.
        if (list.Count > max) list.RemoveRange(max, list.Count - max);
        Save(path, list);
        return list;
    }

    public static void Forget(string path)
    {
        if (string.Equals(path, MemoryPath, StringComparison.Ordinal))
        {
            // This clears the list but stays in memory mode.
            lock (MemoryGate) { _memory?.Clear(); }
            return;
        }
        // Delete failures are swallowed, so the file may still exist afterwards.
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    /// <summary>
    /// 메모리 모드인지 여부. 메모리 모드에서는 보관함이 파일에 쓰이지 않는다.
    /// </summary>
    public static bool MemoryOnly
    {
        // A non-null _memory is the only memory-mode flag.
        get { lock (MemoryGate) return _memory is not null; }
    }

    /// <summary>메모리 모드로 바꾼다. 이미 메모리 모드면 목록을 그대로 둔다.</summary>
    public static void UseMemoryOnly()
        { lock (MemoryGate) { _memory ??= new List<string>(); } }

    private static List<string>? _memory;
    private static readonly object MemoryGate = new();

    /// <summary>시험용: 메모리 모드를 끈다.</summary>
    internal static void LeaveMemoryOnlyForTests() { lock (MemoryGate) _memory = null; }
}
