/*
 * Strips avatar attachments from a cloned police officer while the clone is still inactive, and
 * counts them. RemoveBeforeActivation checks that the clone root is alive and inactive. It then
 * requires exactly one alive avatar inside that root, picks attachments through Select, and
 * destroys them at once. Count runs the same selection without destroying anything. Select gathers
 * the avatar's attachment components and passes them to OcOfficerStaleAttachments.Select with
 * ownership and liveness predicates.
 */
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.Core.Avatar;
using Il2CppScheduleOne.Police;
using System;
using System.Collections.Generic;
using UnityEngine;
namespace OrganizedCrime.Runtime.Police;

internal static class OcOfficerAttachmentCleanup
{
    internal static int RemoveBeforeActivation(GameObject root, PoliceOfficer officer)
    {
        // The clone root must be alive, with both activeInHierarchy and activeSelf false;
        // otherwise it throws before anything is touched.
        if (!Platform.UnityLife.IsAlive(root) || root.activeInHierarchy || root.activeSelf)
            throw new InvalidOperationException("Attachment cleanup requires an inactive clone.");
        // Passing true includes inactive children, which matters here because the whole clone is
        // inactive.
        var avatars = officer.GetComponentsInChildren<Avatar>(true);
        if (avatars.Length != 1 || !Platform.UnityLife.IsAlive(avatars[0]) ||
            !avatars[0].transform.IsChildOf(root.transform))
            throw new InvalidOperationException("Attachment cleanup requires one owned clone avatar.");
        // The returned count is the selection size, including any item that was no longer alive
        // when destruction was attempted.
        var selected = Select(avatars[0]);
        foreach (var item in selected)
            if (Platform.UnityLife.IsAlive(item))
                UnityEngine.Object.DestroyImmediate(item.gameObject);
        return selected.Count;
    }

    internal static int Count(Avatar avatar) => Select(avatar).Count;

    private static IReadOnlyList<AvatarAttachment> Select(Avatar avatar)
    {
        var components = new List<AvatarAttachment>();
        foreach (var component in avatar.GetComponentsInChildren<AvatarAttachment>(true))
            if (Platform.UnityLife.IsAlive(component))
            {
                // TryCast gives a typed wrapper for the native object; null or dead casts are
                // skipped.
                var cast = component.TryCast<AvatarAttachment>();
                if (Platform.UnityLife.IsAlive(cast)) components.Add(cast);
            }
        return OcOfficerStaleAttachments.Select(components,
            candidate => candidate.transform.IsChildOf(avatar.transform),
            candidate => Platform.UnityLife.IsAlive(candidate),
            candidate => Platform.UnityLife.IsAlive(candidate.Parent));
    }
}
