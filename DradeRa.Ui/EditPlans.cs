using System;
using System.Collections.Generic;
using System.IO;
using DradeRa.Core.Formats.Zip;
using DradeRa.Core.Io;
using DradeRa.Core.Ops;

namespace DradeRa.Ui
{
    /// <summary>
    /// 압축파일 안의 항목을 고치는 판을 만듭니다. 실제로 다시 쓰는 일은 ArchiveEditOperation이 합니다.
    /// </summary>
    public static class EditPlans
    {
        /// <summary>고칠 수 없는 이유. 고칠 수 있으면 null.</summary>
        public static string Refusal(string archivePath)
        {
            // A content refusal comes back already rendered as a result sentence. The other
            // refusal is returned as given.
            string contentRefusal = ContentRefusal(archivePath);
            if (contentRefusal != null) return contentRefusal;
            return ArchiveEditOperation.WhyNotEditable(archivePath);
        }

        /// <summary>
        /// 내용 때문에 고칠 수 없으면 그 이유를 결과 문장으로 적어 돌려줍니다.
        /// </summary>
        public static string ContentRefusal(string archivePath)
        {
            string refusal = ArchiveEditOperation.ContentRefusal(archivePath);
            // A result with only Error set makes EditReport.Render produce its "고치지 못했습니다: …"
            // line.
            if (refusal != null) return EditReport.Render(new ArchiveEditResult { Error = refusal });
            return null;
        }

        /// <summary>
        /// 항목을 더하는 판. 지금 고른 코드 페이지를 씁니다.
        /// </summary>
        public static EditAddPlan ForAdd(IList<string> paths) =>
            ForAdd(paths, CodePageChoice.Current());

        /// <summary>항목을 더하는 판(암호 없음).</summary>
        public static EditAddPlan ForAdd(IList<string> paths, int codePage)
        {
            EditAddPlan t = ArchiveEditOperation.PlanAdd(paths);
            Stamp(t.Plan, null, codePage);
            return t;
        }

        /// <summary>
        /// 이미 받아 둔 암호로 항목을 더하는 판.
        /// </summary>
        public static EditAddPlan ForAdd(IList<string> paths, string? heldPassword) =>
            ForAdd(paths, heldPassword, CodePageChoice.Current());

        public static EditAddPlan ForAdd(IList<string> paths, string? heldPassword, int codePage)
        {
            EditAddPlan t = ArchiveEditOperation.PlanAdd(paths);
            Stamp(t.Plan, heldPassword, codePage);
            // 받아 둔 암호는 목록이 잠긴 압축파일에만 씁니다.
            t.Plan.PasswordOnlyIfListLocked = t.Plan.Password != null;
            return t;
        }

        /// <summary>항목을 지우는 판.</summary>
        public static ZipEditPlan ForRemove(IList<string> names, string? password) =>
            ForRemove(names, password, CodePageChoice.Current());

        public static ZipEditPlan ForRemove(IList<string> names, string? password, int codePage)
        {
            var plan = new ZipEditPlan();
            // Null names give a plan that removes nothing.
            if (names != null) plan.Remove.AddRange(names);
            Stamp(plan, password, codePage);
            return plan;
        }

        /// <summary>이름 바꾸기 판. 항목을 옮기지 않고 그 이름표만 바꿉니다.</summary>
        public static ZipEditPlan ForRename(string oldName, string newName, string? password) =>
            ForRename(oldName, newName, password, CodePageChoice.Current());

        public static ZipEditPlan ForRename(string oldName, string newName, string? password, int codePage)
        {
            // A single pair is used, and RenameFrom and RenameTo line up by index.
            var plan = new ZipEditPlan { RenameFrom = { oldName }, RenameTo = { newName } };
            Stamp(plan, password, codePage);
            return plan;
        }

        /// <summary>
        /// 꺼내 고친 파일을 같은 이름으로 다시 넣는 판.
        /// </summary>
        public static ZipEditPlan ForPutBack(EditSavePlan save) => ForPutBack(save, CodePageChoice.Current());

        /// <summary>
        /// 꺼내 고친 파일을 같은 이름으로 다시 넣는 판. 시각과 속성은 그 파일에서 가져옵니다.
        /// </summary>
        public static ZipEditPlan ForPutBack(EditSavePlan save, int codePage)
        {
            // save is required; without it there is no entry name or source file.
            if (save == null) throw new ArgumentNullException(nameof(save));
            var source = new ZipSourceItem
            {
                EntryName = save.EntryName,
                SourcePath = save.SourcePath,
                IsDirectory = false
            };
            try
            {
                var info = new FileInfo(save.SourcePath);
                source.LastModified = info.LastWriteTime;
                // 폴더 속성은 떼고, 원래 읽기 전용이었으면 그것을 살립니다.
                source.Attributes = info.Attributes & ~FileAttributes.Directory;
                // ReadOnly is restored when the entry had it, even if the edited copy lost it.
                if (save.WasReadOnly) source.Attributes = source.Attributes | FileAttributes.ReadOnly;
            }
            catch (Exception)
            {
                // If the file cannot be inspected, the current time and no attributes are used, so
                // the plan is still built.
                source.LastModified = DateTime.Now;
                source.Attributes = null;
            }

            // Removing and then adding the same name makes the put-back replace the entry.
            var plan = new ZipEditPlan { Remove = { save.EntryName }, Add = { source } };
            Stamp(plan, null, codePage);
            return plan;
        }

        /// <summary>
        /// 판에 코드 페이지와 암호를 적습니다.
        /// </summary>
        private static void Stamp(ZipEditPlan plan, string? password, int codePage)
        {
            // Stamp overwrites whatever code page and password the planner set.
            plan.ForcedCodePage = codePage;
            // 빈 암호는 암호 없음으로 둡니다.
            plan.Password = string.IsNullOrEmpty(password) ? null : password;
        }
    }
}
