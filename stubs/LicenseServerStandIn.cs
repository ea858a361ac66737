// Stand-in for the licence provider's API, which cannot be reached here. A plain HttpListener on
// a free port of 127.0.0.1 reads the form of each activate, validate and deactivate call and answers
// as the provider does for an unknown key: it always refuses and never grants a licence.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace OneDriveSyncFixer.Stubs;

public sealed class LicenseServerStandIn : IDisposable
{
    private readonly HttpListener _listener = new();

    public LicenseServerStandIn()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseAddress = $"http://127.0.0.1:{port}/v1/licenses/";
        _listener.Prefixes.Add(BaseAddress);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    /// <summary>The address to hand to LicenseService in place of the provider's.</summary>
    public string BaseAddress { get; }

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            string body;
            using (var reader = new StreamReader(context.Request.InputStream)) body = await reader.ReadToEndAsync();
            var form = body.Split('&', StringSplitOptions.RemoveEmptyEntries).Select(pair => pair.Split('=', 2))
                .ToDictionary(pair => WebUtility.UrlDecode(pair[0]), pair => pair.Length > 1 ? WebUtility.UrlDecode(pair[1]) : "");
            string action = context.Request.Url!.Segments[^1];
            string outcome = action switch { "activate" => "activated", "validate" => "valid", "deactivate" => "deactivated", _ => "" };
            string field = action == "activate" ? "instance_name" : "instance_id";
            (int status, string error) = outcome.Length == 0 ? (404, "Not found.")
                : !form.TryGetValue("license_key", out string? key) || key.Length == 0 ? (400, "The license key field is required.")
                : !form.TryGetValue(field, out string? value) || value.Length == 0 ? (400, $"The {field.Replace('_', ' ')} field is required.")
                : (404, "license_key not found.");
            string json = outcome.Length == 0 ? $"{{\"error\":\"{error}\"}}"
                : $"{{\"{outcome}\":false,\"error\":\"{error}\",\"license_key\":null,\"instance\":null,\"meta\":null}}";
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
