using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using DradeRa.Core.Formats;
using DradeRa.Core.Ops;
using DradeRa.Core.Text;

namespace DradeRa.Ui;

/// <summary>
/// Plain Korean words for the things the engine speaks of in ids.
///
/// The engine keeps a code page as a number and a block method as
/// 12, 95 or 99.  This names what the number is.
/// </summary>
public static class Labels
{
    /// <summary>The last-resort words for an error that is neither known nor in our own tongue.</summary>
    public const string UnknownProblem = "알 수 없는 문제로 끝내지 못했습니다";

    /// <summary>The last-resort words for a failure that carries no message at all.</summary>
    public const string NoReason = "까닭을 알 수 없습니다";

    /// <summary>A stream the byte level has broken.  Kept as one word so several entries can say it once together.</summary>
    private const string Damaged = "내용이 손상됐습니다";

    public static string CodePageName(int codePage)
    {
        switch (codePage)
        {
            case 65001:
                return "유니코드(UTF-8)";
            case 949:
                return "한국어(CP949)";
            case 932:
                return "일본어(CP932)";
            case 936:
                return "중국어 간체(CP936)";
            case 950:
                return "중국어 번체(CP950)";
            case 1252:
                return "서유럽(CP1252)";
            case 437:
                return "도스(CP437)";
            default:
                return "코드페이지 " + codePage.ToString(CultureInfo.InvariantCulture);
        }
    }

    public static string DetectionSourceName(CodePageSource source)
    {
        switch (source)
        {
            case CodePageSource.ArchiveDeclared:
                return "압축파일이 밝힘";
            case CodePageSource.AllAscii:
                return "전부 영문";
            case CodePageSource.UnicodeFile:
                return "유니코드로 읽힘";
            case CodePageSource.Guessed:
                return "자동 판정";
            case CodePageSource.Default:
                return "기본값";
            case CodePageSource.UserChosen:
                return "직접 지정";
            default:
                return "알 수 없음";
        }
    }

    public static string MethodName(ushort method)
    {
        switch (method)
        {
            case 0:
                return "저장";
            case 8:
                return "디플레이트";
            case 9:
                return "디플64";
            case 12:
                return "BZIP2";
            case 14:
                return "LZMA";
            case 93:
                return "ZSTD";
            case 95:
                return "XZ";
            case 98:
                return "PPMd";
            case 99:
                return "AES";
            default:
                return "방식 " + method.ToString(CultureInfo.InvariantCulture);
        }
    }

    public static string ByteCount(long bytes)
    {
        if (bytes < 0) return "0바이트";
        return bytes.ToString("N0", CultureInfo.InvariantCulture) + "바이트";
    }

    public static string ByteCountShort(long bytes)
    {
        if (bytes < 0) return "0B";
        if (bytes < 1024) return bytes.ToString(CultureInfo.InvariantCulture) + "B";
        if (bytes < 1024L * 1024) return (bytes / 1024.0).ToString("F1", CultureInfo.InvariantCulture) + "KB";
        if (bytes < 1024L * 1024 * 1024) return (bytes / (1024.0 * 1024)).ToString("F1", CultureInfo.InvariantCulture) + "MB";
        return (bytes / (1024.0 * 1024 * 1024)).ToString("F2", CultureInfo.InvariantCulture) + "GB";
    }

    // A plain, unpacked tar carries no content checksum: a test can confirm
    // every header, but it cannot see a flipped bit inside a data block.
    public static string TestCaveat(string archivePath)
    {
        if (string.IsNullOrEmpty(archivePath)) return string.Empty;
        using var lease = FormatRoute.Open(archivePath);
        if (ArchiveSession.KindOfFile(archivePath) != ArchiveKind.Tar) return string.Empty;
        if (PackedStream.PackingOf(archivePath) != PackedStream.Packing.None) return string.Empty;
        return "⚠ tar 는 알맹이 검사값이 없어 안이 상했는지는 알 수 없습니다.";
    }

