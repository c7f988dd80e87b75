/*
 * Runs the 7-Zip command-line program as a child process to extract, test, list and edit archives.
 * Results come back as SevenZipToolResult, SevenZipEditOutcome or a parsed entry list with an
 * error string, rather than as thrown exceptions. Each public operation checks that the archive
 * exists, asks SevenZipLocator for the executable, builds an argument list and starts the process
 * with redirected output. It then waits with a timeout and turns the exit code into a Korean
 * message. Extract, Test and List judge failure by exit code alone through MessageForExitCode.
 * EditList and RunEdit keep 7-Zip's text and pass it to EditFailureSentence, and edits record the
 * archive's stamp and neighbouring temp files before running so they can report a change and clean
 * up after a failure.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace DradeRa.Core.Ops
{
    public static class SevenZipTool
    {
        /// <summary>
        /// Public so callers can recognise edit results by comparing strings: EditFailureSentence
        /// returns the busy, password and unreadable sentences, and only the string overload of
        /// EditAdd uses EditLeftOutSentence.
        /// </summary>
        public const string EditBusySentence = "압축파일을 다른 프로그램이 쓰고 있습니다";

        public const string EditNeedPasswordSentence = "암호가 걸린 7z 입니다. 암호를 넣어 주세요 (명령줄은 -p:암호)";

        public const string EditWrongPasswordSentence = "암호가 맞지 않습니다";

        public const string EditUnreadableSentence = "압축파일을 읽지 못했습니다 (파일이 깨졌거나 형식이 다릅니다)";

        public const string EditLeftOutSentence = "7-Zip 이 읽지 못해 빼고 담았습니다";

        /// <summary>
        /// preservePaths 는 폴더 모양을 이어 쓸지, 한데 모을지 정한다.
        /// x 는 폴더를 열어서 다시 펼치고, e 는 파일만 퍼 온다.
        /// 부사인 -ao 는 이미 있는 곳에 어떻게 쓸지 묻는 자리이고, i 는 파일을 고르는 자리다.
        /// </summary>
        public static SevenZipToolResult Extract(
            string archivePath,
            string outputDirectory,
            string password,
            int timeoutSeconds)
        {
            return Extract(
                archivePath, outputDirectory, password, timeoutSeconds,
                onlyThese: null, preservePaths: true);
        }

        /// <summary>
        /// preservePaths 은 폴더 모양을 이어 쓸지, 한데 모을지 정한다.
        /// x 는 폴더를 열어서 다시 펼치고, e 는 파일만 퍼 온다.
        /// 부사인 -ao 는 이미 있는 곳에 어떻게 쓸지 묻는 자리이고, i 는 파일을 고르는 자리다.
        /// </summary>
        public static SevenZipToolResult Extract(
            string archivePath,
            string outputDirectory,
            string password,
            int timeoutSeconds,
            bool preservePaths)
        {
            return Extract(
                archivePath, outputDirectory, password, timeoutSeconds,
                onlyThese: null, preservePaths: preservePaths);
        }

        public static SevenZipToolResult Extract(
            string archivePath,
            string outputDirectory,
            string password,
            int timeoutSeconds,
            System.Collections.Generic.IReadOnlyList<string>? onlyThese)
        {
            return Extract(
                archivePath, outputDirectory, password, timeoutSeconds,
                onlyThese, preservePaths: true);
        }

        /// <summary>
        /// The overload the other three forward to. Ok is set true only when 7-Zip exits 0 and the
        /// output folder then holds at least one file; otherwise Error carries the reason.
        /// </summary>
        public static SevenZipToolResult Extract(
            string archivePath,
            string outputDirectory,
            string password,
            int timeoutSeconds,
            System.Collections.Generic.IReadOnlyList<string>? onlyThese,
            bool preservePaths)
        {
            var result = new SevenZipToolResult();
            // Checked before locating 7-Zip, so a missing archive is reported even without the
            // tool. A null path is shown as empty text in the message.
            if (string.IsNullOrWhiteSpace(archivePath) || !File.Exists(archivePath))
            {
                result.Error = "파일을 찾을 수 없습니다: " + (archivePath ?? string.Empty);
                return result;
            }

            if (string.IsNullOrWhiteSpace(outputDirectory))
            {
                result.Error = "풀 곳을 정해 주세요";
                return result;
            }

            // When the locator fails, its Guide text becomes the error and Tool gets the plain
            // name "7z", since there is no located path.
            var found = SevenZipLocator.Find();
            if (!found.Ok)
            {
                result.Error = found.Guide;
                result.Tool = "7z";
                return result;
            }
            result.Tool = found.Path;

            try
            {
                // Creating the folder first means a path that cannot be made fails here with its
                // own message instead of inside 7-Zip. The call also succeeds when the folder
                // already exists.
                Directory.CreateDirectory(outputDirectory);
            }
            catch
            {
                result.Error = "폴더를 만들 수 없습니다";
                return result;
            }

            // Zero or a negative value means the 600-second default. The one-day cap keeps seconds
            // * 1000 inside int: 100000 becomes 86400 and waits 86,400,000 ms, whereas 3,000,000
            // seconds would overflow.
            var seconds = timeoutSeconds > 0 ? timeoutSeconds : 600;
            if (seconds > 24 * 60 * 60)
            {
                seconds = 24 * 60 * 60;
            }

            string? pickListPath = null;
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = found.Path,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                };
                // x recreates stored folders under the output folder, while e flattens every file
                // into it.
                psi.ArgumentList.Add(preservePaths ? "x" : "e");
                psi.ArgumentList.Add(archivePath);
                // The output folder is glued to -o with no space. ArgumentList quotes the whole
                // token, so spaces in the path survive.
                psi.ArgumentList.Add("-o" + outputDirectory);
                psi.ArgumentList.Add("-y");
                // When flattening, two entries with the same name land in one folder, so -aou
                // makes 7-Zip rename the incoming file instead of overwriting.
                if (!preservePaths)
                {
                    psi.ArgumentList.Add("-aou");
                }
                // A bare -p gives 7-Zip an empty password rather than none, so an encrypted
                // archive fails instead of stopping to ask.
                psi.ArgumentList.Add(string.IsNullOrEmpty(password) ? "-p" : "-p" + password);

                // An empty list is treated like null, so everything is extracted.
                if (onlyThese is not null && onlyThese.Count > 0)
                {
                    // A fresh name in the temp folder on each call keeps concurrent extracts from
                    // sharing a list file.
                    pickListPath = Path.Combine(
                        Path.GetTempPath(),
                        "dradera-pick-" + Guid.NewGuid().ToString("N") + ".txt");
                    // One name per line in UTF-8 without a byte order mark, matching -scsUTF-8.
                    // The -spd switch makes 7-Zip take names literally, so brackets or asterisks
                    // are not read as wildcards.
                    File.WriteAllLines(pickListPath, onlyThese, new UTF8Encoding(false));
                    psi.ArgumentList.Add("-spd");
                    psi.ArgumentList.Add("-scsUTF-8");
                    psi.ArgumentList.Add("-i@" + pickListPath);
                }

                using var process = new Process();
                process.StartInfo = psi;
                // Empty handlers with asynchronous reading drain both pipes, so 7-Zip cannot block
                // on a full buffer while this thread waits. The text itself is thrown away.
                process.OutputDataReceived += (_, __) => { };
                process.ErrorDataReceived += (_, __) => { };
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                // On timeout the whole process tree is killed and the error names the limit in
                // seconds. Files already extracted stay in the folder.
                if (!process.WaitForExit(seconds * 1000))
                {
                    try { process.Kill(entireProcessTree: true); } catch { }
                    result.Error = "너무 오래 걸려 그만두었습니다(" + seconds + "초)";
                    return result;
                }

                var code = process.ExitCode;
                // Any nonzero code counts as failure here, including 1 for warnings.
                if (code != 0)
                {
                    result.Error = MessageForExitCode(code);
                    return result;
                }

                // Counts every file under the output folder, including any that were there before
                // this call. Zero therefore means the folder is empty after a clean exit.
                result.FileCount = Directory
                    .EnumerateFiles(outputDirectory, "*", SearchOption.AllDirectories)
                    .Count();
                if (result.FileCount == 0)
                {
                    result.Error = "푼 것이 없습니다";
                    return result;
                }
                result.Ok = true;
                return result;
            }
            catch
            {
                result.Ok = false;
                result.Error = "7-Zip 을 부르지 못했습니다";
                return result;
            }
            finally
            {
                // Runs on every return path, so the list file is removed after success, timeout
                // and failure alike. A failed delete is ignored.
                if (pickListPath is not null)
                {
                    try { File.Delete(pickListPath); } catch { }
                }
            }
        }

        // --- 압축파일 안 고치기 ---

        public static string EditRemove(string archivePath, System.Collections.Generic.IReadOnlyList<string> names)
            => EditRemove(archivePath, names, null).Error;

        /// <summary>
        /// With nothing to remove, a fresh outcome is returned without starting 7-Zip. Otherwise
        /// RunEdit receives the names, and the d command reads them through a -i@ list file.
        /// </summary>
        public static SevenZipEditOutcome EditRemove(
            string archivePath, System.Collections.Generic.IReadOnlyList<string> names, string? password)
        {
            if (names is null || names.Count == 0) return new SevenZipEditOutcome();
            return RunEdit(archivePath, "d", names, null, password);
        }

        /// <summary>
        /// String form for simple callers. Empty text means success and an error comes back
        /// unchanged; exit code 1 becomes EditLeftOutSentence plus a note that the archive was
        /// changed.
        /// </summary>
        public static string EditAdd(string archivePath, System.Collections.Generic.IReadOnlyList<string> filePaths)
        {
            var outcome = EditAdd(archivePath, filePaths, null);
            if (outcome.Error.Length > 0) return outcome.Error;
            return outcome.Warned ? EditLeftOutSentence + " (압축파일은 바뀌었습니다)" : string.Empty;
        }

        /// <summary>
        /// Every path must exist as a file or folder before 7-Zip starts. The first missing one
        /// stops the call and is named in the error.
        /// </summary>
        public static SevenZipEditOutcome EditAdd(
            string archivePath, System.Collections.Generic.IReadOnlyList<string> filePaths, string? password)
        {
            var outcome = new SevenZipEditOutcome();
            if (filePaths is null || filePaths.Count == 0)
            {
                outcome.Error = "더할 파일이 없습니다";
                return outcome;
            }
            foreach (var path in filePaths)
            {
                if (string.IsNullOrWhiteSpace(path) || (!File.Exists(path) && !Directory.Exists(path)))
                {
                    outcome.Error = "더할 것을 찾을 수 없습니다: " + (path ?? string.Empty);
                    return outcome;
                }
            }
            // The a command reads these paths from a plain @ list file as the things to add.
            return RunEdit(archivePath, "a", filePaths, null, password);
        }

        /// <summary>
        /// Refuses an empty old or new name, then wraps the pair in the flat list the batch
        /// overload expects, with no password.
        /// </summary>
        public static string EditRename(string archivePath, string oldName, string newName)
        {
            if (string.IsNullOrEmpty(oldName) || string.IsNullOrEmpty(newName))
                return "바꿀 이름을 정해 주세요";
            return EditRename(archivePath, new[] { oldName, newName }, null).Error;
        }

        /// <summary>
        /// 한 번에 여러 이름을 바꾼다. oldNewPairs 은 [옛, 새, 옛, 새, ...] 순서의 평평한 목록이다
        /// </summary>
        public static SevenZipEditOutcome EditRename(
            string archivePath, System.Collections.Generic.IReadOnlyList<string> oldNewPairs, string? password)
        {
            // The count must be even and nonzero so names pair up: [a.txt, b.txt, c/d.txt,
            // c/e.txt] is two renames, and three items are refused.
            var outcome = new SevenZipEditOutcome();
            if (oldNewPairs is null || oldNewPairs.Count == 0 || oldNewPairs.Count % 2 != 0)
            {
                outcome.Error = "바꿀 이름을 정해 주세요";
                return outcome;
            }
            foreach (var name in oldNewPairs)
            {
                if (string.IsNullOrEmpty(name))
                {
                    outcome.Error = "바꿀 이름을 정해 주세요";
                    return outcome;
                }
            }
            return RunEdit(archivePath, "rn", null, oldNewPairs, password);
        }

        /// <summary>
        /// 목록을 읽되, 실패하면 고쳐 쓰기와 같은 말로 까닭을 알린다
        /// </summary>
        public static System.Collections.Generic.List<SevenZipListedEntry> EditList(
            string archivePath, string? password, out string error)
        {
            error = string.Empty;
            var rows = new System.Collections.Generic.List<SevenZipListedEntry>();
            if (string.IsNullOrWhiteSpace(archivePath) || !File.Exists(archivePath))
            {
                error = "파일을 찾을 수 없습니다";
                return rows;
            }
            var found = SevenZipLocator.Find();
            if (!found.Ok)
            {
                error = found.Guide;
                return rows;
            }

            try
            {
                // Unlike List, input is also redirected so CloseInput can close it, and both
                // output streams are decoded as UTF-8 to match -sccUTF-8.
                var psi = EditStartInfo(found.Path);
                psi.ArgumentList.Add("l");
                psi.ArgumentList.Add("-slt");
                psi.ArgumentList.Add("-sccUTF-8");
                psi.ArgumentList.Add(string.IsNullOrEmpty(password) ? "-p" : "-p" + password);
                psi.ArgumentList.Add(archivePath);

                using var process = new Process();
                process.StartInfo = psi;
                var complaints = new System.Text.StringBuilder();
                process.ErrorDataReceived += (_, e) =>
                {
                    if (e.Data is null) return;
                    // The handler runs on another thread, so the builder is locked both here and
                    // when it is read.
                    lock (complaints) complaints.AppendLine(e.Data);
                };
                process.Start();
                CloseInput(process);
                process.BeginErrorReadLine();
                // Standard output is read on this thread while standard error is collected
                // asynchronously, so neither pipe fills and stalls 7-Zip. ReadToEnd returns only
                // once 7-Zip closes its output, so the 120-second limit below starts counting
                // after that.
                var said = process.StandardOutput.ReadToEnd();
                if (!process.WaitForExit(120_000))
                {
                    KillQuietly(process);
                    error = "목록을 읽는 데 너무 오래 걸려 그만두었습니다";
                    return rows;
                }
                // 비동기로 받는 말이 다 들어오도록 한 번 더 기다린다
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    string complaint;
                    // Standard output and error are joined so EditFailureSentence can search both
                    // for 7-Zip's messages.
                    lock (complaints) complaint = said + "\n" + complaints.ToString();
                    error = EditFailureSentence(process.ExitCode, complaint, archivePath, password);
                    return rows;
                }

                // -slt above asks 7-Zip for the detailed per-entry listing that SevenZipListParser
                // reads.
                return SevenZipListParser.Parse(said);
            }
            catch
            {
                error = "7-Zip 을 부르지 못했습니다";
                return rows;
            }
        }

        // 7-Zip 의 고쳐 쓰기. 끝값 1 은 받아들였지만 몇몇은 빼고 담은 것이다.
        // 암호는 7z 에만 넘긴다

        private static bool EditTakesPassword(string archivePath) =>
            archivePath.EndsWith(".7z", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Input is redirected only so it can be closed, and UTF-8 decoding matches the -sccUTF-8
        /// switch that EditList and RunEdit add.
        /// </summary>
        private static ProcessStartInfo EditStartInfo(string tool)
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = tool,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                CreateNoWindow = true,
                StandardOutputEncoding = new UTF8Encoding(false),
                StandardErrorEncoding = new UTF8Encoding(false),
            };
            return startInfo;
        }

        private static void CloseInput(Process process)
        {
            // 암호를 묻는 줄에서 멈추지 않도록 입력을 닫는다
            try { process.StandardInput.Close(); } catch { }
        }

        /// <summary>
        /// Kills the whole process tree and gives it up to five seconds to end. Any failure, such
        /// as the process having already exited, is swallowed.
        /// </summary>
        private static void KillQuietly(Process process)
        {
            try
            {
                process.Kill(entireProcessTree: true);
                process.WaitForExit(5000);
            }
            catch { }
        }

        /// <summary>
        /// Case-insensitive substring test used to spot 7-Zip's English messages.
        /// </summary>
        private static bool Said(string text, string words)
        {
            return text.IndexOf(words, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Checks run in a fixed order and the first hit wins. Password messages come first, then
        /// failure to delete or move the archive, then a live lock probe, then signs of a damaged
        /// or foreign archive, and only then the bare exit code.
        /// </summary>
        private static string EditFailureSentence(int code, string said, string archivePath, string? password)
        {
            if (Said(said, "Enter password") || Said(said, "Wrong password") || Said(said, "encrypted archive"))
            {
                // 암호를 넣어 불렀다면 그 암호가 맞지 않은 것이다
                return string.IsNullOrEmpty(password) ? EditNeedPasswordSentence : EditWrongPasswordSentence;
            }
            // These phrases mean 7-Zip could not delete or move the archive. The read-only
            // attribute picks the permission message over the busy one.
            if (Said(said, "cannot delete the file") || Said(said, "cannot move the file"))
            {
                // 읽기 전용이 아니면 다른 프로그램이 쥐고 있는 것으로 본다
                return ReadOnlyFile(archivePath) ? "압축파일이 있는 자리에 쓸 수 없습니다 (읽기 전용이거나 권한이 없습니다)" : EditBusySentence;
            }
            // The lock is probed even without matching text, so a lock held right now is reported
            // as busy ahead of damage messages or the exit code.
            if (HeldByAnother(archivePath))
            {
                return EditBusySentence;
            }
            if (Said(said, "Cannot open the file as") || Said(said, "Is not archive")
                || Said(said, "Unexpected end of archive") || Said(said, "Headers Error"))
            {
                return EditUnreadableSentence;
            }
            // Code 2 gets a plain rewrite message. Any code without its own case, such as 1 coming
            // from EditList, is shown with its number formatted without culture.
            switch (code)
            {
                case 7:
                    return "7-Zip 에 넘긴 명령이 받아들여지지 않았습니다";
                case 8:
                    return "기억 공간이 모자랍니다";
                case 255:
                    return "7-Zip 이 도중에 그만두었습니다";
                case 2:
                    return "7-Zip 이 압축파일을 고쳐 쓰지 못했습니다";
                default:
                    return "7-Zip 이 압축파일을 고쳐 쓰지 못했습니다 (7-Zip 끝값 " + code.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")";
            }
        }

        /// <summary>
        /// If the attributes cannot be read, the file counts as not read-only, which leads to the
        /// busy message.
        /// </summary>
        private static bool ReadOnlyFile(string path)
        {
            try
            {
                return (File.GetAttributes(path) & FileAttributes.ReadOnly) != 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Opens for reading while letting others read, write and delete, so the open fails only
        /// against a handle that denies sharing. A successful open is closed at once.
        /// </summary>
        private static bool HeldByAnother(string path)
        {
            try
            {
                using var probe = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete);
                return false;
            }
            catch (IOException caught)
            {
                // 32 는 공유 위반, 33 은 잠금 위반이다
                var bit = caught.HResult & 0xFFFF;
                return bit == 32 || bit == 33;
            }
            catch
            {
                // Other failures, such as a missing file or denied access, are not treated as a
                // lock.
                return false;
            }
        }

        /// <summary>
        /// Collects, case-insensitively, full paths of files beside the archive whose names start
        /// with its file name plus ".tmp". For D:\w\a.7z that matches a.7z.tmp and a.7z.tmp1. Any
        /// error just leaves the set smaller or empty.
        /// </summary>
        private static System.Collections.Generic.HashSet<string> EditTempNeighbours(string archivePath)
        {
            var set = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var full = Path.GetFullPath(archivePath);
                var folder = Path.GetDirectoryName(full);
                if (!string.IsNullOrEmpty(folder))
                {
                    foreach (var file in Directory.GetFiles(folder, Path.GetFileName(full) + ".tmp*"))
                    {
                        set.Add(file);
                    }
                }
            }
            catch
            {
            }
            return set;
        }

        /// <summary>
        /// Deletes temp neighbours that were not in the snapshot taken before the run. A null
        /// snapshot means the run failed before taking one, so nothing is touched.
        /// </summary>
        private static void DropNewTempNeighbours(string archivePath, System.Collections.Generic.HashSet<string>? before, DateTime startedUtc)
        {
            if (before is null) return;
            foreach (var file in EditTempNeighbours(archivePath))
            {
                if (before.Contains(file)) continue;
                try
                {
                    // A new file is deleted only if it was created no earlier than two seconds
                    // before the start. With a start time t, a file created at t−1 s is deleted
                    // and one created at t−3 s is kept.
                    if (File.GetCreationTimeUtc(file) < startedUtc.AddSeconds(-2))
                    {
                        continue;
                    }
                    File.Delete(file);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Length and last-write ticks joined by "|" act as a change stamp. A missing file and an
        /// unreadable one each get their own fixed text, so a move between those states also counts
        /// as a change.
        /// </summary>
        private static string EditStamp(string path)
        {
            try
            {
                var info = new FileInfo(path);
                return info.Exists
                    ? info.Length.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + info.LastWriteTimeUtc.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    : "없음";
            }
            catch
            {
                return "모름";
            }
        }

        /// <summary>
        /// Works as a small state machine. A WARNINGS header turns collection on, blank lines are
        /// skipped, a line starting with ---- turns it off, and every other line inside yields a
        /// name.
        /// </summary>
        private static System.Collections.Generic.List<string> EditWarnedFiles(string said)
        {
            // 경고 목록 칸에서 빼고 담은 파일 이름만 모은다
            var names = new System.Collections.Generic.List<string>();
            var inside = false;
            foreach (var rawLine in said.Split('\n'))
            {
                var line = rawLine.Trim();
                if (line.StartsWith("WARNINGS for files", StringComparison.OrdinalIgnoreCase)
                    || line.StartsWith("Scan WARNINGS for files", StringComparison.OrdinalIgnoreCase))
                {
                    inside = true;
                    continue;
                }
                if (!inside)
                {
                    continue;
                }
                if (line.Length == 0)
                {
                    continue;
                }
                if (line.StartsWith("----", StringComparison.Ordinal))
                {
                    inside = false;
                    continue;
                }
                // Keeps the text before " : " as the path, so "C:\in\a.txt : reason" gives
                // "C:\in\a.txt" and then "a.txt"; a line without it is used whole. Trailing
                // slashes are trimmed first so a folder yields its own name instead of empty text.
                var colon = line.IndexOf(" : ", StringComparison.Ordinal);
                string path = colon > 0 ? line.Substring(0, colon) : line;
                string baseName;
                try
                {
                    baseName = Path.GetFileName(path.TrimEnd('\\', '/'));
                }
                catch
                {
                    baseName = path;
                }
                // Duplicates are dropped with a case-sensitive comparison, keeping first-seen
                // order.
                if (baseName.Length > 0 && !names.Contains(baseName))
                {
                    names.Add(baseName);
                }
            }
            return names;
        }

        /// <summary>
        /// Shared runner for d, a and rn. Names travel in a temporary list file and rename pairs go
        /// straight on the command line; the outcome reports Changed, Warned with the left-out
        /// names, or Error.
        /// </summary>
        private static SevenZipEditOutcome RunEdit(
            string archivePath, string verb,
            System.Collections.Generic.IReadOnlyList<string>? names,
            System.Collections.Generic.IReadOnlyList<string>? renamePairs,
            string? password)
        {
            var outcome = new SevenZipEditOutcome();
            if (string.IsNullOrWhiteSpace(archivePath) || !File.Exists(archivePath))
            {
                outcome.Error = "파일을 찾을 수 없습니다";
                return outcome;
            }
            var found = SevenZipLocator.Find();
            if (!found.Ok)
            {
                outcome.Error = found.Guide;
                return outcome;
            }

            string? pickList = null;
            System.Collections.Generic.HashSet<string>? neighbours = null;
            // Start time, stamp and temp-file snapshot are all taken before 7-Zip starts, so
            // afterwards they show what this run changed or created.
            var started = DateTime.UtcNow;
            var stampBefore = EditStamp(archivePath);
            // Stays true unless 7-Zip exits 0 or 1, so timeouts, failures and exceptions all
            // remove new temp files in finally.
            var dropNewNeighbours = true;
            try
            {
                var startInfo = EditStartInfo(found.Path);
                startInfo.ArgumentList.Add(verb);
                // -y answers prompts and -spd turns off wildcard matching. -scsUTF-8 sets the list
                // file's encoding and -sccUTF-8 the console output that EditStartInfo decodes.
                startInfo.ArgumentList.Add("-y");
                startInfo.ArgumentList.Add("-spd");
                startInfo.ArgumentList.Add("-scsUTF-8");
                startInfo.ArgumentList.Add("-sccUTF-8");
                // With no password, or an archive not ending in .7z, no -p switch is added at all.
                if (!string.IsNullOrEmpty(password) && EditTakesPassword(archivePath))
                {
                    startInfo.ArgumentList.Add("-p" + password);
                }
                startInfo.ArgumentList.Add(archivePath);
                if (names is not null)
                {
                    pickList = Path.Combine(Path.GetTempPath(), "dradera-list-" + Guid.NewGuid().ToString("N") + ".txt");
                    File.WriteAllLines(pickList, names, new UTF8Encoding(false));
                    // a 는 더할 파일 목록을 @ 로, 그 밖에는 고를 이름을 -i@ 로 넘긴다
                    startInfo.ArgumentList.Add(verb == "a" ? "@" + pickList : "-i@" + pickList);
                }
                else if (renamePairs is not null)
                {
                    // For rn the names follow the archive path as old, new, old, new.
                    foreach (var part in renamePairs) startInfo.ArgumentList.Add(part);
                }

                // The snapshot is taken right before the start, after the list file has been
                // written to the temp folder.
                neighbours = EditTempNeighbours(archivePath);
                using var process = new Process();
                process.StartInfo = startInfo;
                var said = new StringBuilder();
                // One handler captures both streams into the same builder under a lock, because
                // the two events arrive on separate threads.
                DataReceivedEventHandler capture = (_, e) =>
                {
                    if (e.Data is null) return;
                    lock (said)
                    {
                        said.AppendLine(e.Data);
                        // Past 512 KiB the text is cut to its last 256 KiB, so 600 KiB loses its
                        // first 344 KiB. The most recent lines, which EditFailureSentence and
                        // EditWarnedFiles search, are kept.
                        if (said.Length > 512 * 1024)
                        {
                            // 너무 길어지면 앞을 버리고 끝을 남긴다
                            said.Remove(0, said.Length - 256 * 1024);
                        }
                    }
                };
                process.OutputDataReceived += capture;
                process.ErrorDataReceived += capture;
                process.Start();
                CloseInput(process);
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                // Edits get ten minutes. The later unbounded wait lets the asynchronous readers
                // deliver their last lines before the text is read.
                if (!process.WaitForExit(10 * 60 * 1000))
                {
                    KillQuietly(process);
                    outcome.Error = "너무 오래 걸려 그만두었습니다";
                    return outcome;
                }
                process.WaitForExit();
                string complaint;
                lock (said) complaint = said.ToString();
                var code = process.ExitCode;
                // Compared even when 7-Zip fails, so a caller can tell whether the archive file
                // was touched.
                outcome.Changed = EditStamp(archivePath) != stampBefore;

                if (code == 0)
                {
                    dropNewNeighbours = false;
                    return outcome;
                }
                // Besides Warned, only LeftOut is filled, with names taken from the captured text;
                // Error stays as created, and new temp files are kept as they are for code 0.
                if (code == 1)
                {
                    dropNewNeighbours = false;
                    outcome.Warned = true;
                    outcome.LeftOut = EditWarnedFiles(complaint);
                    return outcome;
                }
                outcome.Error = EditFailureSentence(code, complaint, archivePath, password);
                return outcome;
            }
            catch
            {
                outcome.Error = "7-Zip 을 부르지 못했습니다";
                return outcome;
            }
            finally
            {
                // 실패했을 때만 이번에 새로 생긴 임시 파일을 지운다
                if (dropNewNeighbours)
                {
                    DropNewTempNeighbours(archivePath, neighbours, started);
                }
                if (pickList is not null)
                {
                    try { File.Delete(pickList); } catch { }
                }
            }
        }

        /// <summary>7-Zip 으로 압축파일을 시험한다</summary>
        public static SevenZipToolResult Test(string archivePath, string password)
        {
            var result = new SevenZipToolResult();
            if (string.IsNullOrWhiteSpace(archivePath) || !File.Exists(archivePath))
            {
                result.Error = "파일을 찾을 수 없습니다: " + (archivePath ?? string.Empty);
                return result;
            }
            var found = SevenZipLocator.Find();
            if (!found.Ok)
            {
                result.Error = found.Guide;
                result.Tool = "7z";
                return result;
            }
            result.Tool = found.Path;
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = found.Path,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                };
                psi.ArgumentList.Add("t");
                psi.ArgumentList.Add(archivePath);
                psi.ArgumentList.Add(string.IsNullOrEmpty(password) ? "-p" : "-p" + password);
                using var process = new Process();
                process.StartInfo = psi;
                process.OutputDataReceived += (_, __) => { };
                process.ErrorDataReceived += (_, __) => { };
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                // Testing gets an hour, against two minutes for List and ten for edits.
                if (!process.WaitForExit(60 * 60 * 1000))
                {
                    try { process.Kill(entireProcessTree: true); } catch { }
                    result.Error = "너무 오래 걸려 그만두었습니다";
                    return result;
                }
                if (process.ExitCode != 0)
                {
                    result.Error = MessageForExitCode(process.ExitCode);
                    return result;
                }
                result.Ok = true;
                return result;
            }
            catch
            {
                result.Error = "7-Zip 을 부르지 못했습니다";
                return result;
            }
        }

        /// <summary>
        /// 목록만 본다. 실패는 끝값으로 가른다
        /// </summary>
        public static System.Collections.Generic.List<SevenZipListedEntry> List(
            string archivePath, string? password, out string error)
        {
            error = string.Empty;
            var rows = new System.Collections.Generic.List<SevenZipListedEntry>();
            if (string.IsNullOrWhiteSpace(archivePath) || !File.Exists(archivePath))
            {
                error = "파일을 찾을 수 없습니다";
                return rows;
            }
            var found = SevenZipLocator.Find();
            if (!found.Ok)
            {
                error = found.Guide;
                return rows;
            }

            try
            {
                // Only standard output is decoded as UTF-8, matching -sccUTF-8. Standard input is
                // not redirected here, unlike EditList.
                var psi = new ProcessStartInfo
                {
                    FileName = found.Path,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    StandardOutputEncoding = new UTF8Encoding(false),
                };
                psi.ArgumentList.Add("l");
                psi.ArgumentList.Add("-slt");
                // 콘솔 출력을 UTF-8 로 받는다
                psi.ArgumentList.Add("-sccUTF-8");
                psi.ArgumentList.Add(string.IsNullOrEmpty(password) ? "-p" : "-p" + password);
                psi.ArgumentList.Add(archivePath);

                using var process = new Process();
                process.StartInfo = psi;
                process.ErrorDataReceived += (_, __) => { };
                process.Start();
                process.BeginErrorReadLine();
                var said = process.StandardOutput.ReadToEnd();
                if (!process.WaitForExit(2 * 60 * 1000))
                {
                    try { process.Kill(entireProcessTree: true); } catch { }
                    error = "목록을 읽는 데 너무 오래 걸려 그만두었습니다";
                    return rows;
                }
                // Failure is judged by the exit code alone, so MessageForExitCode supplies
                // extraction wording: exit 2 reports a damaged or foreign file.
                if (process.ExitCode != 0)
                {
                    error = MessageForExitCode(process.ExitCode);
                    return rows;
                }
                return SevenZipListParser.Parse(said);
            }
            catch
            {
                error = "7-Zip 을 부르지 못했습니다";
                return rows;
            }
        }

        /// <summary>
        /// Shared by Extract, Test and List. 0 maps to empty text, and an unlisted code is shown
        /// with its number, so 3 gives a message ending in "끝값 3)".
        /// </summary>
        public static string MessageForExitCode(int code)
        {
            switch (code)
            {
                case 0:
                    return string.Empty;
                case 1:
                    return "일부만 풀었습니다 (경고가 있었습니다)";
                case 2:
                    return "풀지 못했습니다 (파일이 깨졌거나 형식이 다릅니다)";
                case 7:
                    return "풀지 못했습니다 (명령이 잘못됐습니다)";
                case 8:
                    return "풀지 못했습니다 (기억 공간이 모자랍니다)";
                case 255:
                    return "그만두었습니다";
                default:
                    return "풀지 못했습니다 (7-Zip 끝값 " + code + ")";
            }
        }
    }
}
