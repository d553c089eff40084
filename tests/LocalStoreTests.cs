/*
 * Runs LocalStore against the shared temporary app folder. Loading and then saving replaces a
 * legacy settings.json with a base64 settings.dat that unprotects back to the same JSON, for the
 * current user with no entropy. A settings.dat that cannot be unprotected still loads a non-null
 * result.
 */
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace XtreamWindowsPlayer.Tests;

public class LocalStoreTests
{
    private static readonly string SettingsPath = Path.Combine(LocalData.AppFolder, "settings.dat");
    private static readonly string LegacyPath = Path.Combine(LocalData.AppFolder, "settings.json");

    [Fact]
    public async Task Saving_what_was_loaded_moves_a_legacy_settings_json_into_a_protected_settings_dat()
    {
        // Without this, a settings.dat left by another test could be loaded instead of the legacy
        // file.
        File.Delete(SettingsPath);
        File.WriteAllText(LegacyPath, "{}");
        var store = new LocalStore();

        await store.SaveAsync(await store.LoadAsync());

        Assert.False(File.Exists(LegacyPath));
        byte[] sealedSettings = Convert.FromBase64String(File.ReadAllText(SettingsPath));
        Assert.Equal("{}", Encoding.UTF8.GetString(ProtectedData.Unprotect(sealedSettings, null, DataProtectionScope.CurrentUser)));
    }

    [Fact]
    public async Task A_settings_dat_that_cannot_be_unprotected_loads_defaults()
    {
        // This is valid base64, but the bytes were never made by Protect, so unprotecting them
        // fails.
        File.WriteAllText(SettingsPath, Convert.ToBase64String(new byte[64]));

        Assert.NotNull(await new LocalStore().LoadAsync());
    }
}
