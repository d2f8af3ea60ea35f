using Launcher;

namespace Launcher.Tests;

public sealed class HudPatcherTests
{
    [Fact]
    public void SizesOutsideTheSupportedRangeAreRefused()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => HudPatcher.BuildPatches(1023, 1080));
        Assert.Throws<ArgumentOutOfRangeException>(() => HudPatcher.BuildPatches(7681, 1080));
        Assert.Throws<ArgumentOutOfRangeException>(() => HudPatcher.BuildPatches(1920, 719));
        Assert.Throws<ArgumentOutOfRangeException>(() => HudPatcher.BuildPatches(1920, 4321));
        Assert.Equal(6, HudPatcher.BuildPatches(1024, 720).Length);
        Assert.Equal(6, HudPatcher.BuildPatches(7680, 4320).Length);
    }

    [Fact]
    public void At1920x1080ThePatchesCarryTheCentredOffsets()
    {
        var patches = HudPatcher.BuildPatches(1920, 1080);

        // Help at (558, 975), text at (583, 954): the values the comments give.
        var help = patches[0].Replacement;
        Assert.Equal(HudPatcher.EncodeOpcode(0x68, 975), help[6..11]);
        Assert.Equal(HudPatcher.EncodeOpcode(0x68, 558), help[11..16]);
        Assert.Equal(patches[0].Expected[20..], help[20..]);
        Assert.Equal(help[..20], patches[5].Replacement[..20]);
        Assert.Equal(HudPatcher.EncodeOpcode(0xBE, 954), patches[1].Replacement[..5]);
        Assert.Equal(HudPatcher.EncodeOpcode(0x68, 583), patches[2].Replacement);
        Assert.Equal(HudPatcher.EncodeOpcode(0x68, 582), patches[3].Replacement);
        Assert.Equal(HudPatcher.EncodeOpcode(0x68, 583), patches[4].Replacement);
        Assert.All(patches, patch => Assert.Equal(patch.Expected.Length, patch.Replacement.Length));
    }

    private static byte[] ImageWith(HudPatcher.Patch[] patches)
    {
        var image = new byte[0x000AA800];
        foreach (var patch in patches) patch.Expected.CopyTo(image, patch.Rva);
        return image;
    }

    [Fact]
    public void OneMismatchedRunLeavesTheTargetUnwritten()
    {
        var patches = HudPatcher.BuildPatches(1920, 1080);
        var image = ImageWith(patches);
        image[patches[4].Rva + 1] ^= 0xFF;
        var writes = 0;

        Assert.Throws<InvalidOperationException>(() =>
            HudPatcher.ApplyPatches(patches, (rva, length) => image.AsSpan(rva, length).ToArray(), (_, _) => writes++));

        Assert.Equal(0, writes);
    }

    [Fact]
    public void MatchingRunsAreAllWrittenAndVerified()
    {
        var patches = HudPatcher.BuildPatches(1920, 1080);
        var image = ImageWith(patches);

        HudPatcher.ApplyPatches(patches, (rva, length) => image.AsSpan(rva, length).ToArray(), (rva, bytes) => bytes.CopyTo(image, rva));

        Assert.All(patches, patch => Assert.Equal(patch.Replacement, image.AsSpan(patch.Rva, patch.Replacement.Length).ToArray()));
        Assert.Throws<InvalidOperationException>(() =>
            HudPatcher.ApplyPatches(patches, (rva, length) => image.AsSpan(rva, length).ToArray(), (_, _) => { }));
    }
}
