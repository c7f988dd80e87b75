/*
 * Builds new PDF files from the pages of parsed PdfDocument objects: merging several sources,
 * extracting chosen pages, re-saving one document with AES-256 encryption, or rewriting a given
 * page list. Each public entry point gathers PageRef records and passes them to Build. Build
 * renumbers everything from 1 (catalog, page tree, then pages), deep-copies page dictionaries
 * through CopyValue and writes a classic xref table and trailer. Two tables are shared through the
 * whole copy: made (new number to body) and mapped ("docIndex:oldNumber" to new number). Together
 * they copy each source object once and point links at kept pages to the new pages; links to
 * dropped pages go to one null object, and outline entries aimed at it are pruned.
 */
using System.Text;

namespace DradeRa.Core.Formats.Pdf;

public static class PdfWriter
{
    /// <summary>
    /// Sources are opened in order, and one that fails to open or yields no pages is skipped with a
    /// note giving its 1-based position instead of aborting the merge. Build fails only when every
    /// source was skipped, and then it appends those notes. The loop index k becomes DocIndex,
    /// which keeps equal object numbers from different sources apart in mapped keys.
    /// </summary>
    public static PdfBuildResult Merge(IReadOnlyList<byte[]> sources)
    {
        try
        {
            if (sources == null || sources.Count == 0)
                return new PdfBuildResult { Error = "담을 쪽이 없습니다" };

            var pages = new List<PageRef>();
            var notes = new List<string>();
            for (int k = 0; k < sources.Count; k++)
            {
                var doc = PdfDocument.Open(sources[k]);
                if (doc.Error != null) { notes.Add((k + 1) + "번째 문서에서 쪽을 못 찾았습니다"); continue; }

                var lp = doc.GetPages();
                if (lp.Count == 0)
                {
                    notes.Add(doc.IsLocked
                        ? (k + 1) + "번째 문서는 잠겨 있습니다(먼저 암호를 풀어 주세요)"
                        : (k + 1) + "번째 문서에서 쪽을 못 찾았습니다");
                    continue;
                }
                foreach (var p in lp) pages.Add(new PageRef { Doc = doc, DocIndex = k, Page = p });
            }
            return Build(pages, notes);
        }
        catch (Exception ex) { return new PdfBuildResult { Error = ex.Message }; }
    }

    /// <summary>
    /// Rewrites one unlocked document with all its pages and a fresh random 32-byte file key. An
    /// empty owner password falls back to the user password, while an empty user password is
    /// rejected before any parsing.
    /// </summary>
    public static PdfBuildResult Encrypt(byte[] source,
                                         string userPassword, string ownerPassword)
    {
        try
        {
            if (source == null || source.Length == 0)
                return new PdfBuildResult { Error = "PDF 가 비었습니다" };
            if (string.IsNullOrEmpty(userPassword))
                return new PdfBuildResult { Error = "걸 암호를 적어 주세요" };

            var doc = PdfDocument.Open(source);
            if (doc.Error != null) return new PdfBuildResult { Error = doc.Error };
            var list = doc.GetPages();
            if (list.Count == 0)
                return new PdfBuildResult
                {
                    Error = doc.IsLocked ? "이미 잠긴 PDF 입니다" : "담을 쪽이 없습니다"
                };

            var pages = new List<PageRef>();
            for (int k = 0; k < list.Count; k++)
                pages.Add(new PageRef { Doc = doc, DocIndex = 0, Page = list[k] });

            // All key material comes from the system CSPRNG. The 16-byte fileId is later written
            // as both halves of the trailer /ID.
            var fileKey = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
            var oValue = System.Security.Cryptography.RandomNumberGenerator.GetBytes(36);
            var fileId = System.Security.Cryptography.RandomNumberGenerator.GetBytes(16);
            string owner = string.IsNullOrEmpty(ownerPassword) ? userPassword : ownerPassword;
            var info = PdfCrypt.Create(userPassword, owner, -3904, fileKey, oValue);

            return Build(pages, new List<string>(), info, fileId);
        }
        catch (Exception ex) { return new PdfBuildResult { Error = ex.Message }; }
    }

