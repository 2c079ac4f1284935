/*
 * Scales a value's position between min and max into a fill width along a track of width w.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace VectorEdit.App;

/// <summary>[hodnota, min, max, šířka dráhy] → šířka zelené výplně posuvníku.</summary>
public sealed class SliderFillConverter : IMultiValueConverter
{
    public static readonly SliderFillConverter Instance = new();

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // Missing, non-double or degenerate inputs give 0.0 instead of throwing.
        if (values.Length < 4 || values[0] is not double v || values[1] is not double min
            || values[2] is not double max || values[3] is not double w) return 0.0;
        if (max <= min || w <= 0) return 0.0;
        // Example: v 30, min 0, max 100, w 200 gives 0.3 × 200 = 60; values outside the range
        // clamp to 0 or w.
        return Math.Clamp((v - min) / (max - min), 0, 1) * w;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
