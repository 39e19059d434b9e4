using Il2CppScheduleOne.Interaction;
using OrganizedCrime.Model;

namespace OrganizedCrime.Runtime;

/// <summary>
/// One resolved native door candidate for a door fingerprint.
/// </summary>
public sealed record SyndicateHqDoorResolution(
    SyndicateHqDoorFingerprint Fingerprint,
    InteractableObject InteractableObject);
