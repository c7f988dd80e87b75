/*
 * Finds a 7z.exe by checking candidate paths in a fixed order and returns the first one that
 * exists, or a not-found result that carries a guide message. Find keeps the last successful
 * result in a static field and reuses it while that file still exists. Otherwise FindNow collects
 * the live inputs (environment variables, File.Exists, registry install folders, fixed drive roots
 * and the app's base folder) and passes them to FindWith, which takes them as parameters so the
 * same search order can run against supplied lookups. The order is the environment variables,
 * beside the app, the registry, the usual install folders, then the PATH entries.
 */
using Microsoft.Win32;

namespace DradeRa.Core.Ops;

/// <summary>
/// RAR 을 풀 때 쓸 7-Zip(7z.exe)이 깔려 있는지 찾습니다.
///   자동 다운로드 대신 "받아 설치해 달라" 안내만 냅니다.
/// 우선순위: 환경변수(DRADERA_7Z / DRADERA_7ZIP) → 곁에 둔 것 → 레지스트리 Path → 흔한 자리 → PATH.
/// 레지스트리 Path 도 흔한 자리도 "받아드릴 만한 것"은 7z.exe 파일 있는 것뿐입니다.
/// </summary>
public static class SevenZipLocator
{
    /// <summary>찾아본 자리를 이름대로 적은 안내 줄.</summary>
    public const string LookedHint =
        "찾아본 곳: 환경변수 DRADERA_7Z · DRADERA_7ZIP, 럭스집 곁, 레지스트리에 적힌 7-Zip 설치 자리, 모든 드라이브의 Program Files\\7-Zip, PATH. 다른 곳에 깔려 있으면 환경변수 DRADERA_7Z 에 7z.exe 자리를 적어 주십시오.";

    /// <summary>
    /// Built from LookedHint, so the failure text ends with the list of places that were searched.
    /// </summary>
    private const string NotFoundGuide =
        "7-Zip 이 없어 눌린 RAR 을 못 풉니다.\nhttps://www.7-zip.org 에서 받아 설치하시면 럭스집이 알아서 찾습니다." + "\n" + LookedHint;

    /// <summary>찾아낸 7z.exe 자리를 기억합니다.</summary>
    private static SevenZipFound? remembered;

    /// <summary>기억한 자리가 아직 있으면 그것을, 아니면 새로 찾습니다.</summary>
    public static SevenZipFound Find()
    {
        // The field is read once into a local, so the checks and the return use the same object
        // even if another call replaces it meanwhile.
        var seen = remembered;
        // A cached hit is reused only while the file still exists, so a moved or deleted 7z.exe
        // leads to a fresh search.
        if (seen is not null && seen.Ok && File.Exists(seen.Path))
        {
            return seen;
        }

        var found = FindNow();
        // Only successes are cached, so after a failure the next call searches again and can pick
        // up a 7-Zip installed in between.
        if (found.Ok)
        {
            remembered = found;
        }
        return found;
    }

    /// <summary>
    /// A null base folder becomes empty, which makes FindWith skip the beside-the-app check.
    /// </summary>
    private static SevenZipFound FindNow()
        => FindWith(Environment.GetEnvironmentVariable, File.Exists, RegistryInstallDirs(), FixedDriveRootsWhenAsked(), AppContext.BaseDirectory ?? string.Empty);

    internal static SevenZipFound FindWith(
        Func<string, string?> env,
        Func<string, bool> exists,
        IEnumerable<string> registryDirs,
        IEnumerable<string> driveRoots,
        string baseDir)
    {
        try
        {
            // DRADERA_7Z wins over DRADERA_7ZIP, and a blank value or a path that does not exist
            // moves on to the next name.
            foreach (var name in new[] { "DRADERA_7Z", "DRADERA_7ZIP" })
            {
                var raw = env(name);
                if (!string.IsNullOrWhiteSpace(raw) && exists(raw))
                {
                    return new SevenZipFound { Path = raw, Where = "환경변수" };
                }
            }

            // Only the exact string "1" stops the search here, so a value such as "true" does not;
            // the environment-variable paths above are still honoured.
            if (env("DRADERA_ONLY_GIVEN_TOOLS") == "1")
            {
                return new SevenZipFound { Path = string.Empty, Where = string.Empty, Guide = NotFoundGuide };
            }

            if (baseDir.Length > 0)
            {
                var beside = Path.Combine(baseDir, "7z.exe");
                if (exists(beside))
                {
                    return new SevenZipFound { Path = beside, Where = "곁에 둔 것" };
                }
            }

            foreach (var dir in registryDirs)
            {
                string exe;
                try
                {
                    // Registry values can be padded or quoted, so spaces and then quotes are
                    // stripped before joining. If Combine throws, only this entry is skipped
                    // rather than the whole search.
                    exe = Path.Combine(dir.Trim().Trim('"'), "7z.exe");
                }
                catch
                {
                    continue;
                }

                if (exists(exe))
                {
                    return new SevenZipFound { Path = exe, Where = "레지스트리" };
                }
            }

            // CommonPlaces is lazy, so the drive roots are only enumerated when the search gets
            // this far.
            foreach (var common in CommonPlaces(driveRoots))
            {
                if (exists(common))
                {
                    return new SevenZipFound { Path = common, Where = "흔한 자리" };
                }
            }

            var path = env("PATH");
            if (!string.IsNullOrWhiteSpace(path))
            {
                // Splitting on ';' and dropping empties turns "A;;B" into two folders; entries are
                // trimmed, but quotes are not stripped as they are for registry values.
                foreach (var part in path.Split(';', StringSplitOptions.RemoveEmptyEntries))
                {
                    string exe;
                    try
                    {
                        exe = Path.Combine(part.Trim(), "7z.exe");
                    }
                    catch
                    {
                        continue;
                    }

                    if (exists(exe))
                    {
                        return new SevenZipFound { Path = exe, Where = "PATH" };
                    }
                }
            }

        }
        catch
        {
            // 찾다가 깨지면 못 찾은 것으로 여기고 안내를 냅니다.
        }

        // Reached when no candidate exists or when an exception ended the search early.
        return new SevenZipFound { Path = string.Empty, Where = string.Empty, Guide = NotFoundGuide };
    }

