using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace ZenmeTor.App.Converters;

/// <summary>
/// CSS hex colours from the connection model into frozen brushes; an unreadable value yields
/// transparent rather than throwing during binding.
/// </summary>
public sealed class HexToBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Only the #RRGGBB form is accepted; short #RGB and #AARRGGBB forms, null and non-strings
        // all become transparent.
        if (value is string hex && hex.Length == 7 && hex[0] == '#')
        {
            try
            {
                var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
                // Freezing makes the brush read-only, so it can be shared across bindings and
                // threads without change notifications.
                brush.Freeze();
                return brush;
            }
            catch (FormatException)
            {
                // ColorConverter reports bad hex digits with a FormatException; catching it keeps
                // a broken stored colour from failing the binding.
                return Brushes.Transparent;
            }
        }

        return Brushes.Transparent;
    }

    /// <summary>
    /// One-way converter; a TwoWay binding through it throws.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
