/*
 * Lists reasons a custody entry can be rejected; None is first, so it is the default value.
 */
namespace OrganizedCrime.Model;

public enum CustodyEntryRejectReason
{
    None,
    MissingIdentity,
    ExistingCustody,
    StaleEpoch,
    ConfirmationMissing,
    PlayerMismatch,
    AlreadyCommitted
}