    /// <summary>
    /// pageNumbers are 1-based and taken in the given order, so pages can be reordered or repeated.
    /// For example, [3, 1, 9] on a 5-page file yields pages 3 and 1 plus a note about 9. A repeated
    /// page gets its own output page, but links to it resolve to its first occurrence, because
    /// Build maps the old number only once. A null list throws inside the try and comes back as
    /// Error.
    /// </summary>
    public static PdfBuildResult Extract(byte[] source, IReadOnlyList<int> pageNumbers)
    {
        try
        {
            var doc = PdfDocument.Open(source);
            if (doc.Error != null)
                return new PdfBuildResult { Error = "담을 쪽이 없습니다" };

            var all = doc.GetPages();
            if (all.Count == 0)
                return new PdfBuildResult { Error = doc.WhyNoPages("담을 쪽이 없습니다") };

            var pages = new List<PageRef>();
            var notes = new List<string>();
            int n = all.Count;
            foreach (int i in pageNumbers)
            {
                if (i < 1 || i > n) { notes.Add(i + "쪽은 이 문서에 없습니다(모두 " + n + "쪽)"); continue; }
                pages.Add(new PageRef { Doc = doc, DocIndex = 0, Page = all[i - 1] });
            }
            return Build(pages, notes);
        }
        catch (Exception ex) { return new PdfBuildResult { Error = ex.Message }; }
    }

    /// <summary>
    /// Rewrites the given pages with stream squeezing off, discarding the counter.
    /// </summary>
    public static PdfBuildResult FromPages(PdfDocument doc,
                                           IReadOnlyList<PdfObject> pages)
        => FromPages(doc, pages, false, null);

    /// <summary>
    /// Bare pages make Build skip the AcroForm, catalog extras and /Info, so only the page tree and
    /// what the pages reach is written. Null entries are dropped, and a null doc or list leaves
    /// nothing, which Build reports as an error.
    /// </summary>
    public static PdfBuildResult FromPagesBare(PdfDocument doc,
                                               IReadOnlyList<PdfObject> pages)
    {
        var refs = new List<PageRef>();
        if (doc != null && pages != null)
            for (int k = 0; k < pages.Count; k++)
                if (pages[k] != null)
                    refs.Add(new PageRef { Doc = doc, DocIndex = 0, Page = pages[k], Bare = true });
        return Build(refs, new List<string>());
    }

    /// <summary>
    /// With squeeze set, every copied stream is offered to PdfZlib.Squeeze. squeezed[0] is raised
    /// once per replaced stream. All PageRefs share the same array, so the caller reads the total
    /// there after the call; with null a throwaway array is used.
    /// </summary>
    public static PdfBuildResult FromPages(PdfDocument doc,
                                           IReadOnlyList<PdfObject> pages, bool squeeze,
                                           int[] squeezed)
    {
        var sq = squeezed ?? new int[1];
        var refs = new List<PageRef>();
        if (doc != null && pages != null)
            for (int k = 0; k < pages.Count; k++)
                if (pages[k] != null)
                    refs.Add(new PageRef { Doc = doc, DocIndex = 0, Page = pages[k], Squeeze = squeeze, Squeezed = sq });
        return Build(refs, new List<string>());
    }

