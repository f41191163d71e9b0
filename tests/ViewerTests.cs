/*
 * Unit tests for the viewer's rules and file helpers, plus one run of the self-test switch through
 * Program.Main. The assembly attribute turns off parallel test runs for the whole test project, so
 * tests that set the static Files.FolderResolver or open forms never overlap. Each test builds its
 * inputs inline and checks exact outputs.
 */
using LorriTor;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

public class ViewerSelfTestTests
{
    [Fact]
    public void SelfTestSwitchPassesAndWritesItsResult()
    {
        var folder = Path.Combine(Path.GetTempPath(), "viewer-self-test-" + Guid.NewGuid().ToString("N"));
        // Main takes the switch and a folder, returns 0, and writes test-result.txt beginning with
        // PASS into that folder.
        Assert.Equal(0, LorriTor.Program.Main(["--self-test", folder]));
        Assert.StartsWith("PASS", File.ReadAllText(Path.Combine(folder, "test-result.txt")));
    }
}

public class ViewerRulesTests
{
    [Fact]
    public void SettingsValidateBringsEveryValueIntoItsBounds()
    {
        var settings = new Settings { RadiusMeters = 10, BudgetMilliseconds = double.PositiveInfinity, MaxAsteroids = -1, ScanLod = 7, FleetGap = 5000, PrinterFeed = double.NaN, InventoryCategoryMask = 255, FleetMembers = [0, 4, 4, 9], EspFilter = "  Gold " };
        // Each value is pulled to its limit: radius 10 up to 100, infinite budget to 2, −1
        // asteroids to 0, LOD 7 to 2, gap 5000 to 2000, NaN feed to 0.2 and mask 255 to 127. Fleet
        // ids lose 0 and the duplicate 4, and the filter is trimmed.
        settings.Validate();
        Assert.Equal(100, settings.RadiusMeters);
        Assert.Equal(2, settings.BudgetMilliseconds);
        Assert.Equal(0, settings.MaxAsteroids);
        Assert.Equal(2, settings.ScanLod);
        Assert.Equal(2000, settings.FleetGap);
        Assert.Equal(.2, settings.PrinterFeed);
        Assert.Equal(127, settings.InventoryCategoryMask);
        Assert.Equal([4L, 9L], settings.FleetMembers);
        Assert.Equal("Gold", settings.EspFilter);
    }

    [Fact]
    public void OreFilterTakesTrimmedCommaSeparatedTermsAndNeverMatchesStone()
    {
        var gold = new OreInfo { Ore = "Gold", Asteroid = "A1" };
        // An empty filter matches any ore but stone. A term list matches when any trimmed term
        // fits, and an empty term between commas does not match everything.
        Assert.True(OreRules.Matches(gold, ""));
        Assert.True(OreRules.Matches(gold, " железо ,  золото "));
        Assert.False(OreRules.Matches(gold, "железо, , уран"));
        // Stone is rejected even padded with spaces and in lowercase, so the name is trimmed and
        // compared ignoring case.
        Assert.False(OreRules.Matches(new OreInfo { Ore = " stone " }, ""));
    }

    [Fact]
    public void GpsExportKeepsOneLinePerAsteroidAndOreAndCleansLabels()
    {
        var snapshot = new Snapshot();
        snapshot.Ores.Add(new OreInfo { AsteroidId = 2, Ore = "Ice:x", X = 1.5, Y = 2, Z = -3, Complete = true });
        snapshot.Ores.Add(new OreInfo { AsteroidId = 1, Ore = "Iron", X = 1, Complete = false });
        snapshot.Ores.Add(new OreInfo { AsteroidId = 1, Ore = "Iron", X = 9 });
        snapshot.Ores.Add(new OreInfo { AsteroidId = 1, Ore = "Gold", X = double.NaN });
        snapshot.Ores.Add(new OreInfo { AsteroidId = 1, Ore = "Stone" });
        // The two Iron entries on asteroid 1 become one line using the first, X = 1 with its
        // partial mark. NaN gold and stone are dropped, and ':' in Ice:x becomes '_'. Lines are
        // ordered by asteroid id and use two decimals with '\n'.
        Assert.Equal("GPS:LorriTor 1 Iron [LOD0] [partial]:1.00:0.00:0.00:\nGPS:LorriTor 2 Ice_x [LOD0]:1.50:2.00:-3.00:\n", GpsExport.Build(snapshot));
    }

    [Fact]
    public void FilesWriteReplacesAnExistingFileWithoutLeavingTemporaries()
    {
        var folder = Path.Combine(Path.GetTempPath(), "files-" + Guid.NewGuid().ToString("N"));
        var path = Path.Combine(folder, "settings.xml");
        Files.Write(path, new Settings { RadiusMeters = 1234, EspFilter = "a long filter that makes the first file bigger" });
        // The second file is shorter, so a leftover tail would break the read; afterwards the
        // folder must hold only the target file.
        Files.Write(path, new Settings { RadiusMeters = 777 });
        var read = Files.Read<Settings>(path);
        Assert.Equal(777, read.RadiusMeters);
        Assert.Equal("", read.EspFilter);
        Assert.Equal([path], Directory.GetFiles(folder));
    }

    [Fact]
    public void CoordinatesParseBareNumbersAndGpsLinesInAnyCulture()
    {
        // A comma decimal, semicolons, newlines and an exponent all parse in the same input.
        Assert.True(NavigationRules.TryCoordinates(" 1,5; -2 \n 3e2 ", out var x, out var y, out var z));
        Assert.Equal((1.5, -2, 300), (x, y, z));
        Assert.True(NavigationRules.TryCoordinates("gps:Base:10.25:20:-30:#FF75C9F1:", out x, out y, out z));
        Assert.Equal((10.25, 20, -30), (x, y, z));
        // Fewer than three numbers or a NaN fails. A GPS line needs all three coordinates and the
        // GPS prefix, which is matched ignoring case since "gps:" passes.
        Assert.False(NavigationRules.TryCoordinates("1 2", out _, out _, out _));
        Assert.False(NavigationRules.TryCoordinates("1 2 NaN", out _, out _, out _));
        Assert.False(NavigationRules.TryGps("GPS:Base:1:2", out _, out _, out _));
        Assert.False(NavigationRules.TryGps("XPS:Base:1:2:3:", out _, out _, out _));
    }
}
