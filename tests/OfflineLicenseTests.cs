/*
 * Drives offline licences through LicenseService, with license.key in the shared test folder.
 * Serials that are empty or malformed are refused with Check's messages, and nothing is written. A
 * serial signed by a freshly made P-256 key fails the signature check. It leaves an installed
 * licence untouched and gives no local access.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json;
using Xunit;

namespace XtreamWindowsPlayer.Tests;

public class OfflineLicenseTests
{
    private static readonly string LicensePath = Path.Combine(LocalData.AppFolder, "license.key");

    // A well-formed serial for this device, signed by a key pair that is not the publisher's.
    private static string ForgedSerial()
    {
        // Check verifies the signature before parsing the document, so this serial is refused at
        // that step whatever its fields hold.
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(new OfflineLicenseDocument
        {
            LicenseId = "forged",
            Licensee = "Test",
            DeviceKey = DeviceIdentity.GetDeviceKey(),
            IssuedAtUtc = DateTimeOffset.UtcNow,
            ExpiresAtUtc = DateTimeOffset.UtcNow.AddYears(1)
        });
        using var forger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return Base64Url.EncodeToString(payload) + "." + Base64Url.EncodeToString(forger.SignData(payload, HashAlgorithmName.SHA256));
    }

    /// <summary>
    /// "pas une licence" has no dot, so Split yields one part and the format check refuses it
    /// before any signature work.
    /// </summary>
    [Theory]
    [InlineData("", "Aucune licence hors ligne n'a été saisie.")]
    [InlineData("pas une licence", "Le format de la licence hors ligne est invalide.")]
    public void InstallOffline_refuses_what_is_no_serial_and_writes_nothing(string serial, string message)
    {
        File.Delete(LicensePath);

        Assert.False(new LicenseService().InstallOffline(serial, out string error));
        Assert.Equal(message, error);
        Assert.False(File.Exists(LicensePath));
    }

    [Fact]
    public void InstallOffline_refuses_a_forged_signature_and_keeps_the_installed_licence()
    {
        // Any text will do here: the test only checks that a refused install leaves the file byte
        // for byte.
        File.WriteAllText(LicensePath, "licence installée");

        Assert.False(new LicenseService().InstallOffline(ForgedSerial(), out string error));
        Assert.Equal("La signature de la licence hors ligne est invalide.", error);
        Assert.Equal("licence installée", File.ReadAllText(LicensePath));
    }

    [Fact]
    public void A_forged_licence_key_gives_no_local_access()
    {
        File.WriteAllText(LicensePath, ForgedSerial());
        // With the online grant file gone, any access could only come from the forged license.key.
        File.Delete(Path.Combine(LocalData.AppFolder, "online-license.dat"));
        var service = new LicenseService();

        Assert.False(service.TryGetLocalAccess(out var access));
        Assert.Null(access);
        Assert.False(service.TryGetValidOfflineLicense());
    }
}
