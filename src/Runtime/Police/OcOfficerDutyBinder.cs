/*
 * Binds cloned police officers to road checkpoints on the host, takes them off again, and switches
 * off the duty behaviours copied from the source officer. TryBindToCheckpoint checks the
 * checkpoint, the host role and the clone, then passes OcCheckpointBindSequence.TryBind ordered
 * steps: ready the checkpoint, disable copied duties, map the clone's NPC pointer in
 * OcCheckpointSwapState, assign and enable the checkpoint behaviour. Unbinding runs through
 * UnbindCloneForRemove, which PrepareForPatrol wraps. The swap map is shared static state, cleared
 * per clone or all at once, while the context supplies the host flag, the warning callback and a
 * one-shot dialogue warning flag.
 */
using OrganizedCrime.Runtime.Platform;
using UnityEngine;

namespace OrganizedCrime.Runtime.Police;

internal sealed partial class OcOfficerDutyBinder
{
    /// <summary>
    /// Instance methods read IsHost, _warn and _dialogueWarned from here, so one binder shares its
    /// dialogue warning state with everything else using the same context.
    /// </summary>
    private readonly OcOfficerWorldContext _context;

    /// <summary>
    /// Captures the checkpoint behaviour, its NPC and its target before unbinding. It then gives
    /// TryUnbind an unbind action and a predicate that stays true while the officer is still tied
    /// to the checkpoint (behaviour enabled or active, or the officer listed in the target's
    /// AssignedNPCs).
    /// </summary>
    internal static OcOfficerWorldStatus PrepareForPatrol(
        Il2CppScheduleOne.Police.PoliceOfficer officer,
        out string detail)
    {
        long npcPointer;
        Il2CppScheduleOne.NPCs.Behaviour.CheckpointBehaviour checkpoint;
        Il2CppScheduleOne.Police.RoadCheckpoint target;
        Il2CppScheduleOne.NPCs.NPC npc;
        try
        {
            checkpoint = officer.CheckpointBehaviour;
            npc = UnityLife.IsAlive(checkpoint) ? checkpoint.Npc : null;
            // When the behaviour or its NPC is dead, the officer's own pointer is used as the
            // swap-map key instead.
            npcPointer = UnityLife.IsAlive(npc)
                ? npc.Pointer.ToInt64()
                : officer.Pointer.ToInt64();
            target = UnityLife.IsAlive(checkpoint) ? checkpoint.Checkpoint : null;
            return OcPatrolCheckpointTransition.TryUnbind(
                () =>
                {
                    var unbound = UnbindCloneForRemove(officer, npcPointer);
                    // Checkpoint dialogue is switched off after the unbind, and the unbind result
                    // string is what the action returns.
                    SetCheckpointDialogue(officer, false);
                    return unbound;
                },
                () => UnityLife.IsAlive(checkpoint) &&
                      (checkpoint.Enabled ||
                       checkpoint.Active ||
                       (UnityLife.IsAlive(target) &&
                        target.AssignedNPCs != null &&
                        target.AssignedNPCs.Contains(npc ?? officer))),
                out detail);
        }
        catch (System.Exception ex)
        {
            // Any exception during capture or unbinding is reported as NotReady rather than
            // Failed, with the exception type in the detail.
            detail = $"checkpoint cleanup pending ({ex.GetType().Name}); patrol not ready";
            return OcOfficerWorldStatus.NotReady;
        }
    }

    /// <summary>
    /// Only disables; active behaviours are not deactivated here and the checkpoint behaviour is
    /// left alone. DisableIfEnabled throws when a live behaviour has no live stack, so this method
    /// can throw.
    /// </summary>
    internal static void SuppressForPatrol(Il2CppScheduleOne.Police.PoliceOfficer officer)
    {
        DisableIfEnabled(FindScheduleBehaviour(officer));
        DisableIfEnabled(officer.SentryBehaviour);
        DisableIfEnabled(officer.BodySearchBehaviour);
        DisableIfEnabled(officer.FootPatrolBehaviour);
        DisableIfEnabled(officer.VehiclePatrolBehaviour);
    }

    internal static void StopPatrolDuty(
        Il2CppScheduleOne.Police.PoliceOfficer officer,
        OcPatrolDuty duty)
    {
        // Foot selects the foot patrol behaviour; every other duty value selects the vehicle
        // patrol behaviour.
        Il2CppScheduleOne.NPCs.Behaviour.Behaviour behaviour = duty == OcPatrolDuty.Foot
            ? officer.FootPatrolBehaviour
            : officer.VehiclePatrolBehaviour;
        if (!UnityLife.IsAlive(behaviour))
            return;
        DisableIfEnabled(behaviour);
        if (behaviour.Active)
            behaviour.Deactivate();
        // Disable and Deactivate are verified afterwards, and a behaviour that stays enabled or
        // active is turned into an exception instead of a silent partial stop.
        if (behaviour.Enabled || behaviour.Active)
        {
            throw new System.InvalidOperationException(
                "Patrol duty is still enabled or active after stop.");
        }
    }

