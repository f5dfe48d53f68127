using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using LabFusion.RPC;
using LabFusion.Scene;
using UnityEngine;
using Xunit;

namespace SpawnLab.Tests;

/// <summary>One test a job of shared/JOBS.md, driving SpawnLabMod as the host does.</summary>
public sealed class JobTests
{
    [Fact]
    public void LoaderFindsAndStartsTheMod()
    {
        using var host = new ModHost();
        Assert.IsType<SpawnLabMod>(host.Mod);
        Assert.Contains("SpawnLab 1.0.2:", host.Log);
    }

    [Fact]
    public void MenuShowsTheCountAndBoundsWarnings()
    {
        using var host = new ModHost();
        host.ModPallet("Mod Pack", ModHost.Crate("Mod.Pistol", "Pistol"), ModHost.Crate("Mod.Katana", "Katana"));
        host.BasePallet("Core", ModHost.Crate("Core.Ball", "Ball"));
        // Twelve unreadable files give ten per-file warnings plus the summary line, eleven in all,
        // with the two left over counted in the summary.
        for (var index = 0; index < 12; index++) File.WriteAllText(Path.Combine(host.Folder, "Mods", $"Broken{index:00}.pallet.json"), "{");

        host.Start();

        // The fifth element shows the item count once the scans end; ModHost.Start waits while it
        // reads "Loading spawnables...".
        Assert.Equal(new[] { "Search", "Search Items", "Clear Search", "Refresh List", "3 spawnable items", "All Categories", "Downloaded Mods", "Base Game" }, host.Names);
        Assert.Equal(11, host.Log.Split('\n').Count(line => line.StartsWith("[Warning] ")));
        Assert.Contains("Skipped 2 additional unreadable files/folders.", host.Log);
    }

    [Fact]
    public void LoadedCratesAddOnlyNewBarcodes()
    {
        using var host = new ModHost();
        host.ModPallet("Mod Pack", ModHost.Crate("Mod.Pistol", "Pistol"));
        var warehouse = new AssetWarehouse();
        var loaded = new Pallet { Title = "Loaded Pack", Barcode = new Barcode("Loaded") };
        warehouse.gamePallets.Add(new Barcode("Loaded"));
        warehouse.Crates.Add(new SpawnableCrate { Barcode = new Barcode("Loaded.Ball"), Title = "Ball", Pallet = loaded });
        // MOD.PISTOL matches Mod.Pistol ignoring case and is not added again, and the plain Crate
        // is skipped, so only Loaded.Ball is new: two items in all.
        warehouse.Crates.Add(new SpawnableCrate { Barcode = new Barcode("MOD.PISTOL"), Title = "Other Title", Pallet = loaded });
        warehouse.Crates.Add(new Crate { Barcode = new Barcode("Loaded.Level"), Title = "Level", Pallet = loaded });
        AssetWarehouse.Instance = warehouse;
        AssetWarehouse.ready = true;

        host.Start();
        Assert.Equal("2 spawnable items", host.Names[4]);
        host.Search("");
        Assert.Equal(new[] { "Ball", "Pistol" }, host.Names);
        Menu.OpenPage(host.SpawnLabPage);
        host.Select("Base Game");
        // The loaded pallet's barcode is in gamePallets, so it is listed under Base Game with its
        // one item.
        Assert.Equal(new[] { "Loaded Pack (1)" }, host.Names);
    }

    [Fact]
    public void SearchNeedsEveryWord()
    {
        using var host = new ModHost();
        host.ModPallet("Mod Pack", ModHost.Crate("Mod.RedCar", "Red Car"), ModHost.Crate("Mod.RedBall", "Red Ball"), ModHost.Crate("Mod.BlueCar", "Blue Car"));
        host.Start();

        host.Search("red car");
        // Titles read "Search: QUERY (COUNT) [PAGE/PAGES]", and an empty query gives "All Items"
        // instead.
        Assert.Equal("Search: red car (1) [1/1]", host.Title);
        Assert.Equal(new[] { "Red Car" }, host.Names);
        host.Search("");
        Assert.Equal("All Items (3) [1/1]", host.Title);
        host.Search("zzz");
        Assert.Equal(new[] { "No matching items" }, host.Names);
        Menu.OpenPage(host.SpawnLabPage);
        host.Select("Clear Search");
        // Clear Search empties the page's Search field.
        Assert.Equal("", host.SpawnLabPage.Elements.OfType<StringElement>().Single().Value);
    }

    [Fact]
    public void AllCategoriesListsFilledCategories()
    {
        using var host = new ModHost();
        host.ModPallet("Mod Pack", ModHost.Crate("Mod.Pistol", "Pistol"), ModHost.Crate("Mod.Rifle", "Rifle"), ModHost.Crate("Mod.Katana", "Katana"));
        host.Start();

        host.Select("All Categories");
        // Only categories with items appear, each with its count; an item's tooltip holds its
        // source name and barcode on two lines.
        Assert.Equal(new[] { "Guns (2)", "Melee (1)" }, host.Names);
        host.Select("Melee (1)");
        var entry = Assert.Single(Menu.CurrentPage.Elements);
        Assert.Equal(("Katana", "Mod Pack\nMod.Katana"), (entry.ElementName, entry.Tooltip));
    }

