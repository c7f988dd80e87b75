namespace DradeRa.Core.Ops;

/// <summary>일의 진행 보고 — 몇 개째(done)를 끝냈는지, 모두 몇 개(total)인지, 지금 무엇(name)인지.</summary>
public delegate void OpProgress(int done, int total, string name);
