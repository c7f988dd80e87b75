using System;

namespace DradeRa.Core.Formats.Lzma;

/// <summary>
/// LZMA 확률 모델과 상태 기계(상태 번호, 최근 거리 넷). 부호기와 해독기가 같은 모양을 쓴다.
/// LZMA2에서는 상자를 넘어 이어지고, 상자 머리가 초기화를 알릴 때만 처음으로 돌린다.
/// </summary>
public sealed class LzmaState
{
    internal const int States = 12;
    internal const int LenProbs = 2 + 16 * 8 + 16 * 8 + 256; // choice, choice2, low[16][8], mid[16][8], high[256]

    internal int Lc, Lp, Pb;
    internal ushort[] Literal = Array.Empty<ushort>();
    internal readonly ushort[] IsMatch = new ushort[States << 4];
    internal readonly ushort[] IsRep = new ushort[States];
    internal readonly ushort[] IsRepG0 = new ushort[States];
    internal readonly ushort[] IsRepG1 = new ushort[States];
    internal readonly ushort[] IsRepG2 = new ushort[States];
    internal readonly ushort[] IsRep0Long = new ushort[States << 4];
    internal readonly ushort[] PosSlot = new ushort[4 << 6];
    internal readonly ushort[] PosSpecial = new ushort[114];
    internal readonly ushort[] Align = new ushort[16];
    internal readonly ushort[] MatchLen = new ushort[LenProbs];
    internal readonly ushort[] RepLen = new ushort[LenProbs];

    /// <summary>상태 번호(0~6은 리터럴 뒤, 7~11은 일치 뒤).</summary>
    internal int State;

    /// <summary>최근 거리 넷(실제 거리 - 1).</summary>
    internal uint Rep0, Rep1, Rep2, Rep3;

    // 해독기가 호출 사이에 이어 가는 구간 복호기 값과, 출력 한도에 걸려 덜 베낀 일치 길이.
    internal uint Range, Code;
    internal int PendingLen;

    public LzmaState(LzmaProperties props)
    {
        SetProperties(props);
        ResetState();
    }

    /// <summary>lc/lp/pb를 바꾼다. 리터럴 표 크기가 달라지면 새로 잡는다.</summary>
    public void SetProperties(LzmaProperties props)
    {
        Lc = props.Lc;
        Lp = props.Lp;
        Pb = props.Pb;
        int size = 0x300 << (Lc + Lp);
        if (Literal.Length != size) Literal = new ushort[size];
    }

    /// <summary>확률을 모두 반(1024)으로, 상태와 최근 거리를 처음으로 돌린다.</summary>
    public void ResetState()
    {
        foreach (var probs in new[] { Literal, IsMatch, IsRep, IsRepG0, IsRepG1, IsRepG2, IsRep0Long, PosSlot, PosSpecial, Align, MatchLen, RepLen })
            Array.Fill(probs, (ushort)1024);
        State = 0;
        Rep0 = Rep1 = Rep2 = Rep3 = 0;
        PendingLen = 0;
    }
}
