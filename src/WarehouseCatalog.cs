/*
 * Lazily turns the crates the asset warehouse already holds into SpawnEntry values. Nothing is
 * yielded when the warehouse is not ready or returns no crate list. Otherwise exactly one item is
 * yielded per crate, in warehouse order, and that item is null for a crate that is not spawnable
 * or has no barcode, so callers must skip nulls. Pallet, title and tags are read with fallbacks,
 * and SpawnCatalog.Categorize assigns the category.
 */
using Il2CppInterop.Runtime;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SpawnLab;

/// <summary>Reads already-downloaded SLZ crates. It does not query any server catalogue.</summary>
internal static class WarehouseCatalog
{
    /// <summary>
    /// Both the ready flag and a live instance are required.
    /// </summary>
    internal static bool IsReady => AssetWarehouse.ready && AssetWarehouse.Instance != null;

    internal static IEnumerable<SpawnEntry> Read()
    {
        if (!IsReady)
        {
            yield break;
        }

        AssetWarehouse warehouse = AssetWarehouse.Instance;
        var crates = warehouse.GetCrates();
        if (crates is null)
        {
            yield break;
        }

        Il2CppSystem.Collections.Generic.HashSet<Barcode> gamePallets = warehouse.gamePallets;
        for (int i = 0; i < crates.Count; i++)
        {
            Crate generic = crates[i];
            // TryCast gives null when the crate is not a SpawnableCrate.
            SpawnableCrate crate = generic == null ? null : generic.TryCast<SpawnableCrate>();
            if (crate == null)
            {
                yield return null;
                continue;
            }

            string barcode = crate.Barcode?.ID;
            if (string.IsNullOrWhiteSpace(barcode))
            {
                yield return null;
                continue;
            }

            Pallet pallet = crate.Pallet;
            // A null pallet counts as downloaded. An internal pallet, or one whose barcode is in
            // gamePallets, counts as base game.
            bool isBaseGame = pallet != null && (pallet.Internal || (gamePallets != null &&
                pallet.Barcode != null && gamePallets.Contains(pallet.Barcode)));
            string palletName = pallet == null ? null : pallet.Title;
            if (string.IsNullOrWhiteSpace(palletName))
            {
                // An untitled base-game pallet becomes "Base Game" and any other untitled pallet
                // becomes "Downloaded Mods".
                palletName = isBaseGame ? "Base Game" : "Downloaded Mods";
            }

            string title = crate.Title;
            if (string.IsNullOrWhiteSpace(title))
            {
                title = barcode;
            }

            // Only non-blank tags are copied into a managed list, which is empty when the crate
            // has no tags.
            List<string> tags = new List<string>();
            Il2CppSystem.Collections.Generic.List<string> warehouseTags = crate.Tags;
            if (warehouseTags is not null)
            {
                for (int t = 0; t < warehouseTags.Count; t++)
                {
                    string tag = warehouseTags[t];
                    if (!string.IsNullOrWhiteSpace(tag))
                    {
                        tags.Add(tag);
                    }
                }
            }

            // The fourth argument is true for downloaded content, the negation of isBaseGame.
            yield return new SpawnEntry(title, barcode, palletName, !isBaseGame,
                SpawnCatalog.Categorize(title, barcode, tags));
        }
    }
}
