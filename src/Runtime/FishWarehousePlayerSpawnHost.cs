/*
 * Attaches a pair of player spawn points, one exterior and one interior, built from a fixed
 * definition, to a target, and holds them until disposal. TryAttach checks the layout, has the
 * target create and assign both points, and tries to ground the exterior. It then confirms the
 * target still holds both points before storing the target and points together. Until that last
 * step, IsReady and the Created properties report nothing. Any exception during the attach tears
 * the target down and returns false. Dispose tears down the stored target once and clears every
 * reference.
 */
using System;
using OrganizedCrime.Model;

namespace OrganizedCrime.Runtime;

public sealed class FishWarehousePlayerSpawnHost<TPoint> : IDisposable
    where TPoint : class
{
    private IFishWarehousePlayerSpawnTarget<TPoint>? _target;
    private TPoint? _exterior;
    private TPoint? _interior;
    private bool _disposed;

    /// <summary>
    /// All three references are assigned together only at the end of a successful attach, so a
    /// partly finished attach never reads as ready.
    /// </summary>
    public bool IsReady => !_disposed && _target is not null
                           && _exterior is not null && _interior is not null;

    public TPoint? CreatedExterior => IsReady ? _exterior : null;

    public TPoint? CreatedInterior => IsReady ? _interior : null;

    /// <summary>
    /// Returns false without calling the target when not ready; otherwise the target checks that
    /// its Property still holds these exact two points.
    /// </summary>
    public bool CreatedSpawnsRetained() =>
        IsReady && _target!.SpawnsRetained(_exterior!, _interior!);

    /// <summary>
    /// Attach the authored native spawn transforms. Success does not grant the
    /// Property to the player, require staff, change management, or alter money.
    /// Any validation or retention failure tears down only these transforms.
    /// </summary>
    public bool TryAttach(
        IFishWarehousePlayerSpawnTarget<TPoint>? target,
        Action<string>? log = null)
    {
        // Repeated calls after success return true without creating a second pair of points.
        if (IsReady)
        {
            return true;
        }

        if (target is null)
        {
            return false;
        }

        try
        {
            // The layout is checked before any transform exists, and throwing sends control to the
            // catch so the target is torn down.
            if (!FishWarehousePlayerSpawnDefinition.HasValidLayout())
            {
                throw new InvalidOperationException(
                    "Fish Warehouse player spawn definition failed its room contract.");
            }

            var exteriorDefinition = FishWarehousePlayerSpawnDefinition.PlayerExteriorSpawn;
            var interiorDefinition = FishWarehousePlayerSpawnDefinition.PlayerInteriorSpawn;

            var exterior = target.CreateSpawnPoint(
                exteriorDefinition.Name,
                exteriorDefinition.X,
                exteriorDefinition.Y,
                exteriorDefinition.Z,
                exteriorDefinition.YawDegrees);

            var interior = target.CreateSpawnPoint(
                interiorDefinition.Name,
                interiorDefinition.X,
                interiorDefinition.Y,
                interiorDefinition.Z,
                interiorDefinition.YawDegrees);

            // Both points are assigned before grounding and the retention check, so that check
            // sees the final assignment.
            target.SetExteriorSpawn(exterior);
            target.SetInteriorSpawn(interior);

            // A failed grounding is only logged, and the exterior keeps its room-frame height.
            if (!target.TryGroundExterior(exterior))
            {
                log?.Invoke(
                    "Fish Warehouse exterior player spawn found no ground below; " +
                    "keeping the room-frame height.");
            }

            if (!target.SpawnsRetained(exterior, interior))
            {
                throw new InvalidOperationException(
                    "Fish Warehouse Property did not retain the player spawn references.");
            }

            // Fields are set only after every step passed, which keeps IsReady false on any
            // failure.
            _target = target;
            _exterior = exterior;
            _interior = interior;
            return true;
        }
        catch (Exception exception)
        {
            // Tears down the passed target, because the fields do not refer to it yet.
            target.Teardown();
            log?.Invoke($"Fish Warehouse player spawns failed safely: {exception.Message}");
            return false;
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set before teardown, so a second Dispose returns early even if Teardown throws.
        _disposed = true;
        try
        {
            _target?.Teardown();
        }
        catch
        {
            // A stale wrapper must not crash object teardown.
        }

        _target = null;
        _exterior = default;
        _interior = default;
    }
}
