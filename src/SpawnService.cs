/*
 * Spawns a crate by barcode, either locally through the asset spawner or as a networked request
 * when the LabFusion assembly is loaded and reports the current level as networked. Spawn checks
 * the barcode, then looks up the LabFusion assembly on every call, because nothing is cached. If
 * that assembly is present, the scene manager's state and the networked request are both reached
 * only by reflection. Each failure is rethrown as an InvalidOperationException, with reflection
 * wrappers stripped so that the real cause is kept. If LabFusion is present but its state cannot
 * be read, or its request fails, nothing falls back to a local spawn.
 */
using System;
using System.Reflection;
using System.Text.Json;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace SpawnLab;

/// <summary>
/// Issues spawn requests through SLZ's local asset spawner or, in a networked Fusion level,
/// through Fusion's network asset spawner.
/// </summary>
internal static class SpawnService
{
    internal static void Spawn(string barcode, Vector3 position, Quaternion rotation)
    {
        // Null, empty and whitespace-only barcodes are rejected before any assembly lookup or
        // spawn attempt.
        if (string.IsNullOrWhiteSpace(barcode))
        {
            throw new ArgumentException("A spawnable barcode is required.", nameof(barcode));
        }

        Assembly fusion = FindFusionAssembly();
        // A failure to read the network state throws out of IsFusionLevelNetworked. That call is
        // outside the try below, so no local spawn follows it.
        if (fusion is not null && IsFusionLevelNetworked(fusion))
        {
            SpawnNetworked(fusion, barcode, position, rotation);
            return;
        }

        try
        {
            Spawnable spawnable = new Spawnable
            {
                crateRef = new SpawnableCrateReference(barcode),
                policyData = null
            };
            // The spawnable is registered before Spawn receives it.
            AssetSpawner.Register(spawnable);
            // Clearing hasValue after construction leaves both nullables empty, so the spawner
            // receives no scale override and no policy id. The zero values passed to the
            // constructors are not used.
            Il2CppSystem.Nullable<Vector3> scaleOverride = new Il2CppSystem.Nullable<Vector3>(Vector3.zero) { hasValue = false };
            Il2CppSystem.Nullable<int> policyId = new Il2CppSystem.Nullable<int>(0) { hasValue = false };
            AssetSpawner.Spawn(spawnable, position, rotation, scaleOverride, null, false, policyId, null, null);
        }
        catch (Exception exception)
        {
            // Any local spawner failure keeps the barcode in the message and the original
            // exception as the inner one.
            throw new InvalidOperationException($"SpawnLab could not spawn crate '{barcode}' locally.", exception);
        }
    }

    private static Assembly FindFusionAssembly()
    {
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            // Only the simple assembly name is compared, ignoring case, and the first match in
            // load order is returned.
            if (string.Equals(assembly.GetName().Name, "LabFusion", StringComparison.OrdinalIgnoreCase))
            {
                return assembly;
            }
        }

