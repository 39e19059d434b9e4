using System;
using System.Collections.Generic;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.Police;
using OrganizedCrime.Runtime.Platform;
using UnityEngine;

namespace OrganizedCrime.Runtime.Police;

/// <summary>
/// Keeps the one inactive copy of a native police officer that clones are made from. The copy is
/// taken under an inactive holder, so none of its scripts ever wake: it never lists itself among
/// the officers or NPCs and never runs a duty.
/// </summary>
internal sealed class OcOfficerTemplateBuilder
{
    private readonly OcOfficerWorldContext _context;

    internal OcOfficerTemplateBuilder(OcOfficerWorldContext context) => _context = context;

    public OcOfficerWorldStatus TryEnsureTemplate(string templateId, out OcOfficerTemplateStatus status, out string detail)
    {
        status = new OcOfficerTemplateStatus(false, false, 0, templateId);
        detail = string.Empty;
        try
        {
            if (!_context.IsHost) { detail = "not host"; return OcOfficerWorldStatus.NotHost; }
            if (_context._template is { } current)
            {
                if (current.TemplateId == templateId && TemplateValid(out status))
                {
                    detail = "template ready";
                    return OcOfficerWorldStatus.Ok;
                }
                // A template of another id, or one whose copy died, is replaced rather than reused.
                DestroyTemplate();
                status = new OcOfficerTemplateStatus(false, false, 0, templateId);
            }

            var source = PickSource();
            if (source is null) { detail = "no native police officer to copy"; return OcOfficerWorldStatus.NotReady; }

            var holder = new GameObject(templateId + " holder");
            GameObject root;
            try
            {
                holder.SetActive(false);
                root = UnityEngine.Object.Instantiate(source.gameObject, holder.transform, false);
                // Inactive before it leaves the inactive holder, so it stays asleep on its own.
                root.SetActive(false);
                root.transform.SetParent(null, true);
            }
            finally
            {
                UnityEngine.Object.Destroy(holder);
            }

            root.name = templateId;
            var officers = root.GetComponentsInChildren<PoliceOfficer>(true);
            if (officers.Length != 1 || !UnityLife.IsAlive(officers[0]) || !AllInside(root, officers[0]))
            {
                UnityEngine.Object.Destroy(root);
                detail = $"copy of {source.ID} is not a self-contained officer";
                return OcOfficerWorldStatus.Failed;
            }

            _context._template = new OcOfficerWorldContext.OfficerTemplate(root, officers[0], templateId);
            if (!TemplateValid(out status))
            {
                DestroyTemplate();
                detail = $"copy of {source.ID} has no single top NetworkObject";
                return OcOfficerWorldStatus.Failed;
            }

            detail = $"template {templateId} copied from {source.ID}";
            return OcOfficerWorldStatus.Ok;
        }
        catch (Exception ex)
        {
            _context._warn("OC officer template build failed (" + ex.GetType().Name + ").");
            detail = "template build failed (" + ex.GetType().Name + ")";
            return OcOfficerWorldStatus.Failed;
        }
    }

    /// <summary>
    /// Present means the copy and its officer are alive and asleep; Registered means it also has
    /// the one top NetworkObject the server can spawn a clone by.
    /// </summary>
    internal bool TemplateValid(out OcOfficerTemplateStatus status)
    {
        var template = _context._template;
        status = new OcOfficerTemplateStatus(false, false, 0, template?.TemplateId);
        if (template is null) return false;
        var present = UnityLife.IsAlive(template.Root) && UnityLife.IsAlive(template.Officer) && !template.Root.activeSelf;
        NetworkObject top = null;
        var registered = present && OcOfficerSpawner.TrySelectTopNetwork(template.Root, template.Officer, out top);
        status = new OcOfficerTemplateStatus(present, registered, registered ? top.PrefabId : (ushort)0, template.TemplateId);
        return present && registered;
    }

    /// <summary>
    /// Reports a fault found while cloning from this template. The roster answers TemplateFault by
    /// destroying the template, so the next spawn copies a fresh one.
    /// </summary>
    internal OcOfficerWorldStatus FaultTemplate(OcOfficerWorldContext.OfficerTemplate template, string reason, out string detail)
    {
        detail = $"template {template?.TemplateId ?? "unknown"} fault: {reason}";
        return OcOfficerWorldStatus.TemplateFault;
    }

    public OcOfficerWorldStatus TryDestroyTemplate(out string detail)
    {
        try
        {
            detail = DestroyTemplate() ? "template destroyed" : "no template";
            return OcOfficerWorldStatus.Ok;
        }
        catch (Exception ex)
        {
            _context._template = null;
            detail = "template destroy failed (" + ex.GetType().Name + ")";
            return OcOfficerWorldStatus.Failed;
        }
    }

    public OcOfficerWorldStatus TryReadTemplateStatus(out OcOfficerTemplateStatus status)
    {
        status = new OcOfficerTemplateStatus(false, false, 0, _context._template?.TemplateId);
        if (!_context.IsHost) return OcOfficerWorldStatus.NotHost;
        TemplateValid(out status);
        return OcOfficerWorldStatus.Ok;
    }

    /// <summary>
    /// The parts of an officer that must belong to its own shell: copied movement and behaviour
    /// pointing at the source officer would make the clone drive someone else.
    /// </summary>
    internal static IEnumerable<Component> OfficerReferences(PoliceOfficer officer)
    {
        var movement = officer.Movement;
        yield return movement;
        if (UnityLife.IsAlive(movement))
        {
            yield return movement._agent;
            yield return movement._speedController;
        }
        var behaviour = officer.Behaviour;
        yield return behaviour;
        if (UnityLife.IsAlive(behaviour)) yield return behaviour.CombatBehaviour;
        yield return officer.CheckpointBehaviour;
        yield return officer.FootPatrolBehaviour;
        yield return officer.VehiclePatrolBehaviour;
        yield return officer.SentryBehaviour;
        yield return officer.BodySearchBehaviour;
        yield return officer.PursuitBehaviour;
    }

    private bool DestroyTemplate()
    {
        var template = _context._template;
        _context._template = null;
        if (template is null) return false;
        if (UnityLife.IsAlive(template.Root)) UnityEngine.Object.Destroy(template.Root);
        return true;
    }

    /// <summary>A live native officer, never one of our clones, whose parts all sit in its own object.</summary>
    private PoliceOfficer PickSource()
    {
        var officers = PoliceOfficer.Officers;
        if (officers is null) return null;
        for (var i = 0; i < officers.Count; i++)
        {
            PoliceOfficer candidate;
            try { candidate = officers[i]; } catch { continue; }
            if (!UnityLife.IsAlive(candidate) || _context._ownPointers.Contains(candidate.Pointer.ToInt64())) continue;
            if (AllInside(candidate.gameObject, candidate)) return candidate;
        }
        return null;
    }

    private static bool AllInside(GameObject root, PoliceOfficer officer)
    {
        foreach (var reference in OfficerReferences(officer))
            if (UnityLife.IsAlive(reference) && reference.transform != root.transform && !reference.transform.IsChildOf(root.transform))
                return false;
        return true;
    }
}
