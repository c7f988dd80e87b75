/*
 * Works out a file's format from its leading bytes and builds Korean messages that explain why it
 * could not be read or why its name disagrees with its content. Guess is the shared first step:
 * ExplainUnsupported and ExplainMismatch both call it and then branch on the label it returns.
 * CanonicalExtension, NameFits and TakenByAnotherReader sort these labels into formats that have a
 * reader here and the extensions that each one claims. ExplainUnsupported checks its special cases
 * first and only then falls back to ExplainMismatch.
 */
using DradeRa.Core.Formats.Alz;
using DradeRa.Core.Formats.Egg;
using DradeRa.Core.Formats.Lzma;
using DradeRa.Core.Formats.Rar;
using DradeRa.Core.Formats.SevenZip;
using DradeRa.Core.Formats.Zstd;
using System;
using System.IO;

namespace DradeRa.Core.Formats;

/// <summary>
/// 확장자를 못 믿을 때가 있습니다.
/// 내용의 머리 바이트로 형식을 짐작하고, 읽지 못한 까닭과 이름이 내용과 어긋나는지를 풀어 줍니다.
/// </summary>
public static class FormatSniffer
{
    /// <summary>
    /// Tests the signatures in a fixed order and returns the first label that matches, so a buffer
    /// that fits two tests gets the earlier label. It returns an empty string when nothing matches.
    /// </summary>
    public static string Guess(byte[] data)
    {
        // Fewer than four bytes gives up at once, even though some signatures below are only two
        // bytes long.
        if (data == null || data.Length < 4)
        {
            return string.Empty;
        }

        if (Match(data, 0, 0x50, 0x4B))
        {
            return "ZIP";
        }

        if (Rar5Reader.LooksLikeRar(data))
        {
            return "RAR";
        }

        if (SevenZipReader.LooksLike7z(data))
        {
            return "7Z";
        }

        if (AlzReader.LooksLikeAlz(data))
        {
            return "ALZ";
        }

        if (EggReader.LooksLikeEgg(data))
        {
            return "EGG";
        }

        if (Match(data, 0, 0x1F, 0x8B))
        {
            return "GZIP";
        }

        if (Match(data, 0, 0x42, 0x5A, 0x68))
        {
            return "BZIP2";
        }

        if (XzDecoder.LooksLikeXz(data))
        {
            return "XZ";
        }

        if (ZstdFrame.LooksLikeZstd(data))
        {
            return "ZSTD";
        }

        if (Match(data, 0, 0x4D, 0x53, 0x43, 0x46))
        {
            return "CAB";
        }

        if (Match(data, 0, 0x60, 0xEA))
        {
            return "ARJ";
        }

        if (Match(data, 0, 0x25, 0x50, 0x44, 0x46))
        {
            return "PDF";
        }

        if (Match(data, 0, 0x4C, 0x5A, 0x49, 0x50))
        {
            return "LZIP";
        }

        if (Match(data, 0, 0x1F, 0x9D))
        {
            return "COMPRESS";
        }

        if (Match(data, 0, 0x04, 0x22, 0x4D, 0x18))
        {
            return "LZ4";
        }

        if (Match(data, 0, 0x4D, 0x53, 0x57, 0x49, 0x4D, 0x00, 0x00, 0x00))
        {
            return "WIM";
        }

        // This check comes before LZH, ISO and TAR, so data that begins with these two bytes is
        // labelled an executable even if later bytes would also match.
        if (Match(data, 0, 0x4D, 0x5A))
        {
            return "실행 파일";
        }

        // This test looks at offsets 2 through 6 instead of offset 0, so the length guard must
        // cover index 6.
        if (data.Length > 6 && data[2] == 0x2D && data[3] == 0x6C && (data[4] == 0x68 || data[4] == 0x7A) && data[6] == 0x2D)
        {
            return "LZH";
        }

        // ISO9660: 섹터 16(2048바이트 단위)의 볼륨 서술자 표식 "CD001" 은 0x8001 에서 시작합니다.
        if (data.Length > 0x8006 && data[0x8001] == 0x43 && data[0x8002] == 0x44 && data[0x8003] == '0' && data[0x8004] == '0' && data[0x8005] == '1')
        {
            return "ISO";
        }

        // The TAR and ISO tests need far more than a short head buffer. If the caller passes only
        // a few hundred bytes, ISO can never be found.
        if (LooksLikeTar(data))
        {
            return "TAR";
        }

        if (LzmaAlone.LooksLikeAlone(data))
        {
            return "LZMA";
        }

        return string.Empty;
    }

