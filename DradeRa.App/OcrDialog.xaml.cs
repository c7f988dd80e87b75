using System.Collections.Generic;
using System.Windows;
using DradeRa.Ui;

namespace DradeRa.App;

/// <summary>어느 말로 읽을지 고르는 창 — 그림에서 글자 꺼내기(OCR) 가 묻는다</summary>
public partial class OcrDialog : Window
{
    /// <summary>고른 말표. 비우면 윈도 설정대로 읽는다</summary>
    public string SelectedTag { get; private set; } = string.Empty;

    /// <summary>
    /// Matches LangBox item by item. Index 0 is the empty tag (Windows default), then one tag per
    /// choice in the same order.
    /// </summary>
    private readonly List<string> _tags = new();

    public OcrDialog(IReadOnlyList<OcrLanguageChoice> choices)
    {
        InitializeComponent();
        OkButton.Click += OnOk;
        CancelButton.Click += OnCancel;
        LangBox.Items.Add("윈도 설정대로 (기본)");
        _tags.Add(string.Empty);
        for (int i = 0; i < choices.Count; i++)
        {
            LangBox.Items.Add(choices[i].Label);
            _tags.Add(choices[i].Tag);
        }
        LangBox.SelectedIndex = 0;
        // With no choices only the default entry remains, and the note tells how to add a
        // language.
        if (choices.Count == 0)
            LangNote.Text = "이 기계에는 글자를 읽을 수 있는 말이 하나도 없습니다. 윈도 설정 → 시간 및 언어 → 언어에서 언어를 더하면 됩니다.";
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        int i = LangBox.SelectedIndex;
        // No selection or an out-of-range index falls back to the empty tag.
        SelectedTag = i >= 0 && i < _tags.Count ? _tags[i] : string.Empty;
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
}

/// <summary>고를 말 하나. 표지는 BCP-47 꼬리표(ko-KR), 이름은 윈도가 보여 주는 그 말의 이름</summary>
public sealed class OcrLanguageChoice
{
    public string Tag { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
}

/// <summary>이 기계의 OCR 이 읽을 수 있는 말</summary>
public static class OcrLanguages
{
    /// <summary>윈도에 깔린 말마다 칸 하나. 하나도 없으면 빈 목록</summary>
    public static List<OcrLanguageChoice> Available()
    {
        var list = new List<OcrLanguageChoice>();
        try
        {
            foreach (var lang in Windows.Media.Ocr.OcrEngine.AvailableRecognizerLanguages)
            {
                string tag = lang.LanguageTag;
                // An empty display name falls back to the tag, so every entry has a label.
                string name = string.IsNullOrEmpty(lang.DisplayName) ? tag : lang.DisplayName;
                list.Add(new OcrLanguageChoice { Tag = tag, Label = name + "  (" + tag + ")" });
            }
        }
        catch (System.Exception)
        {
            // 윈도가 말 목록을 못 줘도 창은 떠야 한다 — 빈 목록이면 「윈도 설정대로」만 남는다
        }
        return list;
    }
}
