using System;
using System.Collections.ObjectModel;

namespace DradeRa.Ui;

/// <summary>One row of the shortcut table — modifiers plus a key name.</summary>
public sealed class ShortcutEntry
{
    /// <summary>
    /// Shift and Alt default to false, and no row in the table sets them.
    /// </summary>
    public bool Ctrl { get; set; }
    public bool Shift { get; set; }
    public bool Alt { get; set; }
    public string Key { get; set; } = string.Empty;
    public string CommandId { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
}

/// <summary>
/// Pure record of the shortcut table — no shortcut behaviour here; it feeds the hint text and
/// the key-to-command lookup.
/// </summary>
public static class ShortcutMap
{
    /// <summary>The shortcut table (order kept: Ctrl group, then no-modifier keys).</summary>
    public static ReadOnlyCollection<ShortcutEntry> All { get; } = new(new[]
    {
        new ShortcutEntry { Ctrl = true,  CommandId = "file.open",    Key = "O",       Label = "파일 열기" },
        new ShortcutEntry { Ctrl = true,  CommandId = "archive.new",  Key = "N",       Label = "새 압축" },
        new ShortcutEntry { Ctrl = true,  CommandId = "archive.extract",    Key = "E", Label = "추출" },
        new ShortcutEntry { Ctrl = true,  CommandId = "view.search",       Key = "F", Label = "검색" },
        new ShortcutEntry { Ctrl = true,  CommandId = "archive.test",      Key = "T", Label = "무결성 검사" },
        new ShortcutEntry { Ctrl = true,  CommandId = "view.preview",     Key = "P",   Label = "미리보기" },
        new ShortcutEntry { Ctrl = true,  CommandId = "view.close",     Key = "W",     Label = "닫기" },
        new ShortcutEntry { Ctrl = true,  CommandId = "edit.selectAll", Key = "A",     Label = "전체 선택" },
        new ShortcutEntry { Ctrl = true,  CommandId = "edit.copy",      Key = "C",     Label = "복사" },
        new ShortcutEntry { Ctrl = true,  CommandId = "edit.paste",     Key = "V",     Label = "붙여넣기" },
        new ShortcutEntry { Ctrl = false, CommandId = "edit.rename",   Key = "F2",      Label = "이름 변경" },
        new ShortcutEntry { Ctrl = false, CommandId = "edit.delete",   Key = "Delete",  Label = "삭제" },
        new ShortcutEntry { Ctrl = false, CommandId = "view.refresh",    Key = "F5",     Label = "새로고침" },
        new ShortcutEntry { Ctrl = false, CommandId = "app.cancel",     Key = "Escape",  Label = "취소" },
        new ShortcutEntry { Ctrl = false, CommandId = "app.help",      Key = "F1",       Label = "도움말" },
        new ShortcutEntry { Ctrl = true,  CommandId = "archive.create", Key = "S",       Label = "압축하기" },
    });

    /// <summary>Returns the "Ctrl+O"、"Ctrl+A"、"Delete" hint shown on shortcut-bearing buttons, or "" when none exists.</summary>
    public static string HintFor(string commandId)
    {
        if (string.IsNullOrEmpty(commandId))
        {
            return string.Empty;
        }
        // The first row with this command ID wins, so the table order decides which hint shows if
        // an ID repeats.
        for (var i = 0; i < All.Count; i++)
        {
            var entry = All[i];
            // Command IDs match ordinally and case-sensitively, unlike key names in CommandFor.
            if (!string.Equals(entry.CommandId, commandId, StringComparison.Ordinal))
            {
                continue;
            }
            // Modifiers always come out in the order Ctrl, Shift, Alt. A row with Ctrl, Shift and
            // key "S" would read "Ctrl+Shift+S". Current rows give only "Ctrl+X" or a bare key
            // such as "F5".
            var prefix = string.Empty;
            if (entry.Ctrl) prefix += "Ctrl+";
            if (entry.Shift) prefix += "Shift+";
            if (entry.Alt) prefix += "Alt+";
            return prefix + entry.Key;
        }
        return string.Empty;
    }

    /// <summary>
    /// True for the commands that belong to text input: select all, copy, paste and delete.
    /// </summary>
    public static bool BelongsToTextInput(string commandId) =>
        commandId == "edit.selectAll"
        || commandId == "edit.copy"
        || commandId == "edit.paste"
        || commandId == "edit.delete";

    /// <summary>
    /// Resolves which command these modifiers and key name carry; returns null on no match.
    /// </summary>
    public static string? CommandFor(bool ctrl, bool shift, bool alt, string? key)
    {
        // A null or empty key never resolves, even if some row had an empty Key.
        if (string.IsNullOrEmpty(key))
        {
            return null;
        }
        for (var i = 0; i < All.Count; i++)
        {
            var e = All[i];
            // All three modifiers must match exactly, so Ctrl+Shift+O resolves to nothing rather
            // than file.open. The key name ignores case, so "o" matches "O". On duplicates the
            // earlier row wins.
            if (e.Ctrl == ctrl
                && e.Shift == shift
                && e.Alt == alt
                && string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase))
            {
                return e.CommandId;
            }
        }
        return null;
    }
}
