/*
 * Loads and saves the player settings as JSON, encrypted with DPAPI for the current Windows user
 * and stored as Base64 text. A plain JSON file is read only when the encrypted one is missing, and
 * the next save deletes it.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace XtreamWindowsPlayer;

/// <summary>
/// Réglages du lecteur, protégés par DPAPI pour l'utilisateur courant.
/// </summary>
public sealed class LocalStore
{
    private static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "XtreamWindowsPlayer");

    private static readonly string SettingsPath = Path.Combine(Folder, "settings.dat");
    private static readonly string LegacySettingsPath = Path.Combine(Folder, "settings.json");

    private readonly JsonSerializerOptions _options = new()
    {
        WriteIndented = true
    };

    public async Task<AppSettings> LoadAsync()
    {
        try
        {
            if (File.Exists(SettingsPath))
            {
                // Invalid Base64, a blob from another user or bad JSON all throw into the catch
                // below, and LoadAsync returns defaults.
                var text = await File.ReadAllTextAsync(SettingsPath);
                var protectedPayload = Convert.FromBase64String(text);
                var payload = ProtectedData.Unprotect(protectedPayload, null, DataProtectionScope.CurrentUser);
                return JsonSerializer.Deserialize<AppSettings>(Encoding.UTF8.GetString(payload)) ?? new AppSettings();
            }

            // Migration sans perdre le réglage précédent.
            if (File.Exists(LegacySettingsPath))
            {
                var text = await File.ReadAllTextAsync(LegacySettingsPath);
                return JsonSerializer.Deserialize<AppSettings>(text) ?? new AppSettings();
            }
        }
        catch
        {
            // Réglage corrompu : on repart sur les valeurs par défaut.
        }

        return new AppSettings();
    }

    /// <summary>
    /// Unlike LoadAsync, failures propagate to the caller; the plain JSON file is deleted only
    /// after the encrypted file is written, so a failed write keeps the old settings readable.
    /// </summary>
    public async Task SaveAsync(AppSettings data)
    {
        Directory.CreateDirectory(Folder);

        var plain = JsonSerializer.Serialize(data, _options);
        var protectedPayload = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser);
        await File.WriteAllTextAsync(SettingsPath, Convert.ToBase64String(protectedPayload));

        if (File.Exists(LegacySettingsPath))
            File.Delete(LegacySettingsPath);
    }
}

/// <summary>Réglages du lecteur enregistrés par LocalStore.</summary>
public sealed class AppSettings
{
}
