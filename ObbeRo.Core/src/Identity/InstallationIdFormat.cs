namespace ObbeRo.Core.Identity;

/// <summary>
/// The shape of an installation id: a lower-case GUID ("D" format), plain ASCII with no spaces, so it
/// passes through a command line and the registry as-is.
/// </summary>
public static class InstallationIdFormat
{
    public static string Create() => Guid.NewGuid().ToString("D");

    public static bool IsWellFormed(string? id) =>
        id is { Length: 36 } && Guid.TryParseExact(id, "D", out var parsed) && parsed != Guid.Empty && id == id.ToLowerInvariant();
}
