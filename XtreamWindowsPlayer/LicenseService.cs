/*
 * Decides whether the player may run, using two local proofs and one network check. A per-machine
 * device key is created once and kept in a text file. Offline licenses are validated against it,
 * and a hash of it identifies the machine to the activation server. TryGetLocalAccess reads only
 * disk, and a DPAPI-protected cache of the last successful server answer wins over an installed
 * offline license. VerifySiteActivationAsync posts the hashed device id and refreshes that cache
 * on success. It deletes the cache when the server says the device is locked, and leaves it alone
 * on network, timeout or parse failures.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace XtreamWindowsPlayer;

/// <summary>
/// Identifiants stables, volontairement non liés au nom d'utilisateur Windows
/// ni à des disques interchangeables.
/// </summary>
public static class DeviceIdentity
{
    private const string ActivationNamespace = "app.dorbetec.player";
    private static readonly string DataFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "XtreamWindowsPlayer");
    private static readonly string DeviceKeyPath = Path.Combine(DataFolder, "device-key.txt");
    /// <summary>
    /// Lazy makes the key read or created once per process, so later calls return the same value
    /// even if the file changes; its default thread-safe mode stops concurrent first calls from
    /// generating two keys.
    /// </summary>
    private static readonly Lazy<string> DeviceKey = new(ReadOrCreateDeviceKey);

    public static string GetDeviceKey() => DeviceKey.Value;

    /// <summary>
    /// Returns 64 lowercase hex characters, the SHA-256 of a fixed prefix joined to the device key,
    /// so the server receives a derived id rather than the key offline licenses are checked
    /// against.
    /// </summary>
    public static string GetActivationDeviceId()
    {
        string publicKey = "app.dorbetec.player|key:" + GetDeviceKey();
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(publicKey))).ToLowerInvariant();
    }

    private static string ReadOrCreateDeviceKey()
    {
        try
        {
            if (File.Exists(DeviceKeyPath))
            {
                // Trimmed and upper-cased so a trailing newline or lowercase hex still passes
                // IsDeviceKey; any other content falls through and is replaced by a new key.
                string existing = File.ReadAllText(DeviceKeyPath).Trim().ToUpperInvariant();
                if (IsDeviceKey(existing)) return existing;
            }

            // Six random bytes give 12 uppercase hex characters, the exact shape IsDeviceKey
            // accepts on the next start.
            string generated = Convert.ToHexString(RandomNumberGenerator.GetBytes(6));
            Directory.CreateDirectory(DataFolder);
            // Writing to a uniquely named temp file and then moving it over the target means a
            // reader never sees a half-written key.
            string incoming = Path.Combine(DataFolder, $"device-key-{Guid.NewGuid():N}.tmp");
            File.WriteAllText(incoming, generated, Encoding.ASCII);
            File.Move(incoming, DeviceKeyPath, overwrite: true);
            return generated;
        }
        catch
        {
            // Solution de secours si la clé ne peut pas être lue ni écrite.
            string fallback = Environment.UserDomainName + "|" + Environment.UserName + "|" + Environment.MachineName;
            // The first 12 hex characters of the hash keep the normal key format, but nothing is
            // written, so the value is recomputed in every process from account and machine names.
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fallback))).Substring(0, 12);
        }
    }

    /// <summary>
    /// Accepts exactly 12 characters of 0–9 or uppercase A–F; e.g. "0a1b2c3d4e5f" fails here but
    /// passes after ReadOrCreateDeviceKey upper-cases it.
    /// </summary>
    private static bool IsDeviceKey(string value) => value.Length == 12 && value.All(character =>
        (character is >= '0' and <= '9') || (character is >= 'A' and <= 'F'));
}

/// <summary>
/// Document signé embarqué dans chaque licence hors ligne.
/// </summary>
public sealed class OfflineLicenseDocument
{
    [JsonPropertyName("product")] public string Product { get; init; } = "DORBETEC-WINDOWS";
    [JsonPropertyName("license_id")] public string LicenseId { get; init; } = "";
    [JsonPropertyName("licensee")] public string Licensee { get; init; } = "";
    [JsonPropertyName("device_key")] public string DeviceKey { get; init; } = "";
    [JsonPropertyName("issued_at_utc")] public DateTimeOffset IssuedAtUtc { get; init; }
    [JsonPropertyName("expires_at_utc")] public DateTimeOffset ExpiresAtUtc { get; init; }
}

public enum LicenseSource { Online, Offline }

/// <summary>
/// Locked means the server refused this device and the online cache was deleted; Inconclusive means
/// no decision was reached and local access is left as it was.
/// </summary>
public enum SiteActivationOutcome { Activated, Locked, Inconclusive }

/// <summary>Accès local déjà autorisé par le dernier contrôle serveur ou par une licence hors ligne.</summary>
public sealed record LocalLicenseAccess(
    LicenseSource Source,
    DateTimeOffset? ExpiresAtUtc,
    string Label);

/// <summary>Résultat de la politique d'activation liée au site/administration.</summary>
public sealed record SiteActivationResult(
    SiteActivationOutcome Outcome,
    string Message,
    DateTimeOffset? ExpiresAtUtc = null);

public sealed class LicenseService
{
    private static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "XtreamWindowsPlayer");
    private static readonly string OfflineLicensePath = Path.Combine(Folder, "license.key");
    private static readonly string OnlineLicensePath = Path.Combine(Folder, "online-license.dat");
    private const string ActivationStatusUrl = "https://api.license-server.example/v1/license/status";
    private const int MaximumResponseBytes = 64 * 1024;

    private readonly HttpClient _httpClient;

    /// <summary>
    /// Redirects are not followed, so a 3xx reply reaches VerifySiteActivationAsync as a
    /// non-success status; the 20-second timeout surfaces there as a cancellation.
    /// </summary>
    public LicenseService()
    {
        var handler = new HttpClientHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
        };

        _httpClient = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(20)
        };
    }

    /// <summary>
    /// Lecture locale uniquement : aucun appel réseau.
    /// </summary>
    public bool TryGetLocalAccess(out LocalLicenseAccess? access)
    {
        // The online cache is checked first, so a valid server confirmation is reported even when
        // an offline license is also installed.
        if (TryReadOnlineCache(out var onlineCache))
        {
            access = new LocalLicenseAccess(
                LicenseSource.Online,
                onlineCache.ExpiresAtUtc,
                $"Licence en ligne active jusqu'au {onlineCache.ExpiresAtUtc.ToLocalTime():dd/MM/yyyy}");
            return true;
        }

        if (TryGetValidOfflineLicense(out var offlineAccess))
        {
            access = offlineAccess;
            return true;
        }

        access = null;
        return false;
    }

    public bool TryGetValidOfflineLicense()
    {
        return TryGetValidOfflineLicense(out _);
    }

    /// <summary>
    /// Passes the stored serial and the device key to OfflineLicenseToken.TryValidate; a missing
    /// file, a read failure or any exception during validation gives false with access left null.
    /// </summary>
    private bool TryGetValidOfflineLicense(out LocalLicenseAccess? access)
    {
        access = null;

        if (!File.Exists(OfflineLicensePath))
            return false;

        try
        {
            string serial = File.ReadAllText(OfflineLicensePath);

            if (OfflineLicenseToken.TryValidate(
                serial,
                DeviceIdentity.GetDeviceKey(),
                out var document,
                out _))
            {
                access = new LocalLicenseAccess(
                    LicenseSource.Offline,
                    document.ExpiresAtUtc,
                    $"Licence hors ligne de {document.Licensee} active jusqu'au {document.ExpiresAtUtc.ToLocalTime():dd/MM/yyyy}");
                return true;
            }
        }
        catch
        {
            return false;
        }

        return false;
    }

    public bool InstallOffline(string serial, out string error)
    {
        // Validation runs before anything is written, so a rejected serial never replaces a
        // license already on disk, and the validator's error is returned unchanged.
        if (!OfflineLicenseToken.TryValidate(serial, DeviceIdentity.GetDeviceKey(), out _, out error))
            return false;

        try
        {
            Directory.CreateDirectory(Folder);
            // Stored trimmed, so whitespace pasted around the serial does not end up in the file.
            File.WriteAllText(OfflineLicensePath, serial.Trim(), Encoding.ASCII);
            error = "";
            return true;
        }
        catch
        {
            error = "Impossible d'enregistrer la licence hors ligne.";
            return false;
        }
    }

    /// <summary>
    /// Contrôle transparent de l'activation accordée depuis les boutons du site.
    /// Une erreur de réseau ou du serveur ne supprime pas l'accès hors ligne déjà valide.
    /// </summary>
    public async Task<SiteActivationResult> VerifySiteActivationAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var requestBody = JsonSerializer.Serialize(new
            {
                device_id = DeviceIdentity.GetActivationDeviceId()
            });

            // An environment variable, when set, overrides the built-in endpoint.
            using var request = new HttpRequestMessage(HttpMethod.Post, Environment.GetEnvironmentVariable("DORBETEC_ACTIVATION_URL") ?? ActivationStatusUrl)
            {
                Content = new StringContent(requestBody, Encoding.UTF8, "application/json")
            };
            request.Headers.Accept.ParseAdd("application/json");

            // ResponseHeadersRead returns once headers arrive, so the body goes through the
            // size-limited reader instead of being buffered whole.
            using var response = await _httpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);
            string responseBody = await ReadLimitedResponseAsync(response, cancellationToken);

            if (response.IsSuccessStatusCode)
            {
                var status = JsonSerializer.Deserialize<ActivationStatusResponse>(responseBody);

                // A success reply with no expires_at, or one not in the future, is treated as a
                // refusal: the cache is removed and the device is locked.
                if (status?.ExpiresAtUtc is null || status.ExpiresAtUtc <= DateTimeOffset.UtcNow)
                {
                    ClearOnlineCache();
                    return new SiteActivationResult(
                        SiteActivationOutcome.Locked,
                        "La date d'expiration renvoyée par le serveur est invalide.");
                }

                // A failed cache write does not change the outcome; the device is still reported
                // activated and only the message differs.
                bool cacheSaved = TrySaveOnlineCache(status.ExpiresAtUtc.Value);
                return new SiteActivationResult(
                    SiteActivationOutcome.Activated,
                    cacheSaved
                        ? $"DORBETEC est activé jusqu'au {status.ExpiresAtUtc.Value.ToLocalTime():dd/MM/yyyy}."
                        : $"DORBETEC est activé jusqu'au {status.ExpiresAtUtc.Value.ToLocalTime():dd/MM/yyyy}, mais la confirmation hors ligne n'a pas pu être enregistrée.",
                    status.ExpiresAtUtc);
            }

            string? errorCode = TryReadErrorCode(responseBody);
            // Only these three codes lock and clear the cache; "rate_limited", an unknown code or
            // an unreadable body keep the cache and give Inconclusive.
            bool lockDevice = errorCode is "device_not_activated" or "device_revoked" or "license_expired";

            if (lockDevice)
            {
                ClearOnlineCache();
                return new SiteActivationResult(
                    SiteActivationOutcome.Locked,
                    ErrorMessage(errorCode));
            }

            return new SiteActivationResult(
                SiteActivationOutcome.Inconclusive,
                ErrorMessage(errorCode));
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // The filter admits only cancellations the caller did not request, i.e. the HttpClient
            // timeout; a cancellation through the caller's token fails the filter and lands in the
            // final catch-all.
            return new SiteActivationResult(
                SiteActivationOutcome.Inconclusive,
                "Le serveur d'activation ne répond pas à temps. L'accès hors ligne reste disponible.");
        }
        catch (HttpRequestException)
        {
            return new SiteActivationResult(
                SiteActivationOutcome.Inconclusive,
                "Connexion Internet indisponible. L'accès hors ligne reste disponible.");
        }
        catch (JsonException)
        {
            // Also reached when ReadLimitedResponseAsync rejects an oversized body.
            return new SiteActivationResult(
                SiteActivationOutcome.Inconclusive,
                "La réponse du serveur d'activation est invalide.");
        }
        catch
        {
            return new SiteActivationResult(
                SiteActivationOutcome.Inconclusive,
                "La vérification en ligne a échoué. L'accès hors ligne reste disponible.");
        }
    }

    /// <summary>
    /// Copies the body in 4 KiB chunks and throws once the total would exceed 64 KiB; e.g. sixteen
    /// full chunks make exactly 65,536 bytes, still allowed, and any further byte throws.
    /// </summary>
    private static async Task<string> ReadLimitedResponseAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var buffer = new MemoryStream();
        var chunk = new byte[4096];
        while (true)
        {
            int read = await stream.ReadAsync(chunk, cancellationToken);
            if (read == 0) break;
            if (buffer.Length + read > MaximumResponseBytes)
                throw new JsonException("Activation response is too large.");
            buffer.Write(chunk, 0, read);
        }
        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    private static bool TryReadOnlineCache(out OnlineLicenseCache cache)
    {
        // Assigned first because the out parameter must be set even on the early return and in the
        // catch.
        cache = new OnlineLicenseCache();

        try
        {
            if (!File.Exists(OnlineLicensePath))
                return false;

            byte[] protectedPayload = File.ReadAllBytes(OnlineLicensePath);
            // CurrentUser scope means a file copied from another account or machine fails to
            // decrypt and counts as absent.
            byte[] payload = ProtectedData.Unprotect(protectedPayload, null, DataProtectionScope.CurrentUser);
            string json = Encoding.UTF8.GetString(payload);
            cache = JsonSerializer.Deserialize<OnlineLicenseCache>(json) ?? new OnlineLicenseCache();

            // Expiration future obligatoire et dérive horaire limitée à cinq minutes.
            DateTimeOffset now = DateTimeOffset.UtcNow;
            // Example: verified at 10:00 UTC with expiry next month, the cache is accepted at
            // 09:56 but rejected at 09:54; a missing expiry deserializes to the default date and
            // also fails.
            return cache.ExpiresAtUtc > now && now >= cache.VerifiedAtUtc.AddMinutes(-5);
        }
        catch
        {
            return false;
        }
    }

    private static bool TrySaveOnlineCache(DateTimeOffset expiresAtUtc)
    {
        try
        {
            // Stores the expiry in UTC and the current time as the verification stamp that
            // TryReadOnlineCache checks the clock against.
            var cache = new OnlineLicenseCache
            {
                ExpiresAtUtc = expiresAtUtc.ToUniversalTime(),
                VerifiedAtUtc = DateTimeOffset.UtcNow
            };
            string json = JsonSerializer.Serialize(cache);
            byte[] protectedPayload = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Folder);
            // Same temp-file-then-move pattern as the device key, so an interrupted write leaves
            // the previous cache intact.
            string incoming = Path.Combine(Folder, "online-license-" + Guid.NewGuid().ToString("N") + ".tmp");
            File.WriteAllBytes(incoming, protectedPayload);
            File.Move(incoming, OnlineLicensePath, overwrite: true);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Errors are ignored; a file that cannot be deleted stays and is still honoured by
    /// TryReadOnlineCache until its expiry.
    /// </summary>
    private static void ClearOnlineCache()
    {
        try
        {
            if (File.Exists(OnlineLicensePath))
                File.Delete(OnlineLicensePath);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Any body that is not JSON with an "error" string, including an empty body, yields null,
    /// which ErrorMessage maps to the generic message.
    /// </summary>
    private static string? TryReadErrorCode(string responseBody)
    {
        try
        {
            return JsonSerializer.Deserialize<ActivationErrorResponse>(responseBody)?.Error;
        }
        catch
        {
            return null;
        }
    }

    private static string ErrorMessage(string? errorCode) => errorCode switch
    {
        "device_not_activated" => "Cet appareil n'est pas encore activé sur le site.",
        "device_revoked" => "Cette licence a été désactivée par l'administrateur.",
        "license_expired" => "La licence de cet appareil a expiré.",
        "rate_limited" => "Trop de vérifications. Réessayez dans une minute.",
        _ => "Le serveur d'activation est momentanément indisponible."
    };

    private sealed class ActivationStatusResponse
    {
        [JsonPropertyName("expires_at")] public DateTimeOffset? ExpiresAtUtc { get; init; }
    }

    private sealed class ActivationErrorResponse
    {
        [JsonPropertyName("error")] public string? Error { get; init; }
    }

    /// <summary>
    /// Serialized with default property names, which the protected file stores as ExpiresAtUtc and
    /// VerifiedAtUtc.
    /// </summary>
    private sealed class OnlineLicenseCache
    {
        public DateTimeOffset ExpiresAtUtc { get; init; }
        public DateTimeOffset VerifiedAtUtc { get; init; }
    }
}
