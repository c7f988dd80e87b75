using System.Windows;
using DradeRa.Core.Ops;

namespace DradeRa.App;

/// <summary>묶음 안 한 파일의 새 이름을 받는 작은 대화상자.</summary>
public partial class RenameDialog : Window
{
    /// <summary>입력한 새 이름(경로는 / 로 나눈다). 취소면 빈 문자열.</summary>
    public string NewName { get; private set; } = string.Empty;
    public string OldName { get; private set; }

    public RenameDialog(string oldName)
    {
        InitializeComponent();
        OldName = oldName ?? string.Empty;
        OldNameText.Text = OldName;
        NewNameBox.Text = OldName;

        OkButton.Click += OnOk;
        CancelButton.Click += OnCancel;
        Loaded += (_, _) =>
        {
            NewNameBox.Focus();
            // 파일 이름 부분(마지막 / 뒤)만 미리 골라 두어 그대로 고치기 쉽게 한다
            int slash = OldName.LastIndexOf('/');
            int start = slash >= 0 ? slash + 1 : 0;
            // For "a/b.txt", slash is 1 and start is 2, so "b.txt" (5 characters) is selected.
            NewNameBox.Select(start, Math.Max(0, OldName.Length - start));
        };
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        // Trimmed first, so added spaces alone do not count as a new name.
        string name = (NewNameBox.Text ?? string.Empty).Trim();
        string? problem = ArchiveEditOperation.CheckNewName(name);
        if (problem != null)
        {
            WarnText.Text = problem;
            NewNameBox.Focus();
            return;
        }
        if (string.Equals(name, OldName, StringComparison.Ordinal))
        {
            WarnText.Text = "지금 이름과 같습니다";
            NewNameBox.Focus();
            return;
        }
        // 역슬래시는 묶음 안 경로 나눔표(/)로 바꾸어 둔다
        NewName = name.Replace('\\', '/');
        // Setting DialogResult closes the dialog, so NewName must be set before it.
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        // NewName stays empty, which marks a cancel.
        DialogResult = false;
    }
}
