/*
 * Maps a printer status or message string to a brush for XAML bindings, picking gray, red, orange
 * or green by the first keyword that matches.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using System;

namespace PrinterAgent.App.Converters;

public class StatusToColorConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        if (value is string statusOrMessage)
        {
            // Lowercasing makes the match case-insensitive, and the checks run in order, so
            // "Unknown error" is gray and "Offline" is red through "off".
            var s = statusOrMessage.ToLower();

            // 灰色: 未知 (无法判断)
            if (s.Contains("unknown"))
            {
                return new SolidColorBrush(Colors.Gray);
            }

            // 红色: 错误, 离线, 关闭
            if (s.Contains("error") || s.Contains("off") || s.Contains("stopped"))
            {
                return new SolidColorBrush(Colors.Red);
            }

            // 橙色: 警告, 忙碌
            if (s.Contains("warn") || s.Contains("busy"))
            {
                return new SolidColorBrush(Colors.Orange);
            }

            // 绿色: 正常, 在线, 开启
            return new SolidColorBrush(Colors.Green);
        }
        // Null or non-string values are gray.
        return new SolidColorBrush(Colors.Gray);
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        // Only one-way bindings can use this converter.
        throw new NotSupportedException();
    }
}
