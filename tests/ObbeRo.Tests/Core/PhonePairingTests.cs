/*
 * Checks that the pairing key is kept in settings, so a second PhonePairing on the same store has
 * the same key. Only a Bearer header with exactly that key pairs, and the scheme name is matched
 * without regard to case. The test also lists which addresses count as local.
 */
using System.Net;
using ObbeRo.Core.PrintServer;
using ObbeRo.Core.Settings;
using Xunit;

namespace ObbeRo.Tests.Core;

public sealed class PhonePairingTests
{
    [Fact]
    public void TheKeyIsKeptAndOnlyTheCurrentOnePairs()
    {
        var store = new JsonFileSettingsStore(TestFiles.NewPath("settings.json"));
        // The first instance makes the key and must store it; the second one is built afterwards
        // and has to read the same value.
        var key = new PhonePairing(store).CurrentKey;
        var pairing = new PhonePairing(store);

        Assert.Equal(key, pairing.CurrentKey);
        Assert.True(pairing.IsPaired("Bearer " + key));
        Assert.True(pairing.IsPaired("bearer " + key));
        Assert.False(pairing.IsPaired("Basic " + key));
        Assert.False(pairing.IsPaired(null));
        // One extra character after the key is enough to refuse it, so a key that only starts the
        // same way does not pair.
        Assert.False(pairing.IsPaired("Bearer " + key + "x"));
        Assert.Contains("port=9992&key=" + key, pairing.PairingUri("192.168.1.20"));
    }

    [Theory]
    [InlineData("127.0.0.1", true)]
    [InlineData("10.20.30.40", true)]
    [InlineData("172.16.0.1", true)]
    [InlineData("172.32.0.1", false)]
    [InlineData("192.168.1.7", true)]
    [InlineData("169.254.3.4", true)]
    [InlineData("203.0.113.9", false)]
    [InlineData("::ffff:192.168.1.7", true)]
    [InlineData("fd12::1", true)]
    [InlineData("2001:db8::1", false)]
    public void OnlyTheShopsOwnNetworkIsLocal(string address, bool local) =>
        Assert.Equal(local, PhonePairing.IsLocalNetworkAddress(IPAddress.Parse(address)));
}
