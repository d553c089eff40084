/*
 * Tests LicenseService.VerifySiteActivationAsync against a loopback listener, whose URL reaches
 * the service through the DORBETEC_ACTIVATION_URL environment variable. VerifyAgainst starts a
 * verification, answers its single request with a chosen status and body, and returns the result
 * with that request. The cases are a 403 that locks and deletes online-license.dat, and a 429 that
 * stays inconclusive and keeps it. Each also checks for a POST of JSON carrying the activation id.
 * Further cases cover a 200 whose expiry is already past, an oversized body, and a port with
 * nothing listening.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Xunit;

namespace XtreamWindowsPlayer.Tests;

// A small HttpListener on 127.0.0.1 plays the licence server; none of its answers is a grant.
public class SiteActivationTests
{
    private static readonly string OnlineGrantPath = Path.Combine(LocalData.AppFolder, "online-license.dat");

    /// <summary>
    /// Binding to port 0 makes the OS choose a free port. It is read back and released at once, so
    /// HttpListener can bind the same port afterwards.
    /// </summary>
    private static int PointCheckAtFreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Environment.SetEnvironmentVariable("DORBETEC_ACTIVATION_URL", $"http://127.0.0.1:{port}/v1/license/status");
        return port;
    }

    private static async Task<(SiteActivationResult Result, HttpListenerRequest Request, string RequestBody)> VerifyAgainst(int status, string body)
    {
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{PointCheckAtFreePort()}/v1/license/status/");
        listener.Start();

        // The call is started but not awaited, so its request is pending while the listener
        // accepts it. The 30-second WaitAsync ends the wait if no request ever comes.
        var verification = new LicenseService().VerifySiteActivationAsync();
        var context = await listener.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(30));
        // The body is read before replying, so the test can check the device_id that was sent.
        string requestBody = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
        context.Response.Close();
        // The verification is awaited only after the response is closed, because the service is
        // waiting on that reply.
        return (await verification, context.Request, requestBody);
    }

    [Theory]
    [InlineData(403, "device_not_activated", SiteActivationOutcome.Locked, "Cet appareil n'est pas encore activé sur le site.", false)]
    [InlineData(429, "rate_limited", SiteActivationOutcome.Inconclusive, "Trop de vérifications. Réessayez dans une minute.", true)]
    public async Task An_error_code_locks_and_clears_the_online_grant_only_when_it_revokes(
        int status, string code, SiteActivationOutcome outcome, string message, bool grantKept)
    {
        // Whether this placeholder file survives shows whether the outcome cleared the grant.
        File.WriteAllText(OnlineGrantPath, "autorisation précédente");

        var (result, request, requestBody) = await VerifyAgainst(status, $"{{\"error\":\"{code}\"}}");

        Assert.Equal((outcome, message), (result.Outcome, result.Message));
        Assert.Equal(grantKept, File.Exists(OnlineGrantPath));
        Assert.Equal("POST", request.HttpMethod);
        Assert.StartsWith("application/json", request.ContentType);
        Assert.Equal(DeviceIdentity.GetActivationDeviceId(),
            JsonDocument.Parse(requestBody).RootElement.GetProperty("device_id").GetString());
    }

    [Fact]
    public async Task A_grant_that_has_already_expired_locks()
    {
        // A 200 is not enough on its own: an expires_at that has already passed gives Locked.
        var (result, _, _) = await VerifyAgainst(200, "{\"expires_at\":\"2020-01-01T00:00:00Z\"}");

        Assert.Equal(SiteActivationOutcome.Locked, result.Outcome);
    }

    [Fact]
    public async Task A_body_over_64_KiB_is_inconclusive()
    {
        // This body is one byte past 64 KiB. Even with a 403 status, the result is Inconclusive
        // rather than Locked.
        var (result, _, _) = await VerifyAgainst(403, new string(' ', 64 * 1024 + 1));

        Assert.Equal((SiteActivationOutcome.Inconclusive, "La réponse du serveur d'activation est invalide."),
            (result.Outcome, result.Message));
    }

    [Fact]
    public async Task Nothing_listening_is_inconclusive()
    {
        // Only the URL is set and no listener starts, so the connection fails and the result is
        // Inconclusive.
        PointCheckAtFreePort();

        var result = await new LicenseService().VerifySiteActivationAsync();

        Assert.Equal((SiteActivationOutcome.Inconclusive, "Connexion Internet indisponible. L'accès hors ligne reste disponible."),
            (result.Outcome, result.Message));
    }
}
