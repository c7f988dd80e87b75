/*
 * Rebuilds an EPUB file after one of three edits: new title and author in the package (.opf) file,
 * text replaced inside the HTML/XHTML entries, or a new cover image. Each public edit reads the
 * whole archive into a map from entry name to bytes and checks that it looks like an EPUB. It then
 * changes a copy of that map and hands the copy to Write, which zips it again with the mimetype
 * entry first and uncompressed. Errors come back in EpubEditResult.Error instead of being thrown.
 * On success the result carries the title and author read from the package file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DradeRa.Core.Documents
{
    /// <summary>전자책 고치기 — 제목·글쓴이를 바꾼 EPUB 을 다시 짓습니다.</summary>
    public static class EpubWriter
    {
        /// <summary>EPUB 안의 mimetype - 확장 규칙대로 맨 앞에 압축 없이.</summary>
        public const string MimeEntry = "mimetype";
        public const string MimeValue = "application/epub+zip";

        /// <summary>전자책의 제목·글쓴이를 고쳐 새 EPUB 으로 담습니다.</summary>
        public static EpubEditResult Edit(string sourcePath, string outputPath,
            string newTitle, string newAuthor)
        {
            var r = new EpubEditResult();
            // The whole archive is loaded into memory as entry name to bytes, and every later step
            // works on this map.
            var read = ZipEntryBag.ReadFile(sourcePath);
            if (!read.Ok) { r.Error = read.Error ?? "전자책을 읽지 못했습니다"; return r; }
            if (!EpubReader.LooksLikeEpub(read.Entries)) { r.Error = "EPUB 이 아닙니다"; return r; }

            // The book is parsed here only to stop early on a broken EPUB; nothing else from it is
            // used in this method.
            EpubBook book = EpubReader.Read(read.Entries);
            if (!book.Ok) { r.Error = book.Error; return r; }

            string opfKey = FindOpfKey(read.Entries);
            if (opfKey == null) { r.Error = "책 정보 파일을 찾지 못했습니다"; return r; }

            string newOpf;
            string editError;
            // The package file is decoded as UTF-8 and edited as text; a non-empty editError means
            // the edit was refused and no output file is written.
            newOpf = EpubMetaEdit.Apply(
                System.Text.Encoding.UTF8.GetString(read.Entries[opfKey]),
                newTitle, newAuthor, out editError);
            if (editError.Length > 0) { r.Error = editError; return r; }

            // Copying with an ordinal comparer leaves read.Entries untouched, so only the package
            // entry differs from the source.
            var copy = new Dictionary<string, byte[]>(read.Entries, StringComparer.Ordinal);
            // The rewritten package is encoded as UTF-8 without a byte order mark.
            copy[opfKey] = new UTF8Encoding(false).GetBytes(newOpf);

            string written = Write(outputPath, copy);
            if (written != null) { r.Error = written; return r; }
            r.Ok = true;
            // Title and author are read back from the rewritten package, so the result shows what
            // was actually stored.
            r.Title = EpubMetaEdit.ReadTitle(newOpf);
            r.Author = EpubMetaEdit.ReadAuthor(newOpf);
            return r;
        }

        /// <summary>전자책 안의 글을 찾아 바꿉니다 (표·그림 칸은 안 건드립니다).</summary>
        public static EpubEditResult ReplaceText(string sourcePath, string outputPath,
            string find, string replace, out int changed)
        {
            changed = 0;
            var r = new EpubEditResult();
            // An empty search string is refused before the file is opened.
            if (string.IsNullOrEmpty(find)) { r.Error = "찾을 글자가 없습니다"; return r; }

            var read = ZipEntryBag.ReadFile(sourcePath);
            if (!read.Ok) { r.Error = read.Error ?? "전자책을 읽지 못했습니다"; return r; }
            if (!EpubReader.LooksLikeEpub(read.Entries)) { r.Error = "EPUB 이 아닙니다"; return r; }

            var copy = new Dictionary<string, byte[]>(read.Entries, StringComparer.Ordinal);
            var utf8 = new UTF8Encoding(false);
            foreach (KeyValuePair<string, byte[]> kv in read.Entries)
            {
                // The name is lowercased only for the extension test; the original key is still
                // used when the entry is replaced.
                string name = kv.Key.ToLowerInvariant();
                if (!name.EndsWith(".xhtml", StringComparison.Ordinal)
                    && !name.EndsWith(".html", StringComparison.Ordinal)
                    && !name.EndsWith(".htm", StringComparison.Ordinal))
                    continue;
                string html;
                // An entry whose bytes fail to decode is skipped instead of failing the whole
                // replace.
                try { html = Encoding.UTF8.GetString(kv.Value); }
                catch (Exception) { continue; }
                ReplaceResult one = HtmlTextReplace.Apply(html, find, replace);
                // Only entries with at least one hit are replaced in the copy; all others keep
                // their original bytes.
                if (one.Count > 0)
                {
                    changed += one.Count;
                    copy[kv.Key] = utf8.GetBytes(one.Text);
                }
            }
            // When nothing matched, no output file is written.
            if (changed == 0) { r.Error = "그 글자를 찾지 못했습니다"; return r; }

            string written = Write(outputPath, copy);
            if (written != null) { r.Error = written; return r; }
            // The package file is not changed here, so title and author come from the source
            // bytes; if no .opf entry exists the result is still Ok, with those fields not set.
            string opfKey = FindOpfKey(read.Entries);
            if (opfKey != null)
            {
                string opfXml = Encoding.UTF8.GetString(read.Entries[opfKey]);
                r.Title = EpubMetaEdit.ReadTitle(opfXml);
                r.Author = EpubMetaEdit.ReadAuthor(opfXml);
            }
            r.Ok = true;
            return r;
        }

        /// <summary>표지를 골라 바꿉니다 (개수를 늘리지 않는 단 하나의 예외).</summary>
        public static EpubEditResult SetCover(string sourcePath, string outputPath,
            string coverImagePath)
        {
            var r = new EpubEditResult();
            byte[] image;
            // The image is read and its type checked before the EPUB is opened, so a bad image
            // fails without reading the book.
            try { image = File.ReadAllBytes(coverImagePath); }
            catch (Exception ex) { r.Error = "표지 그림을 읽지 못했습니다: " + ex.Message; return r; }
            string ext = Path.GetExtension(coverImagePath).ToLowerInvariant();
            // The extension gets a one-letter name in front so it is looked up as a file name; an
            // empty media type means the format is not accepted.
            string mediaType = ComicEpub.MediaTypeOf("x" + ext);
            if (mediaType.Length == 0)
            { r.Error = "표지로 쓸 수 없는 그림입니다 (jpg·png·gif·webp 만 됩니다)"; return r; }

            var read = ZipEntryBag.ReadFile(sourcePath);
            if (!read.Ok) { r.Error = read.Error ?? "전자책을 읽지 못했습니다"; return r; }
            if (!EpubReader.LooksLikeEpub(read.Entries)) { r.Error = "EPUB 이 아닙니다"; return r; }

            string opfKey = FindOpfKey(read.Entries);
            if (opfKey == null) { r.Error = "책 정보 파일을 찾지 못했습니다"; return r; }
            // The folder of the package file is kept with its trailing slash: "OEBPS/content.opf"
            // gives slash 5 and opfDir "OEBPS/", so the image entry becomes
            // "OEBPS/images/cover.jpg"; with no slash, opfDir stays empty.
            string opfDir = string.Empty;
            int slash = opfKey.LastIndexOf('/');
            if (slash >= 0) opfDir = opfKey.Substring(0, slash + 1);

            string fileName = "images/cover" + ext;
            string entryName = opfDir + fileName;
            // The package gets the image path relative to its own folder, while the archive entry
            // uses the full path built above.
            string newOpf = EpubCover.Apply(
                Encoding.UTF8.GetString(read.Entries[opfKey]), fileName, mediaType, out string err);
            if (err.Length > 0) { r.Error = err; return r; }

            var copy = new Dictionary<string, byte[]>(read.Entries, StringComparer.Ordinal);
            copy[opfKey] = new UTF8Encoding(false).GetBytes(newOpf);
            // An existing entry at that path is overwritten; otherwise the image is added as a new
            // entry.
            copy[entryName] = image;
            string written = Write(outputPath, copy);
            if (written != null) { r.Error = written; return r; }
            r.Ok = true;
            r.Title = EpubMetaEdit.ReadTitle(newOpf);
            r.Author = EpubMetaEdit.ReadAuthor(newOpf);
            return r;
        }

        /// <summary>전자책을 새 파일로 담습니다 (mimetype 은 맨 앞에 그대로).</summary>
        public static string Write(string outputPath, IReadOnlyDictionary<string, byte[]> entries)
        {
            // Returns null on success or an error message, which every caller checks before
            // setting Ok.
            var sources = new List<Formats.Zip.ZipSourceItem>();
            // The source mimetype bytes are kept when present; otherwise the standard value is
            // written as ASCII.
            byte[] mime = entries.TryGetValue(MimeEntry, out byte[] m)
                ? m : Encoding.ASCII.GetBytes(MimeValue);
            // mimetype goes first and stored without compression, as EPUB readers expect;
            // 1980-01-01 is the earliest date a ZIP entry can hold.
            sources.Add(new Formats.Zip.ZipSourceItem
            {
                EntryName = MimeEntry, Data = mime, ForceStore = true,
                LastModified = new DateTime(1980, 1, 1),
            });
            foreach (KeyValuePair<string, byte[]> kv in entries)
            {
                // mimetype is skipped because it was already added first, and entries ending in
                // "/" are directories, which are dropped.
                if (string.Equals(kv.Key, MimeEntry, StringComparison.Ordinal)) continue;
                if (kv.Key.EndsWith("/", StringComparison.Ordinal)) continue;
                sources.Add(new Formats.Zip.ZipSourceItem
                {
                    EntryName = kv.Key, Data = kv.Value, LastModified = new DateTime(1980, 1, 1),
                });
            }
            try
            {
                // A missing output folder is created, and FileMode.Create overwrites an existing
                // file at outputPath.
                string dir = Path.GetDirectoryName(Path.GetFullPath(outputPath));
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                using (var f = new FileStream(outputPath, FileMode.Create, FileAccess.Write))
                    Formats.Zip.ZipArchiveWriter.Create(f, sources,
                        new Formats.Zip.ZipWriterOptions { Level = 5 });
                return null;
            }
            catch (Exception ex) { return "담지 못했습니다: " + ex.Message; }
        }

        /// <summary>
        /// Returns the first entry whose name ends in ".opf", ignoring case, in the map's
        /// enumeration order, or null when there is none.
        /// </summary>
        static string FindOpfKey(IReadOnlyDictionary<string, byte[]> entries)
        {
            EpubBook book = EpubReader.Read(entries);
            if (book.ChapterPaths.Count > 0)
            {
                foreach (KeyValuePair<string, byte[]> kv in entries)
                    if (kv.Key.EndsWith(".opf", StringComparison.OrdinalIgnoreCase))
                        return kv.Key;
            }
            foreach (KeyValuePair<string, byte[]> kv in entries)
                if (kv.Key.EndsWith(".opf", StringComparison.OrdinalIgnoreCase))
                    return kv.Key;
            return null;
        }
    }

    /// <summary>글 바꾸기 한 번의 결과.</summary>
    public sealed class ReplaceResult
    {
        /// <summary>바꾼 곳 수.</summary>
        public int Count { get; set; }

        /// <summary>고친 글.</summary>
        public string Text { get; set; } = string.Empty;
    }
}
