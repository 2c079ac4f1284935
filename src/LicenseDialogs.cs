using System.Windows;
using System.Windows.Controls;

namespace VectorEdit.App;

/// <summary>Aktivace licence: e-mail a klíč ověří licenční server, dialog ukáže jeho odpověď.</summary>
public sealed class LicenseDialog : ThemedDialog
{
    private readonly TextBox _email, _key;
    private readonly TextBlock _answer;
    private bool _busy;

    public LicenseDialog() : base("Licence VectorEdit", 440)
    {
        SetButtonLabels("Aktivovat", "Zavřít");
        var s = AppSettings.Current;
        _email = AddField("E-mail:", s.LicenseEmail ?? "", 250);
        _key = AddField("Licenční klíč:", s.LicenseKey ?? "", 250);
        int left = LicenseManager.TrialDaysLeft;
        _answer = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Text = LicenseManager.IsLicensed ? $"Licence je aktivní ({s.LicenseEmail})."
                : left > 0 ? $"Zkušební verze — zbývá dní: {left}. Zadejte e-mail a klíč z potvrzení objednávky."
                : "Zkušební doba skončila. Zadejte e-mail a klíč z potvrzení objednávky."
        };
        _answer.SetResourceReference(TextBlock.ForegroundProperty, "TextDimB");
        Body.Children.Add(_answer);
    }

    /// <summary>Aktivovat: dotaz na server běží na pozadí, dialog zůstane otevřený s odpovědí.</summary>
    protected override bool Validate()
    {
        if (!_busy) RequestActivation();
        return false;
    }

    private async void RequestActivation()
    {
        string email = _email.Text.Trim(), key = _key.Text.Trim();
        if (email.Length == 0 || key.Length == 0) { _answer.Text = "Vyplňte e-mail i licenční klíč."; return; }
        _busy = true;
        _answer.Text = "Ověřuji licenci u serveru…";
        _answer.Text = await LicenseManager.ActivateAsync(email, key);
        _busy = false;
    }
}

/// <summary>Brána po konci zkušební doby: koupit, aktivovat, nebo zavřít (program pak skončí).</summary>
public sealed class TrialExpiredDialog : ThemedDialog
{
    public TrialExpiredDialog() : base("Zkušební doba skončila", 440)
    {
        SetButtonLabels("Koupit licenci", "Zavřít");
        Body.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12),
            Text = "Zkušební doba VectorEdit (14 dní) skončila. Pro další práci si kupte licenci, nebo aktivujte klíč, který už máte. Zavřením okna se program ukončí."
        });
        var activate = new Button { Content = "Aktivovat licenci…", Padding = new Thickness(12, 4, 12, 4), HorizontalAlignment = HorizontalAlignment.Left };
        activate.Click += (_, _) =>
        {
            new LicenseDialog { Owner = this }.ShowDialog();
            if (LicenseManager.IsLicensed) Close();
        };
        Body.Children.Add(activate);
    }

    /// <summary>Koupit: otevře stránku nákupu, brána zůstane otevřená pro aktivaci.</summary>
    protected override bool Validate()
    {
        LicenseManager.OpenBuyPage();
        return false;
    }
}
