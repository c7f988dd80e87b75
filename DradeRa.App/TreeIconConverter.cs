/*
 * One-way binding converter that maps a TreeNode to the icon ShellIcons.For returns for its name
 * and for whether its path is non-empty.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using DradeRa.Ui;

namespace DradeRa.App
{
    public sealed class TreeIconConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            TreeNode node = value as TreeNode;
            if (node == null)
            {
                return DependencyProperty.UnsetValue;
            }
            // Any other value, or a null icon, becomes UnsetValue so the target keeps its default.
            return ShellIcons.For(node.Name, node.Path.Length > 0) ?? DependencyProperty.UnsetValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
