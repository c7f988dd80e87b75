using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using DradeRa.Core.Io;

namespace DradeRa.Core.Ops
{
    /// <summary>
    /// Files found to have the same size and the same SHA-256 digest.
    /// </summary>
    public sealed class DuplicateGroup
    {
        public long Size { get; set; }

        /// <summary>The SHA-256 digest the group shares.</summary>
        public string Digest { get; set; } = string.Empty;

        public List<string> Paths { get; set; } = new List<string>();

        /// <summary>Each path's last-write time (UTC) when the group was formed — basis for
        /// <see cref="DuplicateFinder.PlanTrash"/>, which checks the file was not touched in
        /// between.</summary>
        public List<DateTime> Stamps { get; set; } = new List<DateTime>();
    }

    /// <summary>What <see cref="DuplicateFinder.PlanTrash"/> decided: the paths to send to the
    /// Trash, and how many of the report's files were left because they changed or could not
    /// be checked.</summary>
    public sealed class DuplicateTrashPlan
    {
        public List<string> Doomed { get; } = new List<string>();
        public int Changed { get; set; }
    }

    public sealed class DuplicateResult
    {
        public List<DuplicateGroup> Groups { get; set; } = new List<DuplicateGroup>();

        /// <summary>How many files the scan looked at.</summary>
        public int ScannedCount { get; set; }

        /// <summary>Files that were hashed (same size as at least one other).</summary>
        public int HashedCount { get; set; }

        /// <summary>Paths left out because they named a file already counted — the same path
        /// given twice, or another link to the same file.</summary>
        public int SameFileCount { get; set; }

        /// <summary>Bytes taken by every copy beyond the first in each group.</summary>
        public long WastedBytes { get; set; }

        public List<string> Failed { get; set; } = new List<string>();
        public bool Cancelled { get; set; }
        public string? Error { get; set; }
        public List<string> Roots { get; set; } = new List<string>();
    }

    public static class DuplicateFinder
    {
        public static DuplicateResult Run(IReadOnlyList<string> roots, bool recurse,
            OpProgress? progress, CancellationToken token)
        {
            var result = new DuplicateResult();
            if (roots == null || roots.Count == 0)
            {
                result.Error = "찾을 폴더나 파일을 골라 주세요";
                return result;
            }
            result.Roots = new List<string>(roots);
            try
            {
                var files = new List<string>();
                foreach (string root in roots)
                {
                    try
                    {
                        if (File.Exists(root)) files.Add(root);
                        else if (Directory.Exists(root))
                        {
                            AddFiles(root, recurse, files, result);
                        }
                        else result.Failed.Add(root);
                    }
                    catch { result.Failed.Add(root); }
                }
                files = DistinctPaths(files, result);
                result.ScannedCount = files.Count;

                // Size first — only files that share a size can possibly be identical, so
                // nothing else ever gets opened.
                var bySize = new Dictionary<long, List<string>>();
                foreach (string path in files)
                {
                    try
                    {
                        var fi = new FileInfo(path);
                        long size = fi.Length;
                        if (size == 0) continue;
                        List<string> bucket;
                        if (!bySize.TryGetValue(size, out bucket))
                        {
                            bucket = new List<string>();
                            bySize[size] = bucket;
                        }
                        bucket.Add(path);
                    }
                    catch { result.Failed.Add(path); }
                }

                var candidates = new List<string>();
                foreach (var kv in bySize)
                {
                    if (kv.Value.Count < 2) continue;
                    foreach (string p in kv.Value) candidates.Add(p);
                }

                // Stamps are taken before hashing, so a file changed while it is read does not pass as unchanged.
                var stamps = candidates.ConvertAll(StampOf);
                var map = new Dictionary<string, DuplicateGroup>();
                // A path whose digest did not come back is counted as failed.
                string[] digests = ParallelHashHelp.HashMany(candidates, HashKind.Sha256, token,
                    progress == null ? (Action<int, int, string>?)null
                    : (d, t, n) => progress(d, t, n), out string[] pathErrors);

                for (int i = 0; i < candidates.Count; i++)
                {
                    string path = candidates[i];
                    string? digest = i < digests.Length ? digests[i] : null;
                    if (digest == null) { result.Failed.Add(path); continue; }
                    result.HashedCount++;

                    long size;
                    try { size = new FileInfo(path).Length; }
                    catch { result.Failed.Add(path); continue; }

                    // Files are grouped by size and digest together.
                    string key = size.ToString(CultureInfo.InvariantCulture) + ":" + digest;
                    DuplicateGroup group;
                    if (!map.TryGetValue(key, out group))
                    {
                        group = new DuplicateGroup { Size = size, Digest = digest };
                        map[key] = group;
                    }
                    group.Paths.Add(path);
                    group.Stamps.Add(stamps[i]);
                }

                if (token.IsCancellationRequested) result.Cancelled = true;

                foreach (DuplicateGroup group in map.Values)
                {
                    KeepOnePerFile(group, result);
                    if (group.Paths.Count < 2) continue;
                    result.Groups.Add(group);
                    result.WastedBytes += (group.Paths.Count - 1) * group.Size;
                }
            }
            catch (Exception ex) { result.Error = ex.Message; }
            return result;
        }

