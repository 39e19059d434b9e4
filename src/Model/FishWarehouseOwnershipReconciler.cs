namespace OrganizedCrime.Model;

/// <summary>
/// Decides whether a delivery dock already reads owned, given four signals.
/// The native ownership flag wins when it reports true. Otherwise, a sidecar
/// flag or any captured object or employee counts as ownership. With no
/// signal the dock is not owned.
/// </summary>
public static class FishWarehouseOwnershipReconciler
{
    public static bool IsOwnedByEvidence(
        bool sidecarOwned,
        int capturedObjectCount,
        int capturedEmployeeCount,
        bool? nativeIsOwned)
    {
        // A native false or null does not override the other signals; only a native true settles
        // ownership on its own.
        if (nativeIsOwned == true)
        {
            return true;
        }

        if (sidecarOwned)
        {
            return true;
        }

        // Counts are only tested against zero, so negative counts read as no evidence.
        return capturedObjectCount > 0 || capturedEmployeeCount > 0;
    }
}
