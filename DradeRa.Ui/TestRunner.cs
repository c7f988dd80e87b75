/*
 * Checks an archive and returns a TestOutcome that carries a verdict, an exit code, a sentence and
 * a password verdict. Run resolves the path with TestPlan.EntryOf, holds a FormatRoute lease, and
 * asks TestPlan which way to go. One way extracts into a scratch folder with VerifyOnly set and
 * then deletes that folder. The other way goes through Direct, which switches on plan.Route to the
 * ZIP, RAR, 7-Zip tool or single-packed checks. Every result gets the lease's format note
 * appended. When no route has judged the password, it is judged from the final sentence and
 * verdict.
 */
using System.IO;
using DradeRa.Core.Formats;
using DradeRa.Core.Ops;

namespace DradeRa.Ui;

/// <summary>검사 한 번에 넘길 것들.</summary>
public sealed class TestWork
{
    /// <summary>이름을 읽을 코드 페이지.</summary>
    public int CodePage { get; set; }

    /// <summary>암호 (null 이나 비면 없음).</summary>
    public string? Password { get; set; }

    /// <summary>바이트 진척을 받을 곳.</summary>
    public ByteMeter? Bytes { get; set; }

    /// <summary>검사할 압축파일의 경로.</summary>
    public string Archive { get; set; } = string.Empty;

    /// <summary>풀기로 하는 검사가 쓸 임시 폴더 — 비면 새로 만듭니다.</summary>
    public string Scratch { get; set; } = string.Empty;
}

/// <summary>형식에 따라 풀기에 맡기거나 직접 검사하고 답을 냅니다.</summary>
public static class TestRunner
{
    /// <summary>검사용 임시 폴더 경로를 냅니다.</summary>
    public static string NewScratchPath()
    {
        // The GUID in "N" form is 32 hex digits with no hyphens, so each call names a different
        // folder under the temp directory. The folder is not created here.
        return Path.Combine(Path.GetTempPath(), "dradera-test-" + Guid.NewGuid().ToString("N"));
    }

    /// <summary>임시 폴더를 대상으로 검사만 하는 풀기 요청을 만듭니다.</summary>
    public static ExtractRequest Request(string archivePath, int codePage, string? password, string scratchPath)
    {
        // DestinationRoot is the scratch folder, so whatever this run writes lands where
        // DropScratch can remove it afterwards.
        return new ExtractRequest
        {
            ArchivePath = archivePath,
            DestinationRoot = scratchPath,
            PreservePaths = true,
            ForcedCodePage = codePage,
            Password = password,
            VerifyOnly = true,
        };
    }

    /// <summary>검사를 시켜 답을 냅니다.</summary>
    public static TestOutcome Run(string archivePath, int codePage, string? password,
        OpProgress progress, System.Threading.CancellationToken token)
    {
        // The shorthand leaves Scratch and Bytes unset, so it always gets a fresh scratch folder
        // and no byte meter.
        return Run(new TestWork { Archive = archivePath, CodePage = codePage, Password = password }, progress, token);
    }

