/*
 * Declares the injected ports the Chapter 3 runtime works through: world access, persistence,
 * visits, beatings, checkpoints, pursuit and the HQ-door fingerprint source. Most calls follow a
 * try pattern, returning a bool or a status enum and handing data and failure text back through
 * out parameters. Handles and references returned by one call, such as checkpoint handles, are the
 * keys that later calls on the same interface take.
 */
#nullable enable annotations
#nullable disable warnings
// Interfaces the Chapter 3 runtime injects.
namespace OrganizedCrime.Runtime
{
    using System;
    using System.Collections.Generic;
    using OrganizedCrime.Model;
    using OrganizedCrime.Persistence;
    using OrganizedCrime.Runtime.Release1.World;

    // --- World -------------------------------------------------------------------

    /// <summary>
    /// The one world port Chapter 3 is composed from: the wallet it pays and charges through and
    /// the dead drops its jobs run on. The Release 1 small-courtesy world implements it.
    /// </summary>
    public interface IChapter3World : IWalletWorld, IChapter3DeliveryWorld
    {
    }

    // --- Persistence ---------------------------------------------------------

    public interface IChapter3Repository
    {
        /// <summary>
        /// Update is handed the whole Chapter3State, not a change set.
        /// </summary>
        Chapter3StoreLoadResult Load();
        Chapter3StoreUpdateResult Update(Chapter3State state);
    }

    public interface IChapter3RepositoryFactory
    {
        /// <summary>
        /// Takes the active save folder as a plain string; the folder a repository actually bound
        /// is exposed separately by IChapter3SaveFolderBoundRepository, so the two strings can be
        /// compared.
        /// </summary>
        IChapter3Repository Create(string activeSaveFolder);
    }

    // The real store reports the active folder it bound.
    public interface IChapter3SaveFolderBoundRepository
    {
        string BoundSaveFolder { get; }
    }

    public interface IChapter3RawContentPreservingRepository
    {
        /// <summary>
        /// Takes the contents as an unparsed string and returns the same result type as Update, so
        /// callers can treat both writes alike.
        /// </summary>
        Chapter3StoreUpdateResult PreserveRawContents(string rawContents);
    }

    // --- Arthur visits -------------------------------------------------------

    public interface IChapter3ArthurHqBody
    {
        /// <summary>
        /// Every member of this interface returns a Chapter3ArthurMutationStatus and passes failure
        /// text out through a reason string, so callers read the outcome from the status and use
        /// the reason for detail.
        /// </summary>
        Chapter3ArthurMutationStatus TryActivateBody(out string reason);
        Chapter3ArthurMutationStatus TrySetAgentEnabled(bool enabled, out string reason);
        Chapter3ArthurMutationStatus TrySetPhysicsHeld(bool held, out string reason);
        /// <summary>
        /// Position is a tuple of three floats named X, Y and Z, with yaw given separately in
        /// degrees.
        /// </summary>
        Chapter3ArthurMutationStatus TrySetTransform((float X, float Y, float Z) position, float yawDegrees, out string reason);
        Chapter3ArthurMutationStatus TrySetVisible(bool visible, out string reason);
        Chapter3ArthurMutationStatus TryFacePlayerDirect(out string reason);
        /// <summary>
        /// Reads back both the position and whether the agent is enabled, the same two values that
        /// TrySetTransform and TrySetAgentEnabled write.
        /// </summary>
        Chapter3ArthurMutationStatus TryReadPlacement(out (float X, float Y, float Z) position, out bool agentEnabled, out string reason);
    }

    public interface IChapter3ArthurPhone
    {
        /// <summary>
        /// Takes the stages as a read-only list and the chapter day as an int, and reports through
        /// a bool and an out reason rather than a status enum.
        /// </summary>
        bool TryCall(Chapter3ArthurVisitKind kind, IReadOnlyList<string> stages, int chapterDay, out string reason);
    }

    public interface IChapter3ArthurSpeedControl
    {
        bool TryReadSpeeds(out float moveSpeed, out float agentSpeed);
        /// <summary>
        /// Hands back the agent speed after the boost, so the caller can compare it with the speeds
        /// TryReadSpeeds reported.
        /// </summary>
        bool TryAddBoost(float boostedSpeed, out float agentSpeedAfter);
        bool TryRemoveBoost();
    }

    public interface IChapter3ArthurVisitConditions
    {
        bool TryRead(out Chapter3ArthurVisitConditions conditions);
    }

