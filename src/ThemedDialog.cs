/*
 * Base window for the app's modal dialogs: subclasses add rows to Body, and an OK click closes
 * with a true result only when the overridable Validate returns true. The footer is docked at the
 * bottom before Body is added, so Body fills the remaining space while the window sizes its height
 * to content.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace VectorEdit.App;

/// <summary>
/// Themed dialog host: dark/glass styled window with a content area and OK/Cancel footer —
/// used for New document / Export / Recovery instead of the default plain system dialogs.
/// </summary>
public abstract class ThemedDialog : Window
{
    protected readonly StackPanel Body;
    private readonly Button _ok, _cancel;

    protected void SetButtonLabels(string ok, string cancel)
    {
        // Width grows with label length but never drops below 88. Example: a 15-character label
        // gives 15 × 8 + 24 = 144.
        _ok.Content = ok; _ok.Width = Math.Max(88, ok.Length * 8 + 24);
        _cancel.Content = cancel; _cancel.Width = Math.Max(88, cancel.Length * 8 + 24);
    }

    protected ThemedDialog(string title, double width = 380)
    {
        Title = title;
        Width = width;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        SetResourceReference(BackgroundProperty, "Bg1");
        FontSize = 12;

        Body = new StackPanel { Margin = new Thickness(18) };

        var footer = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(18, 0, 18, 16)
        };
        // IsDefault makes Enter click OK, which still goes through Validate.
        _ok = new Button { Content = "OK", Width = 88, Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
        _ok.SetResourceReference(StyleProperty, "PrimaryButton");
        // Setting DialogResult closes a window shown with ShowDialog; when Validate returns false
        // the dialog stays open.
        _ok.Click += (_, _) => { if (Validate()) DialogResult = true; };
        // IsCancel lets Esc close the dialog with a false result.
        _cancel = new Button { Content = "Zrušit", Width = 88, IsCancel = true };
        footer.Children.Add(_ok);
        footer.Children.Add(_cancel);
        DockPanel.SetDock(footer, Dock.Bottom);

        // Body directly in the DockPanel (no ScrollViewer → no vertical bar).
        var dock = new DockPanel { LastChildFill = true };
        dock.Children.Add(footer);
        dock.Children.Add(Body);
        Content = dock;
    }

    protected virtual bool Validate() => true;

    protected TextBox AddField(string label, string initial, double boxWidth = 120)
    {
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        // The fixed 130-pixel label width matches the hand-built rows in subclasses, so their
        // input boxes line up.
        var t = new TextBlock { Text = label, Width = 130, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(t, Dock.Left);
        var box = new TextBox { Text = initial, Width = boxWidth, HorizontalAlignment = HorizontalAlignment.Left };
        row.Children.Add(t);
        row.Children.Add(box);
        Body.Children.Add(row);
        return box;
    }

    protected static double ParseNum(TextBox box, double fallback) =>
        double.TryParse(box.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback;
}
