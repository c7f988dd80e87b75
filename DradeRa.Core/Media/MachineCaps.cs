/*
 * Gathers what this Windows machine offers for images and video from three sources. Image codec
 * test results come from a worker process. Installed Store codec extension packages come from the
 * current user's registry. Display adapters come from the local machine's registry. Each reader
 * returns an empty or partial list instead of throwing when not on Windows or when a step fails.
 * ClassifyGpu maps an adapter name to AV1/HEVC decode and encode support from fixed name patterns,
 * using null where support is unknown.
 */
using System;
using System.Collections.Generic;
using DradeRa.Contracts;
using DradeRa.Core.Workers;

namespace DradeRa.Core.Media
{
    /// <summary>
    /// Each support flag is true, false, or null for unknown. Basis tells the reader that the
    /// values come from name rules, not a measurement.
    /// </summary>
    public sealed class GpuInfo
    {
        public string Name       { get; set; } = string.Empty;
        public string Vendor     { get; set; } = string.Empty;
        public bool?  Av1Decode  { get; set; }
        public bool?  Av1Encode  { get; set; }
        public bool?  HevcDecode { get; set; }
        public bool?  HevcEncode { get; set; }
        public string Basis      { get; set; } = string.Empty;
    }

    /// <summary>
    /// 이 기계의 그림 코덱·스토어 코덱 확장·GPU 사정을 읽는다.
    /// </summary>
    public static class MachineCaps
    {
        /// <summary>
        /// GPU 판정은 사양표 기준이다 (실측 아님).
        /// </summary>
        private const string SpecBasis = "사양표 기준 · 실측은 ffmpeg 로";

        /// <summary>
        /// 워커에 img-caps 작업을 맡겨 그림 코덱 시험 결과를 읽는다.
        /// 실패하면 빈 목록.</summary>
        public static List<CodecProbe> ReadImageProbes(string workerPath)
        {
            // Off Windows no worker is started at all.
            if (!OperatingSystem.IsWindows()) return new List<CodecProbe>();
            try
            {
                const int probeTimeoutMs = 60_000;
                // The "img-caps" job takes no arguments and runs for at most 60 seconds with no
                // way to cancel it.
                JobRequest req = WorkerHost.MakeJob("img-caps", Array.Empty<string>(), null);
                WorkerRunResult r = WorkerHost.Run(workerPath, req, null, System.Threading.CancellationToken.None, probeTimeoutMs);
                // A run with no result is treated the same as an exception: an empty list.
                if (r.Result == null) return new List<CodecProbe>();
                return ImageCodecProbe.FromWorkerItems(r.Result.Items);
            }
            catch
            {
                return new List<CodecProbe>();
            }
        }

        /// <summary>
        /// 설치된 Microsoft Store 코덱 확장 패키지를 레지스트리에서 찾는다.</summary>
        public static List<string> ReadStorePackages()
        {
            var found = new List<string>();
            if (!OperatingSystem.IsWindows()) return found;
            try
            {
                const string root = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages";
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(root))
                {
                    if (key == null) return found;
                    // Matching is by case-insensitive prefix of each package subkey name, so any
                    // installed build of a package family counts.
                    string[] want = new[]
                    {
                        "Microsoft.WebpImageExtension",
                        "Microsoft.HEIFImageExtension",
                        "Microsoft.HEVCVideoExtension",
                        "Microsoft.AV1VideoExtension",
                        "Microsoft.RawImageExtension",
                        "Microsoft.VP9VideoExtensions",
                    };
                    string[] names = key.GetSubKeyNames();
                    // The outer loop follows this array, so results come in this order, each name
                    // at most once, and the inner search stops at the first match.
                    foreach (string want1 in want)
                    {
                        foreach (string n in names)
                        {
                            if (n.StartsWith(want1, StringComparison.OrdinalIgnoreCase))
                            {
                                if (!found.Contains(want1)) found.Add(want1);
                                break;
                            }
                        }
                    }
                }
            }
            catch { }
            // A registry failure returns whatever packages were found before it.
            return found;
        }