    /// <summary>
    /// The encoding line Core reports, as a line for the info view.
    ///
    /// An empty line or a "-" seat gives no encoding line at all; a
    /// trailing " · 짐작" is shown as "(짐작)".
    /// </summary>
    public static string InfoEncoding(string encodingLine)
    {
        string line = (encodingLine ?? string.Empty).Trim();
        if (line.Length == 0 || line == "-") return string.Empty;
        const string tail = " · 짐작";
        if (line.EndsWith(tail, StringComparison.Ordinal))
        {
            line = line.Substring(0, line.Length - tail.Length) + "(짐작)";
        }
        return "이름 글자표: " + line;
    }

    /// <summary>
    /// An engine error message, as a line a manager reads.
    ///
    /// The limits are hit equally by a file that is deliberately large,
    /// one that is broken, and one whose sizes lie; saying which would be
    /// a guess, so the line says the most it truly knows.
    /// </summary>
    public static string ErrorText(string message)
    {
        if (message == null) return string.Empty;
        message = StripParameterTail(message);
        string known = KnownError(message);
        if (known != null) return known;
        return LooksForeign(message) ? UnknownProblem : message;
    }

    private static string KnownError(string message)
    {
        return KnownError(message, true);
    }

    private static string KnownError(string message, bool withToolPhrases)
    {
        switch (message)
        {
            case "This entry is encrypted. A password is required.":
                return "암호가 걸려 있습니다. 암호를 알려 주세요";
            case "Wrong password.":
                return "암호가 맞지 않습니다";
            case "Unsupported compression method.":
                return "아직 못 푸는 압축 방식입니다 (7-Zip 이나 반디집으로 푸실 수 있습니다)";
            case "CRC mismatch. The entry is corrupted.":
                return Damaged;
            case "Size mismatch after decompression.":
                return Damaged + " (크기가 맞지 않습니다)";
            case "Encrypted entry is too short.":
                return Damaged + " (암호 부분이 잘려 있습니다)";
            case "Entry too large for this version.":
                return "이 판에서는 다루기에 너무 큰 항목입니다";
            case "The archive entry was compressed using an unsupported compression method.":
                return "내용이 손상됐거나 우리가 모르는 방식으로 눌려 있습니다";
            case "Found invalid data while decoding.":
                return Damaged + " (푸는 도중에 자료가 어긋났습니다)";
            case "Unexpected end of file.":
                return "파일이 도중에 끊겨 있습니다";
            case "Invalid local file header.":
                return "압축파일의 머리가 깨져 있습니다";
            case "Archive is too large for this version.":
                return "이 판에서 다루기엔 압축파일이 너무 큽니다";
            case "Authentication failed. The entry is corrupted or the password is wrong.":
                return "암호가 틀렸거나 파일 내용이 손상되었습니다";
            case "Central directory extends beyond end of file.":
                return "파일 목록 정보가 끝을 넘어가 파일이 손상되었습니다";
            case "Central directory is too large.":
                return "파일 목록이 이 판에서 다루기엔 너무 큽니다";
            case "Entry data is out of range.":
                return "파일 내용이 있어야 할 자리에 없어 손상되었습니다";
            case "File is too small to be a ZIP archive.":
                return "크기가 너무 작아 압축파일이 아닙니다";
            case "Invalid EOCD signature":
                return "압축파일 끝 표시가 이상해 손상되었습니다";
            case "Invalid ZIP64 EOCD signature":
                return "큰 파일용 끝 표시가 이상해 손상되었습니다";
            case "Not a ZIP file (EOCD not found).":
                return "압축파일이 아니거나 끝이 잘렸습니다";
            case "Not enough bytes to read.":
                return "읽을 자료가 부족해 파일이 잘렸습니다";
            case "Not enough bytes to skip.":
                return "건너뛸 자료가 부족해 파일이 잘렸습니다";
            case "Password is required.":
                return "열기 위해 암호가 필요합니다";
            case "Salt length does not match the strength.":
                return "암호 관련 정보가 손상되었습니다";
            case "Too many volumes.":
                return "나뉜 조각이 너무 많습니다";
            case "Unsupported compression method":
                return "아직 못 푸는 압축 방식입니다 (7-Zip 이나 반디집으로 푸실 수 있습니다)";
            case "ZIP64 EOCD record too short":
                return "큰 파일용 끝 정보가 잘렸습니다";
            case "CommentBytes length exceeds maximum allowed value.":
                return "압축파일 설명이 허용한 길이를 넘었습니다";
            case "ExtraBytes length exceeds maximum allowed value.":
                return "항목 추가 정보가 허용한 길이를 넘었습니다";
            case "NameBytes length exceeds maximum allowed value.":
                return "항목 이름이 허용한 길이를 넘었습니다";
            default:
                string mapped = PathMessage(message);
                if (!ReferenceEquals(mapped, message)) return mapped;
                string runtime = RuntimeMessage(message);
                if (runtime.Length > 0) return runtime;
                if (withToolPhrases)
                {
                    string phrase = ToolMessage(message);
                    if (phrase.Length > 0) return phrase;
                }
                return null;
        }
    }

