using DradeRa.Core.Config;
using DradeRa.Core.Ops;

namespace DradeRa.Ui;

/// <summary>풀 자리에 같은 이름의 파일이 있을 때 어떻게 할지 — 설정에서 읽습니다.</summary>
public static class OverwriteChoice
{
    public static ExtractOverwrite Current() => SettingsStore.Current.Overwrite;
}
