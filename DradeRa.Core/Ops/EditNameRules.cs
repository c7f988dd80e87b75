using System;
using System.Collections.Generic;
using DradeRa.Core.Safety;

namespace DradeRa.Core.Ops
{
    /// <summary>
    /// The name rules 이름 바꾸기 applies: an archive keeps at most one spelling of a path,
    /// and one name cannot be a file and a folder at once. Comparison is NFC-folded and
    /// case-insensitive.
    /// </summary>
    internal sealed class EditNameRules
    {
        private readonly HashSet<string> _files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>One path, with forward slashes, NFC-folded and without a trailing slash.</summary>
        public static string Key(string name)
        {
            // "a\b/" becomes "a/b", so slash style and a trailing slash never make two names
            // differ.
            return PathGuard.Nfc((name ?? string.Empty).Replace('\\', '/')).TrimEnd('/');
        }

        /// <param name="name">An entry name — folded, and its parent folders recorded as well.</param>
        public void Add(string name, bool isDirectory)
        {
            string k = Key(name);
            // An empty name is never recorded.
            if (k.Length == 0) return;
            if (isDirectory) _folders.Add(k);
            else _files.Add(k);
            int cut = k.LastIndexOf('/');
            // cut > 0 means a slash at index 0 is never treated as a parent, and cut - 1 below
            // stays at 0 or above.
            while (cut > 0)
            {
                // Every recorded folder already has its parents recorded, so stopping at the first
                // one already present is enough. "a/b/c" adds "a/b" and "a".
                if (!_folders.Add(k.Substring(0, cut))) break;
                cut = k.LastIndexOf('/', cut - 1);
            }
        }

        /// <summary>Whether the name is already held, as a file or as a folder.</summary>
        public bool Has(string name)
        {
            string k = Key(name);
            return _files.Contains(k) || _folders.Contains(k);
        }

        internal bool HasFile(string name)
        {
            return _files.Contains(Key(name));
        }

        public bool HasFolder(string name)
        {
            return _folders.Contains(Key(name));
        }

        public string FileAbove(string name)
        {
            string k = Key(name);
            int cut = k.LastIndexOf('/');
            while (cut > 0)
            {
                string parent = k.Substring(0, cut);
                if (_files.Contains(parent)) return parent;
                cut = k.LastIndexOf('/', cut - 1);
            }
            return null;
        }

        /// <summary>Why <paramref name="name"/> would collide in this archive — null when
        /// adding it is allowed.</summary>
        public string WhyNotAdd(string name, bool isDirectory)
        {
            string k = Key(name);
            // Only file/folder clashes and files above the name refuse here; the same name of the
            // same kind does not.
            string above = FileAbove(k);
            if (above != null) return "같은 이름의 파일이 이미 있어 그 밑에 담을 수 없습니다: " + above;
            if (!isDirectory && _folders.Contains(k)) return "같은 이름의 폴더가 이미 있어 파일로 담을 수 없습니다: " + k;
            if (isDirectory && _files.Contains(k)) return "같은 이름의 파일이 이미 있어 폴더로 담을 수 없습니다: " + k;
            return null;
        }

        /// <summary>
        /// Whether a whole rename batch leaves the archive holding at most one spelling of
        /// each path and no name held as both a file and a folder. <paramref name="kept"/>'
        /// entries keep their names; <paramref name="moved"/>' are the new names.
        /// Returns a reason when the batch must stop, null when it may run.
        /// </summary>
        public static string CheckRenames(IReadOnlyList<KeyValuePair<string, bool>> kept, IReadOnlyList<KeyValuePair<string, bool>> moved,
            string tail, out EditNameRules rules)
        {
            rules = new EditNameRules();
            // Holds only the entries' own names, without the parent folders that rules.Add
            // records. Duplicates among kept names are not refused.
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < kept.Count; i++)
            {
                used.Add(Key(kept[i].Key));
                rules.Add(kept[i].Key, kept[i].Value);
            }
            for (int i = 0; i < moved.Count; i++)
            {
                string k = Key(moved[i].Key);
                // A new name that repeats a kept name or an earlier new name stops the batch.
                if (!used.Add(k)) return "그 이름이 이미 있습니다: " + k + " (" + tail + ")";
                rules.Add(moved[i].Key, moved[i].Value);
            }
            // Runs only after every name is added, so a file that comes later in the list still
            // blocks an earlier entry placed beneath it.
            for (int i = 0; i < moved.Count; i++)
            {
                string k = Key(moved[i].Key);
                string above = rules.FileAbove(k);
                if (above != null)
                    return "그 이름이 이미 있습니다: " + above + " (파일이라 그 밑에 둘 수 없습니다 · " + tail + ")";
                // The folder may exist only as a parent of another entry, not as an entry of its
                // own.
                if (!moved[i].Value && rules.HasFolder(k))
                    return "그 이름의 폴더가 이미 있습니다: " + k + " (같은 이름의 파일을 둘 수 없습니다 · " + tail + ")";
            }
            return null;
        }
    }
}
