using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using Media = System.Windows.Media;

namespace DradeRa.App;

/// <summary>
/// 나가기·보내기·전환 물음표 공통 그림틀.
/// <para>쓰기 안전: 결과는 “예”와 “그 외(아니오·x·닫기)” 둘뿐 — 그 외에는
/// 아무 일도 하지 않습니다. 기본 단추는 늘 “아니오”이고(파괴 쪽에 Enter 를 주지
/// 않음), 파괴 동작만 위험 빛을 냅니다.</para>
/// </summary>
public partial class AskDialog : Window
{
    public AskDialog(string question, string yes, string no, string icon, bool danger)
    {
        InitializeComponent();
        Question.Text = question;
        YesButton.Content = yes;
        NoButton.Content = no;
        if (TryFindResource("Icon" + icon) is Geometry g)
            IconPath.Data = g;
        if (danger)
        {
            YesButton.SetResourceReference(Control.BackgroundProperty, "DangerBtn");
            YesButton.SetResourceReference(Control.ForegroundProperty, "OnDanger");
            IconPath.SetResourceReference(Shape.StrokeProperty, "Danger");
            IconWell.SetResourceReference(Border.BackgroundProperty, "DangerSoft");
        }
        YesButton.Click += (_, _) => { DialogResult = true; };
    }

    /// <summary>화면 밖에 띄운 위험 그림틀에서 두 단추의 글·글 빛·바탕 빛과
    /// Enter 가 닿는 단추를 읽어 한 줄로 돌려줍니다.</summary>
    public static string SelfTestProbe()
    {
        var d = new AskDialog("시험", "지우기", "그만두기", "Trash2", danger: true);
        d.WindowStartupLocation = WindowStartupLocation.Manual;
        d.Left = -4000; d.Top = -4000;
        d.ShowActivated = false;
        d.Show();
        d.UpdateLayout();
        string yes = Probe(d.YesButton), no = Probe(d.NoButton);
        string keys = d.NoButton.IsDefault && !d.YesButton.IsDefault ? "Enter=그만두기" : "Enter=지우기";
        d.Close();
        return "예[" + yes + "] 아니오[" + no + "] " + keys;
    }

    private static string Probe(Button b)
    {
        TextBlock? t = FindText(b);
        string fg = t?.Foreground is System.Windows.Media.SolidColorBrush s ? s.Color.ToString() : "?";
        string bg = b.Background is System.Windows.Media.SolidColorBrush c ? c.Color.ToString() : "?";
        return (t?.Text ?? "?") + " 글 " + fg + " 바탕 " + bg;
    }

    private static TextBlock? FindText(DependencyObject root)
    {
        int n = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < n; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (child is TextBlock t) return t;
            if (FindText(child) is { } found) return found;
        }
        return null;
    }
}
