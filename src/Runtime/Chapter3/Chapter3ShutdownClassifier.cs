using System;
using System.Linq;
using OrganizedCrime.Model;

namespace OrganizedCrime.Runtime.Chapter3;

internal static class Chapter3ShutdownClassifier
{
    internal static Chapter3ShutdownObservation Classify(
        Release1ProductionActivitySnapshot? snapshot, string code,
        out Release1ProductionPropertySnapshot? target)
    {
        target = null;
        // Null snapshot or blank code cannot be matched to a property.
        if (snapshot is null || string.IsNullOrWhiteSpace(code))
        {
            return Chapter3ShutdownObservation.Unreadable;
        }
        try
        {
            // An invalid snapshot is reported as unreadable, not as unowned.
            snapshot.Validate();
        }
        catch (ArgumentException)
        {
            return Chapter3ShutdownObservation.Unreadable;
        }
        // Exact, case-sensitive code match; duplicates make SingleOrDefault throw, which is not
        // caught here.
        target = snapshot.Properties.SingleOrDefault(p => p.PropertyCode == code);
        if (target is null)
        {
            return Chapter3ShutdownObservation.NotOwned;
        }
        // Any employee work in progress or running station counts as still producing.
        return target.Employees.Any(e => e.IsAnyWorkInProgress) ||
            target.Stations.Any(s => s.Running)
            ? Chapter3ShutdownObservation.Working : Chapter3ShutdownObservation.Quiet;
    }
}

/// <summary>
/// What a production read says about the shutdown target: unreadable and not-owned hold or cancel
/// the job, working blocks the quiet window, quiet lets it run.
/// </summary>
internal enum Chapter3ShutdownObservation
{
    Unreadable,
    NotOwned,
    Working,
    Quiet,
}
