/*
 * Checks, rewires and tears down a cloned police officer's GameObject hierarchy, and reports on
 * it. Its avatar, combat behaviours, movement, NavMeshAgent and equippables must all sit under the
 * clone root. StripCopies and BindDependencies need an inactive root and throw
 * InvalidOperationException when a rule fails. FreshGuid and DeregisterGuid track the clone's GUID
 * and later remove it from the game's GUID registry. Quiesce stops the clone, and Dependencies
 * builds a diagnostic string. Inside is the ownership test used throughout, and CleanupWarnings is
 * the one warning state shared by every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2Cpp;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.AvatarFramework.Equipping;
using Il2CppScheduleOne.Combat;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.Police;
using MelonLoader;
using UnityEngine;
using Avatar = Il2CppScheduleOne.AvatarFramework.Avatar;
using OrganizedCrime.Runtime.Platform;

namespace OrganizedCrime.Runtime.Police;

/// <summary>Boundary-checked native lifetime work for cloned police officers.</summary>
internal static class OcOfficerNativeLifetime
{
    /// <summary>
    /// Shared by all clones; StripCopies feeds it through a lambda that passes the root name and a
    /// reason, and ResetCleanupWarnings clears it.
    /// </summary>
    private static readonly OcOfficerCleanupWarnings CleanupWarnings = new();

    internal static void ResetCleanupWarnings() => CleanupWarnings.Reset();

    internal static void StripCopies(
        GameObject root,
        PoliceOfficer officer)
    {
        // Both flags are checked, so a root whose own flag is set but whose parent is inactive is
        // still rejected.
        if (!UnityLife.IsAlive(root) ||
            root.activeSelf ||
            root.activeInHierarchy)
        {
            throw new InvalidOperationException(
                "Equippable cleanup requires an inactive clone.");
        }

        var warn = new Action<string>(reason => CleanupWarnings.Observe(
            root.name,
            reason,
            OrganizedCrimeLog.Warning));
        // OwnedAvatar throws unless exactly one avatar is found under the root; the first owned
        // combat behaviour's punch weapon is kept for the checks below.
        var avatar = OwnedAvatar(root, officer);
        var combats = OwnedCombat(root, officer);
        var combat = combats[0];
        var punch = combat.VirtualPunchWeapon;
        // Every owned combat behaviour's punch weapon must lie under the root, and this is checked
        // before anything is destroyed.
        foreach (var ownedCombat in combats)
        {
            if (!Inside(root, ownedCombat.VirtualPunchWeapon))
            {
                throw new InvalidOperationException(
                    "Clone needs an owned CombatBehaviour.VirtualPunchWeapon.");
            }
        }
        // All equippables under the root, inactive ones included, go to StaleCopies with
        // predicates for ownership, liveness, binding to this avatar and being a punch weapon;
        // that helper chooses which items count as stale.
        var stale = OcOfficerCloneLifetime.StaleCopies(
            root.GetComponentsInChildren<AvatarEquippable>(true),
            item => Inside(root, item),
            item => UnityLife.IsAlive(item),
            item => UnityLife.IsAlive(item.avatar) &&
                item.avatar == avatar,
            item => item == punch || combats.Any(
                other => item == other.VirtualPunchWeapon));
        // This first pass only checks. Inside(go, x) is true when x is on go or below it, so
        // destroying such an object would take a punch weapon or combat behaviour with it.
        foreach (var item in stale)
        {
            var go = item.gameObject;
            if (Inside(go, punch) ||
                Inside(go, combat) ||
                combats.Any(other =>
                    Inside(go, other) ||
                    Inside(go, other.VirtualPunchWeapon)))
            {
                OcOfficerCloneLifetime.RejectCleanup(
                    "Stale equippable contains a clone combat dependency.",
                    warn);
            }
        }
        // The avatar keeps its current equippable only if that item is alive, under the root and
        // bound to this avatar; otherwise the backing field is cleared so no outside or dead
        // reference remains.
        var current = avatar.CurrentEquippable;
        if (!UnityLife.IsAlive(current) ||
            !Inside(root, current) ||
            !UnityLife.IsAlive(current.avatar) ||
            current.avatar != avatar)
        {
            avatar._CurrentEquippable_k__BackingField = null;
        }
        foreach (var item in stale)
        {
            // DestroyImmediate also destroys children, so an item nested under one destroyed
            // earlier in this loop is already dead and is skipped.
            if (!UnityLife.IsAlive(item))
            {
                continue;
            }

            var go = item.gameObject;
            // Destroying the root, the officer's object or the avatar's object would take down the
            // whole clone.
            if (go == root ||
                go == officer.gameObject ||
                go == avatar.gameObject)
            {
                OcOfficerCloneLifetime.RejectCleanup(
                    "Equippable shares a clone dependency object.",
                    warn);
            }
            // DestroyImmediate removes the object before this method returns, unlike the deferred
            // Destroy used by Unequip.
            item.enabled = false;
            UnityEngine.Object.DestroyImmediate(go);
        }
    }

    internal static void BindDependencies(
        GameObject root,
        PoliceOfficer officer)
    {
        // Binding is done only while the clone cannot run its own update logic.
        if (root.activeInHierarchy || root.activeSelf)
        {
            throw new InvalidOperationException(
                "Dependency binding requires an inactive clone.");
        }

        // Exactly one NPCMovement and one NavMeshAgent must exist under the root, inactive ones
        // included; finding zero or two throws.
        var movements = root.GetComponentsInChildren<NPCMovement>(true);
        if (movements.Length != 1 || !Inside(root, movements[0]))
        {
            throw new InvalidOperationException("Clone needs one owned movement.");
        }

        var movement = movements[0];
        var agents = root.GetComponentsInChildren<UnityEngine.AI.NavMeshAgent>(true);
        if (agents.Length != 1 || !Inside(root, agents[0]))
        {
            throw new InvalidOperationException("Clone needs one owned NavMeshAgent.");
        }

        // The backing fields are written directly, linking the officer to its movement, the
        // movement to its agent and back to the officer, and the officer to its owned avatar.
        officer._Movement_k__BackingField = movement;
        movement._agent = agents[0];
        movement._npc = officer;
        officer.Avatar = OwnedAvatar(root, officer);
        // The values are read back through the getters, so a write that did not take through the
        // interop layer is caught here.
        if (movement._agent != agents[0] ||
            movement._npc != officer ||
            officer.Movement != movement)
        {
            throw new InvalidOperationException(
                "Clone dependency binding did not read back.");
        }
    }

    internal static void FreshGuid(
        PoliceOfficer officer,
        OcOfficerGuidOwnership ownership)
    {
        // The GUID is tracked under the officer's native pointer before it is assigned; Guid.Parse
        // throws on a malformed value before BakedGUID changes.
        var value = OcOfficerCloneLifetime.NewGuid();
        ownership.Track(
            officer.Pointer.ToInt64(),
            Guid.Parse(value));
        officer.BakedGUID = value;
        if (officer.BakedGUID != value)
        {
            throw new InvalidOperationException(
                "Fresh clone GUID did not read back.");
        }
    }

    internal static void DeregisterGuid(Guid guid, long pointer)
    {
        // The "D" format is the 36-character hyphenated form, which the Il2Cpp Guid constructor
        // parses.
        var il2cpp = new Il2CppSystem.Guid(guid.ToString("D"));
        var byGuid = Il2Cpp.GUIDManager.guidToObject;
        if (byGuid != null &&
            byGuid.TryGetValue(il2cpp, out var owner))
        {
            // If a different live object now owns this GUID, the method returns and leaves both
            // the map and the registered list unchanged.
            if (owner != null &&
                owner.Pointer.ToInt64() != pointer)
            {
                return;
            }
            byGuid.Remove(il2cpp);
        }

        var list = Il2Cpp.GUIDManager.registeredGUIDs;
        if (list != null)
        {
            // Remove drops one match per call, so looping until it returns false clears every
            // duplicate.
            while (list.Remove(il2cpp)) { }
        }
    }

    internal static void Quiesce(
        GameObject root,
        PoliceOfficer officer)
    {
        // Unequipping and stopping movement are passed as two separate actions to the shared
        // quiesce helper.
        OcOfficerCloneLifetime.Quiesce(
            () => Unequip(root, officer),
            () =>
            {
                // The finally deactivates the root even if disabling a movement throws.
                try
                {
                    foreach (var movement in
                        root.GetComponentsInChildren<NPCMovement>(true))
                    {
                        if (!Inside(root, movement))
                        {
                            continue;
                        }
                        movement.enabled = false;
                        movement.StopAllCoroutines();
                    }
                }
                finally
                {
                    root.SetActive(false);
                }
            });
    }

    private static void Unequip(GameObject root, PoliceOfficer officer)
    {
        var avatar = OwnedAvatar(root, officer);
        // A managed copy of the component array is iterated, and only items under the root are
        // handled.
        foreach (var item in root.GetComponentsInChildren<AvatarEquippable>(true).ToArray())
        {
            if (!Inside(root, item))
            {
                continue;
            }
            item.enabled = false;
            // TryCast gives null for non-flashlights. A flashlight is unequipped only while its
            // Light is alive, and items bound to another avatar are skipped for Unequip but still
            // destroyed.
            var flashlight = item.TryCast<FlashlightAvatarEquippable>();
            if (item.avatar == avatar &&
                (flashlight == null ||
                    UnityLife.IsAlive(flashlight.Light)))
            {
                item.Unequip();
            }
            var go = item.gameObject;
            if (go != root &&
                go != officer.gameObject &&
                go != avatar.gameObject)
            {
                // Destroy is deferred to the end of the frame.
                UnityEngine.Object.Destroy(go);
            }
        }
        // The current equippable is cleared unconditionally, since every owned item has just been
        // disabled or queued for destruction.
        avatar._CurrentEquippable_k__BackingField = null;
    }

    private static Avatar OwnedAvatar(GameObject root, PoliceOfficer officer)
    {
        // The search starts at the officer but accepts only an avatar that lies under the root.
        var avatars = officer.GetComponentsInChildren<Avatar>(true);
        if (avatars.Length != 1 || !Inside(root, avatars[0]))
        {
            throw new InvalidOperationException("Clone needs one owned avatar.");
        }
        return avatars[0];
    }

    private static CombatBehaviour[] OwnedCombat(
        GameObject root,
        PoliceOfficer officer)
    {
        // Combat behaviours are gathered from the officer, inactive ones included, and
        // OcOfficerCloneLifetime filters them using Inside.
        return OcOfficerCloneLifetime.OwnedCombat(
            officer.GetComponentsInChildren<CombatBehaviour>(true).ToArray(),
            behaviour => Inside(root, behaviour));
    }

    /// <summary>
    /// True for a live component on the root itself or on any descendant at any depth; a sibling of
    /// the root gives false.
    /// </summary>
    internal static bool Inside(GameObject root, Component component)
        => UnityLife.IsAlive(component) &&
            (component.transform == root.transform ||
                component.transform.IsChildOf(root.transform));

    internal static string Dependencies(
        GameObject root,
        PoliceOfficer officer,
        bool awaitingCombatStart = false)
    {
        // Any exception becomes "dependencies: unknown (ExceptionTypeName)", so callers always get
        // a string.
        try
        {
            if (!UnityLife.IsAlive(officer))
            {
                return "missing=clone";
            }
            var avatar = officer.Avatar;
            var behaviour = officer.Behaviour;
            var combat = UnityLife.IsAlive(behaviour)
                ? behaviour.CombatBehaviour
                : null;
            var movement = officer.Movement;
            var ownedMovement = Inside(root, movement);
            var agent = ownedMovement ? movement._agent : null;
            // Stays true unless the agent is alive, enabled, on the NavMesh and on an off-mesh
            // link; only then must the link component be alive. A disabled agent gives true.
            var offMeshLinkSafe =
                UnityLife.IsAlive(agent) &&
                agent.enabled &&
                agent.isOnNavMesh &&
                agent.isOnOffMeshLink
                    ? UnityLife.IsAlive(agent.currentOffMeshLinkData.offMeshLink)
                    : true;
            // Every flag after the second is false when the movement is not owned.
            var runtime = new OcOfficerDependencyState(
                Inside(root, avatar),
                ownedMovement,
                ownedMovement && Inside(root, agent),
                ownedMovement && movement._npc == officer,
                ownedMovement && movement._speedController != null,
                offMeshLinkSafe);
            var equippables = new List<OcEquippableDependency>();
            var ownedCombats = root.GetComponentsInChildren<CombatBehaviour>(true)
                .Where(other => Inside(root, other)).ToArray();
            var weapons = ownedCombats.Select(other => other.VirtualPunchWeapon).ToArray();
            foreach (var item in root.GetComponentsInChildren<AvatarEquippable>(true).ToArray())
            {
                // While the root is inactive, punch weapons are left out. Once it is active they
                // are listed, and the last field marks them as owned weapons.
                if (!UnityLife.IsAlive(item) ||
                    (!root.activeInHierarchy && weapons.Any(weapon => item == weapon)))
                {
                    continue;
                }
                var flashlight = item.TryCast<FlashlightAvatarEquippable>();
                equippables.Add(new OcEquippableDependency(
                    item.Pointer.ToString(),
                    item.avatar == avatar && UnityLife.IsAlive(item.avatar),
                    flashlight == null || UnityLife.IsAlive(flashlight.Light),
                    Inside(root, item) && weapons.Any(weapon => item == weapon)));
            }
            var issues = OcOfficerDependencyIssues.Read(
                runtime,
                equippables,
                awaitingCombatStart);
            // This is added after the shared rules run, and only when the officer's combat
            // behaviour lies outside the root.
            if (!Inside(root, combat))
            {
                issues.Add("combat.behaviour");
            }
            foreach (var other in ownedCombats)
            {
                var punch = other.VirtualPunchWeapon;
                var weapon = other.currentWeapon;
                // The first field is always true, because each entry here is an owned combat
                // behaviour.
                var combatState = new OcOfficerCombatState(
                    true,
                    UnityLife.IsAlive(punch),
                    Inside(root, punch),
                    UnityLife.IsAlive(weapon),
                    Inside(root, weapon),
                    UnityLife.IsAlive(weapon) &&
                        UnityLife.IsAlive(weapon.avatar) &&
                        weapon.avatar == avatar,
                    other.GetIl2CppType().Name);
                issues.AddRange(OcOfficerCombatIssues.Read(combatState));
                // Pursuit checks are skipped while combat has not started.
                if (awaitingCombatStart)
                {
                    continue;
                }
                var pursuit = other.TryCast<PursuitBehaviour>();
                if (pursuit == null || !UnityLife.IsAlive(pursuit))
                {
                    continue;
                }
                var pursuedOfficer = pursuit.officer;
                var pursuitState = new OcOfficerPursuitState(
                    UnityLife.IsAlive(pursuedOfficer),
                    UnityLife.IsAlive(pursuedOfficer) &&
                        pursuedOfficer == officer,
                    UnityLife.IsAlive(pursuedOfficer) &&
                        pursuedOfficer == officer &&
                        UnityLife.IsAlive(pursuedOfficer.PoliceBelt),
                    UnityLife.IsAlive(pursuit.Weapon_Baton),
                    UnityLife.IsAlive(pursuit.Weapon_Taser),
                    UnityLife.IsAlive(pursuit.Weapon_Gun));
                issues.AddRange(OcOfficerPursuitIssues.Read(pursuitState));
            }
            if (UnityLife.IsAlive(avatar))
            {
                var currentEquippable = avatar.CurrentEquippable;
                if (UnityLife.IsAlive(currentEquippable) &&
                    !Inside(root, currentEquippable))
                {
                    issues.Add("equippable.currentOwner");
                }
            }
            // With issues "combat.behaviour" and "equippable.currentOwner", the report begins
            // "dependencies: missing=combat.behaviour,equippable.currentOwner"; a null movement
            // prints an empty enabled value.
            return $"dependencies: {(issues.Count == 0 ? "ok" : "missing=" + string.Join(",", issues))}; active={root.activeInHierarchy}; movement enabled={movement?.enabled}; GUID={officer.GUID}";
        }
        catch (Exception ex)
        {
            return "dependencies: unknown (" + ex.GetType().Name + ")";
        }
    }
}
