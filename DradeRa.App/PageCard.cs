using System.ComponentModel;
using System.Globalization;
using System.Windows.Media.Imaging;

namespace DradeRa.App;

/// <summary>PDF 쪽 하나 — 쪽 그림 타일</summary>
public sealed class PageCard : INotifyPropertyChanged
{
    private bool _selected;
    private int _position;
    private BitmapSource? _thumbnail;
    private bool _isCurrent;
    private int _dropEdge;

    public BitmapSource? Thumbnail
    {
        get => _thumbnail;
        set { _thumbnail = value; Raise(nameof(Thumbnail)); }
    }

    /// <summary>몇 번째 쪽</summary>
    public int Position
    {
        get => _position;
        // Caption comes from Position, so both are raised. Position 4 gives "4쪽".
        set { _position = value; Raise(nameof(Position)); Raise(nameof(Caption)); }
    }

    /// <summary>손으로 고른 쪽인가</summary>
    public bool Selected
    {
        get => _selected;
        set { _selected = value; Raise(nameof(Selected)); }
    }

    /// <summary>지금 보고 있는 쪽인가</summary>
    public bool IsCurrent
    {
        get => _isCurrent;
        set { _isCurrent = value; Raise(nameof(IsCurrent)); }
    }

    /// <summary>놓을 자리 표 — 0=없음 · -1=앞 · 1=뒤</summary>
    public int DropEdge
    {
        get => _dropEdge;
        // Raised only when the value actually changes, unlike the other setters.
        set { if (_dropEdge != value) { _dropEdge = value; Raise(nameof(DropEdge)); } }
    }

    /// <summary>타일에 붙는 표지 — 「사진 4」</summary>
    public string ItemBadge
    {
        get => _itemBadge;
        // Null is stored as empty, so bindings never see null.
        set { _itemBadge = value ?? string.Empty; Raise(nameof(ItemBadge)); }
    }
    private string _itemBadge = string.Empty;

    /// <summary>
    /// Invariant culture keeps the number independent of the user's locale.
    /// </summary>
    public string Caption => Position.ToString(CultureInfo.InvariantCulture) + "쪽";

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>「+ 쪽 붙이기」 타일 — PageCard 가 아닌 표지</summary>
public sealed class AddTileMarker { }