    /// <summary>흔한 자리·윈도우에서 7-Zip 이 보통 깔리는 곳.</summary>
    private static IEnumerable<string> CommonPlaces(IEnumerable<string> driveRoots)
    {
        var pf = SafeFolder(Environment.SpecialFolder.ProgramFiles);
        var pf86 = SafeFolder(Environment.SpecialFolder.ProgramFilesX86);
        // Special folders are yielded before the per-drive guesses, so a normal install is hit
        // first; the same path can come up twice, which is harmless because the first one that
        // exists returns.
        if (pf.Length > 0)
        {
            yield return Path.Combine(pf, "7-Zip", "7z.exe");
            yield return Path.Combine(pf, "Bandizip", "7z.exe");
        }

        if (pf86.Length > 0)
        {
            yield return Path.Combine(pf86, "7-Zip", "7z.exe");
        }

        foreach (var root in driveRoots)
        {
            if (string.IsNullOrWhiteSpace(root))
            {
                continue;
            }

            yield return Path.Combine(root, "Program Files", "7-Zip", "7z.exe");
            yield return Path.Combine(root, "Program Files (x86)", "7-Zip", "7z.exe");
        }
    }

    /// <summary>고정 드라이브만 보며, 실제로 꺼낼 때에야 드라이브를 조사합니다.</summary>
    private static IEnumerable<string> FixedDriveRootsWhenAsked()
    {
        // Wrapping the list in an iterator delays the drive scan until FindWith actually
        // enumerates the roots, so an earlier hit never probes the drives.
        foreach (var root in FixedDriveRoots())
        {
            yield return root;
        }
    }

    private static List<string> FixedDriveRoots()
    {
        var roots = new List<string>();
        try
        {
            foreach (var drive in System.IO.DriveInfo.GetDrives())
            {
                try
                {
                    // IsReady can throw for a single drive, and the inner catch drops only that
                    // drive.
                    if (drive.DriveType == System.IO.DriveType.Fixed && drive.IsReady)
                    {
                        roots.Add(drive.Name);
                    }
                }
                catch
                {
                    // 꺼진 드라이브 하나가 나머지를 가리지 않게 건너뜁니다.
                }
            }
        }
        catch
        {
            // 드라이브 조사가 안 되면 빈 목록으로 넘어갑니다.
        }

        return roots;
    }

    private static List<string> RegistryInstallDirs()
    {
        var dirs = new List<string>();
        // On other systems the list is empty, and the search carries on with the remaining
        // sources.
        if (!OperatingSystem.IsWindows())
        {
            return dirs;
        }

        // Local machine is checked before current user, the 64-bit view before the 32-bit one, and
        // Path64 before Path; duplicate folders only cost extra checks.
        foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
        {
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                    using var key = baseKey.OpenSubKey(@"SOFTWARE\7-Zip");
                    if (key is null)
                    {
                        continue;
                    }

                    foreach (var valueName in new[] { "Path64", "Path" })
                    {
                        // Non-string or whitespace-only values are skipped, and the untrimmed
                        // string is kept because FindWith trims it.
                        if (key.GetValue(valueName) is string path && path.Trim().Length > 0)
                        {
                            dirs.Add(path);
                        }
                    }
                }
                catch
                {
                    // 안 열리는 레지스트리 자리는 조용히 지나갑니다.
                }
            }
        }

        return dirs;
    }

    private static string SafeFolder(Environment.SpecialFolder which)
    {
        try
        {
            // A failure and an empty answer both come back as an empty string, which CommonPlaces
            // treats as "skip this folder".
            return Environment.GetFolderPath(which) ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }
}
