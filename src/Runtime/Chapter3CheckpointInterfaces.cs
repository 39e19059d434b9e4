using System.Collections.Generic;
using OrganizedCrime.Model;

namespace OrganizedCrime.Runtime;

// The checkpoint service's two ports: the Chapter 3 state it keeps its daily pick in, and the world
// it spawns checkpoints into.
public interface IChapter3CheckpointHost
{
    Chapter3State State { get; }
    Chapter3CheckpointTarget ReadCheckpointTarget();
    bool TryWriteCheckpointTarget(Chapter3CheckpointTarget target);
}

public interface IChapter3CheckpointWorld
{
    bool IsHost { get; }
    Chapter3CheckpointWorldStatus TryReadOwnedPropertyPositions(out IReadOnlyList<Chapter3OwnedPropertyPosition> positions);
    Chapter3CheckpointWorldStatus TryReadLastVisitedPropertyCode(out string propertyCode);
    Chapter3CheckpointWorldStatus TryReadNativeCheckpointPositions(out IReadOnlyList<Chapter3NativeCheckpointPosition> positions);
    /// <summary>
    /// The handle returned here is the key for despawn, native lookup and stand points. A
    /// status of InvalidHandle exists for a handle these calls cannot use.
    /// </summary>
    Chapter3CheckpointWorldStatus TrySpawnCheckpoint(string label, float x, float y, float z, float yawDegrees, out string handle);
    Chapter3CheckpointWorldStatus TryDespawnCheckpoint(string handle);
    /// <summary>
    /// Typed object, keeping game types out of the signature.
    /// IOcOfficerWorld.TryBindToCheckpoint accepts the same object type.
    /// </summary>
    Chapter3CheckpointWorldStatus TryReadSpawnedNative(string handle, out object nativeCheckpoint);
    Chapter3CheckpointWorldStatus TrySetNativeCheckpoint(string location, bool enabled);
    Chapter3CheckpointWorldStatus TryReadPlayerCameraPose(out Chapter3CameraPose pose);
    Chapter3CheckpointWorldStatus TryReadStandPoints(string handle, out IReadOnlyList<Chapter3StandPoint> points);
}
