namespace ObbeRo.Core.Browser;

/// <summary>
/// Which addresses are the GARNOTIA system: https on till.example, on service.example (where the Mac
/// app's default address is) or on one of their subdomains, or any address on this machine (http or
/// https), so a local build can be tested. Only these may be set as the home address, and only pages
/// from them receive the machine's identity and the bridge.
/// </summary>
public static class MasterUri
{
    static readonly string[] Domains = ["till.example", "service.example"];

    /// <summary>Whether a page at this address is one of ours.</summary>
    public static bool ReceivesIdentity(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && IsAllowed(uri);

    /// <summary>Whether the address is a site's root, with no path, query or fragment.</summary>
    public static bool IsSiteRoot(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri)
        && uri.AbsolutePath == "/" && uri.Query.Length == 0 && uri.Fragment.Length == 0;

    /// <summary>
    /// Turns what was typed into the address to store: trimmed, https when no scheme is given, and in
    /// the URI's own canonical form. False, with null, when the address is not allowed.
    /// </summary>
    public static bool TryNormalize(string? text, out string? normalized)
    {
        normalized = null;
        var typed = (text ?? string.Empty).Trim();
        if (typed.Length == 0) return false;
        if (!typed.Contains("://", StringComparison.Ordinal)) typed = "https://" + typed;
        if (!Uri.TryCreate(typed, UriKind.Absolute, out var uri) || !IsAllowed(uri)) return false;
        normalized = uri.AbsoluteUri;
        return true;
    }

    static bool IsAllowed(Uri uri)
    {
        if (uri.IsLoopback) return uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps;
        var host = uri.IdnHost.TrimEnd('.');
        return uri.Scheme == Uri.UriSchemeHttps
               && uri.UserInfo.Length == 0
               && Domains.Any(domain => host.Equals(domain, StringComparison.OrdinalIgnoreCase) || host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase));
    }
}