        /// <summary>
        /// 디스플레이 어댑터 클래스 키
        /// `SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}`
        /// 아래 0000, 0001 … 키의 'DriverDesc' 를 읽어 GPU 목록을 만든다.</summary>
        public static List<GpuInfo> ReadGpus()
        {
            var gpus = new List<GpuInfo>();
            if (!OperatingSystem.IsWindows()) return gpus;
            try
            {
                const string cls = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";
                using (var root = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(cls))
                {
                    if (root == null) return gpus;
                    // Case-insensitive, so two adapters with the same description give one entry.
                    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (string name in root.GetSubKeyNames())
                    {
                        // 0000, 0001 … 같은 네 자리 숫자 키만
                        if (name.Length != 4 || !AllDigits(name)) continue;
                        using (var sub = root.OpenSubKey(name))
                        {
                            // If a numbered subkey opens as null, the null-conditional yields no
                            // description and the key is skipped.
                            object? desc = sub?.GetValue("DriverDesc");
                            string? s = desc as string;
                            if (string.IsNullOrEmpty(s)) continue;
                            // 같은 GPU 이름은 한 번만
                            if (!seen.Add(s)) continue;
                            gpus.Add(ClassifyGpu(s));
                        }
                    }
                }
            }
            catch { }
            // A registry failure returns the GPUs collected so far.
            return gpus;
        }

        /// <summary>
        /// Used only on four-character names; checks ASCII '0'..'9', so "0001" passes and "Prop"
        /// fails.
        /// </summary>
        private static bool AllDigits(string s)
        {
            foreach (char c in s)
                if (c < '0' || c > '9') return false;
            return true;
        }

        /// <summary>
        /// GPU 이름 → AV1/HEVC 디코드·인코드 지원 (사양표 기준).
        /// 모르면 null 로 둔다.</summary>
        public static GpuInfo ClassifyGpu(string name)
        {
            var info = new GpuInfo { Name = name, Basis = SpecBasis };
            // A null name becomes empty and falls through to the last branch with no vendor.
            // Branch order matters: NVIDIA patterns are tested first, then AMD, then Intel. For
            // example, "NVIDIA GeForce RTX 3060" hits "rtx 30", giving AV1 decode true and AV1
            // encode false.
            string n = (name ?? string.Empty).ToLowerInvariant();

            // ── NVIDIA ──
            if (n.Contains("rtx 50") || n.Contains("rtx 40"))
                Set(info, "NVIDIA", true,  true,  true,  true);
            else if (n.Contains("rtx 30"))
                Set(info, "NVIDIA", true,  false, true,  true);
            else if (n.Contains("rtx 20") || n.Contains("gtx 16") || n.Contains("gtx 10"))
                Set(info, "NVIDIA", false, false, true,  true);
            else if (n.Contains("nvidia") || n.Contains("geforce"))
                Set(info, "NVIDIA", null, null, null, null);

            // ── AMD ──
            else if (IsRxSeries(n, "rx 9") || IsRxSeries(n, "rx 7") || IsRxSeries(n, "pro w7"))
                Set(info, "AMD", true, true, true, true);
            else if (IsRxSeries(n, "rx 6") || IsRxSeries(n, "pro w6"))
                Set(info, "AMD", true,  false, true,  true);
            else if (IsRxSeries(n, "rx 5"))
                Set(info, "AMD", false, false, true,  true);
            else if (n.Contains("radeon") || n.Contains("amd"))
                Set(info, "AMD", null, null, null, null);

            // ── Intel ──
            else if (n.Contains("arc"))
                Set(info, "Intel", true, true, true, true);
            else if (n.Contains("iris xe") || n.Contains("xe graphics"))
                Set(info, "Intel", true, false, true, true);
            else if (n.Contains("intel"))
                Set(info, "Intel", null, null, null, null);

            // ── 그 밖 ──
            else
                Set(info, "", null, null, null, null);           // VMware · Microsoft Basic 등

            return info;
        }

        /// <summary>
        /// Overwrites the vendor and all four flags together, so each branch fully decides the
        /// result.
        /// </summary>
        private static void Set(GpuInfo info, string vendor, bool? av1Dec, bool? av1Enc, bool? hevcDec, bool? hevcEnc)
        {
            info.Vendor      = vendor;
            info.Av1Decode   = av1Dec;
            info.Av1Encode   = av1Enc;
            info.HevcDecode  = hevcDec;
            info.HevcEncode  = hevcEnc;
        }

        // "rx 6" 은 "rx 6600" 처럼 바로 뒤에 숫자가 올 때만 맞는다.
        private static bool IsRxSeries(string lower, string prefix)
        {
            // Only the first occurrence is checked. "rx 6600" matches "rx 6" because '6' follows,
            // and "rx 580" matches "rx 5". A prefix at the very end of the string, or one followed
            // by a space, does not match.
            int i = lower.IndexOf(prefix, StringComparison.Ordinal);
            if (i < 0) return false;
            int after = i + prefix.Length;
            if (after >= lower.Length) return false;
            char c = lower[after];
            return c >= '0' && c <= '9';
        }
    }
}
