/*
 * Shows a file's current title and author in two boxes and, on OK, reports which of the two
 * changed. Check trims both boxes and compares them ordinally with the starting values. It sets
 * NewTitle or NewAuthor to null when that box is unchanged. If neither changed, it shows a message
 * in WhyText and keeps the dialog open. Editing either box hides that message again.
 */
using System;
using System.Windows;

namespace DradeRa.App;

public partial class EpubMetaDialog : Window
{
    private readonly string _wasTitle;
    private readonly string _wasAuthor;

    public string? NewTitle { get; private set; }
    public string? NewAuthor { get; private set; }

    public EpubMetaDialog(string fileName, string nowTitle, string nowAuthor)
    {
        InitializeComponent();
        // Null starting values become empty strings, so a null author with an empty box counts as
        // unchanged.
        _wasTitle = nowTitle ?? string.Empty;
        _wasAuthor = nowAuthor ?? string.Empty;

        WhichText.Text = fileName + " 의 책 정보";
        TitleBox.Text = _wasTitle;
        AuthorBox.Text = _wasAuthor;

        // DialogResult is set only when Check passes, so a failed check leaves the dialog open.
        OkButton.Click += (_, _) => { if (Check()) DialogResult = true; };
        TitleBox.TextChanged += (_, _) => HideWhy();
        AuthorBox.TextChanged += (_, _) => HideWhy();
        Loaded += (_, _) =>
        {
            TitleBox.Focus();
            TitleBox.SelectAll();
        };
    }

    private void HideWhy() => WhyText.Visibility = Visibility.Collapsed;

    private void Say(string why)
    {
        WhyText.Text = why;
        WhyText.Visibility = Visibility.Visible;
    }

    private bool Check()
    {
        // Only the box text is trimmed, not the starting value. A starting title " Foo" left as is
        // trims to "Foo" and therefore counts as changed.
        var title = (TitleBox.Text ?? string.Empty).Trim();
        var author = (AuthorBox.Text ?? string.Empty).Trim();

        // 칸을 손대지 않았으면 null 로 돌려준다
        NewTitle = string.Equals(title, _wasTitle, StringComparison.Ordinal) ? null : title;
        NewAuthor = string.Equals(author, _wasAuthor, StringComparison.Ordinal) ? null : author;

        // Reaching this point with both values null means nothing changed, so OK is refused.
        if (NewTitle == null && NewAuthor == null)
        {
            Say("바뀐 것이 없습니다. 제목이나 지은이를 고쳐 주세요");
            TitleBox.Focus();
            return false;
        }
        return true;
    }

    // ---- 자가 검증 ----

    /// <summary>두 칸에 글을 넣고 확인을 눌러 본다. 참이면 두 값을 두었다.</summary>
    public bool SelfTestAnswer(string title, string author)
    {
        TitleBox.Text = title;
        AuthorBox.Text = author;
        return Check();
    }

    /// <summary>되묻는 글. 보임 상태를 곁에 적는다 — 안 보이는 글을 "있다"로 읽지 않으려고.</summary>
    public string SelfTestWhy() =>
        WhyText.Visibility == Visibility.Visible ? (WhyText.Text ?? string.Empty) : string.Empty;

    /// <summary>켤 때 앞 값이 그대로 들어와 있는지.</summary>
    public string SelfTestPrefilled() => (TitleBox.Text ?? string.Empty) + "|" + (AuthorBox.Text ?? string.Empty);
}
