using System.Collections.Generic;
using DradeRa.Core.Formats;

namespace DradeRa.Core.Ops
{
    /// <summary>
    /// 압축파일 검사에서 걸린 항목 하나
    /// </summary>
    public sealed class ZipVerifyIssue
    {
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// 그 항목이 왜 걸렸는지
        /// </summary>
        public string Reason { get; set; } = string.Empty;
    }

    /// <summary>
    /// 압축파일 검사 결과
    /// </summary>
    public sealed class ZipVerifyResult
    {
        public ZipVerifyKind Kind { get; set; }

        public int Total { get; set; }

        public int Normal { get; set; }

        public List<ZipVerifyIssue> Damaged { get; } = new List<ZipVerifyIssue>();

        public List<string> Locked { get; } = new List<string>();

        public List<string> Unwritable { get; } = new List<string>();

        /// <summary>
        /// WillRename entries do not affect ExitCode.
        /// </summary>
        public List<string> WillRename { get; } = new List<string>();

        /// <summary>
        /// 검사를 끝내지 못했으면 2, 끝냈으나 깨진·잠긴·쓰지 못한 항목이 있으면 1, 없으면 0
        /// </summary>
        public int ExitCode
        {
            get
            {
                // Any Kind other than Counted gives 2, whatever the lists hold.
                if (Kind != ZipVerifyKind.Counted) return 2;
                return Damaged.Count > 0 || Locked.Count > 0 || Unwritable.Count > 0 ? 1 : 0;
            }
        }

        public string Error { get; set; } = string.Empty;
    }
}
