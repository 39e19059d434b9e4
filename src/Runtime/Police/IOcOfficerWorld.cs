namespace OrganizedCrime.Runtime;

/// <summary>
/// The native side of the OC officer roster: the template, clones, their duty and read-backs. Every
/// call answers with a status, so the roster never touches a game object itself.
/// </summary>
public interface IOcOfficerWorld
{
    bool IsHost { get; }

    OcOfficerWorldStatus TryReadGameMinutes(out double minutes);

    /// <summary>
    /// Returns two statuses: the world call's own, and the template's state in the out value.
    /// </summary>
    OcOfficerWorldStatus TryEnsureTemplate(
        string templateId,
        out OcOfficerTemplateStatus status,
        out string detail);

    /// <summary>
    /// The clone ref returned here is what every later per-clone call takes, through
    /// TryRemoveClone and TryUnmapClone.
    /// </summary>
    OcOfficerWorldStatus TrySpawnClone(
        OcOfficerPosition position,
        string cloneId,
        out OcOfficerCloneRef clone,
        out string detail);

    OcOfficerWorldStatus TryReadKnockedOut(
        OcOfficerCloneRef clone,
        out bool knockedOut);

    OcOfficerWorldStatus TryReadClonePosition(
        OcOfficerCloneRef clone,
        out OcOfficerPosition position);

    OcOfficerWorldStatus TryReadBehaviourState(
        OcOfficerCloneRef clone,
        out string activeBehaviour,
        out bool checkpointActive);

    OcOfficerWorldStatus TryReadBoundState(
        OcOfficerCloneRef clone,
        object ocCheckpoint,
        out OcOfficerBoundState state);

    OcOfficerWorldStatus TryReadBehaviourDiagnostics(
        OcOfficerCloneRef clone,
        object ocCheckpoint,
        out OcOfficerBehaviourDiagnostics diagnostics);

    /// <summary>
    /// standPoint is nullable, so a bind can be asked for without one. The checkpoint is typed
    /// object, matching IChapter3CheckpointWorld.TryReadSpawnedNative.
    /// </summary>
    OcOfficerWorldStatus TryBindToCheckpoint(
        OcOfficerCloneRef clone,
        object nativeCheckpoint,
        OcOfficerPosition? standPoint,
        out string detail);

    OcOfficerWorldStatus TryRemoveClone(
        OcOfficerCloneRef clone,
        out string detail);

    OcOfficerWorldStatus TryDestroyTemplate(out string detail);

    OcOfficerWorldStatus TryClearSwapMap(out string detail);

    OcOfficerWorldStatus TryUnmapClone(
        OcOfficerCloneRef clone,
        out string detail);

    OcOfficerWorldStatus TryReadNativeLeak(
        string nativeLabel,
        out bool leaked,
        out string detail);

    OcOfficerWorldStatus TryReadTemplateStatus(
        out OcOfficerTemplateStatus status);

    OcOfficerWorldStatus TryReadNativeCounts(
        out OcOfficerNativeCounts counts);

    OcOfficerWorldStatus TryReadPlayerPose(
        out OcOfficerPosition position,
        out float yawDegrees);
}
