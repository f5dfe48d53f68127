/*
 * Checks SpawnCatalog's parts on their own: the scan of pallet JSON files written into a temporary
 * folder, the word filter over entries, and the categorizer. The scan test also shows how one
 * broken file or a missing folder is reported through the warning callback.
 */
using Xunit;

namespace SpawnLab.Tests;

public sealed class CatalogTests
{
    [Fact]
    public void PalletScanKeepsSpawnableCratesAndPrefersDownloaded()
    {
        var folder = Directory.CreateTempSubdirectory("spawnlab").FullName;
        try
        {
            var mods = Path.Combine(folder, "Mods");
            var game = Path.Combine(folder, "aa");
            // The mod pallet holds a copy of a barcode that the base pallet also has in other
            // letter case, a level crate, a crate with a blank barcode and one without a title.
            ModHost.WritePallet(Path.Combine(mods, "Pack.pallet.json"), "Mod Pack", ModHost.Crate("Shared.Crate", "Mod Copy"),
                ModHost.Crate("Pack.Level", "Level", "crate-level#0"), ModHost.Crate(" ", "Blank"), ModHost.Crate("Pack.Untitled"));
            ModHost.WritePallet(Path.Combine(game, "Core.pallet.json"), null, ModHost.Crate("SHARED.CRATE", "Base Copy"), ModHost.Crate("Core.Ball", "Ball"));
            File.WriteAllText(Path.Combine(game, "Broken.pallet.json"), "{ not json");
            var warnings = new List<string>();

            // The missing folder raises no warning, since only one warning, for the broken file,
            // is expected.
            var entries = SpawnCatalog.Load(new[] { mods, Path.Combine(folder, "Missing") }, new[] { game }, warnings.Add);

            // The mod copy of SHARED.CRATE wins over the base copy, the level and blank-barcode
            // crates are dropped, the untitled crate takes its barcode as title, and the untitled
            // base pallet is named Core, which only its file name carries.
            Assert.Equal(new[] { ("Mod Copy", "Mod Pack", true), ("Pack.Untitled", "Mod Pack", true), ("Ball", "Core", false) },
                entries.Select(entry => (entry.Title, entry.SourceName, entry.IsDownloaded)));
            Assert.Contains("Broken.pallet.json", Assert.Single(warnings));
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void FilterNeedsEveryWordInSomeField()
    {
        var entries = new List<SpawnEntry>
        {
            new("Red Car", "Pack.RedCar", "Pack", true, SpawnCategory.Vehicles),
            new("Red Apple", "Pack.RedApple", "Pack", true, SpawnCategory.Misc),
            new("Blue Car", "Pack.BlueCar", "Pack", true, SpawnCategory.Vehicles),
        };

        // Extra spaces are ignored and "vehicles" matches the category, so only Red Car holds both
        // words; a query of only spaces keeps all three entries.
        Assert.Equal(new[] { "Red Car" }, SpawnCatalog.Filter(entries, " red  vehicles ").Select(entry => entry.Title));
        Assert.Equal(3, SpawnCatalog.Filter(entries, "  ").Count);
    }

    [Fact]
    public void CategorizeTakesTheFirstListThatMatches()
    {
        // "Spawn Gun" lands in Gadgets and a "coin" tag wins over "Gun" in the barcode, so those
        // lists are checked before the guns list; no match gives Misc.
        Assert.Equal(SpawnCategory.Guns, SpawnCatalog.Categorize("Gun Tool", "Pack.Thing", new List<string>()));
        Assert.Equal(SpawnCategory.Gadgets, SpawnCatalog.Categorize("Spawn Gun", "Pack.SpawnGun", new List<string>()));
        Assert.Equal(SpawnCategory.Money, SpawnCatalog.Categorize("Thing", "Pack.Gun", new List<string> { "coin" }));
        Assert.Equal(SpawnCategory.Misc, SpawnCatalog.Categorize("Thing", "Pack.Thing", new List<string>()));
    }
}
