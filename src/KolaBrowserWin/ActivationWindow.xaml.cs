/*
 * Lets the user enter a license code and activate it through LicenseManager, prefilling the code
 * and showing expiry when a license is already stored. The dialog result tells the owner the
 * outcome: true only after ActivateAsync reports success, false on Cancel.
 */
using System;
using System.Windows;
using KolaBrowserWin.Services;

namespace KolaBrowserWin;

public partial class ActivationWindow : Window
{
    private readonly LicenseManager _license;

    public ActivationWindow(LicenseManager license, string? error)
    {
        InitializeComponent();
        _license = license;
        if (!string.IsNullOrEmpty(error)) ErrorText.Text = error;
        var d = license.Device();
        if (d != null)
        {
            InfoText.Text = "Kayıtlı lisans: " + d.LicenseCode + "\nBitiş: " + d.ExpiresAt;
            CodeBox.Text = d.LicenseCode;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        var code = CodeBox.Text.Trim();
        if (code.Length == 0) { ErrorText.Text = "Kod boş olamaz."; return; }
        // Both buttons stay disabled while ActivateAsync runs, so the dialog can't be closed or
        // resubmitted mid-request; the failure branch re-enables them.
        ActivateBtn.IsEnabled = false;
        CancelBtn.IsEnabled = false;
        ErrorText.Text = "Aktive ediliyor...";
        var (ok, error) = await _license.ActivateAsync(code);
        if (ok)
        {
            DialogResult = true;
            Close();
        }
        else
        {
            ErrorText.Text = error ?? "Aktivasyon başarısız";
            ActivateBtn.IsEnabled = true;
            CancelBtn.IsEnabled = true;
        }
    }
}
