using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace ObbeRo.Core.PrintServer;

/// <summary>
/// The secret a phone must present before the app will print what it says, and the pairing
/// details a phone needs to reach this machine. Kept apart from the print server itself so
/// the check that guards printing is a small, testable object rather than something buried in
/// a handful of routes.
/// </summary>
public sealed class PhonePairing(Settings.ISettingsStore store)
{
    const string KeySetting = "PhonePairingKey";
    readonly object keyLock = new();

    /// <summary>The key a phone must present, creating one on first use.</summary>
    public string CurrentKey
    {
        get
        {
            lock (keyLock) // Without this, two callers could both create a key on the same first run.
            {
                var key = store.GetString(KeySetting, string.Empty);
                if (string.IsNullOrEmpty(key)) store.SetString(KeySetting, key = CreateKey());
                return key;
            }
        }
    }

    /// <summary>Issues a new key, retiring the old one, and returns it.</summary>
    public string ReplaceKey()
    {
        lock (keyLock)
        {
            var key = CreateKey();
            store.SetString(KeySetting, key);
            return key;
        }
    }

    static string CreateKey() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_'); // Base64 with no padding and a URL-safe alphabet: the key rides in a pairing link as-is.

    /// <summary>Whether an <c>Authorization</c> header carries the current key.</summary>
    public bool IsPaired(string? authorizationHeader)
    {
        if (string.IsNullOrEmpty(authorizationHeader) || !authorizationHeader.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return false; // Casing of the scheme varies between HTTP stacks; the byte comparison below does not tolerate accidental differences.
        var presented = Encoding.UTF8.GetBytes(authorizationHeader["Bearer ".Length..].Trim());
        var expected = Encoding.UTF8.GetBytes(CurrentKey);
        return CryptographicOperations.FixedTimeEquals(presented, expected); // Constant-time, so the key cannot be narrowed down by timing repeated requests.
    }

    /// <summary>Whether an address belongs to this shop's own local network.</summary>
    /// <remarks>Checked before authentication; local network traffic remains the security boundary.</remarks>
    public static bool IsLocalNetworkAddress(IPAddress? address)
    {
        if (address is null) return false;
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4(); // Kestrel can report IPv4 clients as IPv4-mapped IPv6 addresses when a dual-stack listener hands the connection over the IPv6 socket.
        if (IPAddress.IsLoopback(address)) return true;
        var b = address.GetAddressBytes();
        return address.AddressFamily switch
        {
            System.Net.Sockets.AddressFamily.InterNetwork =>
                b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254),
            System.Net.Sockets.AddressFamily.InterNetworkV6 => (b[0] & 0xFE) == 0xFC, // fc00::/7, a unique-local address
            _ => false,
        };
    }

    /// <summary>The addresses of this PC's network connections, most routable first.</summary>
    public static List<string> LocalAddresses()
    {
        var addresses = new List<(string Address, int PreferenceRank)>();
        foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces()
                                 .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up && adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback))
        {
            var properties = adapter.GetIPProperties();
            var hasInternetRoute = HasIPv4Gateway(properties);
            foreach (var address in properties.UnicastAddresses.Select(unicast => unicast.Address))
            {
                if (address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork || IPAddress.IsLoopback(address) || !IsLocalNetworkAddress(address)) continue;
                // A default route means this is the network the PC uses to reach the
                // internet, so the phone can almost always get there too. The other
                // addresses are still usable between two devices already connected to
                // the same access point.
                var rank = address.GetAddressBytes()[0] == 169 ? 2 : hasInternetRoute ? 0 : 1;
                addresses.Add((address.ToString(), rank));
            }
        }
        return addresses.OrderBy(entry => entry.PreferenceRank).Select(entry => entry.Address).ToList();
    }

    static bool HasIPv4Gateway(IPInterfaceProperties properties)
    {
        try { return properties.GatewayAddresses.Any(gateway => gateway.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !gateway.Address.Equals(IPAddress.Any)); }
        catch (PlatformNotSupportedException) { return false; } // Some runtimes do not expose gateway metadata; rank by ordinary address reachability only.
    }

    /// <summary>The URI a phone uses to pair with this PC.</summary>
    public string PairingUri(string host) => $"obbero://pair?host={host}&port={WebServer.PhonePort}&key={CurrentKey}";
}
