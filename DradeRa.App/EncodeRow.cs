using System.ComponentModel;

namespace DradeRa.App;

/// <summary>영상 바꾸기 창의 파일 한 줄 — 이름 · 길이 · 쓸 설정 · 상태.</summary>
public sealed class EncodeRow : INotifyPropertyChanged
{
    private string _lengthText = "…";
    private string _settingText = string.Empty;
    private string _stateText = string.Empty;

    public EncodeRow(string path)
    {
        Path = path;
        Name = System.IO.Path.GetFileName(path);
    }

    public string Path { get; }

    public string Name { get; }

    /// <summary>「2:05」 꼴. 재기 전엔 "…", 모르면 "-".</summary>
    public string LengthText
    {
        get => _lengthText;
        set { _lengthText = value; Raise(nameof(LengthText)); }
    }

    /// <summary>이 파일에 쓸 프리셋 이름 — 따로 준 설정이면 표를 단다.</summary>
    public string SettingText
    {
        get => _settingText;
        set { _settingText = value; Raise(nameof(SettingText)); }
    }

    /// <summary>대기 · 도는 중 · 끝 · 못 함 · 건너뜀 · 멈춤.</summary>
    public string StateText
    {
        get => _stateText;
        set { _stateText = value; Raise(nameof(StateText)); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
