using System.Text.Json;

namespace DradeRa.Core.Media.Encode;

/// <summary>
/// 인코딩 한 번의 설정 전부 — 프리셋도, 설정 창이 고친 것도 이것 하나다.
/// 읽는 쪽(EncodePlanner·AudioArgs·VideoArgs …)이 이 값만 보고 ffmpeg 명령을 짓는다.
/// </summary>
public sealed class EncodeProfile
{
    // ── 이름 · 파일 형식 ──
    public string Name { get; set; } = string.Empty;
    public string Purpose { get; set; } = string.Empty;
    public MediaContainer Container { get; set; } = MediaContainer.Mp4;
    /// <summary>낼 확장자를 따로 정할 때(비면 Container 의 것).</summary>
    public string OutputExtension { get; set; } = string.Empty;

    // ── 영상 코덱 · 비트 나누기 ──
    public VideoCodecKind VideoCodec { get; set; } = VideoCodecKind.H264;
    public RateMode Rate { get; set; } = RateMode.Quality;
    /// <summary>화질 값(CRF·CQ·QP — 인코더마다 범위가 다르다).</summary>
    public double Quality { get; set; } = 23;
    public int VideoBitrateKbps { get; set; }
    public int MaxBitrateKbps { get; set; }
    public double TargetSizeMb { get; set; }

    // ── 인코더 손잡이 ──
    public string SpeedPreset { get; set; } = string.Empty;
    public string CodecProfile { get; set; } = string.Empty;
    public string CodecLevel { get; set; } = string.Empty;
    public string Tune { get; set; } = string.Empty;
    public string PixelFormat { get; set; } = string.Empty;
    public bool TenBit { get; set; }

    // ── 장치 ──
    public HardwareKind Hardware { get; set; } = HardwareKind.Cpu;
    /// <summary>켜져 있으면 이 PC 에서 실제로 되는 하드웨어 인코더를 고르고, 없으면 프로세서로 누른다.</summary>
    public bool HardwareAuto { get; set; } = true;
    public string Av1CpuEncoder { get; set; } = "libsvtav1";
    public bool HardwareDecode { get; set; }
    public DecoderSpec Decoders { get; set; } = new();

    // ── 크기 · 프레임 ──
    public int Width { get; set; }
    public int Height { get; set; }
    public FitMode Fit { get; set; } = FitMode.Keep;
    public string AspectRatio { get; set; } = string.Empty;
    public string ResizeFilter { get; set; } = string.Empty;
    public double Fps { get; set; }
    public FpsMode FpsHandling { get; set; } = FpsMode.Auto;
    public double KeyframeSeconds { get; set; }

    // ── 그림 ──
    public RotateKind Rotate { get; set; } = RotateKind.None;
    public bool FlipHorizontal { get; set; }
    public bool FlipVertical { get; set; }
    public bool Deinterlace { get; set; }
    public double Brightness { get; set; }
    public double Contrast { get; set; } = 1;
    public double Saturation { get; set; } = 1;
    public double Gamma { get; set; } = 1;
    public double Hue { get; set; }
    public double Sharpen { get; set; }
    public EdgeBox Crop { get; set; } = new();
    public ToneMapKind ToneMap { get; set; } = ToneMapKind.None;

    // ── 영상 갈래 ──
    public VideoStreamKind VideoStreams { get; set; } = VideoStreamKind.None;
    public int VideoTrackIndex { get; set; } = -1;

    // ── 자막 · 로고 · 꼬리표 ──
    public SubtitleMode Subtitle { get; set; } = SubtitleMode.None;
    public string SubtitlePath { get; set; } = string.Empty;
    public int SubtitleTrackIndex { get; set; } = -1;
    public SubtitleStyle SubtitleStyle { get; set; } = new();
    public bool DropSubtitles { get; set; }
    public LogoSpec? Logo { get; set; }
    public MetadataSpec Metadata { get; set; } = new();

    // ── 오디오 ──
    public AudioCodecKind AudioCodec { get; set; } = AudioCodecKind.Aac;
    public AacProfileKind AacProfile { get; set; } = AacProfileKind.Lc;
    public int AudioBitrateKbps { get; set; }
    public AudioChannelKind AudioChannels { get; set; } = AudioChannelKind.Original;
    public int SampleRate { get; set; }
    public int AudioTrackIndex { get; set; } = -1;
    public double VolumeDb { get; set; }
    public AudioNormalizeKind Normalize { get; set; } = AudioNormalizeKind.Off;
    /// <summary>이퀄라이저 띠 10개의 이득(dB).</summary>
    public int[] EqGains { get; set; } = new int[10];
    public bool VocalRemove { get; set; }
    public bool ExtraStereo { get; set; }
    public bool Earwax { get; set; }

    // ── 빠르기 · 자르기 ──
    public double Speed { get; set; } = 1;
    public double Pitch { get; set; } = 1;
    public bool SpeedChangesPitch { get; set; }
    public double TrimStartSeconds { get; set; }
    public double TrimEndSeconds { get; set; }
    /// <summary>원본 빠르기대로 읽는다(-re).</summary>
    public bool RealtimeSpeed { get; set; }

    // ── 프로세스 ──
    public PriorityKind Priority { get; set; } = PriorityKind.Normal;
    public int Threads { get; set; }

    // ── 덧붙이는 것 ──
    public string ExtraVideoFilters { get; set; } = string.Empty;
    public string ExtraAudioFilters { get; set; } = string.Empty;
    public List<string> CustomArguments { get; set; } = new();

    // ── 낼 이름 ──
    public ExistingFileKind ExistingFile { get; set; } = ExistingFileKind.Rename;
    public string OutputPrefix { get; set; } = string.Empty;
    public string OutputSuffix { get; set; } = string.Empty;
    public bool OutputAddTime { get; set; }

    // ── 원본을 살펴본 값(풀 때 채운다) ──
    public double ProbedFps { get; set; }
    public string ProbedVideoCodec { get; set; } = string.Empty;

    /// <summary>깊은 복사 — 복사본을 고쳐도 원래 것(프리셋)은 그대로다. 안에 든 것(디코더·자막 모양·로고 …)까지 새로 만든다.</summary>
    public EncodeProfile Clone() => JsonSerializer.Deserialize<EncodeProfile>(JsonSerializer.Serialize(this))!;
}
