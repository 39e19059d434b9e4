/*
 * Provides lifecycle steps and checks for cloned officers. Prepare runs stripping, dependency
 * binding and GUID refresh in a fixed order. Quiesce always stops updates, even if unequipping
 * fails. RetireMissingRoot attempts every teardown step regardless of failures. Copies and
 * StaleCopies filter candidate objects by caller-supplied predicates. The record structs carry
 * boolean probe results, which OcOfficerCombatIssues and OcOfficerPursuitIssues turn into
 * issue-code strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OrganizedCrime.Runtime.Police;

internal static class OcOfficerCloneLifetime
{
    internal static void RejectCleanup(string reason, Action<string> warn)
    {
        // A null or throwing warn callback cannot prevent the exception carrying the same reason
        // from being thrown.
        try { warn?.Invoke(reason); } catch { }
        throw new InvalidOperationException(reason);
    }

    internal static T[] OwnedCombat<T>(T[] behaviours, Func<T, bool> owned)
    {
        // Throws on an empty array or on any element the predicate rejects; otherwise the same
        // array instance is returned.
        if (behaviours.Length == 0 || behaviours.Any(behaviour => !owned(behaviour)))
            throw new InvalidOperationException("Clone needs a nonempty owned CombatBehaviour set.");
        return behaviours;
    }

    /// <summary>
    /// The "D" format gives 32 hex digits in hyphen-separated 8-4-4-4-12 groups.
    /// </summary>
    internal static string NewGuid() => Guid.NewGuid().ToString("D");

    /// <summary>
    /// The callbacks run strictly in this order; an exception from one skips the later ones.
    /// </summary>
    internal static void Prepare(Action stripCopies, Action bindDependencies,
        Action freshGuid)
    {
        stripCopies();
        bindDependencies();
        freshGuid();
    }

    internal static void Quiesce(Action unequip, Action stopUpdates)
    {
        // The finally block runs stopUpdates even when unequip throws, and the exception still
        // propagates afterward.
        try { unequip(); }
        finally { stopUpdates(); }
    }

    internal static void RetireMissingRoot(Action stop, Action despawn, Action destroy, Action forget)
    {
        // Each step's exception is swallowed, so a failing despawn still lets destroy and forget
        // run.
        foreach (var step in new[] { stop, despawn, destroy, forget })
            try { step(); } catch { }
    }

    /// <summary>
    /// An item is stale when it is owned and alive but not bound to the clone; the result is an
    /// array snapshot.
    /// </summary>
    internal static IReadOnlyList<T> StaleCopies<T>(IEnumerable<T> items,
        Func<T, bool> owned, Func<T, bool> alive, Func<T, bool> boundToClone)
        => Copies(items, owned, alive)
            .Where(item => !boundToClone(item))
            .ToArray();

    /// <summary>
    /// This overload also keeps items needed for combat out of the stale list.
    /// </summary>
    internal static IReadOnlyList<T> StaleCopies<T>(IEnumerable<T> items,
        Func<T, bool> owned, Func<T, bool> alive, Func<T, bool> boundToClone,
        Func<T, bool> requiredForCombat)
        => Copies(items, owned, alive)
            .Where(item => !requiredForCombat(item) && !boundToClone(item))
            .ToArray();

    internal static IReadOnlyList<T> Copies<T>(IEnumerable<T> items,
        Func<T, bool> owned, Func<T, bool> alive)
        => items.Where(item => owned(item) && alive(item)).ToArray();
}

internal readonly record struct OcOfficerDependencyState(
    bool Avatar, bool Movement, bool Agent, bool MovementOwner,
    bool SpeedController, bool OffMeshLink = true);

internal readonly record struct OcEquippableDependency(string Id, bool Avatar,
    bool Light, bool RequiredCombatWeapon = false);

internal readonly record struct OcOfficerCombatState(bool Behaviour,
    bool VirtualWeapon, bool VirtualWeaponOwned, bool CurrentWeapon,
    bool CurrentWeaponOwned, bool CurrentAvatar, string ComponentKind = null);

internal static class OcOfficerCombatIssues
{
    /// <summary>
    /// Without a behaviour, only "combat.behaviour" is reported. Example: VirtualWeapon false and
    /// CurrentWeapon true but unowned yields "combat.VirtualPunchWeapon" and
    /// "combat.currentWeapon.owner".
    /// </summary>
    internal static IReadOnlyList<string> Read(OcOfficerCombatState state)
    {
        var issues = new List<string>();
        if (!state.Behaviour) issues.Add("combat.behaviour");
        else
        {
            if (!state.VirtualWeapon) issues.Add("combat.VirtualPunchWeapon");
            else if (!state.VirtualWeaponOwned) issues.Add("combat.VirtualPunchWeapon.owner");
            if (state.CurrentWeapon)
            {
                if (!state.CurrentWeaponOwned) issues.Add("combat.currentWeapon.owner");
                if (!state.CurrentAvatar) issues.Add("combat.currentWeapon.avatar");
            }
        }
        // With ComponentKind "Kind", "combat.behaviour" becomes "combat.behaviour@Kind".
        return state.ComponentKind == null ? issues
            : issues.Select(issue => issue + "@" + state.ComponentKind).ToArray();
    }
}

internal readonly record struct OcOfficerPursuitState(bool Officer,
    bool OfficerOwned, bool PoliceBelt, bool Baton, bool Taser, bool Gun);

internal static class OcOfficerPursuitIssues
{
    internal static IReadOnlyList<string> Read(OcOfficerPursuitState state)
    {
        var issues = new List<string>();
        // The officer checks form a chain that reports only the first failure, while the three
        // weapon checks are independent; for example, Officer false with all weapons missing gives
        // four issues.
        if (!state.Officer) issues.Add("combat.pursuit.officer");
        else if (!state.OfficerOwned) issues.Add("combat.pursuit.officer.owner");
        else if (!state.PoliceBelt) issues.Add("combat.pursuit.officer.PoliceBelt");
        if (!state.Baton) issues.Add("combat.pursuit.Weapon_Baton");
        if (!state.Taser) issues.Add("combat.pursuit.Weapon_Taser");
        if (!state.Gun) issues.Add("combat.pursuit.Weapon_Gun");
        return issues;
    }
}
