/*
 * Writes one extracted entry to disk, choosing how to write it from what the caller supplies, and
 * refuses any target that resolves to the archive being read. Bytes, Stream and Copy all funnel
 * into Put. Put reserves the final path through ExtractOperation.ReserveTarget and writes new
 * files directly. When the target already exists, ready bytes are written in place, a source file
 * is copied over it, and streamed content goes to a temp file that is then moved over it. Failures
 * that leave the old file intact are recorded on the ExtractResult as kept-old entries; failures
 * after the old content was touched remove that record.
 */
using System.Runtime.CompilerServices;
using DradeRa.Core.Io;
using DradeRa.Core.Safety;

namespace DradeRa.Core.Ops
{
    internal static class SafeWrite
    {
        /// <summary>압축파일 자신을 목표로 잡았을 때의 본문.</summary>
        public const string SelfOverwriteText = "\uC555\uCD95\uD30C\uC77C \uC790\uC2E0\uC744 \uB36E\uC5B4\uC4F8 \uC218 \uC5C6\uC2B5\uB2C8\uB2E4";

        /// <summary>덮어쓰지 못해 원래 있던 파일 쪽을 남겨 둔 항목의 본문.</summary>
        public const string KeptOldText = "\uC6D0\uB798 \uC788\uB358 \uD30C\uC77C\uC740 \uADF8\uB300\uB85C \uB450\uC5C8\uC2B5\uB2C8\uB2E4";

        /// <summary>이 출력이 만드는 임시 이름의 머리.</summary>
        internal const string TempPrefix = "~dradera-";

        /// <summary>
        /// Sentinel for "no file or attributes unreadable", returned by Peek; RestoreAttributes
        /// does nothing when it sees it.
        /// </summary>
        private const FileAttributes Missing = (FileAttributes)(-1);

        /// <summary>다른 프로그램이 붙잡고 있어 바꿔 쓸 수 없는 파일의 본문.</summary>
        internal const string HeldByOtherText = "\uB2E4\uB978 \uD504\uB85C\uADF8\uB7A8\uC774 \uADF8 \uD30C\uC77C\uC744 \uC4F0\uACE0 \uC788\uC2B5\uB2C8\uB2E4";

        /// <summary>
        /// Caches the volume/object identities of an archive's file set, computed once per set by
        /// IdsOf. The weak key lets an entry live only as long as its set does.
        /// </summary>
        private static readonly ConditionalWeakTable<HashSet<string>, List<(ulong Volume, ulong Object)>> OwnIds = new ConditionalWeakTable<HashSet<string>, List<(ulong Volume, ulong Object)>>();

        internal static string Bytes(ExtractResult r, ExtractRequest request, string entryName, string full, byte[] body)
        {
            // Passing body as the ready buffer makes an existing target get rewritten in place
            // instead of through a temp file.
            return Put(r, request, entryName, full, path => File.WriteAllBytes(path, body), body, null);
        }

