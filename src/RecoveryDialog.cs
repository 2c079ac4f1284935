/*
 * Lists the given names as checkboxes, all checked at first, under an explanatory note.
 * SelectedIndices reports the checked ones as positions in the input list. The OK and Cancel
 * buttons are relabeled as restore-selected and discard-all.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace VectorEdit.App;

/// <summary>Obnova neuložené práce po pádu — vybrat, které autosavy obnovit (místo slepého „vše / nic").</summary>
public sealed class RecoveryDialog : ThemedDialog
{
    /// <summary>
    /// Each checkbox is paired with its position in names, so the result does not depend on the
    /// order of Body's children.
    /// </summary>
    private readonly List<(CheckBox Box, int Index)> _rows = new();

    public RecoveryDialog(IReadOnlyList<string> names) : base("Obnova neuložené práce", 460)
    {
        SetButtonLabels("Obnovit vybrané", "Zahodit vše");

        var note = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
        var ico = new TextBlock
        {
            Text = "↺", FontSize = 30, Margin = new Thickness(0, 0, 14, 0),
            VerticalAlignment = VerticalAlignment.Top
        };
        ico.SetResourceReference(TextBlock.ForegroundProperty, "AccentB");
        DockPanel.SetDock(ico, Dock.Left);
        var txt = new TextBlock
        {
            Text = "Aplikace se minule nezavřela obvyklým způsobem. Tyto dokumenty měly neuložené změny — vyber, které chceš obnovit:",
            TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center
        };
        txt.SetResourceReference(TextBlock.ForegroundProperty, "TextDimB");
        note.Children.Add(ico);
        note.Children.Add(txt);
        Body.Children.Add(note);

        for (var i = 0; i < names.Count; i++)
        {
            var border = new Border
            {
                CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 0, 0, 6)
            };
            border.SetResourceReference(Border.BackgroundProperty, "Bg2");
            var cb = new CheckBox { Content = names[i], IsChecked = true, VerticalContentAlignment = VerticalAlignment.Center };
            border.Child = cb;
            Body.Children.Add(border);
            // An empty list adds no rows, and SelectedIndices is then empty.
            _rows.Add((cb, i));
        }
    }

    /// <summary>Indices autosave souborů, které chce uživatel obnovit.</summary>
    public List<int> SelectedIndices
    {
        get
        {
            var res = new List<int>();
            // Indices come out in ascending order because rows were added in input order; a null
            // (indeterminate) check counts as unchecked.
            foreach (var r in _rows) if (r.Box.IsChecked == true) res.Add(r.Index);
            return res;
        }
    }
}
