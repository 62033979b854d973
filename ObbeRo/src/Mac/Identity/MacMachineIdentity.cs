using System;
using System.Text;
using System.Text.RegularExpressions;
using ObbeRo.Core.Identity;

namespace ObbeRo.Mac.Identity;

/// <summary>
/// The two identifiers that describe an installation.
///
/// The installation id lives in the keychain, and the keychain survives an
/// uninstall. The machine id is the hardware's own UUID.
/// </summary>
internal sealed class MacMachineIdentity : IMachineIdentity
{
    private const string Security = "/usr/bin/security";
    private const string Ioreg = "/usr/sbin/ioreg";
    private const string Service = "GARNOTIA Box";
    private const string Account = "installation-id";

    // `security` reports a missing item as exit 44. Any other failure says
    // nothing about whether there was one.
    private const int ItemNotFound = 44;

    /// <summary>
    /// The 36-character class admits hex digits and dashes in any order, so the Guid.TryParse below
    /// is what rejects a value of the right length and wrong shape.
    /// </summary>
    private static readonly Regex PlatformUuid =
        new Regex("\"IOPlatformUUID\"\\s*=\\s*\"([0-9A-Fa-f-]{36})\"");

    /// <summary>
    /// null when there is nothing of ours in the keychain, or when what is
    /// there cannot be read or is not well formed.
    /// </summary>
    public string? InstallationId
    {
        get
        {
            try
            {
                ProcessRunner.Result item = ProcessRunner.Run(
                    Security,
                    new[] { "find-generic-password", "-s", Service, "-a", Account, "-w" },
                    null,
                    15000);
                // Trim drops the newline that security prints after the password.
                string id = item.Output.Trim();
                // A successful read with a malformed value gives null, the same as no item at all.
                return item.Succeeded && InstallationIdFormat.IsWellFormed(id) ? id : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// IOPlatformUUID is the mac's own hardware UUID, readable without admin.
    /// </summary>
    public string? MachineId
    {
        get
        {
            try
            {
                ProcessRunner.Result io = ProcessRunner.Run(
                    Ioreg, new[] { "-rd1", "-c", "IOPlatformExpertDevice" }, null, 15000);
                Match uuid = PlatformUuid.Match(io.Output);
                return uuid.Success && Guid.TryParse(uuid.Groups[1].Value, out _)
                    ? uuid.Groups[1].Value
                    : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    public void CreateInstallationIdIfMissing()
    {
        // Reads the item again instead of using InstallationId, because the exit code is needed to
        // tell a missing item from a failed read.
        ProcessRunner.Result existing = ProcessRunner.Run(
            Security, new[] { "find-generic-password", "-s", Service, "-a", Account, "-w" }, null, 15000);

        if (existing.Succeeded)
        {
            // An existing item that is not well formed is never overwritten; startup stops instead
            // of minting a second id.
            if (!InstallationIdFormat.IsWellFormed(existing.Output.Trim()))
                throw new InvalidOperationException("The stored installation ID cannot be read.");
            return;
        }

        // Only exit 44 may lead to creating an id; any other failure throws, so a locked or
        // unreadable keychain never gains a second item.
        if (existing.ExitCode != ItemNotFound)
            throw new InvalidOperationException(
                "The Keychain could not be read: " + existing.Error.Trim());

        // security -i reads commands from stdin, so the id is not carried
        // in the process arguments where anything on the machine could list it.
        string command =
            $"add-generic-password -s \"{Service}\" -a \"{Account}\" -l \"GARNOTIA installation\" -w {InstallationIdFormat.Create()}\n";

        // The command goes through stdin as ASCII, which holds for the service, account and label
        // constants here.
        ProcessRunner.Result added = ProcessRunner.Run(Security, new[] { "-i" }, Encoding.ASCII.GetBytes(command), 15000);
        if (!added.Succeeded)
            throw new InvalidOperationException(
                "The installation ID could not be stored: " + added.Error.Trim());
    }
}

/// <summary>
/// The identifiers of another identity, read once at start-up. It creates
/// nothing itself.
/// </summary>
internal sealed class StartupIdentity : IMachineIdentity
{
    /// <summary>
    /// Both properties are read once here; later keychain changes are not seen by this instance.
    /// </summary>
    public StartupIdentity(IMachineIdentity machine)
    {
        InstallationId = machine.InstallationId;
        MachineId = machine.MachineId;
    }

    public string? InstallationId { get; }

    public string? MachineId { get; }

    /// <summary>
    /// Callers that hold only this wrapper cannot create an id; the creation has to happen on the
    /// wrapped identity before it is constructed.
    /// </summary>
    public void CreateInstallationIdIfMissing() =>
        throw new NotSupportedException("Created by MacMachineIdentity at start-up.");
}
