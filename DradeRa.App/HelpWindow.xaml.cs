using System.Windows;
using DradeRa.Core.Config;

namespace DradeRa.App;

/// <summary>
/// 첫 실행 도움말 창.
/// </summary>
public partial class HelpWindow : Window
{
    public HelpWindow()
    {
        InitializeComponent();
        CloseButton.Click += (s, e) =>
        {
            if (DontShowBox.IsChecked == true)
            {
                try
                {
                    var settings = SettingsStore.Load();
                    settings.HelpSeen = true;
                    SettingsStore.Save(settings);
                }
                catch { }
            }
            Close();
        };
    }

    /// <summary>창을 띄워도 되는지: HelpSeen 이 꺼져 있으면 true (첫 실행).</summary>
    public static bool ShouldShow()
    {
        try { return !SettingsStore.Load().HelpSeen; }
        catch { return true; }
    }
}
