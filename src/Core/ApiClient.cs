using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace FiniteSuite.Core;

/// <summary>
/// JSON client for an app's cloud API. One HttpClient with a cookie container, so the session
/// cookie that /api/login sets rides on every later call until ClearSession.
/// </summary>
public sealed class ApiClient
{
    private readonly CookieContainer _cookies = new();
    private readonly HttpClient _http;

    public ApiClient(AppDescriptor app) =>
        _http = new(new HttpClientHandler { CookieContainer = _cookies }) { BaseAddress = new Uri(app.BaseUrl) };

    public Task<JsonElement> GetJsonAsync(string path) => SendAsync(new(HttpMethod.Get, path));

    public Task<JsonElement> PostJsonAsync(string path, object body) =>
        SendAsync(new(HttpMethod.Post, path) { Content = JsonContent.Create(body) });

    public Task<JsonElement> PutJsonAsync(string path, object body) =>
        SendAsync(new(HttpMethod.Put, path) { Content = JsonContent.Create(body) });

    public Task DeleteAsync(string path) => SendAsync(new(HttpMethod.Delete, path));

    /// <summary>
    /// Drops every cookie, so later calls go without the session.
    /// </summary>
    public void ClearSession()
    {
        foreach (Cookie c in _cookies.GetAllCookies()) c.Expired = true;
    }

    /// <summary>
    /// Sends the request and parses the body; an empty body reads as {}, and a non-success
    /// status throws ApiException.
    /// </summary>
    private async Task<JsonElement> SendAsync(HttpRequestMessage request)
    {
        using var response = await _http.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode) throw ApiException.From(response.StatusCode, text);
        using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text);
        return doc.RootElement.Clone();
    }
}

/// <summary>
/// A non-success answer from the cloud API.
/// </summary>
public sealed class ApiException(HttpStatusCode status, string message) : Exception(message)
{
    /// <summary>
    /// True when the session is missing or not allowed (401 or 403).
    /// </summary>
    public bool IsAuth => status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden;

    /// <summary>
    /// The message is the body's "error" text, else the status.
    /// </summary>
    internal static ApiException From(HttpStatusCode status, string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String)
                return new(status, e.GetString()!);
        }
        catch (JsonException) { }
        return new(status, $"{(int)status} {status}");
    }
}
