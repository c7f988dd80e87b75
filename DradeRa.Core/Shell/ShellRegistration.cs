using System.Text;

namespace DradeRa.Core.Shell;

/// <summary>
/// Windows 셸 메뉴(레지스트리) 모델을 한 곳에서 만든다. .reg 본문과 WiX 조각은 모두 이 모델에서 나온다.
/// </summary>
public static class ShellRegistration
{
    /// <summary>
    /// This must match the DradeRa.Archive literal in the key paths below and the value name
    /// removed in RenderRegFile, since each is written separately.
    /// </summary>
    public const string ProgId = "DradeRa.Archive";

    // `--` 가 아니라 `―` (EM DASH) 를 쓴다. 다른 메뉴 제목도 같은 표기를 쓴다.
    public const string ArchiveMenuTitle = "럭스집 ― 압축파일";

    public const string ArchiveMenuUnderProgId = @"Software\Classes\DradeRa.Archive\shell\DradeRaArchive";
    /// <summary>
    /// SystemFileAssociations keys show the menu even when another program owns the extension's
    /// default handler.
    /// </summary>
    public static string ArchiveMenuUnderExtension(string ext) =>
        @"Software\Classes\SystemFileAssociations\" + ext + @"\shell\DradeRaArchive";

    /// <summary>
    /// An empty exePath yields an empty plan; RenderRegFile then writes only the header, or for
    /// removal only the OpenWithProgids deletions.
    /// </summary>
    public static RegPlan BuildPlan(string exePath)
    {
        // 빈 경로로는 명령줄을 만들 수 없으므로 빈 계획을 돌려준다.
        if (string.IsNullOrEmpty(exePath)) return new RegPlan { Entries = new(), KeysToRemove = new() };

        var plan = new RegPlan { Entries = new(), KeysToRemove = new() };

        // 파일 연결: 기본 열기 동사는 ProgId 에만 건다.
        AddEntry(plan.Entries, @"Software\Classes\DradeRa.Archive", "", "럭스집 압축파일");
        // The icon value is path,index with the exe unquoted; 0 is its first icon resource.
        AddEntry(plan.Entries, @"Software\Classes\DradeRa.Archive\DefaultIcon", "", $"{exePath},0");
        // Both the exe and %1 are quoted so that paths with spaces reach the program as single
        // arguments.
        AddEntry(plan.Entries, @"Software\Classes\DradeRa.Archive\shell\open\command", "", $"{Quote(exePath)} \"%1\"");

        // 모든 파일에 붙는 서브메뉴. 각 항목의 순서는 하위 키 이름 앞의 숫자로 정한다.
        AddSubCommandRoot(plan, @"Software\Classes\*\shell\DradeRa", "럭스집", exePath,
            new[] { ("10zip", "ZIP 으로 압축", "--pack:zip"),
                ("20sevenz", "7Z 으로 압축 (가장 작게)", "--pack:7z"),
                ("30ask", "압축 만들기… (형식·암호)", "--zip"),
                ("40open", "럭스집으로 열기", "--open") });
        // 폴더에도 같은 메뉴를 건다.
        AddSubCommandRoot(plan, @"Software\Classes\Directory\shell\DradeRa", "럭스집", exePath,
            new[] { ("10zip", "ZIP 으로 압축", "--pack:zip"),
                ("20sevenz", "7Z 으로 압축 (가장 작게)", "--pack:7z"),
                ("30ask", "압축 만들기… (형식·암호)", "--zip"),
                ("40open", "럭스집으로 열기", "--open") });
        // 압축파일 — ProgId 아래와 각 확장자 아래에 같은 동사를 건다.
        AddSubCommandRoot(plan, ArchiveMenuUnderProgId, ArchiveMenuTitle, exePath, ArchiveVerbs);
        // Extensions feeds the archive menus, the OpenWithProgids values and both removal lists,
        // so adding one extension updates all of them.
        foreach (var ext in Extensions)
        {
            AddSubCommandRoot(plan, ArchiveMenuUnderExtension(ext), ArchiveMenuTitle, exePath, ArchiveVerbs);
        }

        // 그림
        var imageExt = new[] { ".jpg", ".jpeg", ".png", ".webp", ".bmp", ".gif", ".tif", ".tiff" };
        // The numbers step by 10 so that a new verb can be slotted between two others without
        // renaming keys.
        var imageVerbs = new[] {
            ("10png", "PNG 로 바꾸기", "--img:png"),
            ("20jpg", "JPG 로 바꾸기", "--img:jpg"),
            ("30webp", "WebP 로 바꾸기", "--img:webp"),
            ("40resize", "크기 바꾸기…", "--img-resize"),
            ("50pdf", "PDF 로 묶기", "--img-pdf") };
        foreach (var ext in imageExt)
        {
            var key = @"Software\Classes\SystemFileAssociations\" + ext + @"\shell\DradeRaImage";
            AddSubCommandRoot(plan, key, "럭스집 ― 그림", exePath, imageVerbs);
        }

        // 영상·오디오
        var mediaExt = new[] { ".mp4", ".mkv", ".avi", ".mov", ".webm", ".wmv", ".flv", ".m4v",
                               ".ts", ".mp3", ".m4a", ".wav", ".flac", ".aac", ".ogg" };
        var mediaVerbs = new[] {
            ("10encode", "영상 바꾸기 · 빠른 설정…", "--encode"),
            ("20audio", "오디오만 뽑기 (MP3)", "--audio"),
            ("30sub", "자막 뽑기", "--subtitle") };
        foreach (var ext in mediaExt)
        {
            var key = @"Software\Classes\SystemFileAssociations\" + ext + @"\shell\DradeRaMedia";
            AddSubCommandRoot(plan, key, "럭스집 ― 영상·오디오", exePath, mediaVerbs);
        }

        // PDF
        {
            var key = @"Software\Classes\SystemFileAssociations\.pdf\shell\DradeRaPdf";
            var verbs = new[] {
                ("10edit", "쪽 손질…", "--pdf-edit"),
                ("20merge", "합치기…", "--pdf-merge"),
                ("30image", "그림으로 바꾸기", "--pdf-image") };
            AddSubCommandRoot(plan, key, "럭스집 ― PDF", exePath, verbs);
        }

        // 문서 — 글자만 뽑기.
        var docExt = new[] { ".hwpx", ".docx", ".xlsx", ".pptx", ".odt" };
        foreach (var ext in docExt)
        {
            var key = @"Software\Classes\SystemFileAssociations\" + ext + @"\shell\DradeRaDoc";
            var verbs = new[] {
                ("10text", "글자만 뽑기", "--doc-text") };
            AddSubCommandRoot(plan, key, "럭스집 ― 문서", exePath, verbs);
        }

        // 압축 확장자의 "연결 프로그램" 목록에 ProgId 를 더한다.
        foreach (var ext in Extensions)
            AddEntry(plan.Entries, @"Software\Classes\" + ext + @"\OpenWithProgids", ProgId, "");

        // 지우기 — DradeRa 소유 키만 나열한다.
        plan.KeysToRemove.Add(@"Software\Classes\DradeRa.Archive");
        // Every root key written above must appear in this list, or removal leaves that menu
        // behind.
        plan.KeysToRemove.Add(@"Software\Classes\*\shell\DradeRa");
        plan.KeysToRemove.Add(@"Software\Classes\Directory\shell\DradeRa");
        foreach (var ext in Extensions) plan.KeysToRemove.Add(ArchiveMenuUnderExtension(ext));
        foreach (var ext in imageExt)
            plan.KeysToRemove.Add(@"Software\Classes\SystemFileAssociations\" + ext + @"\shell\DradeRaImage");
        foreach (var ext in mediaExt)
            plan.KeysToRemove.Add(@"Software\Classes\SystemFileAssociations\" + ext + @"\shell\DradeRaMedia");
        plan.KeysToRemove.Add(@"Software\Classes\SystemFileAssociations\.pdf\shell\DradeRaPdf");
        foreach (var ext in docExt)
            plan.KeysToRemove.Add(@"Software\Classes\SystemFileAssociations\" + ext + @"\shell\DradeRaDoc");
        // This plan never writes these two keys; they appear only in the removal list.
        plan.KeysToRemove.Add(@"Software\Classes\*\shell\dradera.zip");
        plan.KeysToRemove.Add(@"Software\Classes\Directory\shell\dradera.zip");
        return plan;
    }

    /// <summary>키 경로·값 이름·값으로 항목 하나를 더한다.</summary>
    private static void AddEntry(List<RegEntry> entries, string keyPath, string valueName, string value)
    {
        entries.Add(new RegEntry { KeyPath = keyPath, ValueName = valueName, Value = value });
    }

    /// <summary>
    /// 서브메뉴(SubCommands) 구조로 묶은 메뉴 하나를 rootKey 아래에 만든다. 하위 항목마다 아이콘과 명령줄을 적는다.
    /// </summary>
    private static void AddSubCommandRoot(RegPlan plan, string rootKey, string displayName, string exePath,
        (string Sub, string Label, string Action)[] children)
    {
        AddEntry(plan.Entries, rootKey, "", displayName);
        AddEntry(plan.Entries, rootKey, "Icon", $"{exePath},0");
        // An empty SubCommands value makes Explorer build a cascading menu from the child keys
        // under rootKey\shell.
        AddEntry(plan.Entries, rootKey, "SubCommands", "");
        foreach (var (sub, label, action) in children)
        {
            var child = rootKey + @"\shell\" + sub;
            AddEntry(plan.Entries, child, "", label);
            AddEntry(plan.Entries, child, "Icon", $"{exePath},0");
            // For example, exe C:\App\d.exe with --here gives "C:\App\d.exe" --here "%1".
            AddEntry(plan.Entries, child + @"\command", "", $"{Quote(exePath)} {action} \"%1\"");
        }
    }

    /// <summary>
    /// .reg 파일 본문. forRemoval 이면 소유 키와 OpenWithProgids 값을 지우는 본문을 만든다.
    /// </summary>
    public static string RenderRegFile(RegPlan plan, bool forRemoval)
    {
        var sb = new StringBuilder();
        sb.Append("Windows Registry Editor Version 5.00\r\n\r\n");
        // Both branches touch only HKEY_CURRENT_USER, matching the per-user keys in the plan.
        if (forRemoval)
        {
            // [-key] deletes the key with all its subkeys, so every listed key must belong to
            // DradeRa alone.
            foreach (var key in plan.KeysToRemove)
                sb.Append($@"[-HKEY_CURRENT_USER\{key}]" + "\r\n\r\n");
            // OpenWithProgids 는 다른 프로그램과 함께 쓰는 키라 키째 지우지 않고 값만 지운다.
            foreach (var ext in Extensions)
                sb.Append($@"[HKEY_CURRENT_USER\Software\Classes\{ext}\OpenWithProgids]" + "\r\n\"DradeRa.Archive\"=-\r\n\r\n");
            return sb.ToString();
        }
        // (keyPath, valueName, value) 순서의 항목을 .reg 문법으로 그대로 찍는다.
        string? currentKey = null;
        foreach (var e in plan.Entries)
        {
            // A header is written only when the key changes, so values added consecutively share
            // one block; a non-adjacent repeat gets another header.
            if (e.KeyPath != currentKey)
            {
                if (currentKey != null) sb.Append("\r\n");
                sb.Append($@"[HKEY_CURRENT_USER\{e.KeyPath}]" + "\r\n");
                currentKey = e.KeyPath;
            }
            var val = EscapeRegValue(e.Value);
            // An empty value name means the key's default value, written as @ in .reg syntax.
            if (string.IsNullOrEmpty(e.ValueName))
                sb.Append($"@=\"{val}\"\r\n");
            else
                sb.Append($"\"{EscapeRegValue(e.ValueName)}\"=\"{val}\"\r\n");
        }
        return sb.ToString();
    }

    private static string Quote(string s) => $"\"{s}\"";

    /// <summary>REG_SZ 값 문자열 안의 `\` 와 `"` 를 이스케이프한다.</summary>
    private static string EscapeRegValue(string s)
    {
        var sb = new StringBuilder();
        foreach (var ch in s)
        {
            // For example, C:\Apps\d.exe becomes C:\\Apps\\d.exe; other characters pass through
            // unchanged.
            if (ch == '\\') sb.Append(@"\\");
            else if (ch == '"') sb.Append(@"\""");
            else sb.Append(ch);
        }
        return sb.ToString();
    }

    /// <summary>
    /// RegPlan → WiX 조각. 항목마다 컴포넌트 하나를 HKCU 아래에 만든다.
    /// </summary>
    public static string RenderWixFragment(RegPlan plan)
    {
        var lines = new List<string>
        {
            @"<?xml version=""1.0"" encoding=""utf-8""?>",
            "<!-- 이 파일은 손으로 고치지 마라. DradeRa.Core.Shell.ShellRegistration 이 만든다. -->",
            "<!-- 무엇을 적을지는 그쪽 한 곳에서만 정한다. -->",
            @"<Wix xmlns=""http://wixtoolset.org/schemas/v4/wxs"">",
            "  <Fragment>",
            @"    <ComponentGroup Id=""ShellRegistryGroup"" Directory=""INSTALLFOLDER"">",
        };
        // Component ids come from the entry index, so inserting or reordering entries renumbers
        // every later ShellRegN.
        for (var i = 0; i < plan.Entries.Count; i++)
        {
            var e = plan.Entries[i];
            // Invariant culture keeps the ids independent of the build machine's locale.
            var id = "ShellReg" + i.ToString(System.Globalization.CultureInfo.InvariantCulture);
            var key = Xml(e.KeyPath);
            var val = Xml(e.Value);
            // Each value is its own component's KeyPath, which is why every entry gets a separate
            // component; Guid="*" leaves the GUID to WiX.
            lines.Add($@"      <Component Id=""{id}"" Guid=""*"">");
            if (e.ValueName == null || e.ValueName.Length == 0)
                lines.Add($@"        <RegistryValue Root=""HKCU"" Key=""{key}"" Value=""{val}"" Type=""string"" KeyPath=""yes"" />");
            else
            {
                var name = Xml(e.ValueName);
                lines.Add($@"        <RegistryValue Root=""HKCU"" Key=""{key}"" Name=""{name}"" Value=""{val}"" Type=""string"" KeyPath=""yes"" />");
            }
            lines.Add("      </Component>");
        }
        lines.Add("    </ComponentGroup>");
        lines.Add("  </Fragment>");
        lines.Add("</Wix>");
        return string.Join("\n", lines);
    }

    /// <summary>
    /// This escapes the characters that would break a double-quoted attribute; null becomes empty.
    /// </summary>
    private static string Xml(string? s) => (s ?? "")
        .Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");

    /// <summary>
    /// 등록 대상 압축 확장자의 단일 출처.
    /// </summary>
    public static readonly string[] Extensions = {
        ".zip", ".zipx", ".tar", ".tgz", ".tbz2", ".txz", ".tlz",
        ".gz", ".bz2", ".xz", ".lzma", ".zst", ".tzst", ".7z",
        ".alz", ".egg", ".rar", ".cbz", ".cbr", ".cb7",
    };

    /// <summary>
    /// 압축파일 메뉴에 얹는 동사들.
    /// </summary>
    public static readonly (string Sub, string Label, string Action)[] ArchiveVerbs = {
        ("10here", "여기서 풀기", "--here"),
        ("20to", "폴더에 풀기", "--to"),
        ("30test", "무결성 검사", "--test"),
        ("40open", "럭스집으로 열기", "--open"),
    };
}