    /// <summary>
    /// 읽지 못한 이유를 풀어 줍니다.
    /// 이름을 잘못 붙인 것은 그 자리에서 짚어 줍니다.
    /// </summary>
    public static string ExplainUnsupported(byte[] data, string? path)
    {
        // Example: "data.zip" that holds gzip bytes gets GZIP here, skips the PDF and LZMA
        // branches, and returns its explanation through ExplainMismatch.
        string f = Guess(data);
        string name = string.IsNullOrEmpty(path) ? "이 파일" : System.IO.Path.GetFileName(path);
        // If the content is unrecognised, only the file name is left to go on.
        if (f.Length == 0)
        {
            // .br 은 머리 표식이 없어 내용으로는 알아볼 수 없으니 이름으로 짚어 줍니다.
            if (ExtensionOf(path) == ".br")
            {
                return name + " 은(는) 이름으로 보아 Brotli(.br) 로 눌린 파일입니다. 이 형식은 아직 열지 못합니다";
            }

            return name + " 은(는) 우리가 아는 압축 형식이 아닙니다";
        }

        if (f == "PDF")
        {
            return name + " 은(는) PDF 입니다. 압축파일이 아니라 목록이 없습니다. 쪽 수를 보시려면 dradera pdf-info 를 쓰세요";
        }

        // LZMA has no entry in CanonicalExtension, so ExplainMismatch would return nothing for it.
        // That is why it gets its own rename hint here.
        if (f == "LZMA")
        {
            return name + " 은(는) LZMA 로 보입니다. 이름 끝을 .lzma 로 바꾸면 풀 수 있습니다";
        }

        string mismatch = ExplainMismatch(data, path);
        if (mismatch.Length > 0)
        {
            return name + " — " + mismatch;
        }

        // This is reached only when the name raised no mismatch, so the ZIP content sits under a
        // name that fits it or that no other reader claims.
        if (f == "ZIP")
        {
            // 색인(EOCD)이 상해 목록을 못 읽었을 뿐 본문은 성할 수 있습니다 — 살리는 길을 알려 둡니다.
            return name + " 은(는) ZIP 인데 끝부분이 상했거나 잘려 목록을 읽지 못했습니다. dradera repair 로 살려 볼 수 있습니다";
        }

        // A label with a canonical extension has a reader here. Reaching this line therefore means
        // the bytes matched but reading still failed.
        if (CanonicalExtension(f).Length > 0)
        {
            return name + " 은(는) " + f + " 인데 읽지 못했습니다 (내용이 손상됐을 수 있습니다)";
        }

        return name + " 은(는) " + DisplayName(f) + " 형식으로 보입니다. 이 형식은 아직 열지 못합니다" + OtherToolHint(f);
    }

    /// <summary>
    /// 확장자가 내용과 어긋나는지 풀어 줍니다.
    /// 어긋나지 않으면 빈 문자열을 돌려줍니다.
    /// </summary>
    public static string ExplainMismatch(byte[] data, string? path)
    {
        // Returns empty both for unrecognised content and for formats with no reader here, such as
        // CAB or PDF.
        string guess = Guess(data);
        string contentExt = CanonicalExtension(guess);
        if (contentExt.Length == 0)
        {
            return string.Empty;
        }

        string nameExt = ExtensionOf(path);
        if (NameFits(guess, nameExt))
        {
            return string.Empty;
        }

        // ZIP 껍질을 쓰는 형식이 많으니, 다른 판독기가 가져가는 확장자일 때만 어긋났다고 말합니다.
        if (guess == "ZIP" && !TakenByAnotherReader(nameExt))
        {
            return string.Empty;
        }

        string named = nameExt.Length == 0 ? "이름에 확장자가 없는데 내용은 " + guess + " 입니다" : "확장자는 " + nameExt + " 인데 내용은 " + guess + " 입니다";

        if (guess == "RAR")
        {
            return named
                + " — 이름을 .rar 로 바꿔 다시 열어 보세요";
        }

        // Worked example: GZIP content named "a.zip" gives "확장자는 .zip 인데 내용은 GZIP 입니다 — 이름을 .gz 로
        // 바꾸면 열립니다 (여러 파일을 묶은 것이면 .tar.gz)".
        string fix = contentExt == ".zip" ? ".zip 으로" : contentExt + " 로";
        // 한 파일만 누르는 형식은 여러 파일을 묶은 tar 를 감싼 경우의 이름도 알려 줍니다.
        string packHint = guess == "GZIP" ? " (여러 파일을 묶은 것이면 .tar.gz)"
            : guess == "BZIP2" ? " (여러 파일을 묶은 것이면 .tar.bz2)"
            : guess == "XZ" ? " (여러 파일을 묶은 것이면 .tar.xz)"
            : guess == "ZSTD" ? " (여러 파일을 묶은 것이면 .tar.zst)"
            : string.Empty;
        return named + " — 이름을 " + fix + " 바꾸면 열립니다" + packHint;
    }

