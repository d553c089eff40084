using System.Windows;
using System.Windows.Interop;
using FluentPartial;

namespace XtreamWindowsPlayer;

/// <summary>
/// Fenêtre principale : état de la licence, identifiants de l'appareil et installation d'une
/// licence hors ligne.
/// </summary>
public partial class MainWindow : Window
{
    private readonly LicenseService _licenseService = new();
    private readonly LocalStore _localStore = new();

    public MainWindow()
    {
        InitializeComponent();
    }

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        MicaHelper.PreventFlashbang(new WindowInteropHelper(this).Handle, false);
        MicaHelper.SetWindowBackdrop(this, MicaHelper.BackdropType.Mica, false);
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Saving what was loaded moves a legacy plain settings.json into the protected settings.dat.
        await _localStore.SaveAsync(await _localStore.LoadAsync());

        DeviceKeyBox.Text = DeviceIdentity.GetDeviceKey();
        ActivationIdBox.Text = DeviceIdentity.GetActivationDeviceId();
        ShowLicenseState();

        // A Locked result removes the online grant, so the local state is read again afterwards.
        ActivationMessage.Text = (await _licenseService.VerifySiteActivationAsync()).Message;
        ShowLicenseState();
    }

    private void OnInstallClick(object sender, RoutedEventArgs e)
    {
        if (_licenseService.InstallOffline(SerialBox.Text, out string error))
            ShowLicenseState();
        else
            MessageBox.Show(error, "DORBETEC", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private void ShowLicenseState()
    {
        LicenseState.Text = _licenseService.TryGetLocalAccess(out var access)
            ? access!.Label
            : "Aucune licence n'est active sur cet appareil.";
    }
}
