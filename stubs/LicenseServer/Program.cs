// Stand-in for the licence server: it answers POST /v1/license/status on 127.0.0.1 and always
// refuses. A JSON body whose device_id is 64 lowercase hex characters gets 403
// device_not_activated, anything else 400 invalid_request. It never grants an activation.
// Usage: dotnet run --project stubs/LicenseServer [port]   (default port 5080)
using System.Net;
using System.Text;
using System.Text.Json;

int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/v1/license/status/");
listener.Start();
Console.WriteLine($"Serveur de licence de remplacement : http://127.0.0.1:{port}/v1/license/status");

while (true)
{
    var context = await listener.GetContextAsync();
    bool known = context.Request.HttpMethod == "POST" && IsDeviceId(ReadDeviceId(context.Request));
    context.Response.StatusCode = known ? 403 : 400;
    context.Response.ContentType = "application/json";
    byte[] body = Encoding.UTF8.GetBytes(known ? "{\"error\":\"device_not_activated\"}" : "{\"error\":\"invalid_request\"}");
    await context.Response.OutputStream.WriteAsync(body);
    context.Response.Close();
}

static string? ReadDeviceId(HttpListenerRequest request)
{
    try
    {
        using var json = JsonDocument.Parse(request.InputStream);
        return json.RootElement.GetProperty("device_id").GetString();
    }
    catch (Exception error) when (error is JsonException or KeyNotFoundException or InvalidOperationException)
    {
        return null;
    }
}

static bool IsDeviceId(string? value) => value is { Length: 64 } && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
