using System.Text.Json;

namespace FiniteSuite.Core;

/// <summary>
/// The newest desktop version the cloud offers, and whether it is newer than this one.
/// </summary>
public sealed record UpdateInfo(bool Available, string Version, string Url);

/// <summary>
/// Asks the app's cloud for the latest desktop release (GET /api/desktop/latest).
/// </summary>
public sealed class UpdateService(AppDescriptor app, string currentVersion)
{
    private readonly ApiClient _api = new(app);

    /// <summary>
    /// Never throws: callers don't await it, so any failure, or an unreadable answer, gives null.
    /// </summary>
    public async Task<UpdateInfo?> CheckAsync()
    {
        try
        {
            var latest = await _api.GetJsonAsync("/api/desktop/latest");
            var version = latest.GetProperty("version").GetString()!;
            var url = latest.TryGetProperty("url", out var u) ? u.GetString() ?? "" : "";
            return new(Version.Parse(version) > Version.Parse(currentVersion), version, url);
        }
        catch { return null; }
    }
}
