/*
 * Exposes the officer world's public operations, and nearly all of them pass straight through to
 * the template builder, spawner, duty binder, diagnostics and patrol helpers that the class holds.
 * Two operations change what a clone is doing: checkpoint binding and removal. Both first detach
 * the clone from any patrol found in the patrol snapshot, and they stop with that status if
 * detaching fails. The patrol operations are explicit IOcPatrolWorld members, so callers can reach
 * them only through that interface. The small records carry clone handles and read-back results
 * between these calls.
 */
using System.Collections.Generic;
using System.Linq;
using OrganizedCrime.Runtime.Police;

namespace OrganizedCrime.Runtime;

/// <summary>
/// Handle to a spawned clone. Because it is a record struct, it compares by value over all three
/// fields, so the patrol lookups below match a clone only when the native object, pointer and
/// serial all agree.
/// </summary>
public readonly record struct OcOfficerCloneRef(object Native, long Pointer, int Serial);
public sealed record OcOfficerTemplateStatus(bool Present, bool Registered, ushort PrefabId, string TemplateId);
public sealed record OcOfficerNativeCounts(int Officers, int Registry);
public sealed record OcOfficerBoundState(bool CheckpointActive, bool CheckpointEnabled, OcCheckpointKind CheckpointKind, OcOfficerPosition? StandPoint);
public sealed record OcOfficerBehaviourInfo(string Name, int Priority, bool Enabled, bool Active);

public sealed partial class Il2CppOcOfficerWorld
{
    public OcOfficerWorldStatus TryReadGameMinutes(out double minutes) => _diagnostics.TryReadGameMinutes(out minutes);
    public OcOfficerWorldStatus TryEnsureTemplate(string templateId, out OcOfficerTemplateStatus status, out string detail)
        => _templates.TryEnsureTemplate(templateId, out status, out detail);

    public OcOfficerWorldStatus TrySpawnClone(OcOfficerPosition position, string cloneId, out OcOfficerCloneRef clone, out string detail)
        => _spawner.TrySpawnClone(position, cloneId, out clone, out detail);
    public OcOfficerWorldStatus TryReadKnockedOut(OcOfficerCloneRef clone, out bool knockedOut) => _diagnostics.TryReadKnockedOut(clone, out knockedOut);
    public OcOfficerWorldStatus TryReadClonePosition(OcOfficerCloneRef clone, out OcOfficerPosition position) => _diagnostics.TryReadClonePosition(clone, out position);
    public OcOfficerWorldStatus TryBindToCheckpoint(
        OcOfficerCloneRef clone,
        object nativeCheckpoint,
        OcOfficerPosition? standPoint,
        out string detail)
    {
        // The clone is unbound only if it is listed in the current patrol snapshot. If the unbind
        // returns anything other than Ok, that status is returned with the unbind's detail, and
        // the checkpoint binding is never attempted.
        if (_patrols.Snapshot().Any(p => p.Officer == clone))
        {
            var unbind = _patrols.TryUnbind(clone, out detail);
            if (unbind is not OcOfficerWorldStatus.Ok) return unbind;
        }

        // Reached when the clone had no patrol or its unbind returned Ok, and detail is then
        // overwritten by the duty binder's own message.
        return _duty.TryBindToCheckpoint(clone, nativeCheckpoint, standPoint, out detail);
    }
    public OcOfficerWorldStatus TryReadBehaviourState(OcOfficerCloneRef clone, out string activeBehaviour, out bool checkpointActive)
        => _diagnostics.TryReadBehaviourState(clone, out activeBehaviour, out checkpointActive);
    public OcOfficerWorldStatus TryReadBoundState(OcOfficerCloneRef clone, object ocCheckpoint, out OcOfficerBoundState state) => _diagnostics.TryReadBoundState(clone, ocCheckpoint, out state);
    public OcOfficerWorldStatus TryReadBehaviourDiagnostics(OcOfficerCloneRef clone, object ocCheckpoint, out OcOfficerBehaviourDiagnostics diagnostics) => _diagnostics.TryReadBehaviourDiagnostics(clone, ocCheckpoint, out diagnostics);

    public OcOfficerWorldStatus TryRemoveClone(OcOfficerCloneRef clone, out string detail)
    {
        // Follows the same patrol-first order as checkpoint binding: removal goes to the spawner
        // only after any patrol binding for this clone is released, and a failed unbind returns
        // early without removing the clone.
        if (_patrols.Snapshot().Any(p => p.Officer == clone))
        {
            var unbind = _patrols.TryUnbind(clone, out detail);
            if (unbind is not OcOfficerWorldStatus.Ok) return unbind;
        }
        return _spawner.TryRemoveClone(clone, out detail);
    }

    /// <summary>
    /// The patrol binding state these members work on lives in _patrols, while the pool status read
    /// below comes straight from the native patrol helper rather than from the bindings.
    /// </summary>
    OcOfficerWorldStatus IOcPatrolWorld.TryBindPatrol(OcOfficerCloneRef clone, OcPatrolDuty duty, OcOfficerPosition target, out string detail)
        => _patrols.TryBind(clone, duty, target, out detail);

    OcOfficerWorldStatus IOcPatrolWorld.TryUnbindPatrol(OcOfficerCloneRef clone, out string detail)
        => _patrols.TryUnbind(clone, out detail);

    void IOcPatrolWorld.ClearPatrols()
        => _patrols.ClearPatrols();

    IReadOnlyList<OcPatrolSnapshot> IOcPatrolWorld.PatrolSnapshot()
        => _patrols.Snapshot();

    IReadOnlyList<string> IOcPatrolWorld.PatrolPoolStatus()
        => _patrolNative.ReadPoolStatus();

    int IOcPatrolWorld.PatrolGroupCount()
        => _patrols.PatrolGroupCount();

    /// <summary>
    /// Teardown and native-read operations, each passed on unchanged along with its status and out
    /// values.
    /// </summary>
    public OcOfficerWorldStatus TryDestroyTemplate(out string detail) => _templates.TryDestroyTemplate(out detail);
    public OcOfficerWorldStatus TryClearSwapMap(out string detail) => _duty.TryClearSwapMap(out detail);
    public OcOfficerWorldStatus TryUnmapClone(OcOfficerCloneRef clone, out string detail) => _duty.TryUnmapClone(clone, out detail);
    public OcOfficerWorldStatus TryReadNativeLeak(string nativeLabel, out bool leaked, out string detail) => _diagnostics.TryReadNativeLeak(nativeLabel, out leaked, out detail);
    public OcOfficerWorldStatus TryReadTemplateStatus(out OcOfficerTemplateStatus status) => _templates.TryReadTemplateStatus(out status);
    public OcOfficerWorldStatus TryReadNativeCounts(out OcOfficerNativeCounts counts) => _diagnostics.TryReadNativeCounts(out counts);
    public OcOfficerWorldStatus TryReadPlayerPose(out OcOfficerPosition position, out float yawDegrees) => _diagnostics.TryReadPlayerPose(out position, out yawDegrees);
}
