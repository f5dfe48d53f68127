using System.Reflection;
using System.Text.Json;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using Xunit;

// The stand-ins' state is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SpawnLab.Tests;

/// <summary>Plays the host's part as the example does: folders, the menu's root page, frames and selections.</summary>
internal sealed class ModHost : IDisposable
{
    private readonly TextWriter _console = Console.Out;
    private readonly StringWriter _log = new();

    internal ModHost()
    {
        Console.SetOut(_log);
        Application.persistentDataPath = Folder;
        MelonEnvironment.UnityGameDataDirectory = Folder;
        Application.streamingAssetsPath = Path.Combine(Folder, "StreamingAssets");
        Player.Head = null;
        AssetWarehouse.ready = false;
        AssetSpawner.Spawned.Clear();
        Page.Root = new Page(null, "Root", Color.white, 0);
        Menu.OpenPage(Page.Root);
        var info = typeof(SpawnLabMod).Assembly.GetCustomAttribute<MelonInfoAttribute>()!;
        Mod = (MelonMod)Activator.CreateInstance(info.SystemType)!;
        Mod.OnInitializeMelon();
    }

    internal string Folder { get; } = Directory.CreateTempSubdirectory("spawnlab").FullName;
    internal MelonMod Mod { get; }
    internal Page SpawnLabPage { get; private set; } = null!;
    internal string Log => _log.ToString();
    internal string Title => Menu.CurrentPage.Name;
    internal string[] Names => Menu.CurrentPage.Elements.Select(element => element.ElementName).ToArray();

    internal static object Crate(string barcode, string? title = null, string type = "crate-spawnable#0") =>
        new { isa = new { type }, barcode, title };

    internal static void WritePallet(string path, string? title, params object[] crates)
    {
        var objects = new Dictionary<string, object> { ["pallet"] = new { isa = new { type = "pallet#0" }, title } };
        for (var index = 0; index < crates.Length; index++) objects["c" + index] = crates[index];
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(new { objects, root = new { @ref = "pallet" } }));
    }

    internal void ModPallet(string title, params object[] crates) => WritePallet(Path.Combine(Folder, "Mods", title + ".pallet.json"), title, crates);

    internal void BasePallet(string title, params object[] crates) => WritePallet(Path.Combine(Folder, "StreamingAssets", "aa", title + ".pallet.json"), title, crates);

    /// <summary>Runs frames until the menu exists and the scans are done, then opens the SpawnLab page.</summary>
    internal void Start()
    {
        Mod.OnUpdate();
        Select("SpawnLab");
        SpawnLabPage = Menu.CurrentPage;
        for (var frame = 0; frame < 500 && Names[4] == "Loading spawnables..."; frame++) { Thread.Sleep(10); Mod.OnUpdate(); }
        Mod.OnUpdate();
    }

    /// <summary>Selects an element of the open page by name, then runs the frame that carries out its click.</summary>
    internal void Select(string name)
    {
        ((FunctionElement)Menu.CurrentPage.Elements.Single(element => element.ElementName == name)).Action();
        Mod.OnUpdate();
    }

    internal void Type(string text)
    {
        var field = Menu.CurrentPage.Elements.OfType<StringElement>().Single();
        field.Value = text;
        field.Callback(text);
    }

    /// <summary>Types text into the SpawnLab page's Search field and selects Search Items.</summary>
    internal void Search(string text)
    {
        Menu.OpenPage(SpawnLabPage);
        Type(text);
        Select("Search Items");
    }

    public void Dispose()
    {
        Console.SetOut(_console);
        Directory.Delete(Folder, true);
    }
}
