using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace DradeRa.Core.Update;

/// <summary>
/// 새 판이 나오면 그냥 가져다 놓는다
/// 자동 설치가 켜져 있고, 자동 확인이 켜져 있고, 새 버전이 있고, 넘김 버전이 아닐 때
/// </summary>
public static class AutoUpdate
{
    /// <param name="autoInstall">자동 설치를 켜면 가져다 놓는다</param>
    /// <param name="checkUpdates">자동 확인이 켜져 있으면 알아서 보러 간다</param>
    /// <param name="newVersion">알림표의 새 판(비면 보러 가지 않는다)</param>
    /// <param name="skipVersion">이 버전과 같으면 멈춘다(비면 멈추지 않는다)</param>
    public static bool ShouldDownload(bool autoInstall, bool checkUpdates, string newVersion, string skipVersion)
    {
        // All four conditions must hold before a download starts.
        if (!autoInstall) return false;
        if (!checkUpdates) return false;
        if (string.IsNullOrWhiteSpace(newVersion)) return false;

        string v = newVersion.Trim();
        string skip = skipVersion?.Trim() ?? "";
        // The skip match is an exact ordinal string match after trimming. An empty skip never
        // blocks.
        if (!string.IsNullOrEmpty(skip) && v == skip) return false;
        return true;
    }

    /// <summary>
    /// 설치하기 전 한 번 더 살펴본다
    /// 지문이 틀리면(파일이 바뀌면) 무엇이 와도 가져다 놓지 않는다
    /// 다른 럭스집(탐색기 메뉴로 켜 둔 것 등)이 떠 있으면 프로세스 수를 넘겨 받는다
    /// </summary>
    /// <returns>오류 문장, 설치해도 된다면 null</returns>
    public static string? CanInstallNow(string? msiPath, string? expectedSha256, int otherDradeRaProcesses)
    {
        // Checks run in this order: file, fingerprint format, fingerprint match, and only then
        // other processes. A bad file is reported before the process count.
        if (string.IsNullOrWhiteSpace(msiPath) || !File.Exists(msiPath))
            return "받아 둔 설치 파일이 없습니다";

        // A SHA-256 hex fingerprint is 64 characters (32 bytes).
        if (string.IsNullOrWhiteSpace(expectedSha256) || expectedSha256.Length != 64)
            return "알림표의 지문이 이상합니다";

        foreach (char c in expectedSha256)
        {
            if (!char.IsAsciiHexDigit(c)) return "알림표의 지문이 이상합니다";
        }

        string actual;
        using (var fs = File.OpenRead(msiPath))
            actual = Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();

        // Both sides are lowercased, so an uppercase fingerprint in the manifest still matches.
        if (actual != expectedSha256.ToLowerInvariant())
            return "받은 파일의 지문이 알림표와 다릅니다 — 설치하지 않습니다";

        if (otherDradeRaProcesses > 0)
            return "다른 럭스집이 아직 열려 있어 다음에 닫을 때 설치합니다";

        return null;
    }

    /// <summary>설치 관리자에게 넘길 자식 프로세스용 명령줄 인자</summary>
    public static IReadOnlyList<string> InstallerArguments(string msiPath)
    {
        // Each item is one argument, so msiPath stays a single item even when it contains spaces.
        return new[] { "/i", msiPath, "/passive", "/norestart" };
    }
}
