// STAND-IN: a licence server for tests, in place of the Lemon Squeezy License API. It listens on
// 127.0.0.1 on the port the test picks, answers activate, validate and deactivate in the API's
// shape, and always refuses: no key activates and no key validates. Not part of the shipped program.
using System.Net;
using System.Text;
using System.Text.Json;

namespace Fenestrae.Stubs;

public sealed class StubLicenseServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Task _loop;

    public Uri Address { get; }
    /// <summary>Each call received: its path and its form fields.</summary>
    public List<(string Path, Dictionary<string, string> Form)> Requests { get; } = [];

    public StubLicenseServer(int port)
    {
        Address = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(Address.ToString());
        _listener.Start();
        _loop = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; } // stopped
            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            var form = ParseForm(await reader.ReadToEndAsync());
            var path = context.Request.Url!.AbsolutePath;
            lock (Requests) Requests.Add((path, form));
            var (status, body) = Answer(context.Request.HttpMethod, path, form);
            var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    private static (int Status, Dictionary<string, object?> Body) Answer(string method, string path, Dictionary<string, string> form)
    {
        var flag = path switch
        {
            "/v1/licenses/activate" => "activated",
            "/v1/licenses/validate" => "valid",
            "/v1/licenses/deactivate" => "deactivated",
            _ => null,
        };
        if (flag is null || method != "POST")
            return (404, new() { ["error"] = "Not found." });

        var error = string.IsNullOrEmpty(form.GetValueOrDefault("license_key"))
            ? "The license key field is required."
            : "license_key not found.";
        return (400, new() { [flag] = false, ["error"] = error, ["license_key"] = null, ["instance"] = null, ["meta"] = null });
    }

    private static Dictionary<string, string> ParseForm(string body) =>
        body.Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(pair => pair.Split('=', 2))
            .ToDictionary(
                kv => WebUtility.UrlDecode(kv[0]),
                kv => kv.Length > 1 ? WebUtility.UrlDecode(kv[1]) : "");

    public void Dispose()
    {
        _listener.Stop();
        _listener.Close();
        try { _loop.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
    }
}