    internal OcOfficerDutyBinder(OcOfficerWorldContext context)
    {
        _context = context;
    }

    public OcOfficerWorldStatus TryBindToCheckpoint(
        OcOfficerCloneRef clone,
        object nativeCheckpoint,
        OcOfficerPosition? standPoint,
        out string detail)
    {
        detail = string.Empty;
        try
        {
            // The type check comes before the host check, so a wrong object is Rejected even on a
            // client.
            if (nativeCheckpoint is not Il2CppScheduleOne.Police.RoadCheckpoint target ||
                target == null)
            {
                detail = "not a RoadCheckpoint";
                return OcOfficerWorldStatus.Rejected;
            }

            if (!_context.IsHost)
            {
                detail = "not host";
                return OcOfficerWorldStatus.NotHost;
            }

            if (!OcOfficerSpawner.TryGetOfficer(clone, out var officer) || officer == null)
            {
                detail = "clone is gone";
                return OcOfficerWorldStatus.InvalidHandle;
            }

            var behaviour = officer.CheckpointBehaviour;
            if (behaviour == null)
            {
                detail = "CheckpointBehaviour missing";
                return OcOfficerWorldStatus.Failed;
            }

            var npc = behaviour.Npc;
            if (npc == null)
            {
                detail = "CheckpointBehaviour has no NPC";
                return OcOfficerWorldStatus.Failed;
            }

            long npcPointer;
            // Reading the pointer has its own try so this case gets a specific detail instead of
            // the generic outer failure.
            try
            {
                npcPointer = npc.Pointer.ToInt64();
            }
            catch
            {
                detail = "clone NPC pointer unreadable";
                return OcOfficerWorldStatus.Failed;
            }

            // Steps are handed over in this order: checkpoint enabled with stand points, copied
            // duties off, clone pointer mapped to target, checkpoint set, behaviour enabled.
            // SetCheckpoint receives the enum's default value; the link to this particular target
            // is the MapClone entry.
            var bind = OcCheckpointBindSequence.TryBind(
                () => EnsureCheckpointReady(target),
                () => DisableCopiedBehaviours(officer, behaviour, target),
                () => OcCheckpointSwapState.MapClone(npcPointer, target),
                () => behaviour.SetCheckpoint(
                    default(Il2CppScheduleOne.Law.CheckpointManager.ECheckpointLocation)),
                () =>
                {
                    // Enable is called only when needed, and the returned flag lets the sequence
                    // see whether enabling actually took effect.
                    if (!behaviour.Enabled)
                        behaviour.Enable();
                    return behaviour.Enabled;
                },
                out detail);

            // Stays "dialogue skipped" whenever the bind status is not Ok.
            var dialogue = "dialogue skipped";
            if (bind == OcOfficerWorldStatus.Ok)
            {
                dialogue = SetCheckpointDialogue(officer, true);
                // Any result not beginning with "dialogue set" counts as not applied; the warning
                // fires once per context, and later misses only show up in detail.
                if (!dialogue.StartsWith("dialogue set", System.StringComparison.Ordinal) &&
                    !_context._dialogueWarned)
                {
                    _context._dialogueWarned = true;
                    _context._warn(
                        "OC officer checkpoint dialogue not applied (" + dialogue +
                        "); clones on duty talk like ordinary NPCs.");
                }
            }
            // Appended whatever the bind status, so failures still carry the NPC pointer, the
            // Active flag and the assigned checkpoint.
            detail += "; " + dialogue +
                      $"; npc={npcPointer}, active={behaviour.Active}, " +
                      $"assigned={behaviour.AssignedCheckpoint}";

            return bind;
        }
        catch (System.Exception ex)
        {
            // Unlike the dialogue warning, this warning is raised on every failed call.
            _context._warn("OC officer checkpoint bind failed (" + ex.GetType().Name + ").");
            detail = "bind failed (" + ex.GetType().Name + ")";
            return OcOfficerWorldStatus.Failed;
        }
    }

