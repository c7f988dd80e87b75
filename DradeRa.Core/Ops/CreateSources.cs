using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace DradeRa.Core.Ops
{
    /// <summary>
    /// One entry that will go into the archive, and the file or folder it comes from.
    /// </summary>
    public sealed class CreateSourceEntry
    {
        /// <summary>Slash-separated name the entry will carry in the archive.</summary>
        public string EntryName { get; set; } = string.Empty;

        /// <summary>Path on disk this name came from.</summary>
        public string SourcePath { get; set; } = string.Empty;

        public bool IsDirectory { get; set; }

        /// <summary>When the source was last written — the zip entry's own stamp.</summary>
        public DateTime LastModified { get; set; }

        /// <summary>The source's file attributes.</summary>
        public FileAttributes Attributes { get; set; }
    }

    /// <summary>The result of expanding the list the user dragged in.</summary>
    public sealed class CreateSourceSet
    {
        public List<CreateSourceEntry> Entries { get; } = new List<CreateSourceEntry>();

        /// <summary>Sources that were given but do not exist, in order.</summary>
        public List<string> NotFound { get; } = new List<string>();

        /// <summary>
        /// Names that had to be changed to stay distinct, and the name each one ended up
        /// with — "보고서 → 보고서 (2)".
        /// </summary>
        public List<string> Adjusted { get; } = new List<string>();

        public bool Cancelled { get; set; }
    }

    /// <summary>
    /// Reads what the user actually dragged and says what would go in, before anything
    /// compresses — a stat and a walk, not file contents.
    /// </summary>
    public static class CreateSources
    {
        private sealed class Root
        {
            public string Given = string.Empty;
            public string Full = string.Empty;
            public bool IsDirectory;
            public string[] Parts = Array.Empty<string>();
            public string Name = string.Empty;
        }

        public static CreateSourceSet Expand(IList<string> sources)
        {
            return Expand(sources, null, null);
        }

        public static CreateSourceSet Expand(IList<string> sources, Func<bool> cancelled, Action<int, string> onSource)
        {
            var set = new CreateSourceSet();
            var roots = new List<Root>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (string given in sources)
            {
                if (string.IsNullOrEmpty(given)) continue;
                bool isFile = File.Exists(given);
                bool isDir = !isFile && Directory.Exists(given);
                if (!isFile && !isDir) { set.NotFound.Add(given); continue; }

                string full = TrimEndSeparators(Path.GetFullPath(given));
                if (!seen.Add(full)) continue;
                var r = new Root();
                r.Given = given;
                r.Full = full;
                r.IsDirectory = isDir;
                r.Parts = PartsOf(full);
                r.Name = r.Parts.Length == 0 ? string.Empty : r.Parts[r.Parts.Length - 1];
                roots.Add(r);
            }

            MakeRootNamesDistinct(roots, set.Adjusted);
            var used = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (Root root in roots)
            {
                // Checked once per source, so a long run can still be stopped between sources.
                if (cancelled != null && cancelled()) { set.Cancelled = true; break; }

                if (!root.IsDirectory)
                {
                    AddEntry(set, used, root.Name, root.Full, false);
                    if (onSource != null) onSource(set.Entries.Count, root.Given);
                    continue;
                }

                string prefix = root.Name.Length == 0 ? string.Empty : root.Name + "/";
                // A folder with nothing in it still goes into the archive as its own entry.
                // A subfolder the user may not read is skipped, not the whole walk.
                var walk = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 };
                string[] folders = Directory.GetDirectories(root.Full, "*", walk);
                string[] files = Directory.GetFiles(root.Full, "*", walk);

                if (folders.Length == 0 && files.Length == 0 && root.Name.Length > 0)
                {
                    AddEntry(set, used, root.Name, root.Full, true);
                }
                foreach (string sub in folders)
                {
                    AddEntry(set, used, prefix + RelativeOf(root.Full, sub), sub, true);
                }
                foreach (string f in files)
                {
                    AddEntry(set, used, prefix + RelativeOf(root.Full, f), f, false);
                }
                if (onSource != null) onSource(set.Entries.Count, root.Given);
            }
            return set;
        }

        /// <summary>
        /// Two different sources with the same name would both land under one name in the
        /// archive. Root names that clash get their parent folders added, one level at a time,
        /// until they differ.
        /// </summary>
        private static void MakeRootNamesDistinct(List<Root> roots, List<string> adjusted)
        {
            var byName = new Dictionary<string, List<Root>>(StringComparer.OrdinalIgnoreCase);
            foreach (Root root in roots)
            {
                List<Root> list;
                if (!byName.TryGetValue(root.Name, out list))
                {
                    list = new List<Root>();
                    byName[root.Name] = list;
                }
                list.Add(root);
            }

            foreach (List<Root> clash in byName.Values)
            {
                if (clash.Count < 2) continue;
                int deepest = 0;
                foreach (Root root in clash) deepest = Math.Max(deepest, root.Parts.Length);
                for (int depth = 2; depth <= deepest + 1; depth++)
                {
                    var got = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    bool unique = true;
                    foreach (Root root in clash)
                    {
                        if (!got.Add(TailOf(root.Parts, depth))) { unique = false; break; }
                    }
                    if (!unique && depth <= deepest) continue;
                    foreach (Root root in clash)
                    {
                        string before = root.Name;
                        root.Name = TailOf(root.Parts, depth);
                        if (!string.Equals(before, root.Name, StringComparison.Ordinal))
                        {
                            adjusted.Add(before + " → " + root.Name);
                        }
                    }
                    break;
                }
            }
        }

        private static void AddEntry(CreateSourceSet set, Dictionary<string, bool> used, string name, string path, bool isDirectory)
        {
            string final = name;
            bool existing;
            if (used.TryGetValue(final, out existing))
            {
                // The same directory reached twice needs only one entry.
                if (isDirectory && existing) return;
                string parent = string.Empty;
                string leaf = name;
                int cut = name.LastIndexOf('/');
                if (cut >= 0) { parent = name.Substring(0, cut + 1); leaf = name.Substring(cut + 1); }
                string stem = isDirectory ? leaf : Path.GetFileNameWithoutExtension(leaf);
                string ext = isDirectory ? string.Empty : Path.GetExtension(leaf);
                for (int n = 2; ; n++)
                {
                    final = parent + stem + " (" + n.ToString(CultureInfo.InvariantCulture) + ")" + ext;
                    if (!used.ContainsKey(final)) break;
                }
                set.Adjusted.Add(name + " → " + final);
            }
            used[final] = isDirectory;

            var e = new CreateSourceEntry();
            e.EntryName = final;
            e.SourcePath = path;
            e.IsDirectory = isDirectory;
            try
            {
                var info = isDirectory ? (FileSystemInfo)new DirectoryInfo(path) : new FileInfo(path);
                e.LastModified = info.LastWriteTime;
                e.Attributes = info.Attributes;
            }
            catch (Exception)
            {
                e.LastModified = DateTime.Now;
                e.Attributes = isDirectory ? FileAttributes.Directory : FileAttributes.Normal;
            }
            set.Entries.Add(e);
        }

        private static string TailOf(string[] parts, int count)
        {
            int from = Math.Min(count, parts.Length);
            return string.Join("/", parts, parts.Length - from, from);
        }

        /// <summary>
        /// "C:\A\Documents" (and "D:\", "/home/me/.git") into its parents' and own names,
        /// with the drive colon left out; a bare drive gives none.
        /// </summary>
        private static string[] PartsOf(string full)
        {
            string[] raw = full.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
                StringSplitOptions.RemoveEmptyEntries);
            var parts = new List<string>();
            foreach (string seg in raw)
            {
                // Colons and question marks are not valid inside an entry name, so they are taken out.
                string kept = seg.Replace(":", string.Empty).Replace("?", string.Empty);
                if (kept.Length > 0 && kept != ".") parts.Add(kept);
            }
            if (raw.Length == 1 && raw[0].EndsWith(":", StringComparison.Ordinal)) return Array.Empty<string>();
            return parts.ToArray();
        }

        /// <summary>
        /// Drops trailing separators, but "D:\" stays "D:\" and "/" stays "/".
        /// </summary>
        private static string TrimEndSeparators(string path)
        {
            string trimmed = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (trimmed.Length == 0) return path; // "/" alone
            if (trimmed.EndsWith(":", StringComparison.Ordinal))
            {
                return trimmed + Path.DirectorySeparatorChar; // "D:" -> "D:\"
            }
            return trimmed;
        }

        private static string RelativeOf(string root, string full)
        {
            return full.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                .Replace(Path.DirectorySeparatorChar, '/');
        }
    }
}
