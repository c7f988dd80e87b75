using System.Windows;

namespace DradeRa.App;

/// <summary>
/// 바꾸기 창. 찾을 글과 바꿀 글을 묻기만 하고, 바꾸는 일은 부른 쪽에 맡긴다.
/// </summary>
public partial class FindReplaceDialog : Window
{
    /// <summary>
    /// Both stay empty unless OK is accepted. Cancel leaves them empty.
    /// </summary>
    public string Find { get; private set; } = string.Empty;
    public string Replace { get; private set; } = string.Empty;

    public FindReplaceDialog()
    {
        InitializeComponent();
        OkButton.Click += OnOk;
        CancelButton.Click += (_, _) => { DialogResult = false; };
        Loaded += (_, _) => FindBox.Focus();
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        // Only Find must be non-empty; an empty Replace is accepted.
        if (FindBox.Text.Length == 0) { FindBox.Focus(); return; }   // 답하기 전엔 창이 그대로
        Find = FindBox.Text;
        Replace = ReplaceBox.Text;
        DialogResult = true;   // Close 를 부르지 않는다 — 호출한 쪽이 거른다
    }
}
