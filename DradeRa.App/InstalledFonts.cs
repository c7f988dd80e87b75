using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace DradeRa.App;

/// <summary>
/// 이 PC 에 깔린 글꼴 이름.
/// 읽을 수 없으면 <c>null</c> 을 돌려준다 — 못 읽은 것을 '없다' 로 답하지 않는다.
/// </summary>
internal static class InstalledFonts
{
    private static System.Collections.Generic.HashSet<string>? _names;
    private static bool _failed;
    private static readonly object Gate = new();

    /// <summary>이 글꼴이 깔려 있는지. 글꼴을 안 가리켰거나(<c>null</c>·빈 칸) 목록을 못 읽으면 <c>true</c> — 못 읽은 것을 없다로 치지 않는다.</summary>
    public static bool IsInstalled(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return true;   // 글꼴을 안 가리킴
        var names = Names();
        return names == null || names.Contains(name.Trim());   // 못 읽음 → 있다로 본다
    }

    private static System.Collections.Generic.HashSet<string>? Names()
    {
        lock (Gate)
        {
            // The first result is cached, and so is a failure, so fonts are enumerated at most
            // once. The lock keeps concurrent first calls from enumerating twice.
            if (_names != null || _failed) return _names;
            try
            {
                // The comparison ignores case. Both Source and every localized family name are
                // added, so either form matches.
                var set = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var ff in Fonts.SystemFontFamilies)
                {
                    set.Add(ff.Source);
                    foreach (var v in ff.FamilyNames.Values) set.Add(v);
                }
                _names = set.Count > 0 ? set : null;   // 빈 목록도 못 읽음으로 친다
                _failed = _names == null;
            }
            catch { _failed = true; }
            return _names;
        }
    }
}
