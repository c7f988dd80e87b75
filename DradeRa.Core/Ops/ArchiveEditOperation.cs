using DradeRa.Core.Formats;
using DradeRa.Core.Formats.Zip;
using DradeRa.Core.Safety;

namespace DradeRa.Core.Ops;

/// <summary>
/// 압축파일 안의 항목을 지우고, 이름을 바꾸고, 더합니다. ZIP 은 우리 엔진(<see cref="ZipArchiveEditor"/>)이 옆의 작업 파일에
/// 다시 쓴 뒤 바꿔 놓고, 7z 는 이 PC 의 7-Zip(<see cref="SevenZipTool"/>)에 맡깁니다. 실패하면 압축파일은 그대로입니다.
/// </summary>
public static class ArchiveEditOperation
{
    /// <summary>우리 엔진이 이 ZIP 의 항목을 하나씩 고칠 수 있는지 — 꺼내 고친 것을 도로 넣는 일은 이것이 참일 때만 합니다.</summary>
    public static bool CanEdit(string archivePath) => IsZip(archivePath) && ZipRefusal(archivePath) == null;

    /// <summary>이 ZIP 을 우리 엔진이 고칠 수 없는 까닭.</summary>
    public static string EditRefusal(string archivePath) =>
        (IsZip(archivePath) ? ZipRefusal(archivePath) : null) ?? "ZIP 이 아니라 안을 하나씩 고칠 수 없습니다";

    /// <summary>어느 형식이든 안을 고칠 수 없는 까닭 — 고칠 수 있으면 null. 7z 는 이 PC 에 7-Zip 이 있어야 합니다.</summary>
    public static string? WhyNotEditable(string archivePath)
    {
        if (!File.Exists(archivePath)) return "압축파일을 찾을 수 없습니다";
        if (IsZip(archivePath)) return ZipRefusal(archivePath);
        if (!Is7z(archivePath))
            return "이 형식(" + Path.GetExtension(archivePath) + ")은 안을 고칠 수 없습니다 — 풀어서 고친 뒤 다시 담아 주십시오";
        if (ReadOnly(archivePath)) return "압축파일이 읽기 전용이라 고칠 수 없습니다";
        var found = SevenZipLocator.Find();
        return found.Ok ? null : found.Guide;
    }

    /// <summary>내용 때문에 고칠 수 없는 까닭 — 이름과 속 형식이 다르면 이름이 가리키는 길로 고치지 않습니다. 없으면 null.</summary>
    public static string? ContentRefusal(string archivePath)
    {
        if (!File.Exists(archivePath)) return null;
        using var lease = FormatRoute.Open(archivePath);
        if (!lease.Rerouted) return null;
        return FormatRoute.Explain(archivePath, out string ext)
            + " — 이름과 속이 다른 압축파일은 고치지 않습니다 (이름을 " + ext + " 로 바꾸면 고칠 수 있습니다)";
    }

    /// <summary>더할 파일과 폴더를 펼쳐 더하기 판을 만듭니다. 이름은 압축파일 맨 위에서 시작하고, 겹치는 이름은 비켜 적습니다.</summary>
    public static EditAddPlan PlanAdd(IList<string> paths)
    {
        var built = new EditAddPlan();
        var set = CreateSources.Expand(paths);
        foreach (var e in set.Entries)
        {
            built.Plan.Add.Add(new ZipSourceItem
            {
                SourcePath = e.SourcePath, EntryName = e.EntryName, IsDirectory = e.IsDirectory,
                LastModified = e.LastModified, Attributes = e.Attributes,
            });
            if (e.IsDirectory) built.Folders++; else built.Files++;
        }
        foreach (string given in paths)
            if (!set.NotFound.Contains(given)) built.Plan.AddRoots.Add(given);
        built.Plan.AddNotFound.AddRange(set.NotFound);
        built.Plan.AddAdjusted.AddRange(set.Adjusted);
        return built;
    }

