using System.Windows;
using DradeRa.Core.Config;
using DradeRa.Ui;
using Microsoft.Win32;

namespace DradeRa.App;

/// <summary>칸에 보일 이름과 값을 묶은 한 줄 — ComboBox 가 <c>ToString()</c> 으로
/// 이름을 그립니다.</summary>
internal sealed class SettingPick<T>
{
    public SettingPick(T value, string label) { Value = value; Label = label; }
    public T Value { get; }
    public string Label { get; }
    /// <summary>
    /// A ComboBox without a template shows ToString, so Label is what appears and Value stays
    /// behind it.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>인코딩 장치 고름 한 줄 — 보일 이름(<see cref="Label"/>)과 인코더·하드웨어
/// 종류를 함께 들고, ComboBox 에는 <c>ToString()</c> 으로 이름이 보입니다.</summary>
internal sealed class DeviceChoice
{
    /// <summary>
    /// Empty-string defaults keep every label and name non-null when an initializer leaves them
    /// out.
    /// </summary>
    public string Av1Cpu { get; init; } = string.Empty;
    public string Encoder { get; init; } = string.Empty;
    public string Short { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
    public bool Auto { get; init; }
    public global::DradeRa.Core.Media.Encode.HardwareKind Hardware { get; init; }
    public override string ToString() => Label;
}
