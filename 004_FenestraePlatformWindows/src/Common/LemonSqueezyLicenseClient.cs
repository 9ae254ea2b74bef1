using System.Net.Http;
using System.Text.Json;
using Common.Core.Interfaces;
using Common.Core.Models;

namespace Common.Platform.Windows;

/// <summary>
/// The Lemon Squeezy License API: form-encoded POSTs to /v1/licenses/{activate,validate,deactivate}.
/// Answers with a 4xx status still carry JSON with an "error" field and are mapped like any other;
/// network failures and other statuses throw, for LicenseManager to catch.
/// </summary>
public sealed class LemonSqueezyLicenseClient : ILicenseApiClient
{
    private const string PublicAddress = "https://api.lemonsqueezy.com";

    private readonly HttpClient _http;

    /// <param name="http">A client with its BaseAddress set; null uses the public API address.</param>
    public LemonSqueezyLicenseClient(HttpClient? http)
    {
        // The 15 s timeout bounds every call. A timeout surfaces as TaskCanceledException, not
        // HttpRequestException.
        _http = http ?? new HttpClient { BaseAddress = new Uri(PublicAddress), Timeout = TimeSpan.FromSeconds(15) };
    }

    public async Task<LicenseActivationResult> ActivateAsync(string licenseKey, string instanceName)
    {
        // Paths carry no leading slash so they resolve beneath BaseAddress. A leading slash would
        // drop any path BaseAddress has.
        using var json = await PostAsync("v1/licenses/activate", new()
        {
            ["license_key"] = licenseKey,
            ["instance_name"] = instanceName,
        });
        var root = json.RootElement;
        // Missing objects come back as default elements, so an absent "instance" or "meta" yields
        // a null id and zero ids rather than an exception.
        return new LicenseActivationResult
        {
            Success = Bool(root, "activated"),
            Error = Text(root, "error"),
            InstanceId = Text(Child(root, "instance"), "id"),
            StoreId = Number(Child(root, "meta"), "store_id"),
            ProductId = Number(Child(root, "meta"), "product_id"),
        };
    }

    public async Task<LicenseValidationResult> ValidateAsync(string licenseKey, string instanceId)
    {
        using var json = await PostAsync("v1/licenses/validate", new()
        {
            ["license_key"] = licenseKey,
            ["instance_id"] = instanceId,
        });
        var root = json.RootElement;
        // Status falls back to "" when the answer has no license_key object.
        return new LicenseValidationResult
        {
            Valid = Bool(root, "valid"),
            Error = Text(root, "error"),
            Status = Text(Child(root, "license_key"), "status") ?? "",
            StoreId = Number(Child(root, "meta"), "store_id"),
            ProductId = Number(Child(root, "meta"), "product_id"),
        };
    }

    public async Task DeactivateAsync(string licenseKey, string instanceId)
    {
        using var json = await PostAsync("v1/licenses/deactivate", new()
        {
            ["license_key"] = licenseKey,
            ["instance_id"] = instanceId,
        });
        // An answer that parses but does not report deactivated: true is turned into an exception
        // carrying the server's error text.
        if (!Bool(json.RootElement, "deactivated"))
            throw new InvalidOperationException(Text(json.RootElement, "error") ?? "The license could not be deactivated.");
    }

    private async Task<JsonDocument> PostAsync(string path, Dictionary<string, string> form)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = new FormUrlEncodedContent(form) };
        request.Headers.Accept.ParseAdd("application/json");
        using var response = await _http.SendAsync(request);
        var code = (int)response.StatusCode;
        // 2xx and 4xx bodies are parsed (a 404 reaches JsonDocument.Parse). 1xx, 3xx and 5xx
        // throw. A 4xx body that is not JSON makes Parse throw JsonException.
        if (code is < 200 or >= 500 or (>= 300 and < 400))
            throw new HttpRequestException($"License server answered {code}.", null, response.StatusCode);
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// A non-object or missing property gives default(JsonElement), whose ValueKind is Undefined,
    /// so lookups can be chained.
    /// </summary>
    private static JsonElement Child(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) ? v : default;

    private static bool Bool(JsonElement e, string name) =>
        Child(e, name).ValueKind == JsonValueKind.True;

    /// <summary>
    /// Numbers come back as their raw text, so an id of 42 becomes "42".
    /// </summary>
    private static string? Text(JsonElement e, string name)
    {
        var v = Child(e, name);
        return v.ValueKind switch
        {
            JsonValueKind.String => v.GetString(),
            JsonValueKind.Number => v.GetRawText(),
            _ => null,
        };
    }

    /// <summary>
    /// Gives 0 when missing, not a number, fractional, or outside int range.
    /// </summary>
    private static int Number(JsonElement e, string name) =>
        Child(e, name) is { ValueKind: JsonValueKind.Number } v && v.TryGetInt32(out var n) ? n : 0;
}
