/*
 * Stores one decoder choice per source codec plus a Default that starts as Software, and Clone
 * copies all seven fields into a new instance.
 */
namespace DradeRa.Core.Media.Encode;

public sealed class DecoderSpec
{
    public DecoderKind Default { get; set; } = DecoderKind.Software;
    public DecoderKind Mpeg2 { get; set; }
    public DecoderKind Vc1 { get; set; }
    public DecoderKind Vp9 { get; set; }
    public DecoderKind H264 { get; set; }
    public DecoderKind Hevc { get; set; }
    public DecoderKind Av1 { get; set; }

    public DecoderSpec Clone() => new()
    {
        Default = Default, Mpeg2 = Mpeg2, Vc1 = Vc1, Vp9 = Vp9, H264 = H264, Hevc = Hevc, Av1 = Av1,
    };
}
