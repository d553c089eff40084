/*
 * Checks that the device key is twelve uppercase hex characters stored in device-key.txt, and that
 * the activation id is the lowercase hex SHA-256 of the key after a fixed prefix.
 */
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace XtreamWindowsPlayer.Tests;

public class DeviceIdentityTests
{
    [Fact]
    public void The_device_key_is_kept_in_its_file_and_hashed_into_the_activation_id()
    {
        string key = DeviceIdentity.GetDeviceKey();

        Assert.Matches("^[0-9A-F]{12}$", key);
        Assert.Equal(key, File.ReadAllText(Path.Combine(LocalData.AppFolder, "device-key.txt")));
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("app.dorbetec.player|key:" + key))),
            DeviceIdentity.GetActivationDeviceId());
    }
}
