/*
 * Puts the fish warehouse property host behind the chapter 3 warehouse capacity interface, passing
 * each read or command straight to the host and holding no state but that host. Any exception from
 * the host becomes a false result. The two methods that return a report write the exception
 * message into it instead. The read methods give zeroed outputs when the host throws.
 */
using System;

namespace OrganizedCrime.Runtime
{
    public sealed class Chapter3WarehouseCapacityApplier : IChapter3WarehouseCapacity
    {
        private readonly IFishWarehousePropertyHost _host;

        public Chapter3WarehouseCapacityApplier(IFishWarehousePropertyHost host)
        {
            // A null host fails here at construction, so the methods below never need to check for
            // it.
            _host = host ?? throw new ArgumentNullException(nameof(host));
        }

        public bool IsAttached()
        {
            try
            {
                // A throw while checking readiness is reported as not attached, so callers never
                // see the exception.
                return _host.IsEmployeeInfrastructureReady;
            }
            catch
            {
                return false;
            }
        }

        public bool TryApplyCapacity(int capacity)
        {
            try
            {
                return _host.TrySetEmployeeCapacity(capacity);
            }
            catch
            {
                return false;
            }
        }

        public bool TryMoveIdleGroupToPlayer(out string report)
        {
            try
            {
                return _host.TryMoveIdlePointsToPlayer(out report);
            }
            catch (Exception ex)
            {
                report = "Chapter 3 QA capacity here failed: " + ex.Message;
                return false;
            }
        }

        public bool TryReadLive(out int capacity, out int idlePointCount)
        {
            // The catch returns without assigning, so the outputs get zeros first to satisfy the
            // out rules.
            capacity = 0;
            idlePointCount = 0;
            try
            {
                return _host.TryReadEmployeeCapacity(out capacity, out idlePointCount);
            }
            catch
            {
                return false;
            }
        }

        public bool TryReadPlayerSpawns(out FishWarehousePlayerSpawnQaSnapshot snapshot)
        {
            snapshot = new FishWarehousePlayerSpawnQaSnapshot(0f, 0f, 0f, false, false, 0f, 0f, 0f, false, false);
            try
            {
                return _host.TryReadPlayerSpawns(out snapshot);
            }
            catch
            {
                // The host may have written part of the snapshot before throwing, so the catch
                // replaces it with the all-zero, all-false default.
                snapshot = new FishWarehousePlayerSpawnQaSnapshot(0f, 0f, 0f, false, false, 0f, 0f, 0f, false, false);
                return false;
            }
        }

        public bool TryMovePlayerSpawnToPlayer(bool exterior, out string report)
        {
            try
            {
                return _host.TryMovePlayerSpawnToPlayer(exterior, out report);
            }
            catch (Exception ex)
            {
                report = "Chapter 3 QA spawn here refused: the warehouse threw (" + ex.Message + ").";
                return false;
            }
        }
    }
}
