using ObbeRo.Core.Printing;
using Xunit;

namespace ObbeRo.Tests.Core;

public sealed class EscPosTests
{
    [Fact]
    public void APictureIsSentAsGsV0BandsWithDarkTonesAsDots()
    {
        // 10 x 3 pixels: the first row black, the second a light grey, the third black at x = 0 and x = 9.
        var tones = new int[30];
        Array.Fill(tones, 255);
        for (var x = 0; x < 10; x++) tones[x] = EscPos.Tone(0, 0, 0, 255);
        for (var x = 10; x < 20; x++) tones[x] = EscPos.Tone(200, 200, 200, 255);
        tones[20] = tones[29] = EscPos.Tone(0, 0, 0, 255);

        var raster = EscPos.EncodeRaster(tones, 10, 3, 128, 2);

        byte[] expected =
        [
            0x1D, 0x76, 0x30, 0x00, 2, 0, 2, 0, 0xFF, 0xC0, 0x00, 0x00,
            0x1D, 0x76, 0x30, 0x00, 2, 0, 1, 0, 0x80, 0x40,
        ];
        Assert.Equal(expected, raster);
        Assert.Equal(255, EscPos.Tone(0, 0, 0, 0));
    }
}
