using System;
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json;

namespace XtreamWindowsPlayer;

/// <summary>
/// Licence hors ligne : base64url(document JSON) + "." + base64url(signature ECDSA P-256 / SHA-256),
/// signée par l'éditeur.
/// </summary>
public static class OfflineLicenseToken
{
    // The publisher's public key (SubjectPublicKeyInfo). The private key stays with the publisher,
    // so no serial can be made from this repository.
    private const string PublisherPublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEkJc0ivf1HWReG4P0FTuzfv3QjSdDbv193dtKdb1/rMI6o0BVqutLsofbgbeDF2RzU8uVpLuRqtXXsDwa63h2fg==";

    public static bool TryValidate(string serial, string deviceKey, out OfflineLicenseDocument document, out string error)
    {
        error = Check(serial.Trim(), deviceKey, out var signed);
        document = error.Length == 0 ? signed! : new OfflineLicenseDocument();
        return error.Length == 0;
    }

    // Returns "" for a valid licence, otherwise why it is refused; the checks run in this order.
    private static string Check(string serial, string deviceKey, out OfflineLicenseDocument? document)
    {
        document = null;
        if (serial.Length == 0)
            return "Aucune licence hors ligne n'a été saisie.";

        string[] parts = serial.Split('.');
        if (parts.Length != 2 || !Base64Url.IsValid(parts[0]) || !Base64Url.IsValid(parts[1]))
            return "Le format de la licence hors ligne est invalide.";

        byte[] payload = Base64Url.DecodeFromChars(parts[0]);
        using var publisher = ECDsa.Create();
        publisher.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublisherPublicKey), out _);
        if (!publisher.VerifyData(payload, Base64Url.DecodeFromChars(parts[1]), HashAlgorithmName.SHA256))
            return "La signature de la licence hors ligne est invalide.";

        try
        {
            document = JsonSerializer.Deserialize<OfflineLicenseDocument>(payload);
        }
        catch (JsonException)
        {
        }

        if (document is null)
            return "Le contenu de la licence hors ligne est illisible.";
        if (document.Product != "DORBETEC-WINDOWS")
            return "Cette licence n'est pas destinée à DORBETEC pour Windows.";
        if (!string.Equals(document.DeviceKey, deviceKey, StringComparison.OrdinalIgnoreCase))
            return "Cette licence hors ligne appartient à un autre appareil.";
        if (document.ExpiresAtUtc <= DateTimeOffset.UtcNow)
            return "Cette licence hors ligne a expiré.";
        return "";
    }
}
