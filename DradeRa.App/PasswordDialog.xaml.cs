using System.Windows;
using DradeRa.Ui;

namespace DradeRa.App;

/// <summary>프로그램이 쓰는 비밀번호 창 — 걸린 창고·PDF 를 풀 때 묻는다</summary>
public partial class PasswordDialog : Window
{
    public string Password { get; private set; } = string.Empty;

    /// <param name="archiveName">어느 창고나 PDF 의 암호인지 알리는 이름</param>
    public PasswordDialog(string archiveName)
    {
        InitializeComponent();
        WhichText.Text = archiveName ?? string.Empty;
        OkButton.Click += OnOk;
        CancelButton.Click += OnCancel;
        Loaded += (_, _) => PasswordInput.Focus();
    }

    /// <summary>암호를 기억해 두라고 골랐는가</summary>
    public bool Remember { get; private set; }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        string pw = PasswordInput.Password ?? string.Empty;
        // An empty password keeps the dialog open with a warning, so OK never returns an empty
        // password.
        if (pw.Length == 0)
        {
            WarnText.Text = "암호를 적어 주세요";
            PasswordInput.Focus();
            return;
        }
        Password = pw;
        // Remember is set only on OK, so after Cancel it stays false.
        Remember = RememberBox.IsChecked == true;
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        // Cleared so that a cancelled dialog always reports an empty password.
        Password = string.Empty;
        DialogResult = false;
    }
}