    /// <summary>
    /// 검사합니다 — 풀기로 검사하는 형식은 임시 폴더에 풀어 보고 그 폴더를 치우며, 나머지는 직접 검사합니다.
    /// </summary>
    public static TestOutcome Run(TestWork work, OpProgress progress,
        System.Threading.CancellationToken token)
    {
        string archivePath = TestPlan.EntryOf(work.Archive);
        TestOutcome said;
        try
        {
            // The lease stays open across both branches so that lease.Note is still available when
            // the note is appended below.
            using (FormatRoute.Lease lease = FormatRoute.Open(archivePath))
            {
                TestPlan plan = TestPlan.For(archivePath);
                if (plan.ViaExtractOperation)
                {
                    // A caller-supplied Scratch folder is deleted in the finally block just like a
                    // generated one, so it must not hold anything worth keeping.
                    string scratchPath = string.IsNullOrEmpty(work.Scratch) ? NewScratchPath() : work.Scratch;
                    try
                    {
                        ExtractRequest request = Request(archivePath, work.CodePage, work.Password, scratchPath);
                        request.Bytes = work.Bytes;
                        ExtractResult extracted = ExtractOperation.Run(request, progress, token);
                        said = TestReport.OfExtract(extracted, plan, archivePath);
                        // The result is marked as judged so the sentence-based fallback below does
                        // not overwrite it, even when the judgement is Unknown.
                        said.Password = PasswordRetry.Judge(extracted, !string.IsNullOrEmpty(work.Password));
                        said.PasswordJudged = true;
                    }
                    finally
                    {
                        // Running in finally removes the scratch folder even when extraction
                        // throws or is cancelled, before the catch blocks below build their
                        // outcome.
                        DropScratch(scratchPath);
                    }
                }
                else
                {
                    said = Direct(plan, archivePath, work.CodePage, work.Password, progress, token);
                }

                // Direct's default case calls Run again, which has already appended the note once.
                // WithFormatNote's substring check keeps it from being appended a second time.
                said = WithFormatNote(said, lease.Note);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation maps to Stopped with exit code 2. Direct and RunPacked build the same
            // outcome for the same case.
            said = new TestOutcome
            {
                Verdict = TestVerdict.Stopped,
                ExitCode = 2,
                Sentence = "멈췄습니다: 검사를 끝내지 않았습니다",
            };
        }
        catch (Exception ex)
        {
            said = TestReport.Stopped(ex.Message, archivePath);
        }

        // The RAR, 7-Zip tool and single-packed routes, and both failure outcomes, leave
        // PasswordJudged false. Only they reach this sentence-based judgement.
        if (!said.PasswordJudged && said.Password == PasswordVerdict.Unknown)
        {
            said.Password = PasswordOf(said, !string.IsNullOrEmpty(work.Password));
        }

        return said;
    }

    /// <summary>ZIP 직접 검사의 결과로 암호가 맞았는지 판정합니다.</summary>
    public static PasswordVerdict PasswordOfZip(ZipVerifyResult zip, bool usedPassword)
    {
        if (zip is null || !usedPassword)
        {
            return PasswordVerdict.Unknown;
        }

        // Wrong-password reasons are checked before any damage checks. An archive whose damaged
        // entries include a wrong-password reason therefore reads as Wrong, not Unknown.
        if (PasswordRetry.IsWrongPassword(zip.Error))
        {
            return PasswordVerdict.Wrong;
        }

        for (int i = 0; i < zip.Damaged.Count; i++)
        {
            if (PasswordRetry.IsWrongPassword(zip.Damaged[i].Reason))
            {
                return PasswordVerdict.Wrong;
            }
        }

        // Worked needs a Normal kind, no damaged entries and at least one normal entry. For
        // example, Normal = 0 with nothing damaged still gives Unknown.
        if (zip.Kind != ZipVerifyKind.Normal || zip.Damaged.Count > 0 || zip.Normal <= 0)
        {
            return PasswordVerdict.Unknown;
        }

        return PasswordVerdict.Worked;
    }

    /// <summary>
    /// 문장으로 엮인 검사의 답으로 암호가 맞았는지 판정합니다 — 이상 없음이 아니면 알 수 없음으로 남깁니다.
    /// </summary>
    public static PasswordVerdict PasswordOf(TestOutcome outcome, bool usedPassword)
    {
        if (outcome is null || !usedPassword)
        {
            return PasswordVerdict.Unknown;
        }

        // The sentence is checked before the verdict, so a wrong-password sentence gives Wrong
        // even when the verdict is not Sound.
        if (PasswordRetry.IsWrongPassword(outcome.Sentence))
        {
            return PasswordVerdict.Wrong;
        }

        if (outcome.Verdict != TestVerdict.Sound)
        {
            return PasswordVerdict.Unknown;
        }

        return PasswordVerdict.Worked;
    }

    /// <summary>
    /// 풀기에 맡기지 않고 직접 검사해 답을 냅니다.
    /// </summary>
    public static TestOutcome RunDirect(TestPlan plan, string archivePath, int codePage,
        string? password, OpProgress progress, System.Threading.CancellationToken token)
    {
        archivePath = TestPlan.EntryOf(archivePath);
        using (FormatRoute.Lease lease = FormatRoute.Open(archivePath))
        {
            return WithFormatNote(Direct(plan, archivePath, codePage, password, progress, token), lease.Note);
        }
    }

    /// <summary>
    /// 형식에 대한 말을 답 끝에 덧붙입니다 — 말이 없거나 이미 들어 있으면 그대로 냅니다.
    /// </summary>
    private static TestOutcome WithFormatNote(TestOutcome said, string? note)
    {
        // The ordinal substring test keeps repeated calls idempotent. Sentence "A" with note "N"
        // becomes "A · N" the first time and stays unchanged after that.
        if (!string.IsNullOrEmpty(note) && said.Sentence.IndexOf(note, StringComparison.Ordinal) < 0)
        {
            said.Sentence = said.Sentence + " · " + note;
        }

        return said;
    }

    private static TestOutcome Direct(TestPlan plan, string archivePath, int codePage,
        string? password, OpProgress progress, System.Threading.CancellationToken token)
    {
        try
        {
            switch (plan.Route)
            {
                case TestRoute.Zip:
                    // The ZIP route is the only direct route that judges the password itself and
                    // marks the outcome as judged.
                    ZipVerifyResult zip = ZipVerify.Run(archivePath, codePage, password, progress, token);
                    TestOutcome said = TestReport.OfZip(zip, archivePath);
                    said.Password = PasswordOfZip(zip, !string.IsNullOrEmpty(password));
                    said.PasswordJudged = true;
                    return said;

                case TestRoute.Rar:
                    return TestReport.OfRar(RarVerify.Run(archivePath, password, progress, token), archivePath);

                case TestRoute.SevenZipTool:
                    return TestReport.OfSevenZipTool(SevenZipTool.Test(archivePath, password));

                case TestRoute.SinglePacked:
                    return RunPacked(archivePath, token);

                // Any other route falls back to the full Run overload, which builds a new TestWork
                // from these arguments.
                default:
                    return Run(archivePath, codePage, password, progress, token);
            }
        }
        catch (OperationCanceledException)
        {
            return new TestOutcome
            {
                Verdict = TestVerdict.Stopped,
                ExitCode = 2,
                Sentence = "멈췄습니다: 검사를 끝내지 않았습니다",
            };
        }
        catch (Exception ex)
        {
            return TestReport.Stopped(ex.Message, archivePath);
        }
    }

    /// <summary>
    /// 누름 줄기를 끝까지 읽어 검사합니다 — 흘려 읽을 수 있으면 흘려 읽고, 아니면 통째로 풀어 길이를 잽니다.
    /// </summary>
    private static TestOutcome RunPacked(string archivePath, System.Threading.CancellationToken token)
    {
        if (!File.Exists(archivePath))
        {
            return new TestOutcome
            {
                Verdict = TestVerdict.Unchecked,
                ExitCode = 2,
                Sentence = "검사하지 못했습니다: 파일을 찾을 수 없습니다",
            };
        }

        try
        {
            // When the stream can be read through, the count returned by CopyStreaming is the
            // plain length. Otherwise the whole stream is unpacked and its Length is used.
            long plainLength = PackedStream.CanStream(archivePath)
                ? PackedStream.CopyStreaming(archivePath, null, null, token)
                : PackedStream.Unpack(archivePath).Length;
            return TestReport.OfPacked(plainLength, archivePath);
        }
        catch (OperationCanceledException)
        {
            return new TestOutcome
            {
                Verdict = TestVerdict.Stopped,
                ExitCode = 2,
                Sentence = "멈췄습니다: 검사를 끝내지 않았습니다",
            };
        }
        catch (NotSupportedException ex)
        {
            // Only NotSupportedException becomes Unchecked here. Any other exception propagates to
            // Direct, which turns it into TestReport.Stopped.
            return TestReport.Unchecked(ex.Message, 2);
        }
    }

    /// <summary>검사에 쓴 임시 폴더를 지웁니다 — 지우지 못해도 넘어갑니다.</summary>
    public static void DropScratch(string scratchPath)
    {
        try
        {
            // An empty path or a folder that is already gone is skipped. The recursive delete
            // removes everything the extraction wrote.
            if (!string.IsNullOrEmpty(scratchPath) && Directory.Exists(scratchPath))
            {
                Directory.Delete(scratchPath, true);
            }
        }
        catch (Exception)
        {
            // 치우지 못해도 검사 답은 그대로입니다
        }
    }
}
