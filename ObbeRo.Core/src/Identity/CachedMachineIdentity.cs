namespace ObbeRo.Core.Identity;

/// <summary>
/// An identity whose ids are read once, when first asked for, rather than on every request. An id that
/// could not be read is asked for again next time.
/// </summary>
public sealed class CachedMachineIdentity(Func<IMachineIdentity> create) : IMachineIdentity
{
    readonly Lazy<IMachineIdentity> identity = new(create);
    string? installationId;
    string? machineId;

    public string? InstallationId => installationId ??= identity.Value.InstallationId;

    public string? MachineId => machineId ??= identity.Value.MachineId;

    public void CreateInstallationIdIfMissing() => identity.Value.CreateInstallationIdIfMissing();
}
