using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using DradeRa.Core.Io;

namespace DradeRa.Core.Ops
{
    /// <summary>
    /// Keeps an archive being created from packing itself or its own split pieces.
    /// </summary>
    public static class CreateTargetGuard
    {
        public static string RefusalFor(string sourcePath)
        {
            return "만들 압축파일이 담을 파일과 같은 파일입니다: " + Path.GetFileName(sourcePath) + " — 다른 이름으로 만들어 주세요 (아무것도 바꾸지 않았습니다)";
        }

        /// <summary>Note for the files left out because they were the target itself.</summary>
        internal static string ExcludedNote(int excluded)
        {
            return "만드는 압축파일 자신은 담지 않았습니다 (" + excluded.ToString(CultureInfo.InvariantCulture) + "개)";
        }

        /// <summary>
        /// A given source that is a file and is the target is refused; expanded sources drop
        /// the target's own files. Returns the refusal to show, or null;
        /// <paramref name="excluded"/> counts the files dropped from the set.
        /// </summary>
        internal static string Apply(CreateSourceSet set, IList<string> given, string archivePath, bool splitting, out int excluded)
        {
            excluded = 0;
            if (set == null || string.IsNullOrEmpty(archivePath)) return null;
            Probe target = new Probe(archivePath, splitting);
            // A target path that cannot be resolved gives no refusal and drops nothing, so
            // creation goes on unchecked.
            if (!target.Known) return null;
            if (given != null)
            {
                for (int i = 0; i < given.Count; i++)
                {
                    string p = given[i];
                    // Directories are skipped because their files arrive as separate entries and
                    // are dropped in the loop below, not refused.
                    if (!string.IsNullOrEmpty(p) && !Directory.Exists(p) && target.Is(p)) return RefusalFor(p);
                }
            }
            // Walks backwards so RemoveAt does not shift entries not yet visited.
            for (int i = set.Entries.Count - 1; i >= 0; i--)
            {
                CreateSourceEntry e = set.Entries[i];
                if (e.IsDirectory || string.IsNullOrEmpty(e.SourcePath)) continue;
                if (!target.Is(e.SourcePath)) continue;
                set.Entries.RemoveAt(i);
                excluded++;
            }
            return null;
        }

        /// <summary>
        /// A given source path naming the target's own file or its own pieces refuses the
        /// whole creation. Directories are not checked here.
        /// </summary>
        public static string RefusalIfGiven(IList<string> given, string archivePath, bool splitting)
        {
            if (given == null || string.IsNullOrEmpty(archivePath)) return null;
            Probe target = new Probe(archivePath, splitting);
            if (!target.Known) return null;
            for (int i = 0; i < given.Count; i++)
            {
                string p = given[i];
                if (!string.IsNullOrEmpty(p) && !Directory.Exists(p) && target.Is(p)) return RefusalFor(p);
            }
            return null;
        }

        /// <summary>
        /// The same check for one path.
        /// </summary>
        public static bool IsSameAsTarget(string path, string archivePath, bool splitting)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(archivePath)) return false;
            return new Probe(archivePath, splitting).Is(path);
        }

        /// <summary>Any path named like the target's own split piece (name.ext + .NNN).</summary>
        private static bool IsPieceOf(string full, string targetFull)
        {
            // Needs the dot plus at least three characters, so "a.zip" matches "a.zip.001" but not
            // "a.zip.1".
            if (full.Length < targetFull.Length + 4) return false;
            // Case is ignored here, as in the full-path comparison in Is.
            if (!full.StartsWith(targetFull, StringComparison.OrdinalIgnoreCase)) return false;
            if (full[targetFull.Length] != '.') return false;
            // Everything after the dot must be a digit, so "a.zip.001x" is not a piece.
            for (int i = targetFull.Length + 1; i < full.Length; i++)
            {
                if (full[i] < '0' || full[i] > '9') return false;
            }
            return true;
        }

        /// <summary>
        /// Recognises the target by its full path, by its split piece names, and by the
        /// volume id and file index of the target files that already exist.
        /// </summary>
        public sealed class Probe
        {
            private readonly string _target;
            private readonly bool _splitting;
            /// <summary>
            /// Parallel to _indexes: the same position in both lists holds one file's identity.
            /// </summary>
            private readonly List<ulong> _volumes = new List<ulong>();
            private readonly List<ulong> _indexes = new List<ulong>();

            public Probe(string archivePath, bool splitting)
            {
                _splitting = splitting;
                if (string.IsNullOrEmpty(archivePath)) return;
                // On failure _target stays null, so Known is false and Is always returns false.
                try { _target = Path.GetFullPath(archivePath); }
                catch (Exception ex) when (ex is ArgumentException || ex is IOException || ex is NotSupportedException || ex is System.Security.SecurityException)
                {
                    _target = null;
                    return;
                }
                // Only files that already exist get an identity; a target not yet on disk is
                // matched by name alone.
                Remember(_target);
                if (splitting)
                {
                    // Existing pieces are remembered as well, so the same piece reached under
                    // another name is also caught.
                    foreach (string piece in SplittingStream.ExistingVolumes(_target, 0)) Remember(piece);
                }
            }

            public bool Known { get { return _target != null; } }

            private void Remember(string path)
            {
                ulong volume, index;
                // An index of 0 is never recorded, and Is refuses 0 as well, so a zero index never
                // counts as a match.
                if (File.Exists(path) && FileIdentity.TryGet(path, out volume, out index) && index != 0)
                {
                    _volumes.Add(volume);
                    _indexes.Add(index);
                }
            }

            /// <summary>
            /// True when <paramref name="path"/> is the target itself, the same file under
            /// another name, or one of the target's split pieces.
            /// </summary>
            public bool Is(string path)
            {
                if (_target == null || string.IsNullOrEmpty(path)) return false;
                string full;
                try { full = Path.GetFullPath(path); }
                catch (Exception ex) when (ex is ArgumentException || ex is IOException || ex is NotSupportedException || ex is System.Security.SecurityException)
                {
                    return false;
                }
                // Full paths are compared with case ignored, so "C:\A.ZIP" matches "c:\a.zip".
                if (string.Equals(full, _target, StringComparison.OrdinalIgnoreCase)) return true;
                if (_splitting && IsPieceOf(full, _target)) return true;
                // With no recorded identities, the file identity lookup is skipped.
                if (_volumes.Count == 0) return false;
                ulong volume, index;
                if (!FileIdentity.TryGet(full, out volume, out index) || index == 0) return false;
                for (int i = 0; i < _volumes.Count; i++)
                {
                    if (_volumes[i] == volume && _indexes[i] == index) return true;
                }
                return false;
            }
        }
    }
}