    /// <summary>
    /// Fails early on an empty page list, with any notes appended, or when any page comes from a
    /// locked document. On success notes are still joined into Error alongside Data, so a non-null
    /// Error with Data set means partial success.
    /// </summary>
    private static PdfBuildResult Build(List<PageRef> pages, List<string> notes,
                                        PdfCrypt.PdfEncryptInfo crypt = null, byte[] fileId = null)
    {
        if (pages.Count == 0)
        {
            string m = "담을 쪽이 없습니다";
            if (notes.Count > 0) m += " (" + string.Join("; ", notes) + ")";
            return new PdfBuildResult { Error = m };
        }
        foreach (var p in pages)
            if (p.Doc != null && p.Doc.IsLocked)
                return new PdfBuildResult { Error =
                    "잠긴 PDF 입니다. 먼저 「암호 풀기」로 푼 뒤에 해 주세요" };

        // made holds every output body by new number, and mapped turns "docIndex:oldNumber" into a
        // new number. sharedStreams, keyed by reference identity, gives a stream object met
        // directly, not by reference, a single output number.
        var made = new Dictionary<int, PdfObject>();
        var mapped = new Dictionary<string, int>();
        var sharedStreams = new Dictionary<PdfObject, int>(
            ReferenceEqualityComparer.Instance);
        int nextNum = 1;
        // Fixed layout: the catalog is 1, the page tree is 2 and pages follow. Three pages get 3,
        // 4 and 5, so the first copied object is 6.
        int nCatalog = nextNum++;
        int nPages = nextNum++;
        var newPageNum = new int[pages.Count];
        for (int k = 0; k < pages.Count; k++) newPageNum[k] = nextNum++;
        // One page-tree walk per source document, found by reference identity, even when many
        // pages come from it.
        var pageMaps = new Dictionary<PdfDocument, Dictionary<PdfObject, int>>(
            ReferenceEqualityComparer.Instance);
        for (int k = 0; k < pages.Count; k++)
        {
            var pr = pages[k];
            if (pr.Doc == null) continue;
            Dictionary<PdfObject, int> docMap;
            if (!pageMaps.TryGetValue(pr.Doc, out docMap))
            {
                docMap = PageObjectNumbers(pr.Doc);
                pageMaps[pr.Doc] = docMap;
            }
            // Registering old page numbers before any copy makes references to a kept page, such
            // as annotation /P or link destinations, land on its new page object instead of
            // copying the page again. The first occurrence wins.
            if (docMap.TryGetValue(pr.Page, out int on))
            {
                string key = pr.DocIndex + ":" + on;
                if (!mapped.ContainsKey(key)) mapped[key] = newPageNum[k];
            }
        }
        // Every page-tree node of a used source that was not kept, intermediate nodes included, is
        // mapped to one shared null object created on first need. Without this, a link into a
        // dropped page would make CopyValue pull that page and its resources into the output.
        // deadDest stays -1 when nothing was dropped.
        int deadDest = -1;
        for (int k = 0; k < pages.Count; k++)
        {
            var pr = pages[k];
            if (pr.Doc == null) continue;
            if (!pageMaps.TryGetValue(pr.Doc, out var docMap)) continue;
            foreach (int on in docMap.Values)
            {
                string key = pr.DocIndex + ":" + on;
                if (!mapped.ContainsKey(key))
                {
                    if (deadDest < 0)
                    {
                        deadDest = nextNum++;
                        made[deadDest] = PdfObject.MakeNull();
                    }
                    mapped[key] = deadDest;
                }
            }
        }
        var kids = new List<PdfObject>();
        for (int k = 0; k < pages.Count; k++)
        {
            var pr = pages[k];
            var np = new Dictionary<string, PdfObject>();
            // /Parent is skipped because following it would copy the old page tree; it is replaced
            // by the new tree below, and /Type is forced to Page.
            foreach (var kv in pr.Page.Map)
            {
                if (kv.Key == "Parent") continue;
                np[kv.Key] = CopyValue(pr, kv.Value, made, mapped, sharedStreams, ref nextNum, 0);
            }
            np["Type"] = PdfObject.MakeName("Page");
            np["Parent"] = PdfObject.MakeRef(nPages, 0);
            int pageNum = newPageNum[k];
            made[pageNum] = PdfObject.MakeDict(np);
            kids.Add(PdfObject.MakeRef(pageNum, 0));
        }
        // These copies run after all pages, so mapped already holds every object the kept pages
        // reach. Only the first page's Bare flag is checked.
        PdfObject catalogAcroForm = pages[0].Bare ? null
            : CopyAcroForm(pages, made, mapped, sharedStreams, ref nextNum);
        var extraCatalog = new Dictionary<string, PdfObject>();
        int infoNum = pages[0].Bare ? -1 : CopyDocExtras(pages, extraCatalog, made, mapped, sharedStreams, ref nextNum);
        made[nPages] = PdfObject.MakeDict(new Dictionary<string, PdfObject>
        {
            ["Type"] = PdfObject.MakeName("Pages"),
            ["Kids"] = PdfObject.MakeArray(kids),
            ["Count"] = PdfObject.MakeNumber(kids.Count)
        });
        var catalog = new Dictionary<string, PdfObject>
        {
            ["Type"] = PdfObject.MakeName("Catalog"),
            ["Pages"] = PdfObject.MakeRef(nPages, 0)
        };
        if (catalogAcroForm != null) catalog["AcroForm"] = catalogAcroForm;
        // Outline pruning runs only when some page was dropped and /Outlines is indirect. If the
        // root loses every child, /Outlines is removed. Any exception leaves the outline as
        // copied.
        if (deadDest > 0 && extraCatalog.TryGetValue("Outlines", out var ol)
            && ol.Kind == PdfKind.Ref)
        {
            try
            {
                PruneOutline(made, ol.RefNumber, deadDest, 0);
                var ot = made.TryGetValue(ol.RefNumber, out var ol2) ? ol2 : null;
                if (ot != null && ot.Map != null && !ot.Map.ContainsKey("First"))
                    extraCatalog.Remove("Outlines");
            }
            catch { }
        }
        // Extras only ever hold Outlines, Dests, Lang and Names, so they never overwrite Type,
        // Pages or AcroForm.
        foreach (var kv in extraCatalog) catalog[kv.Key] = kv.Value;
        made[nCatalog] = PdfObject.MakeDict(catalog);

        // The encryption dictionary takes the last number. The empty body only makes the writing
        // loop visit it; its text comes from BuildEncryptDict.
        int encNum = -1;
        if (crypt != null)
        {
            encNum = nextNum++;
            made[encNum] = PdfObject.MakeDict(new Dictionary<string, PdfObject>());
        }

        var ms = new MemoryStream();
        void Put(string s) { var b = Encoding.ASCII.GetBytes(s); ms.Write(b, 0, b.Length); }
        Put("%PDF-1.7\n");
        var offsets = new Dictionary<int, long>();
        // Objects are written in number order with their byte offsets recorded. A number with no
        // entry in made is skipped and gets offset 0 in the table.
        for (int n = 1; n < nextNum; n++)
        {
            if (!made.TryGetValue(n, out var obj)) continue;
            offsets[n] = ms.Position;
            Put(n.ToString(System.Globalization.CultureInfo.InvariantCulture) + " 0 obj\n");
            if (encNum >= 0 && n == encNum)
            {
                Put(BuildEncryptDict(crypt, n));
                Put("\n");
            }
            else
            {
                // With encryption on, the writer gets the file key for values. Stream bytes are
                // encrypted separately just below.
                Put(PdfValueWriter.Write(obj, crypt?.FileKey));
                Put("\n");
                if (obj.Kind == PdfKind.Stream)
                {
                    Put("stream\n");
                    var raw = obj.StreamRaw;
                    if (crypt != null)
                        raw = EncryptStream(crypt, raw, n);
                    ms.Write(raw, 0, raw.Length);
                    Put("\nendstream\n");
                }
            }
            Put("endobj\n");
        }
        // Size equals nextNum because numbers run 1..nextNum-1 plus the free entry 0. Each entry
        // is exactly 20 bytes: ten offset digits, a space, five generation digits, a space, the n
        // or f flag, then space and newline.
        long xrefPos = ms.Position;
        int size = nextNum;
        Put("xref\n");
        Put("0 " + size.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n");
        Put("0000000000 65535 f \n");
        for (int n = 1; n < nextNum; n++)
        {
            long off = offsets.TryGetValue(n, out var o) ? o : 0L;
            Put(off.ToString("D10", System.Globalization.CultureInfo.InvariantCulture) + " 00000 n \n");
        }
        Put("trailer\n");
        Put("<< /Size " + size.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + " /Root " + nCatalog.ToString(System.Globalization.CultureInfo.InvariantCulture) + " 0 R");
        if (infoNum > 0)
            Put(" /Info " + infoNum.ToString(System.Globalization.CultureInfo.InvariantCulture) + " 0 R");
        if (encNum >= 0)
        {
            Put(" /Encrypt " + encNum.ToString(System.Globalization.CultureInfo.InvariantCulture) + " 0 R");
            // The same fileId fills both /ID halves, and a null id gives empty hex strings.
            string idHex = ToHex(fileId ?? Array.Empty<byte>());
            Put(" /ID [<" + idHex + "> <" + idHex + ">]");
        }
        Put(" >>\n");
        Put("startxref\n");
        Put(xrefPos.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n");
        Put("%%EOF\n");
        return new PdfBuildResult { Data = ms.ToArray(), PageCount = kids.Count, Error = notes.Count > 0 ? string.Join("; ", notes) : null };
    }

    /// <summary>
    /// Emits the standard security handler dictionary for AES-256 (V 5, R 6, AESV3), with one crypt
    /// filter used for both streams and strings. The O, U, OE, UE and Perms values are taken from
    /// crypt as hex.
    /// </summary>
    private static string BuildEncryptDict(PdfCrypt.PdfEncryptInfo crypt, int objNum)
    {
        var sb = new StringBuilder();
        sb.Append("<< /Filter /Standard /V 5 /R 6 /Length 256");
        sb.Append(" /CF << /StdCF << /CFM /AESV3 /AuthEvent /DocOpen /Length 32 >> >>");
        sb.Append(" /StmF /StdCF /StrF /StdCF");
        sb.Append(" /P " + crypt.Permissions.ToString(System.Globalization.CultureInfo.InvariantCulture));
        sb.Append(" /O <" + ToHex(crypt.O) + ">");
        sb.Append(" /U <" + ToHex(crypt.U) + ">");
        sb.Append(" /OE <" + ToHex(crypt.OE) + ">");
        sb.Append(" /UE <" + ToHex(crypt.UE) + ">");
        sb.Append(" /Perms <" + ToHex(crypt.Perms) + ">");
        sb.Append(" >>");
        return sb.ToString();
    }

    /// <summary>
    /// AES-256 in PDF encrypts with the file key directly, with no per-object key, so each stream
    /// needs only the key, its bytes and a fresh random 16-byte IV.
    /// </summary>
    private static byte[] EncryptStream(PdfCrypt.PdfEncryptInfo crypt, byte[] plain, int objNum)
    {
        var iv = System.Security.Cryptography.RandomNumberGenerator.GetBytes(16);
        return PdfCrypt.EncryptStringOrStream(crypt.FileKey, plain, iv);
    }

    /// <summary>
    /// Lowercase, two digits per byte; null or empty input gives an empty string.
    /// </summary>
    private static string ToHex(byte[] data)
    {
        if (data == null || data.Length == 0) return string.Empty;
        var sb = new StringBuilder(data.Length * 2);
        foreach (byte b in data) sb.Append(b.ToString("x2"));
        return sb.ToString();
    }

    /// <summary>
    /// Maps each indirect page-tree node, both /Pages nodes and leaf pages, to its object number,
    /// keyed by the identity of the resolved object. A page from GetPages is found only when
    /// Resolve returned that same instance. Any exception empties the map, which leaves every page
    /// unregistered, so links to pages are copied rather than redirected.
    /// </summary>
    private static Dictionary<PdfObject, int> PageObjectNumbers(PdfDocument doc)
    {
        var found = new Dictionary<PdfObject, int>(ReferenceEqualityComparer.Instance);
        try
        {
            if (!doc.Trailer.TryGetValue("Root", out var root)) return found;
            var catalog = doc.Resolve(root);
            var pagesObj = catalog?.Get("Pages");
            var seen = new HashSet<int>();
            WalkPageTree(doc, pagesObj, found, seen, 0);
        }
        catch { found.Clear(); }
        return found;
    }

    /// <summary>
    /// Descends from the catalog's /Pages through /Kids, recording only nodes reached by reference.
    /// The seen set stops cycles, and the depth limit of 64 and the 50000-entry cap bound work on
    /// malformed trees. Direct kid objects are descended but not recorded.
    /// </summary>
    private static void WalkPageTree(PdfDocument doc, PdfObject node,
                                     Dictionary<PdfObject, int> found,
                                     HashSet<int> seen, int depth)
    {
        if (node == null || depth > 64 || found.Count >= 50000) return;
        var res = doc.Resolve(node);
        if (res == null || res.Map == null) return;
        if (node.Kind == PdfKind.Ref)
        {
            if (!seen.Add(node.RefNumber)) return;
            found[res] = node.RefNumber;
        }
        var kids = doc.Resolve(res.Get("Kids"));
        if (kids == null || kids.Kind != PdfKind.Array) return;
        foreach (var kid in kids.Items) WalkPageTree(doc, kid, found, seen, depth + 1);
    }

    /// <summary>
    /// Copies the form only when every page comes from one document, and returns a direct
    /// dictionary for the catalog. A top-level field is kept when it or a descendant in /Kids is
    /// already in mapped, that is, it was reached while copying the kept pages' /Annots widgets.
    /// Copying then reuses those numbers. Other form keys are copied whole. No surviving field or
    /// any error gives null.
    /// </summary>
    private static PdfObject CopyAcroForm(List<PageRef> pages,
        Dictionary<int, PdfObject> made, Dictionary<string, int> mapped,
        Dictionary<PdfObject, int> sharedStreams, ref int nextNum)
    {
        var doc = pages[0].Doc;
        if (doc == null) return null;
        for (int k = 1; k < pages.Count; k++)
            if (!ReferenceEquals(pages[k].Doc, doc)) return null;
        try
        {
            if (!doc.Trailer.TryGetValue("Root", out var root)) return null;
            var catalog = doc.Resolve(root);
            var acroObj = doc.Resolve(catalog?.Get("AcroForm"));
            if (acroObj == null || acroObj.Map == null) return null;
            var fieldsRaw = doc.Resolve(acroObj.Get("Fields"));
            if (fieldsRaw == null || fieldsRaw.Kind != PdfKind.Array) return null;

            var pr = pages[0];
            var newFields = new List<PdfObject>();
            foreach (var fieldRef in fieldsRaw.Items)
            {
                if (!FieldIsOnKeptPage(doc, pr, fieldRef, mapped, 0)) continue;
                newFields.Add(CopyValue(pr, fieldRef, made, mapped, sharedStreams, ref nextNum, 0));
            }
            if (newFields.Count == 0) return null;

            var newAcro = new Dictionary<string, PdfObject>();
            foreach (var kv in acroObj.Map)
            {
                if (kv.Key == "Fields") continue;
                newAcro[kv.Key] = CopyValue(pr, kv.Value, made, mapped, sharedStreams, ref nextNum, 0);
            }
            newAcro["Fields"] = PdfObject.MakeArray(newFields);
            return PdfObject.MakeDict(newAcro);
        }
        catch { return null; }
    }

    /// <summary>
    /// Runs only for a single source document, and copies /Outlines, /Dests, /Lang and the /Dests
    /// subtree of /Names; other /Names entries are not copied. Outline targets on dropped pages
    /// resolve to the null object through mapped. An indirect /Info reuses its copied number, while
    /// a direct one is stored under a new number. Returns -1 without /Info, and entries copied
    /// before an exception are kept.
    /// </summary>
    private static int CopyDocExtras(List<PageRef> pages,
        Dictionary<string, PdfObject> extras, Dictionary<int, PdfObject> made,
        Dictionary<string, int> mapped, Dictionary<PdfObject, int> sharedStreams,
        ref int nextNum)
    {
        var doc = pages[0].Doc;
        if (doc == null) return -1;
        for (int k = 1; k < pages.Count; k++)
            if (!ReferenceEquals(pages[k].Doc, doc)) return -1;
        int infoNum = -1;
        try
        {
            var pr = pages[0];
            if (doc.Trailer.TryGetValue("Root", out var root))
            {
                var catalog = doc.Resolve(root);
                string[] keys = new[] { "Outlines", "Dests", "Lang" };
                for (int i = 0; i < keys.Length; i++)
                {
                    var v = catalog?.Get(keys[i]);
                    if (v != null && doc.Resolve(v) != null)
                        extras[keys[i]] = CopyValue(pr, v, made, mapped, sharedStreams, ref nextNum, 0);
                }
                var namedests = doc.Resolve(catalog?.Get("Names"))?.Get("Dests");
                if (namedests != null && doc.Resolve(namedests) != null)
                    extras["Names"] = PdfObject.MakeDict(new Dictionary<string, PdfObject>
                    {
                        ["Dests"] = CopyValue(pr, namedests, made, mapped, sharedStreams, ref nextNum, 0)
                    });
            }
            if (doc.Trailer.TryGetValue("Info", out var infoRef) && doc.Resolve(infoRef)?.Map != null)
            {
                var cp = CopyValue(pr, infoRef, made, mapped, sharedStreams, ref nextNum, 0);
                if (cp.Kind == PdfKind.Ref) infoNum = cp.RefNumber;
                else { infoNum = nextNum++; made[infoNum] = cp; }
            }
        }
        catch { }
        return infoNum;
    }

    /// <summary>
    /// Edits copied outline items in made in place. It collects the sibling chain via /First and
    /// /Next, with a cycle guard and a 100000 cap, and prunes children depth-first. An item
    /// survives if it does not target gone or still has surviving children, and a surviving item
    /// that targets gone loses /Dest and /A. For example, with siblings A, B, C where only B
    /// targets gone and has no children, A.Next becomes C, C.Prev becomes A and /Count becomes 2,
    /// or -2 if it was negative. Returns the kept count for the caller's check.
    /// </summary>
    private static int PruneOutline(Dictionary<int, PdfObject> made,
                                    int parentNum, int gone, int depth)
    {
        if (depth > 32 || !made.TryGetValue(parentNum, out var parent)
            || parent.Map == null) return 0;

        var chain = new List<int>();
        var seen = new HashSet<int>();
        var c0 = parent.Get("First");
        while (c0 != null && c0.Kind == PdfKind.Ref && seen.Add(c0.RefNumber)
               && chain.Count < 100000)
        {
            chain.Add(c0.RefNumber);
            c0 = made.TryGetValue(c0.RefNumber, out var x) ? x.Get("Next") : null;
        }
        var keepChain = new List<int>();
        foreach (int c in chain)
        {
            if (!made.TryGetValue(c, out var it) || it.Map == null) continue;
            int childGone = PruneOutline(made, c, gone, depth + 1);
            bool deadSelf = PointsAtGone(it, gone);
            if (!deadSelf || childGone > 0)
            {
                if (deadSelf)
                {
                    it.Map.Remove("Dest");
                    it.Map.Remove("A");
                }
                keepChain.Add(c);
            }
        }
        for (int i = 0; i < keepChain.Count; i++)
        {
            var mp = made[keepChain[i]].Map;
            if (i > 0) mp["Prev"] = PdfObject.MakeRef(keepChain[i - 1], 0);
            else mp.Remove("Prev");
            if (i + 1 < keepChain.Count) mp["Next"] = PdfObject.MakeRef(keepChain[i + 1], 0);
            else mp.Remove("Next");
        }
        if (keepChain.Count == 0)
        {
            parent.Map.Remove("First");
            parent.Map.Remove("Last");
            parent.Map.Remove("Count");
        }
        else
        {
            parent.Map["First"] = PdfObject.MakeRef(keepChain[0], 0);
            parent.Map["Last"] = PdfObject.MakeRef(keepChain[keepChain.Count - 1], 0);
            bool closed = (parent.Get("Count")?.AsInt(0) ?? 0) < 0;
            parent.Map["Count"] = PdfObject.MakeNumber(closed ? -keepChain.Count : keepChain.Count);
        }
        return keepChain.Count;
    }

    /// <summary>
    /// True when /Dest, or else the /A action's /D, is an array whose first item references gone.
    /// Named destinations never match.
    /// </summary>
    private static bool PointsAtGone(PdfObject item, int gone)
    {
        var dest = item.Get("Dest");
        if (dest == null)
        {
            var a = item.Get("A");
            dest = a != null && a.Map != null ? a.Get("D") : null;
        }
        return dest != null && dest.Kind == PdfKind.Array
            && dest.Items.Count > 0
            && dest.Items[0].Kind == PdfKind.Ref
            && dest.Items[0].RefNumber == gone;
    }

    /// <summary>
    /// Checks the field's own reference, then its /Kids recursively up to depth 32.
    /// </summary>
    private static bool FieldIsOnKeptPage(PdfDocument doc, PageRef pr,
                                          PdfObject field,
                                          Dictionary<string, int> mapped, int depth)
    {
        if (field == null || depth > 32) return false;
        if (field.Kind == PdfKind.Ref &&
            mapped.ContainsKey(pr.DocIndex + ":" + field.RefNumber))
            return true;
        var kids = doc.Resolve(doc.Resolve(field)?.Get("Kids"));
        if (kids == null || kids.Kind != PdfKind.Array) return false;
        foreach (var kid in kids.Items)
            if (FieldIsOnKeptPage(doc, pr, kid, mapped, depth + 1)) return true;
        return false;
    }

    /// <summary>
    /// Deep-copies a source value into the new numbering. References go through mapped so each
    /// source object is copied once, and stream objects always become separate numbered objects. A
    /// null value or depth over 64 becomes the number 0, as does a reference whose target is
    /// missing.
    /// </summary>
    private static PdfObject CopyValue(PageRef pr, PdfObject v,
        Dictionary<int, PdfObject> made, Dictionary<string, int> mapped,
        Dictionary<PdfObject, int> sharedStreams,
        ref int nextNum, int depth, bool asObjectBody = false)
    {
        if (v == null || depth > 64) return PdfObject.MakeNumber(0);
        // A stream met directly, not through a reference, gets one number per instance via
        // sharedStreams. The recursive call copies its body.
        if (v.Kind == PdfKind.Stream && !asObjectBody)
        {
            if (sharedStreams.TryGetValue(v, out int existing))
                return PdfObject.MakeRef(existing, 0);
            int newNum = nextNum++;
            sharedStreams[v] = newNum;
            made[newNum] = CopyValue(pr, v, made, mapped, sharedStreams, ref nextNum,
                                     depth + 1, asObjectBody: true);
            return PdfObject.MakeRef(newNum, 0);
        }
        if (v.Kind == PdfKind.Ref)
        {
            string key = pr.DocIndex + ":" + v.RefNumber;
            if (mapped.TryGetValue(key, out int existing)) return PdfObject.MakeRef(existing, 0);
            int newNum = nextNum++;
            // The mapping is stored before recursing, so cycles such as page, annotation, /P, page
            // end at the reserved number.
            mapped[key] = newNum;
            var target = pr.Doc.GetObject(v.RefNumber);
            if (target == null) made[newNum] = PdfObject.MakeNumber(0);
            else made[newNum] = CopyValue(pr, target, made, mapped, sharedStreams,
                                          ref nextNum, depth + 1, asObjectBody: true);
            return PdfObject.MakeRef(newNum, 0);
        }
        if (v.Kind == PdfKind.Array)
        {
            var items = new List<PdfObject>();
            foreach (var item in v.Items)
                items.Add(CopyValue(pr, item, made, mapped, sharedStreams, ref nextNum, depth + 1));
            return PdfObject.MakeArray(items);
        }
        if (v.Kind == PdfKind.Dict)
        {
            var d = new Dictionary<string, PdfObject>();
            foreach (var kv in v.Map) d[kv.Key] = CopyValue(pr, kv.Value, made, mapped, sharedStreams, ref nextNum, depth + 1);
            return PdfObject.MakeDict(d);
        }
        if (v.Kind == PdfKind.Stream)
        {
            var nd = new Dictionary<string, PdfObject>();
            foreach (var kv in v.Map)
                nd[kv.Key] = CopyValue(pr, kv.Value, made, mapped, sharedStreams, ref nextNum, depth + 1);
            // Length is recomputed from the raw bytes, replacing a source /Length that may itself
            // have been an indirect object.
            nd["Length"] = PdfObject.MakeNumber(v.StreamRaw.Length);
            var ns = PdfObject.MakeStream(nd, v.StreamRaw);
            // Squeeze returns a different object only when it replaced the stream, and that is
            // what the counter counts.
            if (pr.Squeeze)
            {
                var sq = PdfZlib.Squeeze(ns);
                if (!ReferenceEquals(sq, ns)) { ns = sq; pr.Squeezed[0]++; }
            }
            if (asObjectBody) return ns;
            int sNum = nextNum++;
            made[sNum] = ns;
            return PdfObject.MakeRef(sNum, 0);
        }
        // Scalars are returned as the same instance, not cloned.
        return v; // name/number/string/bool/null
    }

    /// <summary>
    /// One output page: its source document, its page object and the flags Build and CopyValue
    /// read. DocIndex keeps mapped keys of different sources apart, and Squeezed is the counter
    /// array shared by the caller.
    /// </summary>
    private sealed class PageRef
    {
        public PdfDocument Doc;
        public int DocIndex;
        public PdfObject Page;
        public bool Squeeze;
        public int[] Squeezed = new int[1];
        public bool Bare;
    }
}

/// <summary>
/// Plain holder with four public fields: a number, a type code and two further values; it has no
/// behaviour of its own.
/// </summary>
public sealed class XrefStreamEntry
{
    public int Number;
    public int Type;
    public long Field2;
    public int Field3;
}
