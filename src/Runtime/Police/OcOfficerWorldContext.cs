using System;
using System.Collections.Generic;
using Il2CppScheduleOne.Police;
using OrganizedCrime.Runtime.Platform;
using UnityEngine;

namespace OrganizedCrime.Runtime.Police;

/// <summary>
/// The state every part of the officer world shares: which native officers are OC clones (by
/// pointer), their ids, handles and roots, the GUIDs they took, and the inactive template they are
/// copied from. The fields are written directly by the spawner, duty binder, diagnostics and patrol
/// layer, so ownership is decided in one place.
/// </summary>
internal sealed class OcOfficerWorldContext
{
    internal readonly Action<string> _warn;
    internal readonly HashSet<long> _ownPointers = new();
    internal readonly Dictionary<long, string> _ownCloneIds = new();
    internal readonly Dictionary<long, OcOfficerCloneRef> _ownClones = new();
    internal readonly Dictionary<long, GameObject> _ownCloneRoots = new();
    internal readonly OcOfficerGuidOwnership _ownGuids = new();
    internal int _serial;
    internal bool _dialogueWarned;
    internal OfficerTemplate _template;

    internal OcOfficerWorldContext(Action<string>? warn)
    {
        // A missing sink still gets a callable delegate, so no caller has to check for null.
        _warn = warn ?? (_ => { });
    }

    /// <summary>Only the host spawns, binds and removes clones; clients see them through the network.</summary>
    internal bool IsHost => FishNetHostGate.IsHostNow();

    /// <summary>The inactive copy of a native officer that every clone is instantiated from.</summary>
    internal sealed class OfficerTemplate
    {
        internal OfficerTemplate(GameObject root, PoliceOfficer officer, string templateId)
        {
            Root = root;
            Officer = officer;
            TemplateId = templateId;
        }

        internal GameObject Root { get; }
        internal PoliceOfficer Officer { get; }
        internal string TemplateId { get; }
    }
}