    private static string ToolMessage(string message)
    {
        if (!LooksForeign(message)) return string.Empty;
        for (int i = 0; i < ToolTable.Length; i++)
        {
            if (message.Contains(ToolTable[i].Token, StringComparison.Ordinal)) return ToolTable[i].Words;
        }
        return string.Empty;
    }

    /// <summary>
    /// A failure, whatever its shape, as the one line a manager meets it in.
    ///
    /// An aggregate failure is read at its base, and reflection wrappers are
    /// unwrapped to the failure they carry; its message is then read as text.
    /// </summary>
    public static string ErrorLine(Exception ex)
    {
        if (ex == null) return NoReason;
        Exception current = ex;
        if (current is AggregateException aggregate) current = aggregate.GetBaseException();
        while (current is TargetInvocationException && current.InnerException != null)
        {
            current = current.InnerException;
        }
        return ErrorLine(current.Message);
    }

    /// <summary>The same, for a failure that arrives as text instead of a <see cref="Exception"/>.</summary>
    public static string ErrorLine(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return NoReason;
        string line = text;
        string[] lines = line.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < lines.Length; i++)
        {
            if (lines[i].Trim().Length > 0) { line = lines[i].Trim(); break; }
        }
        string translated = ErrorText(line);
        if (!ReferenceEquals(translated, line) && !string.Equals(translated, line, StringComparison.Ordinal))
        {
            if (string.Equals(translated, UnknownProblem, StringComparison.Ordinal))
            {
                string named = NamedFailure(line);
                if (named != null) return named;
            }
            return translated;
        }
        int separator = line.IndexOf(": ", StringComparison.Ordinal);
        while (separator > 0)
        {
            string head = line.Substring(0, separator);
            string tail = StripParameterTail(line.Substring(separator + 2).Trim());
            if (HasHangul(head) && tail.Length > 0)
            {
                string known = KnownError(tail, false);
                if (known != null) return head + ": " + known;
                if (LooksLikeForeignSentence(tail)) return head + ": " + UnknownProblem;
            }
            separator = line.IndexOf(": ", separator + 2, StringComparison.Ordinal);
        }
        return translated;
    }

    // A failure that leads with its own path or file name: the file's name stays on the line, followed by the reason.
    private static string NamedFailure(string line)
    {
        for (int sep = line.IndexOf(": ", StringComparison.Ordinal); sep > 0; sep = line.IndexOf(": ", sep + 2, StringComparison.Ordinal))
        {
            string head = line.Substring(0, sep).Trim();
            string rest = StripParameterTail(line.Substring(sep + 2).Trim());
            if (rest.Length > 0 && LooksLikePathOrName(head))
            {
                string reason = KnownError(rest);
                if (reason != null) return LeafOf(head) + ": " + reason;
                if (LooksLikeForeignSentence(rest)) return LeafOf(head) + ": " + UnknownProblem;
            }
        }
        return null;
    }

    // Whether a "<head>: " prefix reads as naming a thing a manager knows: a drive path, a UNC path, or a bare file name with a short tail.
    private static bool LooksLikePathOrName(string head)
    {
        if (head.Length >= 3 && head[1] == ':' && (head[2] == '\\' || head[2] == '/')) return true;
        if (head.StartsWith(@"\\", StringComparison.Ordinal)) return true;
        int dot = head.LastIndexOf('.');
        if (dot <= 0 || dot == head.Length - 1 || head.Length - dot > 9) return false;
        for (int i = dot + 1; i < head.Length; i++)
        {
            char c = head[i];
            if ((c < 'a' || c > 'z') && (c < 'A' || c > 'Z') && (c < '0' || c > '9')) return false;
        }
        return true;
    }

    // Nothing but the file's own name on a line — a directory path collapses to its last part.
    private static string LeafOf(string path)
    {
        string trimmed = path.TrimEnd('\\', '/');
        int cut = Math.Max(trimmed.LastIndexOf('\\'), trimmed.LastIndexOf('/'));
        return cut < 0 || cut >= trimmed.Length - 1 ? trimmed : trimmed.Substring(cut + 1);
    }

    // A whole ending sentence of readable English, of at least four words.  A string merely ending in ".", or one with
    // fewer words, is not taken for one.
    private static bool LooksLikeForeignSentence(string text)
    {
        if (!text.EndsWith(".", StringComparison.Ordinal) || !LooksForeign(text)) return false;
        return text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Length >= 4;
    }

    private static bool HasHangul(string text)
    {
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if ((c >= 0xAC00 && c <= 0xD7A3) || (c >= 0x3131 && c <= 0x318E)) return true;
        }
        return false;
    }

    /// <summary>
    /// The "filename does not exist" family puts the parameter name into
    /// its own message; everything before it is still the whole story.
    /// </summary>
    private static string StripParameterTail(string message)
    {
        int at = message.LastIndexOf(" (Parameter '", StringComparison.Ordinal);
        if (at < 0 || !message.EndsWith("')", StringComparison.Ordinal)) return message;
        return message.Substring(0, at);
    }

    /// <summary>
    /// True when the message carries Latin words outside any quotation
    /// of a file name it was handed, and no Korean letters.  A path
    /// argument can keep its own name in a failure message.
    /// </summary>
    private static bool LooksForeign(string message)
    {
        int first = message.IndexOf('\'');
        int last = message.LastIndexOf('\'');
        bool latin = false;
        for (int i = 0; i < message.Length; i++)
        {
            if (first < last && i >= first && i <= last) continue;
            char c = message[i];
            if ((c >= 0xAC00 && c <= 0xD7A3) || (c >= 0x3131 && c <= 0x318E))
            {
                return false;
            }
            if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z')) latin = true;
        }
        return latin;
    }

    // The .NET runtime does not know our tongue: a message starting with one of these prefixes gets its words.
    private static string RuntimeMessage(string message)
    {
        for (int i = 0; i < RuntimeTable.Length; i++)
        {
            if (message.StartsWith(RuntimeTable[i].Prefix, StringComparison.Ordinal)) return RuntimeTable[i].Words;
        }
        if (message.EndsWith("is not a supported code page.", StringComparison.Ordinal))
            return "모르는 글자표 번호입니다 (보기: 949 한국어 · 932 일본어 · 65001 유니코드)";
        return string.Empty;
    }

    /// <summary>
    /// Phrases an outside tool writes anywhere in its message, with their words.
    /// </summary>
    private static readonly (string Token, string Words)[] ToolTable = new[]
    {
        ("No such file or directory", "파일을 찾을 수 없습니다"),
        ("Permission denied", "권한이 없어 그 파일을 열 수 없습니다"),
        ("No space left on device", "디스크에 자리가 모자랍니다"),
        ("Invalid data found when processing input", "내용이 손상됐거나 이 형식이 아닙니다"),
        ("moov atom not found", "영상 파일의 머리 정보가 없습니다 (끝까지 저장되지 않은 파일일 수 있습니다)"),
        ("Unknown encoder", "이 기계의 ffmpeg 에 그 인코더가 없습니다"),
        ("Output file does not contain any stream", "담을 영상 · 소리가 하나도 없습니다"),
    };

    private static readonly (string Prefix, string Words)[] RuntimeTable = new[]
    {
        ("Arithmetic operation resulted in an overflow", Damaged + " (적힌 크기가 맞지 않습니다)"),
        ("Index was outside the bounds of the array", Damaged + " (자료가 어긋나 있습니다)"),
        ("Index was out of range", Damaged + " (자료가 어긋나 있습니다)"),
        ("Specified argument was out of the range of valid values", Damaged + " (값이 범위를 벗어났습니다)"),
        ("Offset and length were out of bounds", Damaged + " (자리와 길이가 맞지 않습니다)"),
        ("Non-negative number required", Damaged + " (적힌 크기가 맞지 않습니다)"),
        ("Count cannot be less than zero", Damaged + " (적힌 크기가 맞지 않습니다)"),
        ("Destination array was not long enough", Damaged + " (적힌 크기가 맞지 않습니다)"),
        ("Destination is too short", Damaged + " (적힌 크기가 맞지 않습니다)"),
        ("Source array was not long enough", Damaged + " (적힌 크기가 맞지 않습니다)"),
        ("Stream length must be non-negative", Damaged + " (적힌 크기가 파일보다 큽니다)"),
        ("Valid values are between", Damaged + " (값이 범위를 벗어났습니다)"),
        ("Unable to read beyond the end of the stream", "파일이 도중에 끊겨 있습니다"),
        ("Attempted to read past the end of the stream", "파일이 도중에 끊겨 있습니다"),
        ("Object reference not set to an instance of an object", Damaged + " (있어야 할 정보가 없습니다)"),
        ("Value cannot be null", Damaged + " (있어야 할 정보가 없습니다)"),
        ("Input string was not in a correct format", Damaged + " (숫자가 있어야 할 자리에 다른 글자가 있습니다)"),
        ("The input string", Damaged + " (숫자가 있어야 할 자리에 다른 글자가 있습니다)"),
        ("Unable to translate bytes", "이 글자표로는 읽을 수 없는 글자가 있습니다"),
        ("Unable to translate Unicode character", "이 글자표로는 적을 수 없는 글자가 있습니다"),
        ("Array dimensions exceeded supported range", "내용이 손상됐거나 이 판에서 다루기엔 너무 큽니다"),
        ("Stream was too long", "이 판에서 다루기엔 너무 큽니다"),
        ("The file is too long", "이 판에서 다루기엔 파일이 너무 큽니다 (2GB 를 넘습니다)"),
        ("Exception of type 'System.OutOfMemoryException' was thrown", "메모리가 모자랍니다. 다른 프로그램을 닫고 다시 해 보세요"),
        ("Insufficient memory to continue the execution of the program", "메모리가 모자랍니다. 다른 프로그램을 닫고 다시 해 보세요"),
        ("No data is available for encoding", "모르는 글자표 번호입니다 (보기: 949 한국어 · 932 일본어 · 65001 유니코드)"),
        ("An error occurred trying to start process", "프로그램을 띄우지 못했습니다"),
        ("The operation was canceled", "그만뒀습니다"),
        ("A task was canceled", "그만뒀습니다"),
        ("No such host is known", "인터넷에 닿지 못했습니다 (연결을 확인해 주세요)"),
        ("A connection attempt failed", "인터넷에 닿지 못했습니다 (연결을 확인해 주세요)"),
        ("No connection could be made", "인터넷에 닿지 못했습니다 (연결을 확인해 주세요)"),
        ("The SSL connection could not be established", "안전한 연결을 맺지 못했습니다"),
        ("Response status code does not indicate success", "서버가 받아 주지 않았습니다"),
        ("The request was canceled due to the configured HttpClient.Timeout", "서버가 제때 답하지 않았습니다"),
    };

    // The runtime speaks its own *file* words too: a directory that does not exist, a name spelled in a shape the
    // computer refuses, a busy file.  A message this does not know comes back as the very same string.
    private static string PathMessage(string message)
    {
        if (ReadErrors.SaysDenied(message) && message.EndsWith("is denied.", StringComparison.Ordinal))
            return "그 자리에 쓸 수 없습니다 (읽기 전용이거나 권한이 없습니다)";
        if (message.StartsWith("Could not find a part of the path", StringComparison.Ordinal)) return "가는 길에 없는 폴더가 있습니다";
        if (message.StartsWith("Could not find file", StringComparison.Ordinal)) return "파일을 찾을 수 없습니다";
        if (ReadErrors.SaysInUse(message)) return "다른 프로그램이 그 파일을 쓰고 있습니다";
        if (message.StartsWith("The given path's format is not supported", StringComparison.Ordinal)) return "쓸 수 없는 경로 모양입니다";
        if (message.StartsWith("The specified path, file name, or both are too long", StringComparison.Ordinal)
            || message.StartsWith("The filename or extension is too long", StringComparison.Ordinal))
            return "경로가 너무 깁니다";
        if (message.StartsWith("There is not enough space on the disk", StringComparison.Ordinal)) return "디스크에 자리가 모자랍니다";
        // A file already standing in the place of the folder or file to be made.
        if (message.StartsWith("Cannot create '", StringComparison.Ordinal) && message.Contains("already exists", StringComparison.Ordinal)) return "같은 이름의 파일이 이미 있어 폴더를 만들 수 없습니다";
        if (message.StartsWith("The file '", StringComparison.Ordinal) && message.EndsWith("already exists.", StringComparison.Ordinal)) return "같은 이름의 파일이 이미 있습니다";
        if (message.StartsWith("The file exists", StringComparison.Ordinal)) return "같은 이름의 파일이 이미 있습니다";
        if (message.StartsWith("The filename, directory name, or volume label syntax is incorrect", StringComparison.Ordinal)
            || message.StartsWith("Illegal characters in path", StringComparison.Ordinal)
            || message.StartsWith("The directory name is invalid", StringComparison.Ordinal))
            return "파일 이름이나 경로에 쓸 수 없는 글자가 있습니다";
        // An empty path.
        if (message.StartsWith("The path is empty", StringComparison.Ordinal)
            || message.StartsWith("Path cannot be the empty string", StringComparison.Ordinal)
            || message.StartsWith("The value cannot be an empty string", StringComparison.Ordinal))
            return "경로가 비어 있습니다";
        if (message.StartsWith("The directory is not empty", StringComparison.Ordinal)) return "폴더가 비어 있지 않아 지울 수 없습니다";
        if (message.StartsWith("The device is not ready", StringComparison.Ordinal)) return "드라이브가 준비되지 않았습니다 (디스크나 USB 가 꽂혀 있는지 봐 주세요)";
        if (message.StartsWith("The media is write protected", StringComparison.Ordinal)) return "쓰기 금지가 걸린 디스크입니다";
        if (message.StartsWith("The network path was not found", StringComparison.Ordinal)
            || message.StartsWith("The network name cannot be found", StringComparison.Ordinal)
            || message.StartsWith("The specified network name is no longer available", StringComparison.Ordinal))
            return "네트워크 폴더에 닿지 못했습니다";
        if (message.StartsWith("Data error (cyclic redundancy check)", StringComparison.Ordinal)
            || message.StartsWith("The request could not be performed because of an I/O device error", StringComparison.Ordinal))
            return "디스크에서 읽다가 오류가 났습니다 (저장 장치를 살펴봐 주세요)";
        return message;
    }
}
