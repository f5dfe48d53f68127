// Stand-in for the optional multiplayer mod: only what SpawnLab looks up by reflection. Its network
// spawner keeps the requests it was sent instead of sending them to other players.
using System.Collections.Generic;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace LabFusion.Scene
{
    public static class NetworkSceneManager
    {
        /// <summary>Whether the current level is shared with other players; the host sets it.</summary>
        public static bool IsLevelNetworked { get; set; }
    }
}

namespace LabFusion.Marrow.Pool
{
    public static class LocalAssetSpawner
    {
        public static Spawnable CreateSpawnable(string barcode) => new() { crateRef = new SpawnableCrateReference(barcode) };
    }
}

namespace LabFusion.RPC
{
    public enum SpawnSource { Player }

    public static class NetworkAssetSpawner
    {
        public class SpawnRequestInfo
        {
            public Spawnable Spawnable;
            public Vector3 Position;
            public Quaternion Rotation;
            public bool SpawnEffect;
            public SpawnSource SpawnSource;
        }

        /// <summary>The requests sent, in order.</summary>
        public static List<SpawnRequestInfo> Requests { get; } = new();

        public static void Spawn(SpawnRequestInfo info) => Requests.Add(info);
    }
}
