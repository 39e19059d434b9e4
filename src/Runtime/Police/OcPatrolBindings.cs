using System;
using System.Collections.Generic;
using System.Linq;

namespace OrganizedCrime.Runtime.Police;

/// <summary>
/// Which clone walks or drives which patrol, with the group and leased car each one holds. Every
/// foot patrol gets its own group, because stopping a patrol empties its whole group. A binding
/// whose cleanup failed stays listed as "cleanup pending" until an unbind gets through.
/// </summary>
internal sealed class OcPatrolBindings
{
    private const string Bound = "bound";
    private const string CleanupPending = "cleanup pending";

    private readonly IOcPatrolNative _native;
    private readonly List<Binding> _bindings = new();

    internal OcPatrolBindings(IOcPatrolNative native) => _native = native ?? throw new ArgumentNullException(nameof(native));

    internal IReadOnlyList<OcPatrolSnapshot> Snapshot()
        => _bindings.Select(b => new OcPatrolSnapshot(b.Officer, b.Duty, b.Route.Key, b.Car is not null, b.State)).ToArray();

    internal int PatrolGroupCount() => _bindings.Count(b => b.Group is not null);

    /// <summary>
    /// Puts the clone on the route of that duty nearest the target. A clone already on patrol is
    /// taken off it first; a clone still on checkpoint duty, no route or no spare car is NotReady.
    /// </summary>
    internal OcOfficerWorldStatus TryBind(OcOfficerCloneRef clone, OcPatrolDuty duty, OcOfficerPosition target, out string detail)
    {
        if (!_native.IsHost) { detail = "not host"; return OcOfficerWorldStatus.NotHost; }
        if (!target.IsFinite) { detail = "patrol target not finite"; return OcOfficerWorldStatus.Rejected; }
        if (Find(clone) is not null)
        {
            var unbind = TryUnbind(clone, out detail);
            if (unbind != OcOfficerWorldStatus.Ok) return unbind;
        }

        object group = null;
        object car = null;
        try
        {
            var prepare = _native.PrepareForPatrol(clone, out detail);
            if (prepare != OcOfficerWorldStatus.Ok) return prepare;
            var route = OcPatrolRouteSelector.Closest(_native.ReadRoutes(duty), target);
            if (route is null) { detail = $"no {duty} patrol route"; return OcOfficerWorldStatus.NotReady; }
            if (duty == OcPatrolDuty.Foot)
            {
                group = _native.CreateFootGroup(route);
                _native.StartFoot(clone, group);
            }
            else
            {
                car = _native.LeaseVehicle(target);
                if (car is null) { detail = "no police car can be spared"; return OcOfficerWorldStatus.NotReady; }
                _native.StartVehicle(clone, route, car);
            }

            _bindings.Add(new Binding(clone, duty, route, group, car));
            detail = $"{duty} patrol on {route.Key}" + (car is null ? string.Empty : "; car leased");
            return OcOfficerWorldStatus.Ok;
        }
        catch (Exception ex)
        {
            // A half-started patrol is stopped again and its car handed back, best effort.
            try { _native.Stop(clone, duty, group, car); } catch { }
            if (car is not null) { try { _native.ReturnVehicleOnClear(car); } catch { } }
            detail = $"patrol start failed ({ex.GetType().Name}: {ex.Message})";
            return OcOfficerWorldStatus.Failed;
        }
    }

    /// <summary>
    /// Stops the clone's patrol and returns its car. A clone without a patrol is Ok; a failed stop
    /// or return keeps the binding as "cleanup pending" and reports NotReady, so callers retry.
    /// </summary>
    internal OcOfficerWorldStatus TryUnbind(OcOfficerCloneRef clone, out string detail)
    {
        var binding = Find(clone);
        if (binding is null) { detail = "no patrol"; return OcOfficerWorldStatus.Ok; }
        try
        {
            _native.Stop(binding.Officer, binding.Duty, binding.Group, binding.Car);
            if (binding.Car is not null) _native.ReturnVehicle(binding.Car);
        }
        catch (Exception ex)
        {
            binding.State = CleanupPending;
            detail = $"patrol cleanup pending ({ex.GetType().Name}: {ex.Message})";
            return OcOfficerWorldStatus.NotReady;
        }

        _bindings.Remove(binding);
        detail = $"{binding.Duty} patrol on {binding.Route.Key} stopped" + (binding.Car is null ? string.Empty : "; car returned");
        return OcOfficerWorldStatus.Ok;
    }

    /// <summary>Stops every patrol, best effort, and forgets them all (teardown).</summary>
    internal void ClearPatrols()
    {
        foreach (var binding in _bindings.ToArray())
        {
            try { _native.Stop(binding.Officer, binding.Duty, binding.Group, binding.Car); } catch { }
            if (binding.Car is not null) { try { _native.ReturnVehicleOnClear(binding.Car); } catch { } }
        }
        _bindings.Clear();
    }

    private Binding Find(OcOfficerCloneRef clone) => _bindings.FirstOrDefault(b => b.Officer == clone);

    private sealed class Binding(OcOfficerCloneRef officer, OcPatrolDuty duty, OcPatrolRoute route, object group, object car)
    {
        internal OcOfficerCloneRef Officer { get; } = officer;
        internal OcPatrolDuty Duty { get; } = duty;
        internal OcPatrolRoute Route { get; } = route;
        internal object Group { get; } = group;
        internal object Car { get; } = car;
        internal string State { get; set; } = Bound;
    }
}
