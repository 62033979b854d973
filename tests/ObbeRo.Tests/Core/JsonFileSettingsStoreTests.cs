/*
 * Checks that JsonFileSettingsStore writes its values to its file, so a second store on the same
 * path reads them back. It also checks that a file that is not valid JSON reads as defaults, and
 * that on the next write its old text is kept in a ".bad" file beside it.
 */
using ObbeRo.Core.Settings;
using Xunit;

namespace ObbeRo.Tests.Core;

public sealed class JsonFileSettingsStoreTests
{
    [Fact]
    public void ValuesSurviveANewStoreOnTheSameFile()
    {
        var path = TestFiles.NewPath("settings.json");
        var store = new JsonFileSettingsStore(path);
        store.SetString("URI", "https://apps.till.example/");
        store.SetInt("NetworkChunkSize", 512);
        store.SetString("Width", "wide");

        var reopened = new JsonFileSettingsStore(path);
        Assert.Equal("https://apps.till.example/", reopened.GetString("URI", ""));
        Assert.Equal(512, reopened.GetInt("NetworkChunkSize", 0));
        // "Width" was stored as the string "wide", so reading it as an int gives the default 7
        // instead of an error.
        Assert.Equal(7, reopened.GetInt("Width", 7));
        Assert.Equal("none", reopened.GetString("Missing", "none"));
    }

    [Fact]
    public void AnUnreadableFileReadsAsDefaultsAndIsKeptAsideOnTheNextWrite()
    {
        var path = TestFiles.NewPath("settings.json");
        // NewPath does not create the folder, so it is made here before the broken file is
        // written.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "{ not json");
        var store = new JsonFileSettingsStore(path);

        Assert.Equal("fallback", store.GetString("URI", "fallback"));
        store.SetString("URI", "https://apps.till.example/");

        Assert.Equal("https://apps.till.example/", store.GetString("URI", ""));
        // The broken text is still there after the write, moved to path + ".bad".
        Assert.Equal("{ not json", File.ReadAllText(path + ".bad"));
    }
}
