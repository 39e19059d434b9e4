/*
 * Immutable record with value equality that groups three integer counts into one value.
 */
namespace OrganizedCrime.Model;

public sealed record FishWarehouseDetectorColliderBindingDiagnostics(
    int RuntimeReferenceCount,
    int HierarchyColliderCount,
    int OwnedBoxColliderCount);
