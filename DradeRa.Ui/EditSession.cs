using System.Globalization;
using DradeRa.Core.Ops;
using DradeRa.Core.Safety;

namespace DradeRa.Ui;

/// <summary>
/// A file from INSIDE the archive, opened for changes.
/// Pure bookkeeping — no threads, no calendars, no message boxes — so
/// the safety-critical parts are unit-testable. MainWindow only speaks these
/// answers aloud.
///
/// What it owns: which one temp copy belongs to which archive and which entry
/// (so one session never overwrites another's unsaved work), whether the
/// temp file looks changed since we handed it out, whether the archive still
/// looks like the one the entry was taken from, and the rule that spent
/// folders of a FINISHED edit get cleaned up.
/// </summary>
public sealed class EditSession
{
    /// <summary>The archive the entry came from.</summary>
    public string ArchivePath { get; }
    /// <summary>The entry's name inside that archive, forward slashes.</summary>
    public string EntryName { get; }
    /// <summary>The one file that was extracted — the same file the user opened.</summary>
    public string TempPath { get; }
    /// <summary>The session-scoped folder holding <see cref="TempPath"/>.</summary>
    public string TempDir { get; }
    /// <summary>The archive had entries we could not read when it opened.</summary>
    public bool ArchiveHadEncrypted { get; }

    private DateTime _fileStamp;
    private long _fileSize;
    private DateTime _archiveStamp;
    private long _archiveSize;
    private DateTime _pendingStamp;
    private long _pendingSize;
    private bool _saving;
    private bool _wasReadOnly;

    /// <summary>True once a save of this copy has put the file back inside the archive.</summary>
    public bool EverPutBack { get; private set; }
    /// <summary>True while a save of this copy is writing the archive.</summary>
    public bool Saving => _saving;

    private EditSession(string archivePath, string entryName, string tempPath,
        string tempDir, bool archiveHadEncrypted)
    {
        ArchivePath = archivePath;
        EntryName = entryName;
        TempPath = tempPath;
        TempDir = tempDir;
        ArchiveHadEncrypted = archiveHadEncrypted;
    }

    // ---------------------------------------------------------------- Refusals

    /// <summary>
    /// Whether this archive may be edited at all, as the line to speak — null
    /// when it may. A fully encrypted archive lists its entries
    /// but will not give their contents, so an "Edit" or a Save would have
    /// nothing to work on and would go on to offer a write that can only be
    /// refused: say why now, while the file is still unchanged.
    /// </summary>
    public static string? OfferRefusal(string? archivePath)
    {
        if (string.IsNullOrEmpty(archivePath)) { return "먼저 압축파일을 여세요"; }
        string? refusal = EditPlans.ContentRefusal(archivePath);
        if (refusal is not null) { return refusal; }
        if (ArchiveEditOperation.CanEdit(archivePath)) { return null; }

        // A ZIP or ZIPX that still cannot be edited gets the engine's own
        // reason. Everything else has no per-entry rewrite path and says so
        // plainly.
        string lower = archivePath.ToLowerInvariant();
        if (lower.EndsWith(".zip", StringComparison.Ordinal) || lower.EndsWith(".zipx", StringComparison.Ordinal))
            return ArchiveEditOperation.EditRefusal(archivePath);

        string ext = Path.GetExtension(archivePath);
        return "열어서 고치기는 ZIP 에서만 됩니다 (" + ext
            + ") - 보기만 하시려면 두 번 눌러 여시고, "
            + "고치시려면 풀어서 고친 뒤 다시 담아 주십시오.";
    }

    /// <summary>
    /// Whether this entry may be opened for editing, as the line to speak
    /// "Edit" pulls the file out under the archive's own stored
    /// name and, if it is changed and saved, puts it BACK under that same
    /// name — so a stored name that is not a plain inside-the-archive path
    /// cannot be edited at all: there is nowhere safe to put the changed file.
    /// </summary>
    public static string? EntryRefusal(string? entryName)
    {
        if (string.IsNullOrEmpty(entryName)) { return null; }
        PathGuardResult guard = PathGuard.Check(entryName);
        if (guard.Allowed) { return null; }
        return "이 항목은 고친 뒤 같은 이름으로 도로 넣을 수 없어 열지 않았습니다 ("
            + entryName + " — " + Labels.ErrorText(guard.Reason)
            + ") - 보기만 하시려면 두 번 눌러 여십시오.";
    }

