using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace DradeRa.App;

/// <summary>
/// 확장자 키 -> 아이콘 도형. 빈 키나 자원에 없는 키 -> 빈 도형(Geometry.Empty).
/// </summary>
public sealed class IconKeyConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var key = value as string ?? string.Empty;
        if (key.Length == 0) return Geometry.Empty;      // 빈 키 = 빈 도형
        // The resource key is "Icon" plus the key as given. A missing Application, missing
        // resource or non-Geometry value yields Geometry.Empty.
        return Application.Current?.TryFindResource("Icon" + key) as Geometry ?? Geometry.Empty;
    }

    /// <summary>
    /// The binding is one-way only.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
