/*
 * Sorts a dropped list of path strings into files, folders and rejected entries, picks a leading
 * file kind and asks FileTypes for suggested actions. Accept is the entry point. SettleSingle can
 * then rework a one-file result once the caller knows whether that file opens as an archive,
 * replacing its kind and actions. OneSplitSet separately checks whether dropped files form one
 * split set by their StartupBatch key, and picks the file to open.
 */
using System.Collections.Generic;
using DradeRa.Core.Io;

namespace DradeRa.Ui
{
    /// <summary>
    /// 끌어다 놓은 것을 읽은 결과: 파일·폴더·버린 것과 제안할 일.
    /// </summary>
    public sealed class DropResult
    {
        public FileKind DominantKind { get; set; }
        public bool Mixed { get; set; }
        public List<string> Files { get; } = new List<string>();
        public List<string> Folders { get; } = new List<string>();
        public List<string> Rejected { get; } = new List<string>();
        public List<SuggestedAction> Actions { get; set; } = new List<SuggestedAction>();
    }

    /// <summary>끌어다 놓은 경로를 어떻게 읽을지 정하는 규칙.</summary>
    public static class DropInbox
    {
        public static DropResult Accept(IReadOnlyList<string> paths, System.Func<string, bool> isDirectory)
        {
            var result = new DropResult();
            // An empty or null drop returns early with an empty action list, without asking
            // FileTypes.
            if (paths == null || paths.Count == 0)
            {
                result.DominantKind = FileKind.Other;
                result.Mixed = false;
                return result;
            }

            // 따옴표를 벗기고, 겹친 경로는 한 번만 둡니다.
            var seen = new List<string>();
            for (int i = 0; i < paths.Count; i++)
            {
                string path = paths[i];
                string trimmed = TrimPath(path);
                // Only blank entries are rejected, including a bare pair of quotes, which trims to
                // nothing.
                if (trimmed.Length == 0)
                {
                    result.Rejected.Add(path);
                    continue;
                }
                // Duplicates are matched ignoring case, so the first spelling dropped is the one
                // kept.
                if (ContainsIgnoreCase(seen, trimmed)) continue;
                seen.Add(trimmed);
                // With no isDirectory callback, every path counts as a file.
                if (isDirectory != null && isDirectory(trimmed)) result.Folders.Add(trimmed);
                else result.Files.Add(trimmed);
            }

            // A drop of only folders leads with Other and is never marked mixed.
            if (result.Files.Count == 0)
            {
                result.DominantKind = FileKind.Other;
                result.Mixed = false;
            }
            else
            {
                // 파일이 모두 같은 종류일 때만 그 종류를 앞세웁니다.
                FileKind first = FileTypes.KindOf(result.Files[0]);
                bool uniform = true;
                for (int i = 1; i < result.Files.Count; i++)
                    if (FileTypes.KindOf(result.Files[i]) != first) { uniform = false; break; }
                // For example, two files of one kind lead with that kind, while one file of
                // another kind gives Other with Mixed set.
                if (uniform) { result.DominantKind = first; result.Mixed = false; }
                else         { result.DominantKind = FileKind.Other; result.Mixed = true; }
            }

            result.Actions = FileTypes.SuggestForDrop(result.Files, result.Folders);
            return result;
        }

        /// <summary>
        /// 파일 하나만 놓였을 때, 압축파일로 열리지 않는 zip 조각 이름이면 기타 파일로 돌립니다.
        /// </summary>
        public static DropResult SettleSingle(DropResult drop, bool opensAsArchive)
        {
            // Anything other than exactly one file and no folders is returned untouched, and null
            // becomes a fresh empty result.
            if (drop == null || drop.Files.Count != 1 || drop.Folders.Count != 0) return drop ?? new DropResult();
            if (!opensAsArchive && drop.DominantKind == FileKind.Archive
                && ArchiveBytes.LooksLikeZipPartName(drop.Files[0]))
            {
                drop.DominantKind = FileKind.Other;
                drop.Mixed = false;
                drop.Actions = FileTypes.ActionsFor(FileKind.Other);
            }
            return drop;
        }

        /// <summary>
        /// 놓인 파일이 모두 한 벌의 나눈 조각이면 열 파일을 돌려줍니다 — 조각 번호가 없는 파일,
        /// 없으면 이름이 가장 앞선 파일. 폴더가 섞였거나 한 벌이 아니면 null.
        /// </summary>
        public static string OneSplitSet(IReadOnlyList<string> files, int folderCount)
        {
            // Every file's key must match the first file's key, ignoring case, or the result is
            // null.
            if (files == null || files.Count < 2 || folderCount != 0) return null;
            string root = StartupBatch.SetKey(files[0]);
            bool foundPart = false;
            string first = files[0];
            string rootFile = null;
            for (int i = 0; i < files.Count; i++)
            {
                string file = files[i];
                string name = StartupBatch.SetKey(file);
                if (!string.Equals(name, root, System.StringComparison.OrdinalIgnoreCase)) return null;
                // A file whose key equals its own trimmed path counts as the root file; if several
                // do, the last one seen wins.
                if (string.Equals(name, file.Trim(), System.StringComparison.OrdinalIgnoreCase)) rootFile = file;
                else foundPart = true;
                if (string.Compare(file, first, System.StringComparison.OrdinalIgnoreCase) < 0) first = file;
            }
            // A set made only of root files, with no part, is not treated as split.
            return foundPart ? (rootFile ?? first) : null;
        }

        /// <summary>
        /// Trims outer whitespace, then strips at most one pair of enclosing quotes, so a lone
        /// quote is left as it is.
        /// </summary>
        private static string TrimPath(string value)
        {
            string trimmed = value.Trim();
            if (trimmed.Length >= 2 && trimmed[0] == '"' && trimmed[trimmed.Length - 1] == '"')
                trimmed = trimmed.Substring(1, trimmed.Length - 2);
            return trimmed;
        }

        private static bool ContainsIgnoreCase(List<string> list, string value)
        {
            for (int i = 0; i < list.Count; i++)
                if (string.Equals(list[i], value, System.StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }
}