    public interface IChapter3ArthurWorld
    {
        bool HasAuthority { get; }
        Chapter3ArthurReadStatus TryReadArthur(out Chapter3ArthurSnapshot snapshot);
        Chapter3ArthurMutationStatus TryMoveOutOfSight(out string reason);
        Chapter3ArthurMutationStatus TryParkArthur(out string reason);
        Chapter3ArthurMutationStatus TryVerifyAppearancePaths(out string reason);
        Chapter3ArthurMutationStatus TryComeArthur(out string reason);
        Chapter3ArthurMutationStatus TrySayArthur(string text, out string reason);
        Chapter3ArthurMutationStatus TryLeaveArthur(out string reason);
        Chapter3ArthurMutationStatus TryFacePlayer(out string reason);
        Chapter3ArthurMutationStatus TryFacePlayerAtHq(out string reason);
        /// <summary>
        /// Returns a local position and a yaw in degrees, the same float-tuple shape that the HQ
        /// body's TrySetTransform takes.
        /// </summary>
        Chapter3ArthurMutationStatus TryCaptureHqSpot(out (float X, float Y, float Z) local, out float yawDegrees, out string reason);
        Chapter3ArthurMutationStatus TryPlaceAtHq(out string reason);
        Chapter3ArthurMutationStatus TryResumeWalk(out string reason);
        Chapter3ArthurMutationStatus TryDedupeArthur(out string reason);
        Chapter3ArthurMutationStatus TryPlayAnimationTrigger(string trigger, out string reason);
        /// <summary>
        /// Apart from HasAuthority, this is the only member here that returns a bare bool with no
        /// out data.
        /// </summary>
        bool PollArthurImpact();
    }

    // --- Beatings ------------------------------------------------------------

    public interface IChapter3BeatProbeWorld
    {
        bool IsHost { get; }
        bool TryReadSnapshot(out Chapter3BeatSnapshot snapshot, out string reason);
        /// <summary>
        /// TryReadInvincible and TrySetInvincible form a read and write pair over the same flag,
        /// each with its own out reason.
        /// </summary>
        bool TryReadInvincible(out bool on, out string reason);
        bool TrySetInvincible(bool on, out string reason);
    }

    public interface IChapter3BeatingHq
    {
        bool PlayerInsideHq { get; }
        bool TryExit(out string reason);
    }

    public interface IChapter3BeatingWorld
    {
        bool IsHost { get; }
        bool IsPlayerSpawned { get; }
        /// <summary>
        /// Health and maximum health are read together as floats, while TrySetHealth writes back a
        /// single float.
        /// </summary>
        bool TryReadHealth(out float health, out float maxHealth, out string reason);
        bool TrySetHealth(float health, out string reason);
        bool TryLock(out string reason);
        bool TryUnlock(out string reason);
        bool TryFadeOut(out string reason);
        bool TryFadeIn(out string reason);
        bool TryJoltCamera(out string reason);
        /// <summary>
        /// Besides the reason, this returns the woke-at position as an X, Y, Z tuple and a property
        /// code string.
        /// </summary>
        bool TryMoveToWake(out (float X, float Y, float Z) wokeAt, out string propertyCode, out string reason);
        bool TryOpenBill(out string reason);
    }

    // --- Checkpoints and pursuit ---------------------------------------------

    public interface IChapter3CheckpointHost
    {
        /// <summary>
        /// Exposes the whole Chapter3State alongside a checkpoint-target read and write. The write
        /// reports success as a bool, but the read has no failure path in its signature.
        /// </summary>
        Chapter3State State { get; }
        Chapter3CheckpointTarget ReadCheckpointTarget();
        bool TryWriteCheckpointTarget(Chapter3CheckpointTarget target);
    }

    public interface IChapter3CheckpointWorld
    {
        bool IsHost { get; }
        /// <summary>
        /// Every member except IsHost returns a Chapter3CheckpointWorldStatus, whose zero value is
        /// Ok, so an unset status reads as success.
        /// </summary>
        Chapter3CheckpointWorldStatus TryReadOwnedPropertyPositions(out IReadOnlyList<Chapter3OwnedPropertyPosition> positions);
        Chapter3CheckpointWorldStatus TryReadLastVisitedPropertyCode(out string propertyCode);
        Chapter3CheckpointWorldStatus TryReadNativeCheckpointPositions(out IReadOnlyList<Chapter3NativeCheckpointPosition> positions);
        /// <summary>
        /// Returns a string handle that TryDespawnCheckpoint, TryReadSpawnedNative and
        /// TryReadStandPoints all take, so the handle has to be kept for as long as the checkpoint
        /// is used.
        /// </summary>
        Chapter3CheckpointWorldStatus TrySpawnCheckpoint(string label, float x, float y, float z, float yawDegrees, out string handle);
        Chapter3CheckpointWorldStatus TryDespawnCheckpoint(string handle);
        /// <summary>
        /// Yields the native checkpoint typed only as object, which is the type
        /// IOcOfficerWorld.TryBindToCheckpoint and its bound-state reads accept, so the value can
        /// be handed on without a cast.
        /// </summary>
        Chapter3CheckpointWorldStatus TryReadSpawnedNative(string handle, out object nativeCheckpoint);
        /// <summary>
        /// This call is addressed by a location string, not by a spawned handle.
        /// </summary>
        Chapter3CheckpointWorldStatus TrySetNativeCheckpoint(string location, bool enabled);
        Chapter3CheckpointWorldStatus TryReadPlayerCameraPose(out Chapter3CameraPose pose);
        Chapter3CheckpointWorldStatus TryReadStandPoints(string handle, out IReadOnlyList<Chapter3StandPoint> points);
    }

