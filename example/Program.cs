// The host's part, for a person at a terminal: it plays the mod loader, the game and its menu
// through the stand-ins in stubs/ and reads commands from standard input, one a line (README.md).
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;

// The first argument is the data folder, defaulting to a "sample" folder beside the program; the
// second is the game folder, defaulting to the data folder, so a single argument sets both.
var data = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "sample");
var game = args.Length > 1 ? args[1] : data;
Application.persistentDataPath = data;
MelonEnvironment.UnityGameDataDirectory = game;
Application.streamingAssetsPath = Path.Combine(game, "StreamingAssets");

// As a loader does, the mod class is found through its assembly's MelonInfo attribute.
var info = Assembly.Load("SpawnLab").GetCustomAttribute<MelonInfoAttribute>()!;
// The root page is built and opened as the current page, so ShowPage and the back command always
// have a page to read.
var mod = (MelonMod)Activator.CreateInstance(info.SystemType)!;
mod.OnInitializeMelon();
Page.Root = new Page(null, "Root", Color.white, 0);
Menu.OpenPage(Page.Root);
int spawnsShown = 0, requestsShown = 0;
var fusionLoaded = false;
RunFrames(0.5);
ShowPage();

// Reading stops at the end of input, when ReadLine returns null; each trimmed line splits at its
// first space into a command word and the rest, so "type red car" gives "type" and "red car".
while (Console.ReadLine() is { } line)
{
    line = line.Trim();
    var command = line.Split(' ', 2);
    var rest = command.Length > 1 ? command[1] : "";
    var page = Menu.CurrentPage;
    switch (command[0])
    {
        case "type":
            // Fills the open page's first string element and runs its callback with the text; a
            // page without one ignores the command.
            if (page.Elements.OfType<StringElement>().FirstOrDefault() is { } field) { field.Value = rest; field.Callback?.Invoke(rest); }
            break;
        case "back":
            // On the root page, which has no parent, back does nothing.
            if (page.Parent is not null) Menu.OpenPage(page.Parent);
            break;
        case "head":
            // Takes six numbers, position x y z then forward x y z, as in "head 0 1.6 0 0 -1 1";
            // the invariant culture keeps "1.6" a decimal on any locale.
            var v = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(word => float.Parse(word, CultureInfo.InvariantCulture)).ToArray();
            Player.Head = new Transform { position = new Vector3(v[0], v[1], v[2]), forward = new Vector3(v[3], v[4], v[5]) };
            break;
        case "warehouse":
            LoadWarehouse(rest);
            break;
        case "wait":
            // The given seconds of frames run here, and the half second after the switch still
            // follows.
            RunFrames(double.Parse(rest, CultureInfo.InvariantCulture));
            break;
        case "fusion":
            // Only "on" networks the level, and any other text turns it off; either way requests
            // start being printed from now on.
            SetFusion(rest == "on");
            fusionLoaded = true;
            break;
        default:
            // A number from 1 to the element count picks by position, matching ShowPage's
            // numbering; anything else, including 0 or a number past the end, is matched against
            // element names, ignoring case.
            var element = int.TryParse(line, out var number) && number >= 1 && number <= page.Elements.Count
                ? page.Elements[number - 1]
                : page.Elements.FirstOrDefault(candidate => string.Equals(candidate.ElementName, line, StringComparison.OrdinalIgnoreCase));
            if (element is FunctionElement function) function.Action?.Invoke();
            else if (element is StringElement) Console.WriteLine("Enter its text with: type TEXT");
            else Console.WriteLine("No command or element to select: " + line);
            break;
    }
    // After every line, known or not, half a second of frames runs and the open page is printed
    // again.
    RunFrames(0.5);
    ShowPage();
}

void RunFrames(double seconds)
{
    // The do-while runs at least one frame even for zero or negative seconds; each frame lasts
    // about 16 ms, so half a second is roughly 30 frames.
    var clock = Stopwatch.StartNew();
    do
    {
        mod.OnUpdate();
        for (; spawnsShown < AssetSpawner.Spawned.Count; spawnsShown++)
        {
            var (barcode, position, rotation) = AssetSpawner.Spawned[spawnsShown];
            Console.WriteLine($"Spawned {barcode} at {position}, rotation {rotation}");
        }
        if (fusionLoaded) ShowRequests();
        Thread.Sleep(16);
    } while (clock.Elapsed.TotalSeconds < seconds);
}

void ShowPage()
{
    Console.WriteLine("== " + Menu.CurrentPage.Name);
    var elements = Menu.CurrentPage.Elements;
    for (var index = 0; index < elements.Count; index++)
    {
        var element = elements[index];
        // A string element shows its value in quotes, and a tooltip's lines are joined with commas
        // so each element stays on one console line.
        var value = element is StringElement field ? $": \"{field.Value}\"" : "";
        var tooltip = element.Tooltip is null ? "" : "  (" + element.Tooltip.Replace("\n", ", ") + ")";
        Console.WriteLine($"  {index + 1}. {element.ElementName}{value}{tooltip}");
    }
}

// The warehouse holds the crates of FILE, a line each: barcode, title, pallet title, base or mod, tags.
void LoadWarehouse(string file)
{
    // Each call replaces the whole warehouse. Pallets are keyed by title, so rows naming the same
    // pallet share one Pallet, and the first such row's fourth cell decides whether it counts as
    // base; tags come from an optional comma-separated fifth cell.
    var warehouse = new AssetWarehouse();
    var pallets = new Dictionary<string, Pallet>();
    foreach (var row in File.ReadAllLines(file).Where(row => row.Length > 0))
    {
        var cells = row.Split('\t');
        var tags = new Il2CppSystem.Collections.Generic.List<string>();
        if (cells.Length > 4) tags.AddRange(cells[4].Split(',', StringSplitOptions.RemoveEmptyEntries));
        if (!pallets.TryGetValue(cells[2], out var pallet))
            pallets[cells[2]] = pallet = new Pallet { Title = cells[2], Barcode = new Barcode(cells[2]), Internal = cells[3] == "base" };
        warehouse.Crates.Add(new SpawnableCrate { Barcode = new Barcode(cells[0]), Title = cells[1], Pallet = pallet, Tags = tags });
    }
    // The instance is set before the ready flag, so the warehouse is already in place when it is
    // marked ready.
    AssetWarehouse.Instance = warehouse;
    AssetWarehouse.ready = true;
}

// The multiplayer mod's assembly is loaded only when one of these two first runs.
[MethodImpl(MethodImplOptions.NoInlining)]
static void SetFusion(bool networked) => LabFusion.Scene.NetworkSceneManager.IsLevelNetworked = networked;

[MethodImpl(MethodImplOptions.NoInlining)]
void ShowRequests()
{
    var requests = LabFusion.RPC.NetworkAssetSpawner.Requests;
    for (; requestsShown < requests.Count; requestsShown++)
    {
        var request = requests[requestsShown];
        Console.WriteLine($"Network request {request.Spawnable.crateRef.Barcode.ID} at {request.Position}, rotation {request.Rotation}, source {request.SpawnSource}");
    }
}
