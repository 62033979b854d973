using System.Collections.Specialized;
using ObbeRo.Core.Browser;
using ObbeRo.Core.Identity;
using Xunit;

namespace ObbeRo.Tests.Core;

public sealed class BrowserTests
{
    [Theory]
    [InlineData("https://till.example/", true)]
    [InlineData("https://apps.till.example/pos?x=1", true)]
    [InlineData("https://APPS.Till.Example", true)]
    [InlineData("http://apps.till.example/", false)]
    [InlineData("https://eviltill.example/", false)]
    [InlineData("https://till.example.evil.test/", false)]
    [InlineData("https://till.example@evil.test/", false)]
    [InlineData("http://localhost:3000/", true)]
    [InlineData("http://127.0.0.1:5173/pos", true)]
    [InlineData("https://apps.service.example/", false)]
    [InlineData("file:///etc/passwd", false)]
    [InlineData("not an address", false)]
    [InlineData(null, false)]
    public void OnlyOurOwnPagesReceiveIdentity(string? url, bool ours) => Assert.Equal(ours, MasterUri.ReceivesIdentity(url));

    [Theory]
    [InlineData(" apps.till.example ", "https://apps.till.example/")]
    [InlineData("HTTPS://Apps.Till.Example/pos", "https://apps.till.example/pos")]
    [InlineData("http://localhost:3000", "http://localhost:3000/")]
    [InlineData("http://apps.till.example", null)]
    [InlineData("https://apps.service.example", null)]
    [InlineData("   ", null)]
    public void TypedAddressesAreNormalisedOrRefused(string typed, string? stored)
    {
        Assert.Equal(stored is not null, MasterUri.TryNormalize(typed, out var normalised));
        Assert.Equal(stored, normalised);
    }

    [Theory]
    [InlineData("https://apps.till.example/", true)]
    [InlineData("https://apps.till.example", true)]
    [InlineData("https://apps.till.example/pos", false)]
    [InlineData("https://apps.till.example/?branch=2", false)]
    public void OnlyARootAddressTakesTheSectionShortcuts(string url, bool root) => Assert.Equal(root, MasterUri.IsSiteRoot(url));

    sealed class KnownIdentity : IMachineIdentity
    {
        public string? InstallationId => "3f2b8c1e-0000-4000-8000-000000000001";
        public string? MachineId => null;
        public void CreateInstallationIdIfMissing() { }
    }

    [Fact]
    public void OurPagesAreToldTheVersionAndIdsAndOthersNothing()
    {
        var headers = new IdentityHeaders("2.4.0", new CachedMachineIdentity(() => new KnownIdentity()));
        NameValueCollection ours = new(), theirs = new();

        headers.Apply("https://apps.till.example/pos", ours);
        headers.Apply("https://elsewhere.test/", theirs);

        Assert.Equal("2.4.0", ours[IdentityHeaders.VersionHeader]);
        Assert.Equal("3f2b8c1e-0000-4000-8000-000000000001", ours[IdentityHeaders.InstallationIdHeader]);
        Assert.Null(ours[IdentityHeaders.MachineIdHeader]);
        Assert.Empty(theirs);
    }
}
