using System.Runtime.InteropServices;
using DradeRa.Core.Shell;
using DradeRa.Ui;
using Microsoft.Win32;

namespace DradeRa.App;

/// <summary>
/// 탐색기 메뉴를 이 PC 의 레지스트리(HKCU)에 바로 적고 지웁니다 — 적을 값은 <see cref="ShellRegistration"/> 의
/// 계획 그대로여서 .reg 파일·설치 조각과 같습니다. 관리자 권한은 필요 없습니다.
/// </summary>
internal static class ShellApply
{
    private const int SHCNE_ASSOCCHANGED = 0x08000000;
    private const int SHCNF_IDLIST = 0;

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, int flags, IntPtr item1, IntPtr item2);

    /// <summary>계획의 값을 모두 적고 탐색기에 알립니다. 알림줄에 낼 한 줄을 돌려줍니다.</summary>
    public static string Register(string exePath)
    {
        RegPlan plan = ShellRegistration.BuildPlan(exePath);
        if (plan.Entries.Count == 0) return "등록하지 못했습니다: 프로그램 자리를 모릅니다";
        try
        {
            foreach (RegEntry e in plan.Entries)
            {
                using RegistryKey key = Registry.CurrentUser.CreateSubKey(e.KeyPath, writable: true);
                key.SetValue(e.ValueName, e.Value, RegistryValueKind.String);
            }
        }
        catch (Exception ex)
        {
            return "등록하지 못했습니다: " + Labels.ErrorText(ex.Message);
        }
        SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
        return "탐색기 메뉴를 등록했습니다: 값 " + plan.Entries.Count + "개 (" + exePath + ")";
    }

    /// <summary>럭스집이 만든 키를 통째로 지우고, 함께 쓰는 「연결 프로그램」 목록에서는 값만 뺍니다.</summary>
    public static string Unregister()
    {
        RegPlan plan = ShellRegistration.BuildPlan(Environment.ProcessPath ?? "dradera-app.exe");
        int removed = 0;
        try
        {
            foreach (string keyPath in plan.KeysToRemove)
            {
                using (RegistryKey? there = Registry.CurrentUser.OpenSubKey(keyPath))
                    if (there is null) continue;
                Registry.CurrentUser.DeleteSubKeyTree(keyPath, throwOnMissingSubKey: false);
                removed++;
            }
            foreach (string ext in ShellRegistration.Extensions)
            {
                using RegistryKey? list = Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + ext + @"\OpenWithProgids", writable: true);
                list?.DeleteValue(ShellRegistration.ProgId, throwOnMissingValue: false);
            }
        }
        catch (Exception ex)
        {
            return "해제하지 못했습니다: " + Labels.ErrorText(ex.Message);
        }
        SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
        return removed == 0 ? "지울 탐색기 메뉴가 없습니다" : "탐색기 메뉴를 지웠습니다: 키 " + removed + "개";
    }
}
