using System;
using S1API.Entities;
using S1API.Law;
using S1API.Property;

namespace OrganizedCrime.Runtime;

/// <summary>
/// The player exposure read behind <see cref="IChapter3PlayerExposureReader"/>.
/// <see cref="Player.IsInVehicle"/> gives the on-foot signal, the current property the outdoors
/// signal, <see cref="CrimeData.CurrentPursuitLevel"/> the pursuit level (null when the crime data
/// is missing) and <see cref="Player.IsArrested"/> the arrest signal. Fail-closed throughout: a
/// missing local player or a thrown read reports exposure not proven.
/// </summary>
public sealed class S1ApiChapter3PlayerExposureReader : IChapter3PlayerExposureReader
{
    private readonly Action<string> _warn;
    private bool _disposed;

    /// <param name="warn">The owner's single named-exception boundary.</param>
    public S1ApiChapter3PlayerExposureReader(Action<string> warn)
    {
        _warn = warn ?? throw new ArgumentNullException(nameof(warn));
    }

    public bool TryRead(out Chapter3PlayerExposure exposure)
    {
        // The default has pursuit and arrest both null, meaning unknown. The visit check then
        // treats an unknown pursuit as not clear.
        exposure = new Chapter3PlayerExposure(false, false, null, null, "the player exposure was unreadable.");
        if (_disposed)
        {
            return false;
        }

        try
        {
            Player? player = Player.Local;
            if (player == null)
            {
                exposure = new Chapter3PlayerExposure(false, false, null, null, "the local player was missing.");
                return false;
            }

            bool onFoot = !player.IsInVehicle;
            PropertyWrapper? property = player.CurrentProperty;
            PlayerCrimeData? crime = player.CrimeData;
            // Any current property, whether owned or not, counts as being indoors.
            bool outdoors = property == null;
            // Stays null when crime data is missing, so a missing read is not mistaken for pursuit
            // level 0.
            int? pursuit = crime == null ? null : (int)crime.CurrentPursuitLevel;
            bool arrested = player.IsArrested;

            exposure = new Chapter3PlayerExposure(
                onFoot, outdoors, pursuit, arrested,
                Describe(onFoot, property == null, property?.PropertyCode, crime));
            return true;
        }
        catch (Exception exception)
        {
            _warn($"Chapter 3 player exposure failed closed: {exception.GetType().Name}.");
            exposure = new Chapter3PlayerExposure(false, false, null, null, "the player exposure threw.");
            return false;
        }
    }

    public void Dispose() => _disposed = true;

    /// <summary>
    /// A short line describing the player&apos;s exposure.
    /// </summary>
    private static string Describe(bool onFoot, bool outdoors, string? propertyCode, PlayerCrimeData? crime)
    {
        // Checks run in the same order as the visit rule, vehicle then indoors then pursuit, so
        // the detail names the first failing condition.
        if (!onFoot)
        {
            return "the player is in a vehicle.";
        }

        if (!outdoors)
        {
            // A blank property code falls back to the generic wording.
            return string.IsNullOrWhiteSpace(propertyCode)
                ? "the player is inside a property."
                : $"the player is inside {propertyCode}.";
        }

        if (crime == null)
        {
            return "the player's crime data was unreadable.";
        }

        return crime.CurrentPursuitLevel == PursuitLevel.None
            ? "on foot, outdoors, clear of pursuit."
            : $"the player is at pursuit level {crime.CurrentPursuitLevel}.";
    }
}
