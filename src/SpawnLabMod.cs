/*
 * Adds a paged BoneMenu browser for spawnable items and spawns the chosen item in front of the
 * player. The menu is built on the first frame where the BoneMenu root page exists, and building
 * it starts a background scan of pallet files. After that, each frame runs the one action queued
 * by a menu button, collects the finished file scan and advances the warehouse enumerator in
 * batches of 32. Warehouse results merge into a barcode-keyed dictionary seeded with the file
 * results, then become the title-sorted _entries list. Every source, category and item list is
 * drawn by OpenWindow in six-row pages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BoneLib;
using BoneLib.BoneMenu;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;

[assembly: MelonInfo(typeof(SpawnLab.SpawnLabMod), "SpawnLab", "1.0.2", null)]

namespace SpawnLab;

public sealed class SpawnLabMod : MelonMod
{
    /// <summary>
    /// OpenWindow uses this both to count pages and to step offsets.
    /// </summary>
    internal const int RowsPerPage = 6;
    private const float SpawnDistance = 1.25f;

    private Page? _rootPage;
    private StringElement? _searchInput;
    private FunctionElement? _status;
    /// <summary>
    /// While either _scan or _warehouseScan is non-null, StartRefresh does nothing, so two scans
    /// never overwrite each other's results.
    /// </summary>
    private Task<ScanResult>? _scan;
    private IEnumerator<SpawnEntry>? _warehouseScan;
    private Dictionary<string, SpawnEntry>? _pendingEntries;
    /// <summary>
    /// This is a single slot: a button pressed before OnUpdate drains it replaces the earlier
    /// action.
    /// </summary>
    private Action? _pendingAction;
    private bool _initialized;
    private bool _initializationFailed;
    /// <summary>
    /// This is true only after a full warehouse pass; OnUpdate retries until it is set.
    /// </summary>
    private bool _warehouseLoaded;
    private float _nextWarehouseAttempt;
    private float _nextSpawn;
    private List<SpawnEntry> _entries = new();

    public override void OnInitializeMelon()
    {
        LoggerInstance.Msg("SpawnLab 1.0.2: bounded lists and keyboard search enabled.");
    }

    public override void OnUpdate()
    {
        try
        {
            // If an exception occurs before _initialized is set, the catch sets
            // _initializationFailed, so menu building is not retried every frame.
            if (!_initialized && !_initializationFailed && Page.Root is not null)
                InitializeMenu();

            if (!_initialized) return;

            // The slot is cleared before invoking, so an action that queues another keeps that one
            // for the next frame.
            var pending = _pendingAction;
            _pendingAction = null;
            pending?.Invoke();
            CompleteFileScan();
            ReadWarehouseSlice();
            // While the warehouse is unloaded and idle, a scan is attempted every 5 seconds;
            // BeginWarehouseScan returns at once if the warehouse is not ready.
            if (!_warehouseLoaded && _scan is null && _warehouseScan is null
                && Time.realtimeSinceStartup >= _nextWarehouseAttempt)
            {
                _nextWarehouseAttempt = Time.realtimeSinceStartup + 5f;
                BeginWarehouseScan();
            }
        }
        catch (Exception exception)
        {
            if (!_initialized) _initializationFailed = true;
            LoggerInstance.Error("SpawnLab menu action failed: " + exception.Message);
        }
    }

    private void InitializeMenu()
    {
        _rootPage = Page.Root.CreatePage("SpawnLab", Color.cyan, 0, true);
        // The callback is a no-op because the value is read only when Search Items runs.
        _searchInput = _rootPage.CreateString("Search", Color.cyan, "", _ => { });
        _searchInput.SetTooltip("Enter an item or mod name with the keyboard, then select Search Items. Multiple words narrow the results.");
        _rootPage.CreateFunction("Search Items", Color.cyan, () => Queue(OpenSearch));
        _rootPage.CreateFunction("Clear Search", Color.white, () => Queue(() => _searchInput.Value = ""));
        _rootPage.CreateFunction("Refresh List", Color.yellow, () => Queue(StartRefresh));
        // This is a label whose text StartRefresh and UpdateCount rewrite.
        _status = _rootPage.CreateFunction("Loading spawnables...", Color.gray, () => { });
        _rootPage.CreateFunction("All Categories", Color.cyan, () => Queue(() => OpenCategories(_rootPage, "All Categories", _entries)));
        _rootPage.CreateFunction("Downloaded Mods", Color.green, () => Queue(() => OpenSources(true)));
        _rootPage.CreateFunction("Base Game", Color.blue, () => Queue(() => OpenSources(false)));
        _initialized = true;
        StartRefresh();
    }

    private void Queue(Action action) { _pendingAction = action; }

    private void StartRefresh()
    {
        // A refresh requested during either scan is ignored rather than queued.
        if (_scan is not null || _warehouseScan is not null) return;
        _status!.ElementName = "Loading spawnables...";
        _warehouseLoaded = false;
        var downloadedRoots = new[] { Path.Combine(Application.persistentDataPath, "Mods") };
        var baseRoots = new[]
        {
            Path.Combine(MelonEnvironment.UnityGameDataDirectory, "StreamingAssets", "aa"),
            Path.Combine(Application.streamingAssetsPath, "aa")
        };
        // Pallet files are read on the thread pool; warnings.Add is the callback that gathers the
        // warnings the task returns.
        _scan = Task.Run(() =>
        {
            var warnings = new List<string>();
            return new ScanResult(SpawnCatalog.Load(downloadedRoots, baseRoots, warnings.Add), warnings);
        });
    }

    private void CompleteFileScan()
    {
        // The task is polled each frame, so GetResult runs only on a completed task.
        if (_scan is null || !_scan.IsCompleted) return;
        var task = _scan;
        _scan = null;
        try
        {
            // GetResult rethrows a failure from the task, and _entries then keeps its previous
            // list.
            var (entries, warnings) = task.GetAwaiter().GetResult();
            _entries = entries;
            // With 25 warnings, 10 are logged followed by "Skipped 15 additional…".
            foreach (var warning in warnings.Take(10)) LoggerInstance.Warning(warning);
            if (warnings.Count > 10) LoggerInstance.Warning($"Skipped {warnings.Count - 10} additional unreadable files/folders.");
        }
        catch (Exception exception)
        {
            LoggerInstance.Warning("Refresh could not read all pallet files: " + exception.Message);
        }
        BeginWarehouseScan();
        UpdateCount();
    }

    private void BeginWarehouseScan()
    {
        if (!WarehouseCatalog.IsReady) return;
        // File entries seed the merge, so a warehouse entry whose barcode is already present,
        // compared case-insensitively, is dropped.
        _pendingEntries = _entries.ToDictionary(entry => entry.Barcode, StringComparer.OrdinalIgnoreCase);
        _warehouseScan = WarehouseCatalog.Read().GetEnumerator();
    }

    private void ReadWarehouseSlice()
    {
        if (_warehouseScan is null) return;
        try
        {
            // At most 32 entries are read per frame to spread the enumeration over many frames.
            for (var batch = 0; batch < 32; batch++)
            {
                if (!_warehouseScan.MoveNext()) { FinishWarehouseScan(true); return; }
                var entry = _warehouseScan.Current;
                if (entry is not null && !_pendingEntries!.ContainsKey(entry.Barcode))
                    _pendingEntries.Add(entry.Barcode, entry);
            }
        }
        catch (Exception exception)
        {
            LoggerInstance.Warning("Loaded-crate scan stopped: " + exception.Message);
            // Partial results are still kept; because _warehouseLoaded stays false, OnUpdate
            // retries once the 15-second delay set in FinishWarehouseScan passes.
            FinishWarehouseScan(false);
        }
    }

    private void FinishWarehouseScan(bool complete)
    {
        _warehouseScan?.Dispose();
        _warehouseScan = null;
        // Entries are sorted by title so that later views start from a stable order.
        _entries = _pendingEntries!.Values.OrderBy(entry => entry.Title, StringComparer.OrdinalIgnoreCase).ToList();
        _pendingEntries = null;
        _warehouseLoaded = complete;
        _nextWarehouseAttempt = Time.realtimeSinceStartup + 15f;
        UpdateCount();
    }

    private void UpdateCount() { _status!.ElementName = $"{_entries.Count} spawnable items"; }

    private void OpenSearch()
    {
        var query = (_searchInput?.Value ?? "").Trim();
        var matches = SpawnCatalog.Filter(_entries, query);
        OpenEntries(_rootPage!, string.IsNullOrEmpty(query) ? "All Items" : "Search: " + query, matches);
    }

    private void OpenSources(bool downloaded)
    {
        // Sources are grouped case-insensitively, and each group is copied into a list that its
        // row's callback captures.
        var groups = _entries.Where(entry => entry.IsDownloaded == downloaded)
            .GroupBy(entry => entry.SourceName, StringComparer.OrdinalIgnoreCase)
            .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase);
        var rows = new List<MenuRow>();
        foreach (var group in groups)
        {
            var name = group.Key;
            var entries = group.ToList();
            rows.Add(new MenuRow($"{name} ({entries.Count})", Color.white,
                page => OpenCategories(page, name, entries)));
        }
        OpenWindow(_rootPage!, downloaded ? "Downloaded Mods" : "Base Game", rows, 0);
    }

    private void OpenCategories(Page parent, string title, IEnumerable<SpawnEntry> entries)
    {
        var entryList = entries.ToList();
        var rows = new List<MenuRow>();
        // Categories appear in enum declaration order, and a category with no matches gets no row.
        foreach (SpawnCategory category in Enum.GetValues(typeof(SpawnCategory)))
        {
            var matches = entryList.Where(entry => entry.Category == category).ToList();
            if (matches.Count == 0) continue;
            var categoryName = category.ToString();
            rows.Add(new MenuRow($"{categoryName} ({matches.Count})", CategoryColor(category),
                page => OpenEntries(page, categoryName, matches)));
        }
        OpenWindow(parent, title, rows, 0);
    }

    private void OpenEntries(Page parent, string title, IEnumerable<SpawnEntry> entries)
    {
        var sorted = entries.OrderBy(entry => entry.Title, StringComparer.OrdinalIgnoreCase)
            .ThenBy(entry => entry.SourceName, StringComparer.OrdinalIgnoreCase).ToList();
        var rows = new List<MenuRow>(sorted.Count);
        foreach (var entry in sorted)
        {
            // The tooltip shows the source and the barcode on separate lines.
            rows.Add(new MenuRow(entry.Title, Color.white, _ => Spawn(entry),
                entry.SourceName + "\n" + entry.Barcode));
        }
        OpenWindow(parent, $"{title} ({sorted.Count})", rows, 0);
    }

    private void OpenWindow(Page parent, string title, List<MenuRow> rows, int offset)
    {
        // This is ceiling division with a minimum of one page: 13 rows give (13+5)/6 = 3 pages,
        // and 0 rows give 1.
        var pages = Math.Max(1, (rows.Count + RowsPerPage - 1) / RowsPerPage);
        // The offset is limited to the start of the last page, so with 13 rows an offset of 18
        // becomes 12 and the page is labelled [3/3].
        offset = Math.Clamp(offset, 0, (pages - 1) * RowsPerPage);
        var page = new Page(parent, Trim(title) + $" [{offset / RowsPerPage + 1}/{pages}]", Color.cyan, 0);
        if (rows.Count == 0) page.CreateFunction("No matching items", Color.gray, () => { });
        foreach (var row in rows.Skip(offset).Take(RowsPerPage))
        {
            var created = page.CreateFunction(Trim(row.Name), row.Color,
                () => Queue(() => row.Invoke(page)));
            if (!string.IsNullOrEmpty(row.Tooltip)) created.SetTooltip(row.Tooltip);
        }
        // Paging callbacks step from the clamped offset, the page actually shown.
        if (offset > 0) page.CreateFunction("< Previous Page", Color.yellow,
            () => Queue(() => OpenWindow(parent, title, rows, offset - RowsPerPage)));
        // The Next button appears only when rows remain beyond this page.
        if (offset + RowsPerPage < rows.Count) page.CreateFunction("Next Page >", Color.yellow,
            () => Queue(() => OpenWindow(parent, title, rows, offset + RowsPerPage)));
        Menu.OpenPage(page);
    }

    /// <summary>
    /// Invoke takes the page that is shown, and a Tooltip of null or empty adds no tooltip.
    /// </summary>
    private sealed record MenuRow(string Name, Color Color, Action<Page> Invoke, string? Tooltip = null);

    private void Spawn(SpawnEntry entry)
    {
        // Selections within 0.2 seconds of the last accepted one are dropped.
        if (Time.realtimeSinceStartup < _nextSpawn) return;
        _nextSpawn = Time.realtimeSinceStartup + 0.2f;
        try
        {
            var head = Player.Head;
            if (head == null) { LoggerInstance.Warning("Load into a level before spawning an item."); return; }
            var flatForward = head.forward;
            // Zeroing y keeps the item level with the view; looking straight up or down leaves a
            // near-zero vector, so world forward is used instead.
            flatForward.y = 0f;
            if (flatForward.sqrMagnitude < 0.001f) flatForward = Vector3.forward;
            flatForward.Normalize();
            // With the head at (0, 1.7, 0) facing +z, the item spawns at (0, 1.58, 1.25).
            var position = head.position + flatForward * SpawnDistance + Vector3.down * 0.12f;
            SpawnService.Spawn(entry.Barcode, position, Quaternion.LookRotation(flatForward, Vector3.up));
        }
        catch (Exception exception) { LoggerInstance.Error("Could not spawn " + entry.Title + ": " + exception.Message); }
    }

    /// <summary>
    /// Any category without its own case is shown in gray.
    /// </summary>
    private static Color CategoryColor(SpawnCategory category) => category switch {
        SpawnCategory.Guns => Color.red, SpawnCategory.Melee => new Color(1f, .45f, 0f),
        SpawnCategory.NPCs => Color.magenta, SpawnCategory.Vehicles => Color.cyan,
        SpawnCategory.Gadgets => Color.yellow, SpawnCategory.Money => Color.green,
        SpawnCategory.Props => Color.white, _ => Color.gray };

    private static string Trim(string? value)
    {
        // A null value becomes "Unnamed", and line breaks become spaces; text over 48 characters
        // keeps 45 plus "...", which is exactly 48.
        value = (value ?? "Unnamed").Replace("\r", " ").Replace("\n", " ").Trim();
        return value.Length <= 48 ? value : value[..45] + "...";
    }

    /// <summary>
    /// CompleteFileScan deconstructs this into entries and warnings.
    /// </summary>
    private sealed record ScanResult(List<SpawnEntry> Entries, List<string> Warnings);
}
