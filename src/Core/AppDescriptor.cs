namespace FiniteSuite.Core;

/// <summary>
/// A suite application: the name it shows and the base URL of its cloud API.
/// </summary>
public sealed record AppDescriptor(string Name, string BaseUrl);

/// <summary>
/// The suite's known applications.
/// </summary>
public static class SuiteApps
{
    /// <summary>
    /// QualaVel's cloud; QUALAVEL_API_URL points it elsewhere, such as at the local stand-in.
    /// </summary>
    public static AppDescriptor Erp { get; } = new("QualaVel",
        Environment.GetEnvironmentVariable("QUALAVEL_API_URL") is { Length: > 0 } url ? url : "http://localhost:5080");
}