    /// <summary>압축파일 안의 새 이름으로 쓸 수 없는 까닭 — 쓸 수 있으면 null.</summary>
    public static string? CheckNewName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "새 이름을 적어 주세요";
        if (name.Any(PathGuard.IsHiddenMark)) return "보이지 않는 방향 글자가 든 이름은 쓸 수 없습니다";
        var guard = PathGuard.Check(name);
        return guard.Allowed ? null : guard.Reason;
    }

    /// <summary>판대로 고칩니다. 판에 할 일이 없거나 맞는 항목이 없으면 압축파일을 다시 쓰지 않습니다(NothingChanged).</summary>
    public static ArchiveEditResult Run(string archivePath, ZipEditPlan plan)
    {
        var result = new ArchiveEditResult();
        result.NotFound.AddRange(plan.AddNotFound);
        result.Adjusted.AddRange(plan.AddAdjusted);
        result.Error = ContentRefusal(archivePath) ?? WhyNotEditable(archivePath);
        if (result.Error != null) return result;
        if (plan.Remove.Count == 0 && plan.RenameFrom.Count == 0 && plan.Add.Count == 0)
        {
            result.NothingChanged = true;
            return result;
        }
        if (!IsZip(archivePath)) return RunSevenZip(archivePath, plan, result);

        var notes = new ZipEditNotes();
        ZipWriteReport? report = null;
        try
        {
            CompressOperation.WriteViaTemp(archivePath, fs =>
            {
                using (var source = new FileStream(archivePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    report = ZipArchiveEditor.Edit(source, fs, plan, notes);
                // 맞는 항목이 하나도 없었으면 작업 파일을 버리고 압축파일은 그대로 둡니다.
                if (report.Removed + report.Renamed + report.Added == 0) throw new OperationCanceledException();
            });
        }
        catch (OperationCanceledException)
        {
            result.NothingChanged = true;
        }
        catch (Exception ex)
        {
            result.Error = ex.Message;
            return result;
        }
        if (report == null) return result;

        result.Written = report.Written;
        result.Removed = report.Removed;
        result.Renamed = report.Renamed;
        result.Replaced = report.Replaced;
        result.Added = report.Added;
        result.Missing.AddRange(report.Missing);
        for (int i = 0; i < report.FailedPaths.Count; i++)
            result.Failures.Add(new ExtractFailure { Name = report.FailedPaths[i], Reason = i < report.FailedReasons.Count ? report.FailedReasons[i] : string.Empty });
        result.PlainInEncrypted.AddRange(notes.PlainInEncrypted);
        if (!result.NothingChanged && notes.PlainInEncrypted.Count > 0)
            result.Notices.Add("암호가 걸린 압축파일이지만 더한 " + notes.PlainInEncrypted.Count + "개는 암호 없이 담겼습니다");
        return result;
    }

    /// <summary>7z 는 지우기·이름 바꾸기·더하기를 차례로 7-Zip 에 맡깁니다. 한 번이라도 실패하면 거기서 멈춥니다.</summary>
    private static ArchiveEditResult RunSevenZip(string archivePath, ZipEditPlan plan, ArchiveEditResult result)
    {
        result.HandedToSevenZip = true;
        string? password = plan.Password;
        // 받아 둔 암호는 목록까지 잠긴 7z 에만 씁니다 — 아니면 더하는 파일만 잠기게 됩니다.
        if (password != null && plan.PasswordOnlyIfListLocked)
        {
            SevenZipTool.EditList(archivePath, null, out string listError);
            if (listError != SevenZipTool.EditNeedPasswordSentence) password = null;
        }

        var pairs = new List<string>();
        for (int i = 0; i < plan.RenameFrom.Count && i < plan.RenameTo.Count; i++)
        {
            pairs.Add(plan.RenameFrom[i]);
            pairs.Add(plan.RenameTo[i]);
        }
        var steps = new List<Func<SevenZipEditOutcome>>();
        if (plan.Remove.Count > 0) steps.Add(() => SevenZipTool.EditRemove(archivePath, plan.Remove, password));
        if (pairs.Count > 0) steps.Add(() => SevenZipTool.EditRename(archivePath, pairs, password));
        if (plan.AddRoots.Count > 0) steps.Add(() => SevenZipTool.EditAdd(archivePath, plan.AddRoots, password));

        bool changed = false;
        foreach (var step in steps)
        {
            var outcome = step();
            changed |= outcome.Changed;
            foreach (string left in outcome.LeftOut)
                result.Failures.Add(new ExtractFailure { Name = left, Reason = SevenZipTool.EditLeftOutSentence });
            if (outcome.Error.Length > 0)
            {
                // 앞의 걸음이 이미 압축파일을 바꿨으면 그 사실도 함께 적습니다.
                result.Error = changed ? outcome.Error + " (앞의 고치기는 이미 압축파일에 들어갔습니다)" : outcome.Error;
                return result;
            }
        }
        result.NothingChanged = !changed;
        result.Written = SevenZipTool.EditList(archivePath, password, out _).Count;
        return result;
    }

    private static bool IsZip(string path) =>
        path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".zipx", StringComparison.OrdinalIgnoreCase);

    private static bool Is7z(string path) => path.EndsWith(".7z", StringComparison.OrdinalIgnoreCase);

    private static bool ReadOnly(string path) => (File.GetAttributes(path) & FileAttributes.ReadOnly) != 0;

    /// <summary>우리 엔진이 이 ZIP 을 고칠 수 없는 까닭 — 없으면 null.</summary>
    private static string? ZipRefusal(string path)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists) return "압축파일을 찾을 수 없습니다";
            if (File.Exists(Path.ChangeExtension(path, ".z01")))
                return "여러 조각으로 나뉜 ZIP 은 안을 고칠 수 없습니다 — 한 덩이로 다시 묶은 뒤 고쳐 주십시오";
            if (info.Length > int.MaxValue - 64)
                return "2GB 를 넘는 ZIP 은 아직 안을 고치지 못합니다 (풀어서 고친 뒤 다시 묶어 주세요)";
            if (ReadOnly(path)) return "압축파일이 읽기 전용이라 고칠 수 없습니다";
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            ZipArchiveReader.ReadDirectory(stream);
            return null;
        }
        catch (Exception ex) when (ex is InvalidDataException or EndOfStreamException or NotSupportedException)
        {
            return "압축파일의 목록을 읽지 못해 고칠 수 없습니다 (" + ex.Message + ") — 「망가진 것 살리기」로 살려 볼 수 있습니다";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return "압축파일을 읽지 못했습니다: " + ex.Message;
        }
    }
}