    /// <summary>
    /// Forces the checkpoint into the Enabled state and applies it, ignoring ApplyState errors,
    /// then re-reads the state. Ready means Enabled plus at least one stand point; any exception
    /// reads as not ready.
    /// </summary>
    private static bool EnsureCheckpointReady(Il2CppScheduleOne.Police.RoadCheckpoint target)
    {
        try
        {
            if (target.ActivationState !=
                Il2CppScheduleOne.Police.RoadCheckpoint.ECheckpointState.Enabled)
            {
                target.ActivationState =
                    Il2CppScheduleOne.Police.RoadCheckpoint.ECheckpointState.Enabled;
                try
                {
                    target.ApplyState();
                }
                catch
                {
                }
            }

            if (target.ActivationState !=
                Il2CppScheduleOne.Police.RoadCheckpoint.ECheckpointState.Enabled)
                return false;

            var stands = target.StandPoints;
            return stands != null && stands.Length > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Counts behaviours actually turned off and returns it as text, e.g. an enabled schedule and
    /// foot patrol give "2 copied behaviour(s) off".
    /// </summary>
    private static string DisableCopiedBehaviours(
        Il2CppScheduleOne.Police.PoliceOfficer officer,
        Il2CppScheduleOne.NPCs.Behaviour.CheckpointBehaviour checkpoint,
        Il2CppScheduleOne.Police.RoadCheckpoint target)
    {
        var disabled = 0;

        if (DisableIfEnabled(FindScheduleBehaviour(officer)))
            disabled++;

        if (DisableIfEnabled(officer.FootPatrolBehaviour))
            disabled++;
        if (DisableIfEnabled(officer.VehiclePatrolBehaviour))
            disabled++;
        if (DisableIfEnabled(officer.SentryBehaviour))
            disabled++;
        if (DisableIfEnabled(officer.BodySearchBehaviour))
            disabled++;

        // The checkpoint behaviour is disabled only when it is active and aimed at a different
        // checkpoint; an inactive one or one already at the target is kept.
        if (IsActive(checkpoint) && !PointsAt(checkpoint, target))
        {
            if (DisableIfEnabled(checkpoint))
                disabled++;
        }

        return disabled + " copied behaviour(s) off";
    }

    /// <summary>
    /// Returns the first behaviour-stack entry that casts to ScheduleBehaviour, skipping null or
    /// unreadable entries. If none is found it falls back to a child search that includes inactive
    /// objects; any exception yields null.
    /// </summary>
    private static Il2CppScheduleOne.NPCs.Behaviour.Behaviour FindScheduleBehaviour(
        Il2CppScheduleOne.Police.PoliceOfficer officer)
    {
        try
        {
            var stack = officer.Behaviour?.behaviourStack;
            if (stack != null)
            {
                for (var i = 0; i < stack.Count; i++)
                {
                    Il2CppScheduleOne.NPCs.Behaviour.Behaviour candidate;
                    try
                    {
                        candidate = stack[i];
                    }
                    catch
                    {
                        continue;
                    }

                    if (candidate == null)
                        continue;
                    var schedule = candidate.TryCast<
                        Il2CppScheduleOne.NPCs.Behaviour.ScheduleBehaviour>();
                    if (schedule != null)
                        return schedule;
                }
            }

            var fallback = officer.GetComponentInChildren<
                Il2CppScheduleOne.NPCs.Behaviour.ScheduleBehaviour>(true);
            return fallback != null ? fallback : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Must run on an inactive clone, otherwise it throws. Each duty behaviour gets EnabledOnAwake
    /// and its Enabled backing field set false directly, without calling Disable. Non-duty
    /// behaviours keep their flags, but the NPCBehaviour's enabled list is cleared for all of them.
    /// </summary>
    internal static void PrepareCopiedBehaviours(GameObject root)
    {
        if (root.activeInHierarchy)
            throw new System.InvalidOperationException("Copied duty preparation requires an inactive clone.");

        foreach (var behaviour in 
                     root.GetComponentsInChildren<Il2CppScheduleOne.NPCs.Behaviour.Behaviour>(true))
        {
            if (!UnityLife.IsAlive(behaviour))
                continue;
            var isDuty = UnityLife.IsAlive(behaviour.TryCast<
                             Il2CppScheduleOne.NPCs.Behaviour.ScheduleBehaviour>()) ||
                         UnityLife.IsAlive(behaviour.TryCast<
                             Il2CppScheduleOne.NPCs.Behaviour.FootPatrolBehaviour>()) ||
                         UnityLife.IsAlive(behaviour.TryCast<
                             Il2CppScheduleOne.NPCs.Behaviour.VehiclePatrolBehaviour>()) ||
                         UnityLife.IsAlive(behaviour.TryCast<
                             Il2CppScheduleOne.NPCs.Behaviour.SentryBehaviour>()) ||
                         UnityLife.IsAlive(behaviour.TryCast<
                             Il2CppScheduleOne.NPCs.Behaviour.BodySearchBehaviour>()) ||
                         UnityLife.IsAlive(behaviour.TryCast<
                             Il2CppScheduleOne.NPCs.Behaviour.CheckpointBehaviour>());
            if (!isDuty)
                continue;
            behaviour.EnabledOnAwake = false;
            behaviour._Enabled_k__BackingField = false;
        }

        var npcBehaviour = root.GetComponentInChildren<
            Il2CppScheduleOne.NPCs.Behaviour.NPCBehaviour>(true);
        // A clone without an NPCBehaviour or its enabled list is treated as broken and throws
        // instead of being half prepared.
        if (!UnityLife.IsAlive(npcBehaviour) || npcBehaviour.enabledBehaviours == null)
            throw new System.InvalidOperationException("Clone enabled behaviour stack missing.");
        npcBehaviour.enabledBehaviours.Clear();
    }

    /// <summary>
    /// A dead behaviour returns false. A live one must have a live stack with an enabled list, else
    /// this throws. OcOfficerCopiedDuty.Disable gets the enabled check, the disable call, removal
    /// from the stack and a membership check, and callers count a true result as one behaviour
    /// disabled.
    /// </summary>
    private static bool DisableIfEnabled(Il2CppScheduleOne.NPCs.Behaviour.Behaviour behaviour)
    {
        if (!UnityLife.IsAlive(behaviour))
            return false;
        var stack = behaviour.beh;
        if (!UnityLife.IsAlive(stack) || stack.enabledBehaviours == null)
            throw new System.InvalidOperationException("Copied duty has no live behaviour stack.");
        return OcOfficerCopiedDuty.Disable(
            () => behaviour.Enabled,
            () => behaviour.Disable(),
            () => stack.RemoveEnabledBehaviour(behaviour),
            () => stack.enabledBehaviours.Contains(behaviour));
    }

    /// <summary>
    /// A read that throws is treated as not active.
    /// </summary>
    private static bool IsActive(Il2CppScheduleOne.NPCs.Behaviour.Behaviour behaviour)
    {
        try
        {
            return behaviour != null && behaviour.Active;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Compares native pointers, so two managed wrappers of the same native checkpoint match.
    /// Exceptions read as no match.
    /// </summary>
    private static bool PointsAt(
        Il2CppScheduleOne.NPCs.Behaviour.CheckpointBehaviour checkpoint,
        Il2CppScheduleOne.Police.RoadCheckpoint target)
    {
        try
        {
            var current = checkpoint.Checkpoint;
            return current != null &&
                   current.Pointer == target.Pointer;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Tolerates a null officer or an unreadable checkpoint behaviour. The action does nothing when
    /// the behaviour is missing or already disabled; otherwise it disables it over the network and
    /// turns dialogue off.
    /// </summary>
    internal static string UnbindCloneForRemove(
        Il2CppScheduleOne.Police.PoliceOfficer officer,
        long npcPointer)
    {
        Il2CppScheduleOne.NPCs.Behaviour.CheckpointBehaviour checkpoint = null;
        try
        {
            checkpoint = officer?.CheckpointBehaviour;
        }
        catch
        {
            checkpoint = null;
        }

        return OcCheckpointBindSequence.TryUnbind(
            npcPointer,
            () =>
            {
                if (checkpoint == null || !checkpoint.Enabled)
                    return;
                checkpoint.Disable_Networked(null);
                if (officer != null)
                    SetCheckpointDialogue(officer, false);
            });
    }

    public OcOfficerWorldStatus TryClearSwapMap(out string detail)
    {
        // Preset to the success text and overwritten only when clearing throws.
        detail = "swap map cleared";
        try
        {
            OcCheckpointSwapState.Clear();
            return OcOfficerWorldStatus.Ok;
        }
        catch (System.Exception ex)
        {
            _context._warn("OC officer swap clear failed (" + ex.GetType().Name + ").");
            detail = "swap clear failed (" + ex.GetType().Name + ")";
            return OcOfficerWorldStatus.Failed;
        }
    }

    public OcOfficerWorldStatus TryUnmapClone(
        OcOfficerCloneRef clone,
        out string detail)
    {
        detail = "swap entry cleared";
        try
        {
            // The map entry is removed by the clone's pointer, and failures warn every time like
            // the other swap operations.
            OcCheckpointSwapState.UnmapClone(clone.Pointer);
            return OcOfficerWorldStatus.Ok;
        }
        catch (System.Exception ex)
        {
            _context._warn("OC officer swap unmap failed (" + ex.GetType().Name + ").");
            detail = "swap unmap failed (" + ex.GetType().Name + ")";
            return OcOfficerWorldStatus.Failed;
        }
    }
}
