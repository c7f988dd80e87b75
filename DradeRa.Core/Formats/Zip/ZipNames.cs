using DradeRa.Core.Safety;
using DradeRa.Core.Text;
using System;
using System.Collections.Generic;

namespace DradeRa.Core.Formats.Zip;

/// <summary>
/// ZIP entry-name resolution.
/// </summary>
public static class ZipNames
{
    private const int HostUnix = 3;
    private const int HostDarwin = 19;
    public const int Utf8CodePage = 65001;

    /// <summary>
    /// Resolves the final name (Unicode-path data / UTF-8 flag first, otherwise the decided codepage).
    /// Backslashes become '/' and the result is NFC-normalized.
    /// </summary>
    public static string Resolve(ZipEntryRaw raw, int legacyCodePage)
    {
        if (raw == null) throw new ArgumentNullException(nameof(raw));

        string? declared = DeclaredName(raw);
        if (declared != null)
        {
            return PathGuard.Nfc(declared.Replace('\\', '/'));
        }

        // Fallback: the given codepage, defaulting to UTF-8.
        int encoding = legacyCodePage == 0 ? Utf8CodePage : legacyCodePage;
        string decoded = CodePageDetector.Decode(raw.NameBytes, encoding);

        return PathGuard.Nfc(decoded.Replace('\\', '/'));
    }

    /// <summary>
    /// If the Unicode-path data (0x7075) checks out (matching CRC and valid UTF-8) or the UTF-8 flag (bit 11) is set
    /// on valid UTF-8 name bytes, returns the declared UTF-8 string. Returns null if neither holds.
    /// </summary>
    public static string? DeclaredName(ZipEntryRaw raw)
    {
        // 1. Check the 0x7075 Unicode path data
        if (raw.ExtraBytes.Length > 0)
        {
            byte[]? unicodePath = ZipExtraField.TryGetUnicodePath(raw.ExtraBytes, raw.NameBytes);
            if (unicodePath != null && unicodePath.Length > 0 && Utf8Validator.IsValid(unicodePath))
            {
                return CodePageDetector.Decode(unicodePath, Utf8CodePage);
            }
        }

        // 2. Check the General Purpose Bit Flag bit 11 (UTF-8)
        if (raw.NameIsUtf8 && Utf8Validator.IsValid(raw.NameBytes))
        {
            return CodePageDetector.Decode(raw.NameBytes, Utf8CodePage);
        }

        return null;
    }

    /// <summary>
    /// Picks the single codepage the archive's entry names will use.
    /// </summary>
    public static CodePageDecision Decide(IReadOnlyList<ZipEntryRaw> raws, int forcedCodePage)
    {
        // 1. Forced takes precedence.
        if (forcedCodePage != 0)
        {
            return new CodePageDecision
            {
                CodePage = forcedCodePage,
                Source = CodePageSource.Forced,
                Score = 0
            };
        }

        // 2. Collect the non-declared name bytes.
        var candidates = new List<byte[]>();
        bool anyDeclared = false;
        bool anyHighAscii = false;
        bool headerSaysLegacy = false;

        if (raws != null)
        {
            foreach (var raw in raws)
            {
                string? declared = DeclaredName(raw);
                if (declared != null)
                {
                    anyDeclared = true;
                }
                else
                {
                    candidates.Add(raw.NameBytes);
                    if (!Utf8Validator.IsPureAscii(raw.NameBytes))
                    {
                        anyHighAscii = true;
                        int hostSystem = raw.VersionMadeBy >> 8;
                        if (hostSystem == HostUnix || hostSystem == HostDarwin)
                        {
                            headerSaysLegacy = true;
                        }
                    }
                }
            }
        }

        // 3. All high-ASCII names are declared, so we are safe on UTF-8.
        if (!anyHighAscii && anyDeclared)
        {
            return new CodePageDecision
            {
                CodePage = Utf8CodePage,
                Source = CodePageSource.Utf8Flag,
                Score = 0
            };
        }

        // 4. Fall through to CodePageDetector's Detect.
        return CodePageDetector.Detect(candidates, false, 0, !headerSaysLegacy);
    }

    /// <summary>
    /// True if the chosen decision is a guess.
    /// </summary>
    public static bool IsGuess(CodePageDecision decision)
    {
        if (decision == null) return false;
        return decision.Source == CodePageSource.Scored ||
               decision.Source == CodePageSource.Fallback ||
               decision.Source == CodePageSource.Utf8Decoded;
    }
}
