/*
 * Looks up an NPC's speed controller and NavMesh agent on every call, starting from a body
 * supplied by a delegate. With them it reads both speeds, adds a named walk/run speed control, or
 * removes that control again. Nothing is cached between calls, so each method resolves the body
 * anew. Adding and removing share the key "oc-arthur-visit", which ties a removal to the boost
 * added earlier. Only exceptions thrown by the public methods reach the warn callback; failures
 * inside resolution just return false.
 */
using System;
using Il2CppScheduleOne.NPCs;
using UnityEngine;
using UnityEngine.AI;

namespace OrganizedCrime.Runtime;

/// <summary>
/// Moves Arthur through NPCSpeedController.AddSpeedControl and reads two speeds: the controller's
/// MoveSpeed and the NavMeshAgent.speed the transform follows. A failed call fails closed.
/// </summary>
public sealed class S1ApiChapter3ArthurSpeedControl : IChapter3ArthurSpeedControl
{
    /// <summary>
    /// Invoked on every operation; a null body makes that operation return false.
    /// </summary>
    private readonly Func<GameObject> _resolveBody;
    private readonly Action<string> _warn;

    public S1ApiChapter3ArthurSpeedControl(Func<GameObject> resolveBody, Action<string> warn)
    {
        _resolveBody = resolveBody ?? throw new ArgumentNullException(nameof(resolveBody));
        _warn = warn ?? throw new ArgumentNullException(nameof(warn));
    }

    public bool TryReadSpeeds(out float moveSpeed, out float agentSpeed)
    {
        // NaN marks both outputs as unread whenever the method returns false.
        moveSpeed = float.NaN;
        agentSpeed = float.NaN;
        try
        {
            if (TryResolve(out NPCSpeedController controller, out NavMeshAgent agent) == false)
            {
                return false;
            }

            moveSpeed = controller.MoveSpeed;
            agentSpeed = agent.speed;
            return true;
        }
        catch (Exception exception)
        {
            _warn($"OC-134 Arthur walk speed read failed ({exception.GetType().Name}).");
            return false;
        }
    }

    public bool TryAddBoost(float boostedSpeed, out float agentSpeedAfter)
    {
        agentSpeedAfter = float.NaN;
        // Rejects NaN, infinities, zero and negatives before touching the game; for example 0f or
        // float.PositiveInfinity returns false with agentSpeedAfter still NaN.
        if (float.IsFinite(boostedSpeed) == false || boostedSpeed <= 0f)
        {
            return false;
        }

        try
        {
            if (TryResolve(out NPCSpeedController controller, out NavMeshAgent agent) == false)
            {
                return false;
            }

            // This key must match the one in TryRemoveBoost, or the control added here could not
            // be removed by it.
            controller.AddSpeedControl(
                "oc-arthur-visit",
                boostedSpeed,
                2,
                SpeedControl.EType.WALK_RUN);
            // Read within the same call right after the add, so the caller sees the agent speed as
            // it stands at that moment.
            agentSpeedAfter = agent.speed;
            return true;
        }
        catch (Exception exception)
        {
            _warn($"OC-134 Arthur walk speed boost failed ({exception.GetType().Name}).");
            return false;
        }
    }

    public bool TryRemoveBoost()
    {
        try
        {
            // Only the controller is used, but TryResolve still requires the agent, so a missing
            // agent also blocks removal.
            if (TryResolve(out NPCSpeedController controller, out _) == false)
            {
                return false;
            }

            controller.RemoveSpeedControl("oc-arthur-visit");
            return true;
        }
        catch (Exception exception)
        {
            _warn($"OC-134 Arthur walk speed removal failed ({exception.GetType().Name}).");
            return false;
        }
    }

    /// <summary>
    /// Follows body, then the NPC component, then Movement, then SpeedController and _agent; any
    /// null link or exception yields false with both outputs null, and nothing is logged here.
    /// </summary>
    private bool TryResolve(out NPCSpeedController? controller, out NavMeshAgent? agent)
    {
        controller = null;
        agent = null;
        try
        {
            GameObject? body = _resolveBody();
            if (body == null)
            {
                return false;
            }

            NPCMovement? movement = body.GetComponent<NPC>()?.Movement;
            if (movement == null)
            {
                return false;
            }

            controller = movement.SpeedController;
            agent = movement._agent;
            // The agent is a Unity component, so != null also treats a destroyed agent as missing.
            return controller is not null && agent != null;
        }
        catch
        {
            controller = null;
            agent = null;
            return false;
        }
    }
}
