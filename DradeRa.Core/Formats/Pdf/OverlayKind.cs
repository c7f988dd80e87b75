namespace DradeRa.Core.Formats.Pdf;

/// <summary>쪽 위에 얹는 것의 종류 — 글, 체크, 가위표, 점, 네모, 줄, 그림.</summary>
public enum OverlayKind
{
    Text,
    Check,
    Cross,
    Dot,
    Rect,
    Line,
    Image,
}