        private static void AddFiles(string dir, bool recurse, List<string> files, DuplicateResult r)
        {
            try { files.AddRange(Directory.GetFiles(dir)); }
            catch { r.Failed.Add(dir); return; }
            if (!recurse) return;
            string[] subs;
            try { subs = Directory.GetDirectories(dir); }
            catch { r.Failed.Add(dir); return; }
            foreach (string sub in subs) AddFiles(sub, recurse, files, r);
        }

        /// <summary>Drops a path whose full form was already seen, so one file given twice is
        /// not scored as two copies.</summary>
        private static List<string> DistinctPaths(List<string> files, DuplicateResult r)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var result = new List<string>(files.Count);
            foreach (string path in files)
            {
                string full;
                try { full = Path.GetFullPath(path); }
                catch (Exception ex) when (ex is ArgumentException || ex is IOException || ex is NotSupportedException || ex is System.Security.SecurityException)
                {
                    full = path;
                }
                if (seen.Add(full)) result.Add(path);
                else r.SameFileCount++;
            }
            return result;
        }

        /// <summary>Keeps the first path of each file (by volume id and file index), so links to
        /// one file are not scored as copies, and records the stamps of the paths kept.</summary>
        private static void KeepOnePerFile(DuplicateGroup group, DuplicateResult r)
        {
            var seen = new HashSet<System.ValueTuple<ulong, ulong>>();
            var kept = new List<string>(group.Paths.Count);
            foreach (string path in group.Paths)
            {
                ulong volume, index;
                if (FileIdentity.TryGet(path, out volume, out index) && !seen.Add(new System.ValueTuple<ulong, ulong>(volume, index)))
                {
                    r.SameFileCount++;
                    continue;
                }
                kept.Add(path);
            }
            var keptStamps = new List<DateTime>(kept.Count);
            foreach (string p in kept) keptStamps.Add(group.Stamps[group.Paths.IndexOf(p)]);
            group.Paths = kept;
            group.Stamps = keptStamps;
        }

        private static DateTime StampOf(string path)
        {
            try { return File.GetLastWriteTimeUtc(path); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException)
            {
                return DateTime.MinValue;
            }
        }

        /// <summary>What is actually going to the Trash, decided again right before the
        /// deletion — a file whose size or stamp moved since <see cref="DuplicateGroup.Stamps"/>
        /// was taken stays, and is counted as changed.</summary>
        public static DuplicateTrashPlan PlanTrash(DuplicateResult found)
        {
            var plan = new DuplicateTrashPlan();
            if (found == null) return plan;
            foreach (DuplicateGroup group in found.Groups)
            {
                // The first path still as found is kept; when none is, nothing of the group goes.
                int keep = -1;
                ulong keepVolume = 0, keepIndex = 0;
                for (int i = 0; i < group.Paths.Count; i++)
                {
                    ulong v, ix;
                    if (StillAsFound(group, i) && FileIdentity.TryGet(group.Paths[i], out v, out ix))
                    {
                        keep = i;
                        keepVolume = v;
                        keepIndex = ix;
                        break;
                    }
                }
                if (keep < 0)
                {
                    plan.Changed += Math.Max(0, group.Paths.Count - 1);
                    continue;
                }
                var survivors = new HashSet<System.ValueTuple<ulong, ulong>>();
                survivors.Add(new System.ValueTuple<ulong, ulong>(keepVolume, keepIndex));
                for (int i = 0; i < group.Paths.Count; i++)
                {
                    if (i == keep) continue;
                    ulong volume, index;
                    if (!StillAsFound(group, i) || !FileIdentity.TryGet(group.Paths[i], out volume, out index)
                        || !survivors.Add(new System.ValueTuple<ulong, ulong>(volume, index)))
                    {
                        plan.Changed++;
                        continue;
                    }
                    plan.Doomed.Add(group.Paths[i]);
                }
            }
            return plan;
        }

        /// <summary>True only when the file still exists with the size and last-write time the
        /// report recorded.</summary>
        private static bool StillAsFound(DuplicateGroup group, int i)
        {
            if (group.Stamps.Count != group.Paths.Count || group.Stamps[i] == DateTime.MinValue) return false;
            try
            {
                var now = new FileInfo(group.Paths[i]);
                return now.Exists && now.Length == group.Size && now.LastWriteTimeUtc == group.Stamps[i];
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException)
            {
                return false;
            }
        }
    }
}