    public interface IChapter3CurfewReader
    {
        bool TryReadActive(out bool active);
    }

    public interface IChapter3DayClock
    {
        /// <summary>
        /// These are plain C# events: the clock keeps a reference to each subscribed handler until
        /// it is removed with -=, so subscribers have to unsubscribe before they can be released.
        /// </summary>
        event Action DayPassed;
        event Action WeekPassed;
        bool TryReadElapsedDays(out int elapsedDays);
    }

    public interface IChapter3ForcedWantedDispatch
    {
        /// <summary>
        /// Carries the session epoch and load epoch, the same Guid and long pair that the
        /// local-pressure evidence writer and tier-transition sink take, plus a correlation id. The
        /// outcome comes back as a NativeLawResponseResult.
        /// </summary>
        bool TryDispatch(string playerId, Guid sessionEpoch, long loadEpoch, string correlationId, out NativeLawResponseResult result);
    }

    public interface IChapter3HqPresence
    {
        bool ChapterActive { get; }
        bool PlayerInsideHq { get; }
    }

    public interface IChapter3PlayerExposureReader
    {
        bool TryRead(out Chapter3PlayerExposure exposure);
    }

    public interface IChapter3PresentationCommandSink
    {
        Chapter3ReplyResult TryInvoke(Chapter3PresentationCommand command);
    }

    /// <summary>
    /// This interface is internal, so unlike the public ports around it, it is not visible outside
    /// this assembly unless friend access is granted.
    /// </summary>
    internal interface IChapter3PressureQaTarget
    {
        IReadOnlyList<string> PressureStatus();
    }

    public interface IChapter3ProductionDemandWorld
    {
        /// <summary>
        /// Reads return Release1SmallCourtesyWorldReadStatus and writes return
        /// Release1SmallCourtesyWorldMutationStatus, while TryReadHqDoor alone reports through a
        /// bool.
        /// </summary>
        Release1SmallCourtesyWorldReadStatus TryReadWarehouseStations(out IReadOnlyList<Chapter3DemandStationSnapshot> stations);
        Release1SmallCourtesyWorldReadStatus TryReadProductInfo(string productId, out Chapter3DemandWorldProductInfo info);
        Release1SmallCourtesyWorldReadStatus TryReadPackagingUnits(string packagingId, out int units);
        Release1SmallCourtesyWorldReadStatus TryReadFamilyLockerSlots(out IReadOnlyList<Chapter3DemandLockerSlot> slots);
        Release1SmallCourtesyWorldMutationStatus TrySetFamilyLockerSlotLocked(int slotIndex, bool locked);
        /// <summary>
        /// Locker slots are addressed by an int index, and the quantity amount is an int.
        /// </summary>
        Release1SmallCourtesyWorldMutationStatus TryChangeFamilyLockerSlotQuantity(int slotIndex, int amount);
        Release1SmallCourtesyWorldMutationStatus TryEnsureFamilyLockerName();
        bool TryReadHqDoor(out float x, out float y, out float z);
    }

    public interface IChapter3PursuitHold
    {
        /// <summary>
        /// Reads three values in one call, but only timeSinceSighted has a writer, so the level and
        /// search time can be read here but not set.
        /// </summary>
        bool TryRead(out int pursuitLevel, out float timeSinceSighted, out float searchTime);
        bool TryWriteTimeSinceSighted(float value);
    }

    public interface IChapter3StoryGate
    {
        bool IsEnvelopeSatisfied();
    }

    public interface IChapter3WantedWriter
    {
        /// <summary>
        /// Returns the level read back after the write, which callers can compare with
        /// Chapter3PursuitLevels.Arresting.
        /// </summary>
        bool TrySetArresting(out int readBackLevel);
    }

    public interface IChapter3WarehouseOwnership
    {
        bool IsOwned();
    }

    // --- HQ-door fingerprint source ------------------------------------------

    public interface ISyndicateHqDoorSource
    {
        /// <summary>
        /// The fingerprint and Generation are separate properties, so a caller reads both and keeps
        /// them as a pair that IsCurrent can test later.
        /// </summary>
        SyndicateHqDoorFingerprint CurrentFingerprint { get; }

        long Generation { get; }

        int SubscriptionCount { get; }

        /// <summary>
        /// Returns a fingerprint through an out parameter with a bool result, separately from the
        /// CurrentFingerprint property.
        /// </summary>
        bool TryResolveFresh(out SyndicateHqDoorFingerprint fingerprint);

        /// <summary>
        /// TryAttach, Detach and TryDispose each report a bool outcome, while EvictRetainedForLoad
        /// returns nothing.
        /// </summary>
        bool TryAttach();

        bool Detach();

        bool IsCurrent(SyndicateHqDoorFingerprint fingerprint, long generation);

        bool TryDispose();

        void EvictRetainedForLoad();
    }

    public interface ISyndicateHqListenerRegistration
    {
        string StableIdentity { get; }
        /// <summary>
        /// Removal passes failure text out through a string, and StableIdentity names the
        /// registration as a string.
        /// </summary>
        bool TryRemove(out string failure);
    }
}
