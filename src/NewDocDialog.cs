/*
 * Collects a title and pixel size for a new document, with a preset list that fills the size
 * fields. Width and height start from the stored defaults, and confirming writes the clamped
 * values back as the next defaults.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using VectorEdit.Core;

namespace VectorEdit.App;

/// <summary>
/// New-document dialog: title, preset, width, height.
/// </summary>
public sealed class NewDocDialog : ThemedDialog
{
    /// <summary>
    /// The first entry has zero size and stands for custom entry: choosing it leaves the size
    /// fields as typed.
    /// </summary>
    private static readonly (string Name, double W, double H)[] Presets =
    {
        ("Vlastní", 0, 0),
        ("Web 1920×1080", 1920, 1080),
        ("Web 1280×720", 1280, 720),
        ("Instagram 1080×1080", 1080, 1080),
        ("A4 na výšku (96 dpi)", 794, 1123),
        ("A4 na šířku (96 dpi)", 1123, 794),
        ("Ikona 512×512", 512, 512),
        ("Banner 728×90", 728, 90),
    };

    private readonly TextBox _title, _w, _h;

    public string DocTitle => string.IsNullOrWhiteSpace(_title.Text) ? "Bez názvu" : _title.Text.Trim();
    /// <summary>
    /// Unparsable text falls back to 800 (600 for height), and the result is then clamped to
    /// 8..20000. For example, "50000" gives 20000 and "3" gives 8.
    /// </summary>
    public double DocWidth => Math.Clamp(ParseNum(_w, 800), 8, 20000);
    public double DocHeight => Math.Clamp(ParseNum(_h, 600), 8, 20000);

    public NewDocDialog() : base("Nový dokument", 380)
    {
        _title = AddField("Název:", "Bez názvu", 190);

        // preset row
        var presetRow = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        var lbl = new TextBlock { Text = "Předloha:", Width = 130, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(lbl, Dock.Left);
        var combo = new ComboBox { Width = 190, Height = 26, HorizontalAlignment = HorizontalAlignment.Left };
        foreach (var p in Presets) combo.Items.Add(new ComboBoxItem { Content = p.Name });
        combo.SelectedIndex = 0;
        presetRow.Children.Add(lbl);
        presetRow.Children.Add(combo);
        Body.Children.Add(presetRow);

        _w = AddField("Šířka (px):", AppSettings.Current.DefaultDocWidth.ToString("0"));
        _h = AddField("Výška (px):", AppSettings.Current.DefaultDocHeight.ToString("0"));

        combo.SelectionChanged += (_, _) =>
        {
            // Presets are looked up by combo index, which matches because the items were added in
            // array order.
            var p = Presets[combo.SelectedIndex];
            if (p.W > 0)
            {
                _w.Text = p.W.ToString("0");
                _h.Text = p.H.ToString("0");
            }
        };
    }

    protected override bool Validate()
    {
        // Pamatuj si rozměry jako výchozí pro další „nový dokument" (restart-persistent, bez upozorňování).
        AppSettings.Current.DefaultDocWidth = DocWidth;
        AppSettings.Current.DefaultDocHeight = DocHeight;
        AppSettings.Save();
        // Always true, so OK closes the dialog once the clamped sizes are stored.
        return true;
    }
}
