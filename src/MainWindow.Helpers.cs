using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using VectorEdit.Core;

namespace VectorEdit.App;

/// <summary>
/// Hlavní okno — nabídky, panely, plátno, historie a práce se souborem.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>Položka nabídky s ikonou podle textu a se zobrazenou klávesovou zkratkou.</summary>
    internal static MenuItem Mi(string header, RoutedEventHandler click, string? gesture = null,
                               bool enabled = true)
    {
        var item = new MenuItem
        {
            Header = header, InputGestureText = gesture ?? "", IsEnabled = enabled,
            Icon = MenuIcons.For(header),
        };
        // The handler is attached once per item; each call builds a fresh item.
        item.Click += click;
        return item;
    }

    /// <summary>Přidá aktuální barvu z výběru do vlastních vzorků palety, pokud už mezi
    /// vlastními ani výchozími vzorky není, a uloží nastavení (viz <see cref="DefaultSwatches"/>).</summary>
    private void AddCurrentSwatch(object sender, RoutedEventArgs e)
    {
        string hex = MainColorPicker.Color.ToHex();
        // Exact string match on the hex form, so a duplicate is only caught when ToHex renders the
        // colour identically; a colour already among the defaults is never stored as a user
        // swatch.
        if (AppSettings.Current.UserSwatches.Contains(hex) || DefaultSwatches.Contains(hex)) return;
        AppSettings.Current.UserSwatches.Add(hex);
        // Persist before rebuilding so the new swatch survives a restart even if rebuilding the
        // panel throws.
        AppSettings.Save();
        BuildSwatchesPanel();
    }

    /// <summary>Převádí název písma na <see cref="FontFamily"/>; při chybě vrátí Segoe UI.</summary>
    private sealed class FontNameConverter : IValueConverter
    {
        public static readonly FontNameConverter Instance = new();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                // A null or non-string value throws here and falls through to the default
                // typeface, so the picker always gets a usable font.
                return new FontFamily((string)value);
            }
            catch
            {
                return new FontFamily("Segoe UI");
            }
        }

        /// <summary>
        /// One-way only; edits in the target never write a font name back.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => Binding.DoNothing;
    }
}
