using System.Windows;
using System.Windows.Controls;

namespace VectorEdit.App;

/// <summary>Nápověda: klávesové zkratky a O aplikaci.</summary>
public static class Dialogs
{
    /// <summary>Zkratky podle Window_PreviewKeyDown a kláves nástrojů.</summary>
    private static readonly string[] Shortcuts =
    [
        "Ctrl+N|Nový", "Ctrl+Shift+N|Nový ze schránky", "Ctrl+O|Otevřít", "Ctrl+S|Uložit", "Ctrl+Shift+S|Uložit jako",
        "Ctrl+Shift+I|Vložit obrázek", "Ctrl+E|Exportovat PNG", "Ctrl+W|Zavřít dokument",
        "Ctrl+Z|Zpět", "Ctrl+Y, Ctrl+Shift+Z|Znovu", "Ctrl+X|Vyjmout", "Ctrl+C|Kopírovat", "Ctrl+V|Vložit",
        "Ctrl+Shift+V|Vložit na místo", "Ctrl+F|Vložit dopředu", "Ctrl+B|Vložit dozadu (u textu tučné)",
        "Ctrl+D|Duplikovat", "Ctrl+Shift+D|Opakovat transformaci", "Ctrl+A|Vybrat vše", "Ctrl+Shift+A|Zrušit výběr",
        "Delete, Backspace|Smazat (i vybrané kotvy)", "Šipky|Posunout výběr (Shift = velký krok)",
        "Ctrl+G|Seskupit", "Ctrl+Shift+G|Zrušit skupinu", "Ctrl+]|Posunout dopředu", "Ctrl+Shift+]|Zcela dopředu",
        "Ctrl+[|Posunout dozadu", "Ctrl+Shift+[|Zcela dozadu", "Ctrl+2|Zamknout výběr", "Ctrl+Alt+2|Odemknout vše",
        "Ctrl+3|Skrýt výběr", "Ctrl+Alt+3|Zobrazit vše", "Ctrl+7|Vytvořit ořezovou masku", "Ctrl+Alt+7|Uvolnit ořezovou masku",
        "Ctrl+J|Spojit kotvy", "Ctrl+Shift+J|Uzavřít cestu", "Ctrl+Shift+O|Převést text na křivky", "Ctrl+I|Kurzíva",
        "Ctrl++|Přiblížit", "Ctrl+-|Oddálit", "Ctrl+0|Zobrazit celé", "Ctrl+1|Skutečná velikost (100 %)",
        "Ctrl+R|Pravítka", "Ctrl+'|Mřížka", "Ctrl+;|Vodítka", "Ctrl+U|Chytrá vodítka",
        "V|Výběr", "A|Přímý výběr", "P|Pero (Enter dokončí cestu)", "N|Tužka", "C|Nůžky", "T|Text", "M|Obdélník",
        "Shift+M|Vytváření tvarů", "L|Elipsa", "\\|Čára", "G|Přechod", "I|Kapátko", "H|Ruka", "Z|Lupa (Alt = oddálit)",
        "Shift+X|Prohodit výplň a tah", "Esc|Zrušit rozpracovanou akci",
    ];

    public static void ShowShortcuts(Window owner)
    {
        var list = new StackPanel();
        foreach (var s in Shortcuts)
        {
            var (k, d) = (s[..s.IndexOf('|')], s[(s.IndexOf('|') + 1)..]);
            var key = new TextBlock { Text = k, Width = 150, FontWeight = FontWeights.SemiBold };
            key.SetResourceReference(TextBlock.ForegroundProperty, "AccentB");
            list.Children.Add(new DockPanel { Margin = new Thickness(0, 0, 0, 3), Children = { key, new TextBlock { Text = d } } });
        }
        new InfoDialog("Klávesové zkratky", 440, new ScrollViewer { Content = list, MaxHeight = 480 }) { Owner = owner }.ShowDialog();
    }

    public static void ShowAbout(Window owner)
    {
        int left = LicenseManager.TrialDaysLeft;
        var text = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Text = $"Verze {new UpdateService().CurrentVersion}\nVektorový editor pro Windows (WPF, C#).\n\n"
                + (LicenseManager.IsLicensed ? $"Licence: {AppSettings.Current.LicenseEmail}" : $"Zkušební verze, zbývá dní: {left}")
        };
        var stack = new StackPanel { Children = { new TextBlock { Text = "VectorEdit", FontSize = 20, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) }, text } };
        new InfoDialog("O aplikaci", 360, stack) { Owner = owner }.ShowDialog();
    }

    /// <summary>Informační okno v motivu dialogů, jen s tlačítkem Zavřít.</summary>
    private sealed class InfoDialog : ThemedDialog
    {
        public InfoDialog(string title, double width, UIElement content) : base(title, width)
        {
            SetButtonLabels("", "Zavřít");
            // Patička ThemedDialog je první dítě obsahu; OK tu nemá smysl, Zavřít (i Esc) okno zavře.
            ((Panel)((DockPanel)Content).Children[0]).Children[0].Visibility = Visibility.Collapsed;
            Body.Children.Add(content);
        }
    }
}