        return null;
    }

    private static bool IsFusionLevelNetworked(Assembly fusion)
    {
        try
        {
            Type sceneManager = RequireType(fusion, "LabFusion.Scene.NetworkSceneManager");
            PropertyInfo property = sceneManager.GetProperty("IsLevelNetworked",
                BindingFlags.Public | BindingFlags.Static);
            // The property must exist, be of type bool and have a public getter. Otherwise the
            // MissingMemberException is caught below and wrapped.
            if (property?.PropertyType != typeof(bool) || property.GetGetMethod() is null)
            {
                throw new MissingMemberException(sceneManager.FullName, "IsLevelNetworked");
            }

            // The property is static, so it is read with a null target.
            return (bool)property.GetValue(null);
        }
        catch (Exception exception)
        {
            // Fusion installed without a valid network state must not silently invent a local success.
            throw new InvalidOperationException(
                "SpawnLab could not read Fusion's network state. No local spawn was attempted.",
                Unwrap(exception));
        }
    }

    private static void SpawnNetworked(Assembly fusion, string barcode, Vector3 position, Quaternion rotation)
    {
        try
        {
            Type fusionSpawner = RequireType(fusion, "LabFusion.Marrow.Pool.LocalAssetSpawner");
            MethodInfo createSpawnable = fusionSpawner.GetMethod("CreateSpawnable",
                BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null);
            if (createSpawnable is null)
            {
                throw new MissingMethodException(fusionSpawner.FullName, "CreateSpawnable(string)");
            }

            // The spawnable is kept as a plain object and passed on as-is. It is checked only for
            // null.
            object spawnable = createSpawnable.Invoke(null, new object[] { barcode });
            if (spawnable is null)
            {
                throw new InvalidOperationException($"Fusion returned no spawnable for '{barcode}'.");
            }

            Type networkSpawner = RequireType(fusion, "LabFusion.RPC.NetworkAssetSpawner");
            Type requestType = networkSpawner.GetNestedType("SpawnRequestInfo", BindingFlags.Public);
            if (requestType is null)
            {
                throw new MissingMemberException(networkSpawner.FullName, "SpawnRequestInfo");
            }

            MethodInfo spawn = networkSpawner.GetMethod("Spawn",
                BindingFlags.Public | BindingFlags.Static, null, new[] { requestType }, null);
            if (spawn is null)
            {
                throw new MissingMethodException(networkSpawner.FullName, "Spawn(SpawnRequestInfo)");
            }

            // The request is created without constructor arguments and stays typed as object. If
            // it is a struct, each FieldInfo.SetValue below changes this same boxed copy, so the
            // fields survive until Invoke.
            object request = Activator.CreateInstance(requestType);
            SetRequiredField(request, "Spawnable", spawnable);
            SetRequiredField(request, "Position", position);
            SetRequiredField(request, "Rotation", rotation);
            SetRequiredField(request, "SpawnEffect", true);
            // Fusion distinguishes a player-originated request from its own spawner services.
            FieldInfo source = RequireField(requestType, "SpawnSource");
            // Enum.IsDefined with a string argument checks that a member named Player exists, so
            // the Enum.Parse that follows cannot fail on the name.
            if (!source.FieldType.IsEnum || !Enum.IsDefined(source.FieldType, "Player"))
            {
                throw new InvalidOperationException("Fusion's SpawnSource enum does not provide the Player source.");
            }
            source.SetValue(request, Enum.Parse(source.FieldType, "Player"));

            // An exception thrown inside Spawn arrives as a TargetInvocationException, which
            // Unwrap reduces to its inner exception.
            spawn.Invoke(null, new object[] { request });
        }
        catch (Exception exception)
        {
            throw new InvalidOperationException(
                $"SpawnLab could not request a Fusion-synced spawn for '{barcode}'. No local fallback was attempted.",
                Unwrap(exception));
        }
    }

    /// <summary>
    /// The type is looked up without throwing, and a missing type becomes a TypeLoadException that
    /// names it.
    /// </summary>
    private static Type RequireType(Assembly assembly, string name) =>
        assembly.GetType(name, throwOnError: false)
        ?? throw new TypeLoadException($"Fusion type is unavailable: {name}");

    /// <summary>
    /// Only public instance fields match, so a property with the same name causes a
    /// MissingFieldException.
    /// </summary>
    private static FieldInfo RequireField(Type type, string name) =>
        type.GetField(name, BindingFlags.Instance | BindingFlags.Public)
        ?? throw new MissingFieldException(type.FullName, name);

    private static void SetRequiredField(object instance, string name, object value) =>
        RequireField(instance.GetType(), name).SetValue(instance, value);

    /// <summary>
    /// Only one level is unwrapped, and only when an inner exception exists. Any other exception is
    /// returned unchanged.
    /// </summary>
    private static Exception Unwrap(Exception exception) =>
        exception is TargetInvocationException { InnerException: not null } invocation
            ? invocation.InnerException
            : exception;
}