    // ------------------------------------------------------------------- Begin

    /// <summary>
    /// Takes the one copy out of the archive (the SAME file the shell opened)
    /// and remembers its stamps. Returns null when a path is missing or no
    /// extracted file can be found — a file we cannot find cannot be edited.
    /// </summary>
    public static EditSession? Begin(string? archivePath, string? entryName,
        string? tempDir, bool archiveHadEncrypted)
    {
        if (string.IsNullOrEmpty(archivePath) || string.IsNullOrEmpty(entryName)
            || string.IsNullOrEmpty(tempDir))
        { return null; }

        string? temp = FindExtracted(tempDir, entryName);
        if (temp is null) { return null; }

        var session = new EditSession(archivePath, entryName, temp, tempDir, archiveHadEncrypted)
        {
            _wasReadOnly = ClearReadOnly(temp),
            _fileStamp = File.GetLastWriteTimeUtc(temp),
            _fileSize = new FileInfo(temp).Length,
        };
        session.MarkArchive();
        return session;
    }

    /// <summary>
    /// Where ONE entry was extracted into <paramref name="tempDir"/>, or null
    /// when no such file is there: try where it should be, then sweep the
    /// folder for the only file in it.
    /// </summary>
    public static string? FindExtracted(string tempDir, string entryName)
    {
        try
        {
            string direct = Path.Combine(tempDir, entryName.Replace('/', Path.DirectorySeparatorChar));
            if (File.Exists(direct)) { return direct; }
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        { /* a name the join cannot build: the sweep below still finds it */ }

        try
        {
            if (!Directory.Exists(tempDir)) { return null; }
            string? found = null;
            foreach (string file in Directory.EnumerateFiles(tempDir, "*", SearchOption.AllDirectories))
            {
                if (found is not null) { return null; }   // more than one: ambiguous
                found = file;
            }
            return found;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return null; }
    }

    private static bool ClearReadOnly(string path)
    {
        try
        {
            FileAttributes attrs = File.GetAttributes(path);
            if ((attrs & FileAttributes.ReadOnly) == 0) { return false; }
            File.SetAttributes(path, attrs & ~FileAttributes.ReadOnly);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return false; }
    }

    private void MarkArchive()
    {
        try
        {
            var info = new FileInfo(ArchivePath);
            _archiveStamp = info.Exists ? info.LastWriteTimeUtc : DateTime.MinValue;
            _archiveSize = info.Exists ? info.Length : -1;
        }
        catch (Exception)
        {
            // Unknown: record values no real archive has, so a later look
            // reports the archive as changed.
            _archiveStamp = DateTime.MinValue;
            _archiveSize = -1;
        }
    }

    // ------------------------------------------------------------------- Looks

    /// <summary>
    /// Whether the temp copy looks changed since we handed it out, and so
    /// whether to offer putting it back. Both stamps are compared
    /// One stamp alone misses an edit a tool writes with an
    /// older date.
    /// </summary>
    public EditOffer Look()
    {
        if (_saving) { return EditOffer.Hide; }
        try
        {
            if (!File.Exists(TempPath)) { return EditOffer.Unknown; }
            DateTime stamp = File.GetLastWriteTimeUtc(TempPath);
            long size = new FileInfo(TempPath).Length;
            return stamp != _fileStamp || size != _fileSize ? EditOffer.Offer : EditOffer.Hide;
        }
        catch (Exception)
        {
            return EditOffer.Unknown;
        }
    }

    // ---------------------------------------------------------------- Archive

    /// <summary>
    /// Why the archive can no longer be handed back, as the line to speak — or
    /// null when it can: it must still be there and still look like the one
    /// the entry was taken from.
    /// </summary>
    public string? WhyNotThere()
    {
        string archiveName = Path.GetFileName(ArchivePath);
        try
        {
            var info = new FileInfo(ArchivePath);
            // Deleted or moved since we extracted: the same file no longer lives there.
            if (!info.Exists)
            { return "꺼낸 압축파일이 없어졌습니다 (" + archiveName + ")"; }
            // Replaced before we touch it — never write a changed copy of a file we
            // now know is different from the one the user worked on.
            if (info.Length != _archiveSize || info.LastWriteTimeUtc != _archiveStamp)
            { return "꺼낸 뒤에 압축파일이 바뀌었습니다 (" + archiveName + ")"; }
            return null;
        }
        catch (Exception)
        { return "꺼낸 압축파일을 읽을 수 없습니다 (" + archiveName + ")"; }
    }

    /// <summary>
    /// A "Save" press as a plan: no temp file, or the archive changed since we
    /// extracted — say so now and do not offer to write.
    /// </summary>
    public EditSavePlan PlanSave()
    {
        var plan = new EditSavePlan
        {
            ArchivePath = ArchivePath,
            EntryName = EntryName,
            SourcePath = TempPath,
            WasReadOnly = _wasReadOnly,
        };

        if (!File.Exists(TempPath))
        {
            plan.Refusal = "고친 파일이 없습니다 (" + TempPath + ")";
            return plan;
        }
        string? refused = WhyNotThere();
        if (refused is not null) { plan.Refusal = DescribeRefused(refused); return plan; }

        try
        {
            _pendingStamp = File.GetLastWriteTimeUtc(TempPath);
            _pendingSize = new FileInfo(TempPath).Length;
        }
        catch (Exception)
        {
            plan.Refusal = DescribeRefused("고친 파일을 읽을 수 없습니다");
            return plan;
        }

        _saving = true;
        plan.Ok = true;
        return plan;
    }

    // ----------------------------------------------------------------- Results

    /// <summary>
    /// Whether a save actually handed the changed file back: success means
    /// the SPECIFIC entry came back in, not merely that something was written.
    /// </summary>
    public static bool PutBackWorked(ArchiveEditResult? r, string entryName)
    {
        if (r is null || r.Error is not null || r.NothingChanged) { return false; }

        // When the edited entry's OWN name is among the reported failures, the
        // file did NOT get in even if a different one did.
        foreach (ExtractFailure failure in r.Failures)
        {
            if (string.Equals(failure.Name, entryName, StringComparison.OrdinalIgnoreCase))
            { return false; }
        }

        return r.HandedToSevenZip || r.Added + r.Replaced > 0;
    }

    /// <summary>
    /// What the live session fields say about the outcome, updated from the
    /// result of a save — the ONE place they are allowed to change.
    /// </summary>
    /// <returns><see cref="PutBackWorked"/> for the specific entry.</returns>
    public bool AfterSave(ArchiveEditResult? r)
    {
        bool putBack = PutBackWorked(r, EntryName);
        if (putBack && _saving)
        {
            _fileStamp = _pendingStamp;
            _fileSize = _pendingSize;
            EverPutBack = true;
        }
        // Whatever came out, take the archive's new stamps once the engine
        // wrote it; otherwise the next look reports our own write as a change
        // made from outside.
        if (WroteArchive(r)) { MarkArchive(); }
        _saving = false;
        return putBack;
    }

    /// <summary>Whether the engine wrote THIS archive at all.</summary>
    public static bool WroteArchive(ArchiveEditResult? r)
        => r is not null && r.Error is null && !r.NothingChanged;

    /// <summary>
    /// Whether the save removed the old entry but did not put the edited one
    /// back: the edited copy in the Temp folder is now the only
    /// one, so the caller must keep it and say so.
    /// </summary>
    public static bool OldEntryGone(ArchiveEditResult? r, string entryName)
        => WroteArchive(r) && r!.Removed > 0 && !PutBackWorked(r, entryName);

    /// <summary>An ordinary save (not "Edit") rewrote this archive — take its new stamps so it is not called a change made from outside.</summary>
    public void NoteOurWrite(string archivePath)
    {
        if (SamePath(archivePath, ArchivePath)) { MarkArchive(); }
    }

    // ---------------------------------------------------------------- Closing

    /// <summary>
    /// Whether this copy's editing is over: the temp copy is gone, or it still
    /// matches the stamps of the copy last handed out or put back. A stamp we
    /// cannot read counts as not finished.
    /// </summary>
    public bool Finished()
    {
        if (_saving) { return false; }
        try
        {
            if (File.Exists(TempPath))
            {
                if (File.GetLastWriteTimeUtc(TempPath) != _fileStamp
                    || new FileInfo(TempPath).Length != _fileSize)
                { return false; }
            }
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// The bookkeeping at close: when the copy may still hold unsaved changes,
    /// hand its path back so the caller can say so; otherwise drop its
    /// session folder and return null.
    /// </summary>
    public string? Close()
    {
        if (Finished()) { DropFolder(TempDir); return null; }
        return TempPath;
    }

    /// <summary>Deletes a session folder, best effort.</summary>
    public static void DropFolder(string? dir)
    {
        if (string.IsNullOrEmpty(dir)) { return; }
        // Best effort. The folder may still be locked by a program the user
        // opened.
        try { if (Directory.Exists(dir)) { Directory.Delete(dir, recursive: true); } }
        catch (Exception)
        { }
    }

    // ---------------------------------------------------------------- Spoken

    /// <summary>What to say after a save: whether the changed file went back in, and if not, why.</summary>
    public string DescribePutBack(ArchiveEditResult? r)
    {
        string archiveName = Path.GetFileName(ArchivePath);
        string text;
        if (!PutBackWorked(r, EntryName))
        {
            // Tell the two failure shapes apart: the engine refused the whole
            // save, or this entry did not get in. Both point at the file we
            // still have.
            if (r is not null && r.Error is not null)
            {
                return DescribeRefused(Labels.ErrorText(r.Error) + " (" + archiveName + " 은 그대로 있습니다)");
            }
            string why = "맞는 항목이 없었습니다";
            if (r is not null)
            {
                foreach (ExtractFailure failure in r.Failures)
                {
                    if (string.Equals(failure.Name, EntryName, StringComparison.OrdinalIgnoreCase))
                    { why = Labels.ErrorText(failure.Reason); break; }
                }
            }
            if (OldEntryGone(r, EntryName))
            {
                // The dangerous half: the old copy is gone and the new one never
                // arrived. Name BOTH facts the user now has to act on.
                why += " (" + archiveName + " 에서 옛 항목은 이미 빠졌습니다 — "
                    + "「고친 것 넣기」를 다시 눌러 주십시오)";
            }
            return DescribeRefused(why);
        }
        text = "고친 것을 넣었습니다: " + EntryName + " → " + archiveName
            + " · 남은 항목 " + r!.Written.ToString(CultureInfo.InvariantCulture) + "개";
        if (r.Failures.Count > 0)
        {
            // Entries we could NOT rewrite keep what they were — count them so
            // the line is honest about what did not go through.
            text += " · 처리하지 못한 것 " + r.Failures.Count.ToString(CultureInfo.InvariantCulture) + "개";
        }
        if (ArchiveHadEncrypted)
        { text += " · 이 항목은 암호 없이 담겼습니다"; }
        return text;
    }

    /// <summary>What to say when the changed file could not be handed back.</summary>
    public string DescribeRefused(string why)
        => "고친 것을 넣지 못했습니다: " + why + " · 고친 파일은 여기에 그대로 있습니다: " + TempPath;

    /// <summary>
    /// The note added when an earlier edited file was kept out of the archive
    /// and left where it is; empty when there is none, so the common one-file
    /// save sounds exactly as it did before.
    /// </summary>
    public static string KeptNote(string? keptPath)
    {
        if (string.IsNullOrEmpty(keptPath)) { return string.Empty; }
        return " · 앞서 고친 파일은 넣지 않아 그대로 두었습니다: " + keptPath;
    }

    /// <summary>The line the "put it back" offer speaks.</summary>
    public string OfferHint()
        => "고친 파일을 꺼낸 압축파일(" + Path.GetFileName(ArchivePath) + ")에 도로 넣습니다"
            + " · 고친 파일: " + TempPath;

    /// <summary>Whether two spellings name one file, compared after both are made full paths; a path that cannot be resolved is compared as written.</summary>
    public static bool SamePath(string? a, string? b)
    {
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) { return false; }
        try
        {
            return string.Equals(Path.GetFullPath(a),
                Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