    [Fact]
    public void SourcesAreSplitByOrigin()
    {
        using var host = new ModHost();
        host.ModPallet("Mod Pack", ModHost.Crate("Mod.Pistol", "Pistol"), ModHost.Crate("Mod.Katana", "Katana"));
        host.BasePallet("Core", ModHost.Crate("Core.Ball", "Ball"));
        host.Start();

        host.Select("Downloaded Mods");
        Assert.Equal(new[] { "Mod Pack (2)" }, host.Names);
        Menu.OpenPage(host.SpawnLabPage);
        host.Select("Base Game");
        Assert.Equal(new[] { "Core (1)" }, host.Names);
        host.Select("Core (1)");
        Assert.Equal("Core [1/1]", host.Title);
        // A source page lists its categories with counts, and Ball falls under Props.
        Assert.Equal(new[] { "Props (1)" }, host.Names);
    }

    [Fact]
    public void LongListsArePaged()
    {
        using var host = new ModHost();
        host.ModPallet("Mod Pack", Enumerable.Range(1, 13).Select(index => ModHost.Crate($"Mod.Item{index:00}", $"Item {index:00}")).ToArray());
        host.Start();

        host.Search("");
        Assert.Equal("All Items (13) [1/3]", host.Title);
        // Thirteen items at six a page make three pages; the first ends with Next, and a middle
        // page ends with both Previous and Next.
        Assert.Equal(new[] { "Item 01", "Item 02", "Item 03", "Item 04", "Item 05", "Item 06", "Next Page >" }, host.Names);
        host.Select("Next Page >");
        Assert.Equal("All Items (13) [2/3]", host.Title);
        Assert.Equal(new[] { "Item 07", "< Previous Page", "Next Page >" }, new[] { host.Names[0], host.Names[^2], host.Names[^1] });
    }

    [Fact]
    public void SpawnPlacesTheItemAheadOfTheHead()
    {
        using var host = new ModHost();
        host.ModPallet("Mod Pack", ModHost.Crate("Mod.Pistol", "Pistol"));
        host.Start();
        host.Search("");

        host.Select("Pistol");
        // With no head, outside a level, selecting only warns and spawns nothing.
        Assert.Contains("[Warning] Load into a level before spawning an item.", host.Log);
        Assert.Empty(AssetSpawner.Spawned);

        Thread.Sleep(250);
        Player.Head = new Transform { position = new Vector3(0f, 1.6f, 0f), forward = new Vector3(0f, -1f, 1f) };
        host.Select("Pistol");
        var (barcode, position, _) = Assert.Single(AssetSpawner.Spawned);
        // The head stands at height 1.6 looking down at 45 degrees, yet the item lands 1.25 ahead
        // along z and 0.12 below head height, the same distance ahead that a level look gives in
        // the networked test.
        Assert.Equal(("Mod.Pistol", 0f, 1.48f, 1.25f), (barcode, position.x, MathF.Round(position.y, 4), MathF.Round(position.z, 4)));
    }

    [Fact]
    public void NetworkedLevelSendsARequestInstead()
    {
        using var host = new ModHost();
        host.ModPallet("Mod Pack", ModHost.Crate("Mod.Pistol", "Pistol"));
        host.Start();
        host.Search("");
        Player.Head = new Transform { position = new Vector3(0f, 1.6f, 0f), forward = Vector3.forward };
        NetworkAssetSpawner.Requests.Clear();
        try
        {
            NetworkSceneManager.IsLevelNetworked = true;
            host.Select("Pistol");
            var request = Assert.Single(NetworkAssetSpawner.Requests);
            // In a networked level the request carries the barcode, the same position ahead and
            // the Player source, and nothing is spawned locally.
            Assert.Equal(("Mod.Pistol", 1.25f, SpawnSource.Player), (request.Spawnable.crateRef.Barcode.ID, request.Position.z, request.SpawnSource));
            Assert.Empty(AssetSpawner.Spawned);

            Thread.Sleep(250);
            NetworkSceneManager.IsLevelNetworked = false;
            host.Select("Pistol");
            Assert.Single(AssetSpawner.Spawned);
            // With networking off the next selection spawns locally and no further request is
            // sent.
            Assert.Single(NetworkAssetSpawner.Requests);
        }
        finally { NetworkSceneManager.IsLevelNetworked = false; }

        // A blank barcode is refused with an ArgumentException.
        Assert.Throws<ArgumentException>(() => SpawnService.Spawn(" ", Vector3.zero, default));
    }
}
