/*
 * Parses the already-read header of a 7z archive into a SevenZipArchiveInfo, then links each file
 * entry to its folder, its position inside that folder, its size and its CRC. Parse reads the
 * top-level records in a fixed order: archive properties, main streams info, then files info.
 * ParseStreamsInfo in turn reads pack info, unpack info (folders with their coders and bind pairs)
 * and substreams info. All readers share one SevenZipReaderBase whose position only moves forward,
 * and they fill the same info object. Counts taken from the header are checked against the bytes
 * left before lists are built, so a cut-off header cannot ask for huge allocations.
 * SevenZipFolderMemo is a plain holder for one unpacked folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using Microsoft.Win32;
using DradeRa.Contracts;

namespace DradeRa.Core.Formats.SevenZip
{
// 7z 머리를 읽는다
public static class SevenZipHeader
{
    /// <summary>
    /// Base message for most structural errors; some checks append a parenthesised detail to it.
    /// </summary>
    const string HeaderOdd = "7z 머리가 이상합니다";

    /// <summary>
    /// Returns the filled info or throws InvalidDataException for malformed data and
    /// NotSupportedException for layouts this reader does not handle.
    /// </summary>
    public static SevenZipArchiveInfo Parse(SevenZipReaderBase r)
    {
        // 머리의 첫 바이트는 kHeader(0x01)여야 한다
        if (r.ReadByte() != SevenZipIds.Header)
            throw new InvalidDataException("7z 머리를 알아볼 수 없습니다");
        var info = new SevenZipArchiveInfo();
        // Each optional record is read only if the current ID matches, and the next ID is read
        // after it, so records must appear in this order.
        byte id = ReadId(r);
        if (id == SevenZipIds.ArchiveProperties)
        {
            // 보관 속성은 kEnd까지 넘긴다. 읽을 것은 없다
            for (;;)
            {
                if (ReadId(r) == SevenZipIds.End) break;
                SkipData(r);
            }

            id = ReadId(r);
        }
        if (id == SevenZipIds.AdditionalStreamsInfo)
            throw new NotSupportedException("이 판은 머리 조각을 따로 눌러 둔 7z(덧붙인 흐름)를 못 읽습니다");

        if (id == SevenZipIds.MainStreamsInfo)
        {
            ParseStreamsInfo(r, info);
            id = ReadId(r);
        }

        if (id == SevenZipIds.FilesInfo)
        {
            ReadFilesInfo(r, info);
            id = ReadId(r);
        }

        // 끝 뒤에 남은 것이 있으면 머리가 온전하지 않다
        if (r.Remaining != 0) throw new InvalidDataException(HeaderOdd);

        // 자료가 있는 파일 수와 하위 흐름 수가 맞아야 한다
        int withStream = 0;
        // Only entries with HasStream take a substream, so their count must equal the number of
        // substream sizes from the streams info.
        for (int i = 0; i < info.Entries.Count; i++) if (info.Entries[i].HasStream) withStream++;
        if (withStream != info.SubStreamSizes.Count)
            throw new InvalidDataException(HeaderOdd + " (파일 수와 자료 흐름 수가 맞지 않습니다)");

        // 묶음마다 첫 예비 흐름 번호를 매기고, 항목마다 흐름과 크기·CRC를 배치한다
        int p = 0;
        // Pack streams are numbered across folders in order; with folders using 1, 2 and 1 packed
        // streams the first indices are 0, 1 and 3.
        for (int f = 0; f < info.Folders.Count; f++)
        {
            info.FolderFirstPackStream.Add(p);
            p += info.Folders[f].NumPackedStreams;
        }
        int folder = 0, idx = 0, streamIdx = 0;
        foreach (var e in info.Entries)
        {
            if (!e.HasStream) continue;
            // Moves to the next folder once idx reaches that folder's stream count; folders with
            // zero streams are skipped because idx 0 >= 0. With StreamsPerFolder [2,0,1], three
            // entries get (0,0), (0,1) and (2,0).
            while (folder < info.Folders.Count && (info.StreamsPerFolder.Count > folder && idx >= info.StreamsPerFolder[folder]))
            {
                folder++;
                idx = 0;
            }
            // Once the folders run out, the remaining entries keep their default folder fields.
            if (folder >= info.Folders.Count) break;

            e.FolderIndex = folder;
            e.IndexInFolder = idx;
            e.Size = info.SubStreamSizes[streamIdx];

            // CRC가 적혀 있으면 그것을, 없으면 묶음 CRC를 쓴다
            uint? crc = streamIdx < info.StreamCrcs.Count ? info.StreamCrcs[streamIdx]
                      : folder < info.FolderCrcs.Count ? info.FolderCrcs[folder] : null;
            if (crc != null) { e.HasCrc = true; e.Crc = crc.Value; }

            streamIdx++;
            idx++;
        }

        return info;
    }

    // 길이가 적힌 항목을 넘긴다
    static void SkipData(SevenZipReaderBase r)
    {
        // The length comes first, so any record can be passed over without knowing its contents.
        int n = r.ReadNum();
        r.Skip(n);
    }

    static byte ReadId(SevenZipReaderBase r)
    {
        ulong v = r.ReadNumber();
        // For example, 0x101 would truncate to 0x01 and be taken for a real ID; mapping it to 0xFF
        // prevents that.
        return v > 0xFE ? (byte)0xFF : (byte)v;  // 0xFF로 헤더에 있을 수 없는 값을 표시한다
    }

    // 흐름 정보를 kEnd까지 읽는다
    public static void ParseStreamsInfo(SevenZipReaderBase r, SevenZipArchiveInfo info)
    {
        List<int>? numUnpackStreams = null;
        List<ulong>? sizes = null;

        byte id = ReadId(r);
        if (id == SevenZipIds.PackInfo)
        {
            // Offset where the packed data starts; it is stored and not used here.
            info.PackPosition = r.ReadNumber();
            int numPackStreams = r.ReadNum();
            // 묶음 하나가 적어도 자료 흐름 하나를 쓰므로 흐름 수는 머리에 남은 것을 넘지 않는다
            if (numPackStreams > r.Remaining) throw new InvalidDataException(HeaderOdd);
            bool packSizesSeen = false;
            for (;;)
            {
                byte t = ReadId(r);
                if (t == SevenZipIds.End) break;
                if (t == SevenZipIds.Size)
                {
                    // 크기 목록은 한 번만 와야 한다
                    if (packSizesSeen) throw new InvalidDataException(HeaderOdd);
                    packSizesSeen = true;
                    ulong total = 0;
                    // Each size is added to a running total, and the total is checked so that the
                    // combined size stays usable as a long.
                    for (int i = 0; i < numPackStreams; i++)
                    {
                        ulong s = r.ReadNumber();
                        total += s;
                        // total < s detects wraparound of the ulong sum.
                        if (total < s || total > long.MaxValue) throw new InvalidDataException(HeaderOdd);
                        info.PackSizes.Add(s);
                    }
                    continue;
                }
                if (t == SevenZipIds.CRC)
                {
                    // Pack stream CRCs are read only to move past them and are not kept.
                    SkipCrcs(r, numPackStreams);
                    continue;
                }
                SkipData(r);
            }
            // PackSizes가 없으면 '예비' 흐름은 없어야 한다
            if (!packSizesSeen && numPackStreams != 0) throw new InvalidDataException(HeaderOdd);

            id = ReadId(r);
        }

        if (id == SevenZipIds.UnpackInfo)
        {
            ReadUnpackInfo(r, info);
            id = ReadId(r);
        }

        if (id == SevenZipIds.SubStreamsInfo)
        {
            ReadSubStreamsInfo(r, info, out numUnpackStreams, out sizes);
            id = ReadId(r);
        }

        if (id != SevenZipIds.End)
            throw new InvalidDataException(HeaderOdd);

        // 묶음이 읽는 자료 흐름이 적힌 흐름보다 많으면, 읽기가 남의 본문까지 짚는다.
        // 머리가 온전해도 이렇게는 해석할 수 없으니 여기서 거른다
        long packNeed = 0;
        // Each folder consumes NumPackedStreams consecutive entries of PackSizes, so their sum
        // must not exceed the number of listed sizes.
        for (int i = 0; i < info.Folders.Count; i++) packNeed += info.Folders[i].NumPackedStreams;
        if (packNeed > info.PackSizes.Count) throw new InvalidDataException(HeaderOdd + " (묶음이 쓰는 흐름이 적힌 것보다 많습니다)");

        // In this case StreamCrcs is not set here, so Parse falls back to FolderCrcs for each
        // file.
        if (numUnpackStreams == null)
        {
            // SubStreamsInfo가 없으면 묶음마다 파일이 하나씩이다
            numUnpackStreams = new List<int>();
            sizes = new List<ulong>();
            for (int i = 0; i < info.Folders.Count; i++)
            {
                numUnpackStreams.Add(1);
                sizes.Add(info.Folders[i].UnpackSize);
            }
        }

        info.StreamsPerFolder = numUnpackStreams ?? new List<int>();
        info.SubStreamSizes = sizes ?? new List<ulong>();
    }

    // 값이 있는 것에만 CRC 하나가 붙는다. 있는지 여부를 먼저 비트로 적는다
    static List<uint?> ReadCrcs(SevenZipReaderBase r, int count)
    {
        // The CRC values follow only for the entries whose bit is set, and undefined positions
        // become null so indices stay aligned with the streams.
        var defined = r.ReadBoolVector(count);
        var list = new List<uint?>(count);
        for (int i = 0; i < count; i++) list.Add(defined[i] ? r.ReadUInt32() : (uint?)null);
        return list;
    }

    static void SkipCrcs(SevenZipReaderBase r, int count)
    {
        var defined = r.ReadBoolVector(count);
        for (int i = 0; i < count; i++) if (defined[i]) r.ReadUInt32();
    }

    static void ReadUnpackInfo(SevenZipReaderBase r, SevenZipArchiveInfo info)
    {
        byte id = ReadId(r);
        if (id != SevenZipIds.Folder) throw new InvalidDataException("7z 묶음 정보가 이상합니다");

        // Folders are read first, then one size for every coder output in each folder.
        int numFolders = r.ReadNum();
        // 묶음 하나는 적어도 1바이트를 쓰므로 묶음 수는 머리에 남은 것을 넘지 않는다
        if (numFolders > r.Remaining) throw new InvalidDataException(HeaderOdd);
        // Only a zero byte, meaning the folders are stored inline, is accepted.
        if (r.ReadByte() != 0) // 묶음을 따로 둔 위치가 1
            throw new NotSupportedException("이 판은 바깥에 둔 7z 묶음 정보를 못 읽습니다");
        for (int i = 0; i < numFolders; i++) info.Folders.Add(ReadFolder(r));

        id = ReadId(r);
        if (id != SevenZipIds.CodersUnpackSize) throw new InvalidDataException("7z 묶음 정보가 이상합니다");
        for (int f = 0; f < numFolders; f++)
        {
            var folder = info.Folders[f];
            // A folder has one unpack size per coder output, summed over all its coders.
            int outTotal = 0;
            for (int i = 0; i < folder.Coders.Count; i++) outTotal += folder.Coders[i].NumOutStreams;
            ulong last = 0;
            for (int i = 0; i < outTotal; i++) folder.UnpackSizes.Add(r.ReadNumber());
            // 풀린 크기는 결합에 안 쓰인 출력의 것으로 둔다
            for (int i = 0; i < outTotal; i++)
            {
                bool bound = false;
                for (int j = 0; j < folder.BindPairs.Count; j++) if (folder.BindPairs[j].OutIndex == i) { bound = true; break; }
                if (!bound) { last = folder.UnpackSizes[i]; break; }
            }
            folder.UnpackSize = last;
        }

        for (;;)
        {
            id = ReadId(r);
            if (id == SevenZipIds.End) break;
            // FolderCrcs has one element per folder, null where no CRC is given.
            if (id == SevenZipIds.CRC) info.FolderCrcs = ReadCrcs(r, numFolders);
            else SkipData(r);
        }
    }

    static SevenZipFolder ReadFolder(SevenZipReaderBase r)
    {
        var folder = new SevenZipFolder();
        int numCoders = r.ReadNum();
        // A folder must have between 1 and 32 coders.
        if (numCoders < 1 || numCoders > 32) throw new InvalidDataException("7z 묶음이 이상합니다");
        int totalIn = 0, totalOut = 0;
        for (int i = 0; i < numCoders; i++)
        {
            byte b = r.ReadByte();
            // 아래 4비트는 식별자 길이, 0x10은 복합 상자, 0x20은 속성이 있음을 뜻한다
            int idSize = b & 0x0F;
            bool complex = (b & 0x10) != 0;
            bool hasProps = (b & 0x20) != 0;
            // 나머지 비트는 0이어야 한다
            if ((b & 0xC0) != 0 || idSize > 8) throw new InvalidDataException("7z 묶음이 이상합니다");
            // An ID longer than 8 bytes was rejected above, so MethodId is at most 8 bytes long.
            var coder = new SevenZipCoder { MethodId = new byte[idSize] };
            for (int j = 0; j < idSize; j++) coder.MethodId[j] = r.ReadByte();
            if (complex)
            {
                coder.NumInStreams = r.ReadNum();
                coder.NumOutStreams = r.ReadNum();
                if (coder.NumInStreams < 1 || coder.NumInStreams > 32 || coder.NumOutStreams < 1 || coder.NumOutStreams > 32)
                    throw new InvalidDataException("7z 묶음이 이상합니다");
            }
            else { coder.NumInStreams = 1; coder.NumOutStreams = 1; }
            if (hasProps)
            {
                int propsSize = r.ReadNum();
                // 속성의 바이트 수는 머리에 남은 것을 넘지 않는다 (끊긴 머리로 긴 크기를 만들지 못하게)
                if (propsSize > r.Remaining) throw new InvalidDataException("7z 머리가 끊겼습니다");
                coder.Props = new byte[propsSize];
                for (int j = 0; j < propsSize; j++) coder.Props[j] = r.ReadByte();
            }
            totalIn += coder.NumInStreams;
            totalOut += coder.NumOutStreams;
            folder.Coders.Add(coder);
        }

        // Every coder output except the final one is bound to an input, so there are totalOut − 1
        // bind pairs.
        int numBindPairs = totalOut - 1;
        // 입력은 결합 수보다 적어도 하나 많아야 한다
        if (totalIn < numBindPairs + 1) throw new InvalidDataException("7z 묶음이 이상합니다");
        var inUsed = new bool[totalIn];
        var outUsed = new bool[totalOut];
        for (int i = 0; i < numBindPairs; i++)
        {
            var p = new SevenZipBindPair
            {
                InIndex = r.ReadNum(),
                OutIndex = r.ReadNum()
            };
            // 같은 입력·출력 번호가 두 번 나오지 않아야 한다
            if (p.InIndex >= totalIn || inUsed[p.InIndex] || p.OutIndex >= totalOut || outUsed[p.OutIndex])
                throw new InvalidDataException("7z 묶음이 이상합니다");
            inUsed[p.InIndex] = true;
            outUsed[p.OutIndex] = true;
            folder.BindPairs.Add(p);
        }

        // Inputs that no bind pair feeds are read from packed streams. For example, two 1-in/1-out
        // coders give totalIn 2 and one bind pair, so 1 packed stream.
        int numPacked = totalIn - numBindPairs;
        folder.NumPackedStreams = numPacked;
        if (numPacked == 1)
        {
            // 결합에 안 쓰인 첫 입력이 예비 흐름이다
            for (int i = 0; i < totalIn; i++)
            {
                bool used = false;
                for (int j = 0; j < folder.BindPairs.Count; j++) if (folder.BindPairs[j].InIndex == i) { used = true; break; }
                if (!used) { folder.PackedIndices.Add(i); break; }
            }
        }
        else
        {
            // 예비 흐름이 여럿이면 번호가 명시된다. 번호가 겹치지 않게 한다
            for (int i = 0; i < numPacked; i++)
            {
                // Explicit indices share inUsed with the bind pairs, so a packed index cannot
                // repeat or point at an input that is already bound.
                int p = r.ReadNum();
                if (p >= totalIn || inUsed[p]) throw new InvalidDataException("7z 묶음이 이상합니다");
                inUsed[p] = true;
                folder.PackedIndices.Add(p);
            }
        }

        return folder;
    }

    static void ReadSubStreamsInfo(SevenZipReaderBase r, SevenZipArchiveInfo info,
        out List<int> numUnpackStreams, out List<ulong> sizes)
    {
        numUnpackStreams = new List<int>();
        sizes = new List<ulong>();
        List<uint?>? digests = null;

        byte id = ReadId(r);
        if (id == SevenZipIds.NumUnpackStream)
        {
            // Reads one stream count per folder, in folder order.
            foreach (var _ in info.Folders) numUnpackStreams.Add(r.ReadNum());
            id = ReadId(r);
        }
        else
        {
            // Without counts, each folder holds exactly one file.
            foreach (var _ in info.Folders) numUnpackStreams.Add(1);
        }

        // 묶음마다 파일이 남기는 본문의 크기. 마지막 파일의 크기는 적히지 않아 묶음 크기의 나머지이다
        for (int g = 0; g < info.Folders.Count; g++)
        {
            // A folder with n files lists n − 1 sizes. For n = 3, UnpackSize 100 and listed sizes
            // 30 and 50, the third file gets 100 − 80 = 20. A folder with 0 files adds no size.
            int n = numUnpackStreams[g];
            if (n == 0) continue;
            ulong sum = 0;
            if (id == SevenZipIds.Size)
            {
                // Each size takes at least one byte, so n − 1 sizes cannot exceed the bytes left.
                if (n - 1 > r.Remaining) throw new InvalidDataException(HeaderOdd); // 잘린 머리로 큰 순서를 만들지 못하게
                for (int i = 1; i < n; i++)
                {
                    ulong s = r.ReadNumber();
                    sizes.Add(s);
                    sum += s;
                    if (sum < s) throw new InvalidDataException(HeaderOdd);
                }
            }
            else if (n > 1)
            {
                throw new InvalidDataException("7z 하위 흐름 크기가 없습니다");
            }

            // 나머지를 묶음 크기에서 빼므로 파일 크기의 합이 묶음 크기를 넘으면 안 된다
            if (info.Folders[g].UnpackSize < sum)
                throw new InvalidDataException(HeaderOdd + " (파일 크기를 더한 것이 묶음 크기와 맞지 않습니다)");
            sizes.Add(info.Folders[g].UnpackSize - sum);
        }

        // The Size record is read across all folders before the next ID, so the ID advances only
        // once after the loop.
        if (id == SevenZipIds.Size) id = ReadId(r);

        while (id != SevenZipIds.End)
        {
            if (id == SevenZipIds.CRC)
            {
                // NumUnpackStream이 1인 묶음의 값은 Folder에 있어 본문의 CRC는 그것이 없는 것까지만 적는다
                long extra = 0;
                // Only streams in folders with one file and a known folder CRC are left out of the
                // CRC list. For counts [1,2] where folder 0 has a CRC, extra is 2.
                for (int i = 0; i < numUnpackStreams.Count; i++)
                {
                    bool hasFolderCrc = numUnpackStreams[i] == 1 && i < info.FolderCrcs.Count && info.FolderCrcs[i] != null;
                    if (!hasFolderCrc) extra += numUnpackStreams[i];
                }
                // 개수가 int 범위를 넘으면 머리가 이상하다
                if (extra > int.MaxValue) throw new InvalidDataException(HeaderOdd);
                digests = ReadCrcs(r, (int)extra);
            }
            else
            {
                SkipData(r);
            }
            id = ReadId(r);
        }

        // 흐름마다 CRC를 배치한다
        var list = new List<uint?>();
        int j = 0;
        // Folder CRCs and listed digests are merged back in stream order. In the example above,
        // the result is [folder 0 CRC, d0, d1], with null where digests run out.
        for (int i = 0; i < numUnpackStreams.Count; i++)
        {
            bool folderCrc = numUnpackStreams[i] == 1 && i < info.FolderCrcs.Count && info.FolderCrcs[i] != null;
            if (folderCrc) list.Add(info.FolderCrcs[i]);
            else
                for (int k = 0; k < numUnpackStreams[i]; k++)
                    list.Add(digests != null && j < digests.Count ? digests[j++] : null);
        }

        info.StreamCrcs = list;
        info.StreamsPerFolder = numUnpackStreams;
        info.SubStreamSizes = sizes;
    }

    #region 파일 항목들

    static void ReadFilesInfo(SevenZipReaderBase r, SevenZipArchiveInfo info)
    {
        // The file count is capped at one million before any entries are created.
        int numFiles = r.ReadNum();
        if (numFiles < 0 || numFiles > 1_000_000)
            throw new InvalidDataException("7z 파일 수가 이상합니다");
        // 자료 흐름이 없는 파일은 머리에 적어도 1비트를 쓴다
        if (numFiles > info.SubStreamSizes.Count + r.Remaining * 8L)
            throw new InvalidDataException("7z 파일 수가 이상합니다");
        for (int i = 0; i < numFiles; i++) info.Entries.Add(new SevenZipEntry());
        bool[]? emptyStreams = null, emptyFiles = null, antiFiles = null;
        int numEmptyStreams = 0;

        for (;;)
        {
            byte id = ReadId(r);
            if (id == SevenZipIds.End) break;
            int size = r.ReadNum();
            if (size > r.Remaining) throw new InvalidDataException("7z 머리가 끊겼습니다");
            // Each property carries its own byte length, and that length marks where the next
            // property starts.
            int offsetAfter = r.Position + size;
            bool known = true;
            switch (id)
            {
                case SevenZipIds.EmptyStream:
                    emptyStreams = r.ReadBitVector(numFiles);
                    // The empty-file and anti vectors are sized by the number of empty-stream
                    // files, so they are cleared whenever that number is recounted.
                    numEmptyStreams = 0;
                    for (int i = 0; i < numFiles; i++) if (emptyStreams[i]) numEmptyStreams++;
                    emptyFiles = null;
                    antiFiles = null;
                    break;
                case SevenZipIds.EmptyFile:
                    emptyFiles = r.ReadBitVector(numEmptyStreams);
                    break;
                case SevenZipIds.Anti:
                    antiFiles = r.ReadBitVector(numEmptyStreams);
                    break;
                case SevenZipIds.Name:
                // A nonzero byte here means the names are stored outside the header, which is not
                // supported.
                if (r.ReadByte() != 0) // 이름을 따로 둔 위치
                    throw new NotSupportedException("이 판은 바깥에 둔 7z 이름을 못 읽습니다");
                {
                    // Names are read from the rest of this property's bytes, and backslashes are
                    // turned into forward slashes.
                    var names = r.ReadNames(offsetAfter - r.Position, numFiles);
                    for (int i = 0; i < numFiles; i++) info.Entries[i].Name = names[i].Replace('\\', '/');
                }
                break;
                case SevenZipIds.DummyProp:
                    // kDummy는 길이만큼 0으로 채운다
                    for (int i = 0; i < size; i++)
                        if (r.ReadByte() != 0) throw new InvalidDataException(HeaderOdd);
                    break;
                case SevenZipIds.WinAttrib:
                    {
                        var defined = r.ReadBoolVector(numFiles);
                        if (r.ReadByte() != 0) // 값을 따로 둔 위치
                            throw new NotSupportedException("이 판은 바깥에 둔 7z 속성을 못 읽습니다");
                        for (int i = 0; i < numFiles; i++) if (defined[i]) info.Entries[i].Attributes = r.ReadUInt32();
                    }
                    break;
                case SevenZipIds.MTime:
                    {
                        var defined = r.ReadBoolVector(numFiles);
                        if (r.ReadByte() != 0)
                            throw new NotSupportedException("이 판은 바깥에 둔 7z 시각을 못 읽습니다");
                        for (int i = 0; i < numFiles; i++)
                            if (defined[i])
                            {
                                ulong ft = r.ReadUInt64();
                                // FromFileTimeUtc throws for negative or out-of-range values,
                                // including ulong values that turn negative when cast to long;
                                // those entries get a null Modified.
                                try { info.Entries[i].Modified = DateTime.FromFileTimeUtc((long)ft); }
                                catch { info.Entries[i].Modified = null; }
                            }
                    }
                    break;
                default:
                    known = false;
                    break;
            }
            // A known property must use exactly its stated length. Unknown ones are skipped by
            // setting Position to offsetAfter.
            if (known && r.Position != offsetAfter)
                throw new InvalidDataException(HeaderOdd);
            r.Position = offsetAfter; // 모르는 항목은 길이로 넘긴다
        }

        // 자료 흐름이 없는 항목은 빈 파일로 적히지 않았으면 디렉터리이다
        int streamIdx = 0;
        for (int i = 0; i < numFiles; i++)
        {
            // Without an empty-stream vector, every file has a stream.
            bool hasStream = emptyStreams == null || !emptyStreams[i];
            info.Entries[i].HasStream = hasStream;
            if (hasStream) continue;
            // The empty-file and anti vectors are indexed by position among the empty-stream files
            // only. With emptyStreams [F,T,T] and emptyFiles [T,F], entry 1 is an empty file and
            // entry 2 is a directory.
            bool isEmpty = emptyFiles != null && streamIdx < emptyFiles.Length && emptyFiles[streamIdx];
            info.Entries[i].IsDirectory = !isEmpty;
            info.Entries[i].IsAnti = antiFiles != null && streamIdx < antiFiles.Length && antiFiles[streamIdx];
            info.Entries[i].Size = 0;
            streamIdx++;
        }
    }
    #endregion
}
// 한 묶음을 풀어 둔 결과를 담는다
public sealed class SevenZipFolderMemo
{
    /// <summary>
    /// Starts at −1, a value no folder index takes because indices count from zero.
    /// </summary>
    internal int FolderIndex = -1;
    internal byte[]? Data;
    internal Dictionary<int, long>? Starts;
    internal byte[]? Whole;
    internal string? Error;
}
}
