/*
 * Creates the HQ interior as cubes under a single root at a fixed world origin, and tears it down
 * along with the materials it made. TryEnsureBuilt builds at most once, times the build, and calls
 * Destroy if the build throws. Once built, the root is bound into the hold-room storage, and spawn
 * and exit points come from adding definition offsets to the origin. Destroy unbinds the storage
 * before destroying the root, then releases the cached per-role materials.
 */
using System;
using OrganizedCrime.Model;
using UnityEngine;

namespace OrganizedCrime.Runtime;

/// <summary>
/// Builds the HQ pocket from SyndicateHqInteriorDefinition under one root named
/// "OC_SyndicateHQ_Interior" (Arthur's placement finds it by that name) and hands the root to the
/// hold-room storage, whose closets stand in it.
/// </summary>
public sealed class SyndicateHqInteriorRuntime
{
    private readonly Action<string> _warn;
    private readonly ISyndicateHqStorageRuntime _storage;
    /// <summary>
    /// Built on demand, keyed by role, and cleared only by Destroy.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<SyndicateHqMaterialRole, Material> _materials = new();
    /// <summary>
    /// Set only after every primitive is built, so IsBuilt stays false when primitive creation
    /// throws.
    /// </summary>
    private GameObject? _root;

    public SyndicateHqInteriorRuntime(Action<string> warn, ISyndicateHqStorageRuntime storage)
    {
        _warn = warn ?? throw new ArgumentNullException(nameof(warn));
        _storage = storage ?? throw new ArgumentNullException(nameof(storage));
    }

    public OrganizedCrimeTimingReceipts Timing { get; init; } = OrganizedCrimeTimingReceipts.Disabled;

    public bool IsBuilt => _root != null;

    public bool TryEnsureBuilt(out string reason)
    {
        reason = string.Empty;
        // An existing root makes repeat calls return true at once without rebuilding.
        if (_root != null)
        {
            return true;
        }

        try
        {
            Timing.Measure("hq-interior/build", Build);
        }
        catch (Exception error)
        {
            // If the throw came after _root was set, as from the storage binding, Destroy unbinds
            // and removes it so the next call rebuilds.
            Destroy();
            reason = error.Message;
            return false;
        }

        return true;
    }

    private void Build()
    {
        var root = new GameObject(SyndicateHqInteriorDefinition.RootName);
        var origin = SyndicateHqInteriorDefinition.RootPosition;
        root.transform.position = new Vector3(origin.X, origin.Y, origin.Z);
        foreach (var primitive in SyndicateHqInteriorDefinition.Primitives)
        {
            var part = GameObject.CreatePrimitive(PrimitiveType.Cube);
            part.name = primitive.Name;
            // Passing false keeps the local values set below as offsets from the root.
            part.transform.SetParent(root.transform, false);
            part.transform.localPosition = new Vector3(primitive.Position.X, primitive.Position.Y, primitive.Position.Z);
            part.transform.localScale = new Vector3(primitive.Scale.X, primitive.Scale.Y, primitive.Scale.Z);
            // Primitives of one role share one material from MaterialOf.
            part.GetComponent<Renderer>().sharedMaterial = MaterialOf(primitive.Role);
        }

        _root = root;
        // The storage is bound only after _root is set, so Destroy can unbind it even if binding
        // throws.
        _storage.BindInteriorRoot(root.transform);
    }

    public bool TryGetEntrySpawn(out SyndicateHqVector3 position)
    {
        position = default;
        if (_root == null)
        {
            return false;
        }

        // Offsets are added to the definition's origin, not read from the live root object.
        position = ToWorld(SyndicateHqInteriorDefinition.EntrySpawnLocal);
        return true;
    }

    internal bool IsNearExit(SyndicateHqNativePlayerTransport transport)
    {
        if (_root == null || !transport.TryReadPlayerPosition(out var player))
        {
            return false;
        }

        var exit = ToWorld(SyndicateHqInteriorDefinition.ExitDoorLocal);
        var dx = player.X - exit.X;
        var dz = player.Z - exit.Z;
        // Only horizontal distance counts and height is ignored; squared distance is compared with
        // the squared range, so range 2 with offsets 1 and 1 gives 2 ≤ 4, near.
        return dx * dx + dz * dz <= SyndicateHqInteriorDefinition.ExitPromptRange * SyndicateHqInteriorDefinition.ExitPromptRange;
    }

    public void Destroy()
    {
        if (_root == null)
        {
            _root = null;
            return;
        }

        // The storage is unbound first so it is not left bound to a destroyed root.
        _storage.BindInteriorRoot(null);
        UnityEngine.Object.Destroy(_root);
        foreach (var material in _materials.Values)
        {
            UnityEngine.Object.Destroy(material);
        }

        _materials.Clear();
        _root = null;
    }

    private static SyndicateHqVector3 ToWorld(SyndicateHqVector3 local)
    {
        var origin = SyndicateHqInteriorDefinition.RootPosition;
        return new SyndicateHqVector3(origin.X + local.X, origin.Y + local.Y, origin.Z + local.Z);
    }

    /// <summary>
    /// One material per role, shared by every primitive of that role and released with the room.
    /// </summary>
    private Material MaterialOf(SyndicateHqMaterialRole role)
    {
        if (!_materials.TryGetValue(role, out var material))
        {
            material = new Material(Shader.Find("Standard"));
            material.SetColor("_Color", ColorOf(role));
            _materials[role] = material;
        }

        return material;
    }

    /// <summary>
    /// Any role not listed falls back to a dark red.
    /// </summary>
    private static Color ColorOf(SyndicateHqMaterialRole role) => role switch
    {
        SyndicateHqMaterialRole.Floor => new Color(0.22f, 0.2f, 0.18f, 1f),
        SyndicateHqMaterialRole.Brick => new Color(0.45f, 0.24f, 0.18f, 1f),
        SyndicateHqMaterialRole.Ceiling => new Color(0.15f, 0.15f, 0.16f, 1f),
        SyndicateHqMaterialRole.Wood => new Color(0.38f, 0.26f, 0.15f, 1f),
        SyndicateHqMaterialRole.Metal => new Color(0.5f, 0.52f, 0.55f, 1f),
        _ => new Color(0.5f, 0.08f, 0.08f, 1f),
    };
}
