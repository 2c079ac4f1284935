/*
 * Adds a scale choice and a transparent-background checkbox to the themed dialog body. After the
 * dialog closes, the caller reads them through Scale and Transparent.
 */
using System.Windows.Controls;

namespace VectorEdit.App;

/// <summary>Export PNG — měřítko a průhlednost.</summary>
public sealed class ExportPngDialog : ThemedDialog
{
    private readonly ComboBox _scale;
    private readonly CheckBox _transparent;

    /// <summary>
    /// Index 0..3 maps to factor 1..4; any other index, such as -1 with nothing selected, falls
    /// back to 1.
    /// </summary>
    public double Scale => _scale.SelectedIndex switch { 0 => 1, 1 => 2, 2 => 3, 3 => 4, _ => 1 };
    /// <summary>
    /// IsChecked is nullable, so an indeterminate (null) state counts as not transparent.
    /// </summary>
    public bool Transparent => _transparent.IsChecked == true;

    public ExportPngDialog() : base("Export PNG", 380)
    {
        var row = new DockPanel { Margin = new System.Windows.Thickness(0, 0, 0, 10) };
        var lbl = new TextBlock { Text = "Měřítko:", Width = 130, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        DockPanel.SetDock(lbl, Dock.Left);
        _scale = new ComboBox { Width = 120, Height = 26, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        foreach (var s in new[] { "1× (100 %)", "2× (200 %)", "3× (300 %)", "4× (400 %)" })
            _scale.Items.Add(new ComboBoxItem { Content = s });
        _scale.SelectedIndex = 0;
        row.Children.Add(lbl);
        row.Children.Add(_scale);
        Body.Children.Add(row);

        _transparent = new CheckBox { Content = "Průhledné pozadí", Margin = new System.Windows.Thickness(0, 0, 0, 6) };
        Body.Children.Add(_transparent);
    }
}
