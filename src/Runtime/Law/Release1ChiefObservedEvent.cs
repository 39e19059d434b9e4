namespace OrganizedCrime.Runtime;

/// <summary>
/// What the Chief reacts to: a collection falling due, or heat crossing Watched or Critical.
/// The ledger treats every rise other than RoseToWatched as a lockdown announcement, so
/// CooledBelowWatched is routed to the lift instead of to Observe.
/// </summary>
public enum Release1ChiefObservedEvent
{
    CollectionDue,
    RoseToWatched,
    RoseToCritical,
    CooledBelowWatched
}
