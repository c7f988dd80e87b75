using System;
using System.Collections.Generic;

namespace DradeRa.Ui;

// 쪽 고르기 글을 읽은 결과 — 고른 쪽(오름차순, 겹침 없음)이나 못 읽은 까닭.
public sealed class PageSpecResult
{
    public bool Ok { get; set; }
    public string Error { get; set; } = string.Empty;
    public IReadOnlyList<int> Pages { get; set; } = Array.Empty<int>();
}
