using System;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Police;
using OrganizedCrime.Runtime.Platform;
using UnityEngine;

namespace OrganizedCrime.Runtime.Police;

internal sealed partial class OcOfficerSpawner
{
    /// <summary>
    /// Points the clone's movement at the clone's own speed controller (and the controller back at
    /// that movement), walking at the template officer's default speed. Runs while the clone is
    /// inactive, before anything reads a speed.
    /// </summary>
    private static void BindSpeedController(GameObject root, PoliceOfficer clone, PoliceOfficer templateOfficer)
    {
        if (root.activeInHierarchy)
            throw new InvalidOperationException("Speed controller binding requires an inactive clone.");
        var controllers = root.GetComponentsInChildren<NPCSpeedController>(true);
        if (controllers.Length != 1 || !IsInside(root, controllers[0]) || controllers[0] == null)
            throw new InvalidOperationException($"Clone needs exactly one owned NPCSpeedController (found {controllers.Length}).");
        var controller = controllers[0];
        var movement = clone.Movement;
        if (movement == null || !IsInside(root, movement))
            throw new InvalidOperationException("Clone speed controller needs the clone's own movement.");
        movement._speedController = controller;
        controller.Movement = movement;
        var templateSpeed = templateOfficer != null && templateOfficer.Movement != null ? templateOfficer.Movement.SpeedController : null;
        if (UnityLife.IsAlive(templateSpeed) && float.IsFinite(templateSpeed.DefaultWalkSpeed) && templateSpeed.DefaultWalkSpeed > 0f)
            controller.DefaultWalkSpeed = templateSpeed.DefaultWalkSpeed;
        if (movement.SpeedController != controller || controller.Movement != movement)
            throw new InvalidOperationException("Clone speed controller binding did not read back.");
    }

    /// <summary>
    /// Gives the woken clone its own NPC id, so lookups by id never confuse it with the native
    /// officer it was copied from. The out text is the identity on success and the reason on
    /// failure.
    /// </summary>
    private static bool TryAssignCloneId(PoliceOfficer clone, PoliceOfficer templateOfficer, string cloneId, out string identityOrError)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(cloneId)) { identityOrError = "clone id empty"; return false; }
            var pointer = clone.Pointer.ToInt64();
            var registry = NPCManager.NPCRegistry;
            if (registry != null)
                for (var i = 0; i < registry.Count; i++)
                {
                    var other = registry[i];
                    if (other != null && other.ID == cloneId && other.Pointer.ToInt64() != pointer)
                    { identityOrError = $"clone id {cloneId} already taken by another NPC"; return false; }
                }

            clone.ID = cloneId;
            if (clone.ID != cloneId) { identityOrError = "clone id did not read back"; return false; }
            var templateId = templateOfficer != null ? templateOfficer.ID : "unknown";
            identityOrError = $"ID {cloneId} (template {templateId}), GUID {clone.GUID}";
            return true;
        }
        catch (Exception ex)
        {
            identityOrError = "clone id assignment threw (" + ex.GetType().Name + ")";
            return false;
        }
    }
}