    /// <summary>
    /// Gives the extension to suggest for each label that has a reader. An empty result marks every
    /// other label.
    /// </summary>
    private static string CanonicalExtension(string guess)
    {
        switch (guess)
        {
            case "ZIP": return ".zip";
            case "7Z": return ".7z";
            case "RAR": return ".rar";
            case "ALZ": return ".alz";
            case "EGG": return ".egg";
            case "GZIP": return ".gz";
            case "BZIP2": return ".bz2";
            case "XZ": return ".xz";
            case "ZSTD": return ".zst";
            case "TAR": return ".tar";
            default: return string.Empty;
        }
    }

    /// <summary>
    /// Lists the extensions that count as correct for a label, including tar shorthands such as
    /// .tgz. ZIP falls to the default and is handled by TakenByAnotherReader instead.
    /// </summary>
    private static bool NameFits(string guess, string ext)
    {
        switch (guess)
        {
            case "7Z": return ext == ".7z";
            case "RAR": return ext == ".rar";
            case "ALZ": return ext == ".alz";
            case "EGG": return ext == ".egg";
            case "GZIP": return ext == ".gz" || ext == ".tgz";
            case "BZIP2": return ext == ".bz2" || ext == ".tbz2" || ext == ".tbz";
            case "XZ": return ext == ".xz" || ext == ".txz";
            case "ZSTD": return ext == ".zst" || ext == ".tzst";
            case "TAR": return ext == ".tar";
            default: return false;
        }
    }

    /// <summary>
    /// These are the extensions some other reader claims, including .lzma and .tlz, which NameFits
    /// never accepts for any label.
    /// </summary>
    private static bool TakenByAnotherReader(string ext)
    {
        return ext == ".7z" || ext == ".rar" || ext == ".alz" || ext == ".egg" || ext == ".gz" || ext == ".tgz"
            || ext == ".bz2" || ext == ".tbz2" || ext == ".tbz" || ext == ".xz" || ext == ".txz" || ext == ".lzma" || ext == ".tlz"
            || ext == ".zst" || ext == ".tzst" || ext == ".tar";
    }

    /// <summary>
    /// Returns the last extension in lower case, or an empty string for a null or empty path.
    /// </summary>
    private static string ExtensionOf(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return string.Empty;
        }

        try
        {
            string ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
            // .001/.002/.003 조각 — 조각 번호를 한 겹 벗겨 본체 확장자로 말합니다.
            if (ext.Length == 4 && char.IsDigit(ext[1]) && char.IsDigit(ext[2]) && char.IsDigit(ext[3]))
            {
                ext = System.IO.Path.GetExtension(System.IO.Path.GetFileNameWithoutExtension(path)).ToLowerInvariant();
            }
            return ext;
        }
        catch (ArgumentException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// 풀어 내는 판독기를 우리가 갖지 않은 형식의 한국어 이름.
    /// </summary>
    private static string DisplayName(string guess)
    {
        switch (guess)
        {
            case "LZIP": return "LZIP(.lz)";
            case "COMPRESS": return "유닉스 compress(.Z)";
            case "LZ4": return "LZ4(.lz4)";
            case "WIM": return "WIM(윈도 이미지)";
            default: return guess;
        }
    }

    /// <summary>
    /// Returns a suffix that is appended directly to the message, so it begins with a space. It
    /// returns an empty string for every other label.
    /// </summary>
    private static string OtherToolHint(string guess)
    {
        // CAB/ARJ/LZH/ISO/WIM/COMPRESS 는 7-Zip 으로 열 수 있는 형식이라 한 줄 덧붙입니다.
        if (guess == "CAB" || guess == "ARJ" || guess == "LZH" || guess == "ISO" || guess == "WIM" || guess == "COMPRESS")
        {
            return " (7-Zip 으로 열 수 있습니다)";
        }

        return string.Empty;
    }

    private static bool LooksLikeTar(byte[] data)
    {
        // Requires 265 bytes even though the test reads only up to index 261.
        if (data.Length < 265)
        {
            return false;
        }

        return data[257] == 'u' && data[258] == 's' && data[259] == 't' && data[260] == 'a' && data[261] == 'r';
    }

    private static bool Match(byte[] data, int at, params byte[] want)
    {
        // If the signature would run past the end of the buffer, this returns false instead of
        // reading out of range. The check is also why short buffers are safe to pass to Match.
        if (at + want.Length > data.Length)
        {
            return false;
        }

        for (int i = 0; i < want.Length; i++)
        {
            if (data[at + i] != want[i])
            {
                return false;
            }
        }

        return true;
    }
}
