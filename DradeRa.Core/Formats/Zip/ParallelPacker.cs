using System.IO.Compression;
using DradeRa.Core.Ops;

namespace DradeRa.Core.Formats.Zip;

/// <summary>
/// 메모리에 올린 항목들을 여러 스레드로 나눠 줄인다. 결과는 들어온 차례 그대로이고,
/// 줄여도 작아지지 않은 항목은 <see cref="ZipDeflate.Pack"/>이 그대로 저장으로 바꾼다.
/// </summary>
public static class ParallelPacker
{
    /// <summary>0 이하는 코어 수보다 하나 적게(최소 1), 그 밖에는 64까지.</summary>
    public static int NormalizeThreads(int threads)
        => ParallelRunner.Normalize(threads);

    public static List<ZipCompressedBlock> PackAll(List<PackJob> jobs, CompressionLevel level, int workers, CancellationToken cancel)
    {
        var packed = new ZipCompressedBlock[jobs.Count];
        var options = new ParallelOptions { MaxDegreeOfParallelism = NormalizeThreads(workers), CancellationToken = cancel };
        Parallel.For(0, jobs.Count, options, i => packed[i] = ZipDeflate.Pack(jobs[i].Content, jobs[i].Method, level));
        return new List<ZipCompressedBlock>(packed);
    }
}