        /// <summary>한 번 돌려 끝나는 출력기용. fill은 흐름을 닫지 않고 앞으로 밀기만 한다.</summary>
        internal static string Stream(ExtractResult r, ExtractRequest request, string entryName, string full, int bufferSize, Action<Stream> fill)
        {
            return Put(r, request, entryName, full, path =>
            {
                using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize))
                {
                    fill(fs);
                }
            }, null, null);
        }

        internal static string Copy(ExtractResult r, ExtractRequest request, string entryName, string full, string source)
        {
            // Passing source as readyFile selects the copy-over branch in Put when the target
            // already exists.
            return Put(r, request, entryName, full, path => File.Copy(source, path, true), null, source);
        }

        /// <summary>대상 쪽을 남겨 둔 항목이 목록에도 보이도록 어떤 파일이었는지를 짝과 함께 적어 둔다.</summary>
        internal static void NoteKeptOld(ExtractResult r, string entryName, string target)
        {
            r.KeptOld.Add(entryName);
            r.KeptOldAt.Add(new KeyValuePair<string, string>(entryName, ExtractOperation.PathKey(target)));
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not skip the next pair. Every pair whose path key
        /// matches target case-insensitively is dropped, along with its entry name in the result.
        /// </summary>
        internal static void ForgetKeptOld(ExtractResult r, string target)
        {
            if (r.KeptOldAt.Count == 0 || string.IsNullOrEmpty(target))
            {
                return;
            }
            var key = ExtractOperation.PathKey(target);
            for (int i = r.KeptOldAt.Count - 1; i >= 0; i--)
            {
                if (string.Equals(r.KeptOldAt[i].Value, key, StringComparison.OrdinalIgnoreCase))
                {
                    r.DropKeptOld(r.KeptOldAt[i].Key);
                    r.KeptOldAt.RemoveAt(i);
                }
            }
        }

        private static string Put(ExtractResult r, ExtractRequest request, string entryName, string full, Action<string> write, byte[] ready, string readyFile)
        {
            // Under Always mode, a path not yet written in this run is checked against the archive
            // before the reservation step can act on it.
            if (r.Overwrite == ExtractOverwrite.Always && !r.WrittenPaths.Contains(full) && IsArchiveItself(r, request, full))
            {
                throw new IOException(SelfOverwriteText);
            }
            // Attributes are captured before reserving so RestoreAttributes can put back the
            // original ones after a failure.
            var before = Peek(full);
            var target = ExtractOperation.ReserveTarget(r, entryName, full);
            // ReserveTarget may return a path other than full; attributes are restored only when
            // both name the same spot.
            var sameSpot = string.Equals(target, full, StringComparison.OrdinalIgnoreCase);
            if (IsArchiveItself(r, request, target))
            {
                RestoreAttributes(sameSpot, target, before);
                throw new IOException(SelfOverwriteText);
            }
            var dir = Path.GetDirectoryName(target);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            // No existing file means there is nothing to keep, so a failed write just deletes the
            // partial output.
            if (!File.Exists(target))
            {
                try { write(target); }
                catch (Exception) { DropQuietly(target); throw; }
                return target;
            }
            if (ready != null)
            {
                var opened = false;
                try
                {
                    using (var fs = new FileStream(target, FileMode.Open, FileAccess.Write, FileShare.Read, 1))
                    {
                        // Once the length is cut to zero the old content is lost, so opened marks
                        // the point past which a failure can no longer keep the old file.
                        fs.SetLength(0);
                        opened = true;
                        fs.Write(ready, 0, ready.Length);
                    }
                }
                catch (Exception ex)
                {
                    // After truncation the file is half written, so it is deleted and any kept-old
                    // record for it is forgotten. Before that point the old file is untouched and
                    // is reported as kept, unless the run was cancelled.
                    if (opened)
                    {
                        DropQuietly(target);
                        ForgetKeptOld(r, target);
                    }
                    else
                    {
                        RestoreAttributes(sameSpot, target, before);
                        if (!(ex is OperationCanceledException) && File.Exists(target))
                        {
                            NoteKeptOld(r, entryName, target);
                        }
                        if (IsMappedByOther(ex))
                        {
                            throw new IOException(HeldByOtherText, ex);
                        }
                    }
                    throw;
                }
                return target;
            }
            if (readyFile != null)
            {
                var opened = false;
                try
                {
                    // An empty open for write checks that the target is writable and not locked
                    // before File.Copy replaces it.
                    using (new FileStream(target, FileMode.Open, FileAccess.Write, FileShare.Read, 1))
                    {
                    }
                    opened = true;
                    File.Copy(readyFile, target, true);
                }
                catch (Exception ex)
                {
                    RestoreAttributes(sameSpot, target, before);
                    var held = IsMappedByOther(ex);
                    // A copy that failed after the probe is treated as having replaced the file
                    // unless the failure was the held-by-other case, which is reported as keeping
                    // the old file.
                    if (opened && !held)
                    {
                        ForgetKeptOld(r, target);
                    }
                    else if (!(ex is OperationCanceledException) && File.Exists(target))
                    {
                        NoteKeptOld(r, entryName, target);
                    }
                    if (held)
                    {
                        throw new IOException(HeldByOtherText, ex);
                    }
                    throw;
                }
                return target;
            }
            string temp = null;
            bool keptInPlace = false;
            try
            {
                // Probes the existing target for write access before spending time filling a temp
                // file.
                new FileStream(target, FileMode.Open, FileAccess.Write, FileShare.Read, 1).Dispose();
                // The temp sits in the target's directory so the following Move stays on one
                // volume.
                temp = PickTemp(dir);
                write(temp);
                KeepCreationTime(target, temp);
                try
                {
                    File.Move(temp, target, true);
                }
                catch (Exception ex) when ((ex is IOException || ex is UnauthorizedAccessException) && StillThereAndWritable(target))
                {
                    PutOverHeld(temp, target, ref keptInPlace);
                    DropQuietly(temp);
                }
            }
            catch (Exception ex)
            {
                DropQuietly(temp);
                RestoreAttributes(sameSpot, target, before);
                // keptInPlace means PutOverHeld already opened the target for overwriting, so its
                // old content can no longer be counted as kept.
                if (keptInPlace)
                {
                    ForgetKeptOld(r, target);
                }
                else if (!(ex is OperationCanceledException) && File.Exists(target))
                {
                    NoteKeptOld(r, entryName, target);
                }
                throw;
            }
            return target;
        }

        private static bool StillThereAndWritable(string target)
        {
            try
            {
                return File.Exists(target) && (File.GetAttributes(target) & FileAttributes.ReadOnly) == 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Sets touched once the probe open succeeds. An access failure during the copy leaves it
        /// set. A held-by-other IOException resets it, since that copy did not replace the file.
        /// Both cases are rethrown as HeldByOtherText.
        /// </summary>
        private static void PutOverHeld(string temp, string target, ref bool touched)
        {
            using (new FileStream(target, FileMode.Open, FileAccess.Write, FileShare.Read, 1))
            {
            }
            touched = true;
            try
            {
                File.Copy(temp, target, true);
            }
            catch (UnauthorizedAccessException ex)
            {
                throw new IOException(HeldByOtherText, ex);
            }
            catch (IOException ex) when (IsMappedByOther(ex))
            {
                touched = false;
                throw new IOException(HeldByOtherText, ex);
            }
        }

        private static bool IsMappedByOther(Exception ex)
        {
            // Only an IOException carrying exactly this HResult counts; callers turn it into
            // HeldByOtherText.
            return ex is IOException && ex.HResult == unchecked((int)0x800704C8);
        }

        private static List<(ulong Volume, ulong Object)> IdsOf(HashSet<string> own)
        {
            var ids = new List<(ulong Volume, ulong Object)>(own.Count);
            foreach (var p in own)
            {
                // Paths whose identity cannot be read are skipped, so the list may be shorter than
                // the set.
                if (FileIdentity.TryGet(p, out var volume, out var obj))
                {
                    ids.Add((volume, obj));
                }
            }
            return ids;
        }

        internal static bool IsArchiveItself(ExtractResult r, ExtractRequest request, string path)
        {
            // Verify-only runs and missing paths never count as the archive.
            if (request == null || request.VerifyOnly || string.IsNullOrEmpty(request.ArchivePath) || string.IsNullOrEmpty(path))
            {
                return false;
            }
            // The set of full paths for the archive and all its listed volumes is built once per
            // result and cached on it. If listing the volumes fails, the set holds only the main
            // archive path.
            var own = r.ArchiveFiles;
            if (own == null)
            {
                own = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                AddFull(own, request.ArchivePath);
                try
                {
                    var vols = ArchiveBytes.Volumes(request.ArchivePath);
                    for (int i = 0; i < vols.Files.Count; i++) AddFull(own, vols.Files[i]);
                    for (int i = 0; i < vols.Unused.Count; i++) AddFull(own, vols.Unused[i]);
                }
                catch (Exception) { }
                r.ArchiveFiles = own;
            }
            try
            {
                var full = Path.GetFullPath(path);
                if (own.Contains(full))
                {
                    return true;
                }
                // A path that differs by name can still be the same file, so volume and object
                // identity are compared as a second test.
                if (File.Exists(full) && FileIdentity.TryGet(full, out var volume, out var obj))
                {
                    var ids = OwnIds.GetValue(own, IdsOf);
                    for (int i = 0; i < ids.Count; i++)
                    {
                        if (ids[i].Volume == volume && ids[i].Object == obj) return true;
                    }
                }
                return false;
            }
            catch (Exception)
            {
                // Any failure to resolve the path is answered as "not the archive".
                return false;
            }
        }

        private static void AddFull(HashSet<string> set, string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            try { set.Add(Path.GetFullPath(path)); } catch (Exception) { }
        }

        private static FileAttributes Peek(string path)
        {
            try
            {
                return File.Exists(path) ? File.GetAttributes(path) : Missing;
            }
            catch (Exception)
            {
                return Missing;
            }
        }

        private static void RestoreAttributes(bool sameSpot, string target, FileAttributes before)
        {
            // Acts only when target is the original path, the file existed before, and it carried
            // the Hidden flag. In that case attributes differing from the saved ones are reset to
            // them.
            if (!sameSpot || before == Missing || (before & FileAttributes.Hidden) == 0)
            {
                return;
            }
            try
            {
                if (File.Exists(target) && File.GetAttributes(target) != before)
                {
                    File.SetAttributes(target, before);
                }
            }
            catch (Exception)
            {
            }
        }

        private static string PickTemp(string dir)
        {
            // Yields a name such as "~dradera-" followed by 32 hex digits and ".tmp", with "."
            // used when the target has no directory part.
            return Path.Combine(string.IsNullOrEmpty(dir) ? "." : dir, TempPrefix + Guid.NewGuid().ToString("N") + ".tmp");
        }

        private static void KeepCreationTime(string target, string temp)
        {
            // The move replaces the target with the temp, so the old file's creation time is
            // copied onto the temp first; failures are ignored.
            try { File.SetCreationTimeUtc(temp, File.GetCreationTimeUtc(target)); }
            catch (Exception) { }
        }

        private static void DropQuietly(string path)
        {
            // Accepts null because temp is still null when the probe in Put fails.
            if (string.IsNullOrEmpty(path))
            {
                return;
            }
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
