/*
 * Shows the dialog with its controls filled from the shared AppSettings.Current object. On
 * confirmation, Validate writes the edited values back into that same object, clamps each one to a
 * range, saves the settings and applies the chosen theme.
 */
using System.Windows;
using System.Windows.Controls;

namespace VectorEdit.App;

/// <summary>Dialog s trvalými předvolbami (motiv, mřížka, krok úpravy šipkami).</summary>
public sealed class PreferencesDialog : ThemedDialog
{
    private readonly ComboBox _theme;
    private readonly TextBox _gridSize, _gridSub, _nudge, _nudgeBig;

    public PreferencesDialog() : base("Předvolby", 420)
    {
        AppSettings s = AppSettings.Current;
        DockPanel row0 = new() { Margin = new Thickness(0, 0, 0, 10) };
        TextBlock lbl0 = new() { Text = "Motiv:", Width = 130, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(lbl0, Dock.Left);
        _theme = new ComboBox { Width = 140, Height = 26, HorizontalAlignment = HorizontalAlignment.Left };
        _theme.Items.Add(new ComboBoxItem { Content = "Tmavý" });
        _theme.Items.Add(new ComboBoxItem { Content = "Světlý" });
        // Index 0 means Dark and every other theme means Light. Validate reverses this mapping, so
        // the items must stay in the order Dark, Light.
        _theme.SelectedIndex = s.Theme == AppTheme.Dark ? 0 : 1;
        row0.Children.Add(lbl0);
        row0.Children.Add(_theme);
        Body.Children.Add(row0);

        _gridSize = AddField("Velikost mřížky (px):", s.GridSize.ToString("0.##"), 120);
        _gridSub  = AddField("Hlavní čára po N:", s.GridSubdivisions.ToString(), 120);
        _nudge    = AddField("Krok šipek (px):", s.NudgeStep.ToString("0.##"), 120);
        _nudgeBig = AddField("Krok Shift+šipky (px):", s.NudgeStepBig.ToString("0.##"), 120);
    }

    protected override bool Validate()
    {
        AppSettings s = AppSettings.Current;
        s.Theme = _theme.SelectedIndex == 0 ? AppTheme.Dark : AppTheme.Light;
        // The current setting is passed as the fallback for ParseNum.
        s.GridSize = Math.Clamp(ParseNum(_gridSize, s.GridSize), 1, 1000);
        // The value is clamped before it is cast to int, so the cast drops the fraction. For
        // example, 7.9 becomes 7 and 25 becomes 20.
        s.GridSubdivisions = (int)Math.Clamp(ParseNum(_gridSub, s.GridSubdivisions), 1, 20);
        s.NudgeStep = Math.Clamp(ParseNum(_nudge, s.NudgeStep), 0.1, 100);
        s.NudgeStepBig = Math.Clamp(ParseNum(_nudgeBig, s.NudgeStepBig), 0.1, 1000);
        AppSettings.Save();
        Theming.Apply(s.Theme);
        // This always returns true, because out-of-range input is clamped rather than rejected.
        return true;
    }
}
