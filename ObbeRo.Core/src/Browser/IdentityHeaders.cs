using System.Collections.Specialized;
using ObbeRo.Core.Identity;

namespace ObbeRo.Core.Browser;

/// <summary>
/// The app's version and this machine's ids, added to every request for one of our own pages
/// (<see cref="MasterUri.ReceivesIdentity"/>) and to no other.
/// </summary>
public sealed class IdentityHeaders(string version, IMachineIdentity identity)
{
    public const string VersionHeader = "X-App-Version";
    public const string InstallationIdHeader = "X-Installation-Id";
    public const string MachineIdHeader = "X-Machine-Id";

    public void Apply(string? url, NameValueCollection headers)
    {
        if (!MasterUri.ReceivesIdentity(url)) return;
        headers[VersionHeader] = version;
        // An id that cannot be read is left out rather than sent empty.
        if (identity.InstallationId is { } installationId) headers[InstallationIdHeader] = installationId;
        if (identity.MachineId is { } machineId) headers[MachineIdHeader] = machineId;
    }
}
