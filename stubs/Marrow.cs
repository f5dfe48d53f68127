// Stand-in for the game's crate warehouse and spawner: the host fills the warehouse, and the
// spawner records what it spawned instead of placing it in a scene.
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace Il2CppSLZ.Marrow.Warehouse
{
    public sealed record Barcode(string ID);

    public sealed class Pallet
    {
        public bool Internal { get; set; }
        public Barcode Barcode { get; set; }
        public string Title { get; set; }
    }

    public class Crate : Il2CppObjectBase
    {
        public Barcode Barcode { get; set; }
        public string Title { get; set; }
        public Pallet Pallet { get; set; }
        public Il2CppSystem.Collections.Generic.List<string> Tags { get; set; }
    }

    public sealed class SpawnableCrate : Crate { }

    public sealed class SpawnableCrateReference
    {
        public SpawnableCrateReference(string barcode) => Barcode = new Barcode(barcode);

        public Barcode Barcode { get; }
    }

    /// <summary>The game's loaded crates; the host fills it and marks it ready.</summary>
    public sealed class AssetWarehouse
    {
        public static bool ready { get; set; }
        public static AssetWarehouse Instance { get; set; }

        public Il2CppSystem.Collections.Generic.List<Crate> Crates { get; } = new();
        public Il2CppSystem.Collections.Generic.HashSet<Barcode> gamePallets { get; } = new();

        public Il2CppSystem.Collections.Generic.List<Crate> GetCrates() => Crates;
    }
}

namespace Il2CppSLZ.Marrow.Data
{
    public sealed class Spawnable
    {
        public SpawnableCrateReference crateRef;
        public object policyData;
    }
}

namespace Il2CppSLZ.Marrow.Pool
{
    public static class AssetSpawner
    {
        private static readonly HashSet<Spawnable> Registered = new();

        /// <summary>What was spawned, in order.</summary>
        public static List<(string Barcode, Vector3 Position, Quaternion Rotation)> Spawned { get; } = new();

        public static void Register(Spawnable spawnable) => Registered.Add(spawnable);

        /// <summary>Spawns a registered spawnable; the arguments after the rotation are taken and not used here.</summary>
        public static void Spawn(Spawnable spawnable, Vector3 position, Quaternion rotation, Il2CppSystem.Nullable<Vector3> scaleOverride,
            object parent, bool ignorePolicy, Il2CppSystem.Nullable<int> policyId, object spawnAction, object despawnAction)
        {
            if (!Registered.Contains(spawnable)) throw new System.InvalidOperationException("The spawnable was not registered.");
            Spawned.Add((spawnable.crateRef.Barcode.ID, position, rotation));
        }
    }
}
