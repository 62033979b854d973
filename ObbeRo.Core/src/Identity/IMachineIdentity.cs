namespace ObbeRo.Core.Identity;

/// <summary>The two ids that tell this installation and this machine apart.</summary>
public interface IMachineIdentity
{
    /// <summary>Minted once per installation; null when none is stored or it cannot be read.</summary>
    string? InstallationId { get; }

    /// <summary>The hardware's or the operating system's own id; null when it cannot be read.</summary>
    string? MachineId { get; }

    /// <summary>Mints and stores an installation id unless a readable one is already stored.</summary>
    void CreateInstallationIdIfMissing();
}
