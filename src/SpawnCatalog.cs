/*
 * Builds a searchable list of spawnable items by walking directory trees for files ending in
 * ".pallet.json". Each file is parsed as JSON, and crates whose "isa" type is "crate-spawnable#0"
 * become SpawnEntry records, keyed by barcode without regard to case. Load scans the downloaded
 * roots before the base roots and shares one barcode dictionary and one visited-directory set
 * across both passes, so the first occurrence of a barcode wins and a directory reached twice is
 * read once. Categorize assigns each entry a category from keyword rules, and Filter narrows a
 * list with whitespace-separated search terms. Listed file-system, JSON and invalid-operation
 * failures go to the optional warn callback and the walk moves on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace SpawnLab;

/// <summary>
/// Immutable once built; IsDownloaded tells which root group the entry came from, and SourceName
/// holds the title of its pallet.
/// </summary>
internal sealed class SpawnEntry
{
    internal SpawnEntry(string title, string barcode, string sourceName, bool isDownloaded, SpawnCategory category)
    {
        Title = title;
        Barcode = barcode;
        SourceName = sourceName;
        IsDownloaded = isDownloaded;
        Category = category;
    }

    public string Title { get; }
    public string Barcode { get; }
    public string SourceName { get; }
    public bool IsDownloaded { get; }
    public SpawnCategory Category { get; }
}

internal static class SpawnCatalog
{
    internal static List<SpawnEntry> Load(IEnumerable<string> downloadedRoots, IEnumerable<string> baseRoots, Action<string> warn)
    {
        var entries = new Dictionary<string, SpawnEntry>(StringComparer.OrdinalIgnoreCase);
        // Case is ignored only on Windows, so the same folder spelled in two casings there is
        // visited once.
        var visited = new HashSet<string>(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        // The downloaded pass must run first: a later duplicate barcode is skipped, so a
        // downloaded crate takes precedence over a base crate with the same barcode.
        ReadRoots(downloadedRoots, true, entries, visited, warn);
        ReadRoots(baseRoots, false, entries, visited, warn);
        // Downloaded entries get key 0 and base entries key 1, so they sort first; ties fall to
        // source name, then the category's enum order, then title.
        return entries.Values
            .OrderBy(entry => !entry.IsDownloaded ? 1 : 0)
            .ThenBy(entry => entry.SourceName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(entry => entry.Category)
            .ThenBy(entry => entry.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    internal static List<SpawnEntry> Filter(IEnumerable<SpawnEntry> entries, string query)
    {
        // A null separator splits on any whitespace, so "red  gun" gives two tokens. Each token
        // must appear in at least one field, and a blank or null query returns every entry.
        var tokens = (query ?? string.Empty).Split((char[])null, System.StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length == 0) return entries.ToList();
        return entries.Where(entry => tokens.All(token =>
            Contains(entry.Title, token) || Contains(entry.SourceName, token) || Contains(entry.Barcode, token) || Contains(entry.Category.ToString(), token))).ToList();
    }

    /// <summary>
    /// A null field never matches, and the test ignores case.
    /// </summary>
    private static bool Contains(string value, string token) => value != null && value.IndexOf(token, System.StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// Walks each root depth-first with an explicit stack instead of recursion and adds every
    /// spawnable crate found to the shared dictionary.
    /// </summary>
    private static void ReadRoots(IEnumerable<string> roots, bool isDownloaded, Dictionary<string, SpawnEntry> entries, HashSet<string> visited, Action<string> warn)
    {
        if (roots == null) return;
        foreach (var root in roots)
        {
            if (string.IsNullOrWhiteSpace(root)) continue;
            string fullRoot;
            // Normalizing to a full path lets the visited set recognise the same directory given
            // in different forms by different roots.
            try { fullRoot = System.IO.Path.GetFullPath(root); }
            catch (System.Exception ex) when (IsFileError(ex)) { warn?.Invoke("Could not inspect pallet directory " + root + ": " + ex.Message); continue; }
            var pending = new Stack<string>();
            pending.Push(fullRoot);
            while (pending.Count != 0)
            {
                var directory = pending.Pop();
                // The visited set is shared across all roots and both passes, so nested or
                // overlapping roots are read only once.
                if (!visited.Add(directory)) continue;
                // A missing directory is skipped without a warning; other inspection errors are
                // reported.
                try
                {
                    var attributes = System.IO.File.GetAttributes(directory);
                    // Reparse points are not followed, so links and junctions cannot make the walk
                    // loop or leave the tree. A root that names a file is skipped as well.
                    if ((attributes & System.IO.FileAttributes.ReparsePoint) != 0 || (attributes & System.IO.FileAttributes.Directory) == 0) continue;
                }
                catch (System.Exception ex) when (IsFileError(ex)) { if (!(ex is System.IO.FileNotFoundException) && !(ex is System.IO.DirectoryNotFoundException)) warn?.Invoke("Could not inspect pallet directory " + directory + ": " + ex.Message); continue; }
                string[] files = System.Array.Empty<string>();
                // Sorting fixes the read order, which decides which file wins when two pallets in
                // one pass share a barcode.
                try { files = System.IO.Directory.GetFiles(directory); System.Array.Sort(files, StringComparer.OrdinalIgnoreCase); }
                catch (System.Exception ex) when (IsFileError(ex)) { warn?.Invoke("Could not list pallets in " + directory + ": " + ex.Message); }
                foreach (var file in files)
                {
                    if (!file.EndsWith(".pallet.json", System.StringComparison.OrdinalIgnoreCase)) continue;
                    // A bad pallet affects only itself; any entries it added before failing stay
                    // in the dictionary.
                    try { ReadPalletFile(file, isDownloaded, entries); }
                    catch (System.Exception ex) when (IsFileError(ex) || ex is JsonException || ex is System.InvalidOperationException) { warn?.Invoke("Could not read pallet " + file + ": " + ex.Message); }
                }
                try
                {
                    var subdirectories = System.IO.Directory.GetDirectories(directory);
                    System.Array.Sort(subdirectories, StringComparer.OrdinalIgnoreCase);
                    // Pushing in reverse makes the alphabetically first subdirectory pop first.
                    for (var index = subdirectories.Length - 1; index >= 0; index--) pending.Push(subdirectories[index]);
                }
                catch (System.Exception ex) when (IsFileError(ex)) { warn?.Invoke("Could not list pallet subdirectories in " + directory + ": " + ex.Message); }
            }
        }
    }

    /// <summary>
    /// Used as an exception filter, so exceptions of any other type still propagate out of Load.
    /// </summary>
    private static bool IsFileError(System.Exception ex) =>
        ex is System.IO.IOException || ex is System.UnauthorizedAccessException || ex is System.Security.SecurityException || ex is System.ArgumentException || ex is System.NotSupportedException;

    private static void ReadPalletFile(string path, bool isDownloaded, Dictionary<string, SpawnEntry> entries)
    {
        using (var document = JsonDocument.Parse(System.IO.File.ReadAllText(path)))
        {
            var root = document.RootElement;
            // A file whose root is not an object, or that lacks an "objects" object, adds nothing
            // and gives no warning.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("objects", out var objects) || objects.ValueKind != JsonValueKind.Object) return;
            var palletTitle = GetPalletTitle(root, objects, path);
            foreach (var item in objects.EnumerateObject())
            {
                var crate = item.Value;
                if (!IsSpawnableCrate(crate)) continue;
                var barcode = GetString(crate, "barcode");
                // Crates with a blank barcode are dropped, and a barcode already present in any
                // case is not replaced.
                if (string.IsNullOrWhiteSpace(barcode) || entries.ContainsKey(barcode)) continue;
                var title = GetString(crate, "title");
                // An untitled crate shows its barcode as its title.
                if (string.IsNullOrWhiteSpace(title)) title = barcode;
                entries.Add(barcode, new SpawnEntry(title, barcode, palletTitle, isDownloaded, Categorize(title, barcode, GetTags(crate))));
            }
        }
    }

    /// <summary>
    /// Uses the title of the object named by root.ref when present; otherwise the file name without
    /// its suffix, so "Weapons.pallet.json" gives "Weapons".
    /// </summary>
    private static string GetPalletTitle(JsonElement root, JsonElement objects, string path)
    {
        if (root.TryGetProperty("root", out var rootRef) && rootRef.ValueKind == JsonValueKind.Object)
        {
            var reference = GetString(rootRef, "ref");
            if (!string.IsNullOrWhiteSpace(reference) && objects.TryGetProperty(reference, out var rootObject))
            {
                var title = GetString(rootObject, "title");
                if (!string.IsNullOrWhiteSpace(title)) return title;
            }
        }
        var fileName = System.IO.Path.GetFileName(path);
        if (!fileName.EndsWith(".pallet.json", System.StringComparison.OrdinalIgnoreCase)) return fileName;
        return fileName.Substring(0, fileName.Length - ".pallet.json".Length);
    }

    private static bool IsSpawnableCrate(JsonElement crate)
    {
        // The type must match exactly, including case.
        return crate.ValueKind == JsonValueKind.Object && crate.TryGetProperty("isa", out var isa) && string.Equals(GetString(isa, "type"), "crate-spawnable#0", System.StringComparison.Ordinal);
    }

    private static string GetString(JsonElement element, string name)
    {
        // Returns null when the element is not an object, or when the property is missing or not a
        // string.
        return element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }

    private static List<string> GetTags(JsonElement crate)
    {
        var tags = new List<string>();
        if (crate.TryGetProperty("tags", out var values) && values.ValueKind == JsonValueKind.Array)
        {
            // Entries in the tags array that are not strings are ignored.
            foreach (var value in values.EnumerateArray()) if (value.ValueKind == JsonValueKind.String) tags.Add(value.GetString());
        }
        return tags;
    }

    internal static SpawnCategory Categorize(string title, string barcode, List<string> tags)
    {
        // For title "Blue Car", barcode "x.car" and tags ["Prop"], the text is "blue car x.car
        // prop", which hits Vehicles before Props is checked.
        var text = (title + " " + barcode + " " + string.Join(" ", tags)).ToLowerInvariant();
        // The checks run in order and the first match decides, using plain substring tests on
        // lowercased text. For example, a crate whose text holds both "gun" and "tool" becomes
        // Guns, and "combat" matches "bat" if no earlier list hit.
        // Guns skips text holding "spawn gun", so the spawning tool reaches its Gadgets entry.
        if (ContainsAny(text, "money", "dollar", "bill", "coin", "penny", "nickel", "dime", "quarter", "wallet", "credit card")) return SpawnCategory.Money;
        if (ContainsAny(text, "npc", "enemy", "ford", "nullbody", "crablet", "skeleton", "zombie", "omni", "security", "agent", "peasant", "cultist")) return SpawnCategory.NPCs;
        if (!text.Contains("spawn gun") && ContainsAny(text, "rifle", "pistol", "gun", "shotgun", "smg", "revolver", "launcher", "magazine", "ammo", "cartridge")) return SpawnCategory.Guns;
        if (ContainsAny(text, "sword", "knife", "blade", "axe", "bat", "crowbar", "dagger", "spear", "hammer", "wrench", "mace", "katana")) return SpawnCategory.Melee;
        if (ContainsAny(text, "vehicle", "car", "kart", "truck", "taxi", "hover", "board", "bike", "plane")) return SpawnCategory.Vehicles;
        if (ContainsAny(text, "tool", "gadget", "utility", "nimbus", "spawn gun", "constrainer", "dev", "capsule", "button")) return SpawnCategory.Gadgets;
        if (ContainsAny(text, "prop", "crate", "box", "barrel", "table", "chair", "door", "ball", "target")) return SpawnCategory.Props;
        // Text matching none of the lists, such as a crate with no title, tags or keyword-bearing
        // barcode, falls here.
        return SpawnCategory.Misc;
    }

    private static bool ContainsAny(string text, params string[] values)
    {
        // string.Contains is ordinal, so this relies on the caller passing lowercased text and
        // lowercase keywords.
        foreach (var value in values) if (text.Contains(value)) return true;
        return false;
    }
}
