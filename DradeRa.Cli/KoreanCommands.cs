/*
 * Lists the contents of ALZ and EGG archives on the console for the command-line tool.
 * LooksLikeKorean lets a caller send a path here when either format check passes. RunList reads
 * the entries through KoreanArchiveExtract and prints a table of sizes and names, keeping only
 * names that Program.ListWanted accepts. It returns 0 on success, 2 when the file is missing or
 * reading fails, and 3 when the reader throws NotSupportedException.
 */
using System;
using System.Globalization;
using System.IO;
using DradeRa.Core.Ops;

namespace DradeRa.Cli;

/// <summary>
/// ALZ·EGG 를 터미널에서 여는 길이다.
/// </summary>
public static class KoreanCommands
{
    public static bool LooksLikeKorean(string path)
    {
        return KoreanArchiveExtract.IsAlz(path) || KoreanArchiveExtract.IsEgg(path);
    }

    public static int RunList(string archivePath)
    {
        if (!File.Exists(archivePath))
        {
            Console.WriteLine("파일을 찾을 수 없습니다: {0}", archivePath);
            return 2;
        }

        try
        {
            var entries = KoreanArchiveExtract.ReadEntries(archivePath);
            bool alz = KoreanArchiveExtract.IsAlz(archivePath);

            Console.WriteLine("압축파일: {0}", archivePath);
            Console.WriteLine("형식: {0}", alz ? "ALZ" : "EGG");
            Console.WriteLine("항목: {0}개", entries.Count.ToString(CultureInfo.InvariantCulture));
            Console.WriteLine();
            Console.WriteLine("             원래 크기      압축 크기  이름");
            Console.WriteLine("----------------------------------------------------------------------");

            // Totals cover only entries that pass the filter, and folders add nothing to the byte
            // total. An encrypted entry is counted as locked but still listed, so a locked folder
            // raises both the folder and locked counts.
            long total = 0;
            int files = 0, folders = 0, locked = 0;
            for (int i = 0; i < entries.Count; i++)
            {
                KoreanEntry e = entries[i];
                if (!Program.ListWanted(e.Name))
                {
                    continue;
                }

                if (e.IsEncrypted)
                {
                    locked++;
                }

                if (e.IsDirectory)
                {
                    folders++;
                    // Folder names always end with one slash: "docs" prints as "docs/", while
                    // "docs/" is left as it is.
                    Console.WriteLine("{0,14}{1,14}  {2}", "-", "-",
                        e.Name.EndsWith("/", StringComparison.Ordinal) ? e.Name : e.Name + "/");
                }
                else
                {
                    files++;
                    total += e.Size;
                    // N0 with the invariant culture groups digits, so 1234567 prints as 1,234,567
                    // whatever the machine's locale.
                    Console.WriteLine("{0,14}{1,14}  {2}", e.Size.ToString("N0", CultureInfo.InvariantCulture),
                        e.CompressedSize.ToString("N0", CultureInfo.InvariantCulture), e.Name);
                }
            }

            Console.WriteLine();
            Console.WriteLine("합계: {0}바이트 · 폴더 {1}개 · 파일 {2}개",
                total.ToString("N0", CultureInfo.InvariantCulture), folders.ToString(CultureInfo.InvariantCulture),
                files.ToString(CultureInfo.InvariantCulture));
            if (locked > 0)
            {
                Console.WriteLine("잠긴 항목 {0}개 — 아직 풀지 못합니다", locked.ToString(CultureInfo.InvariantCulture));
            }

            return 0;
        }
        catch (NotSupportedException ex)
        {
            Console.WriteLine("읽지 못했습니다: {0}", ex.Message);
            return 3;
        }
        catch (Exception ex)
        {
            Console.WriteLine("읽지 못했습니다: {0}", DradeRa.Ui.Labels.ErrorText(
                KoreanArchiveExtract.Explain(ex, KoreanArchiveExtract.IsAlz(archivePath))));
            return 2;
        }
    }
}
