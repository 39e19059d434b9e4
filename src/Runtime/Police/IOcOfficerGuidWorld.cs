/*
 * One member, which clears the officer GUIDs that the implementation owns.
 */
using UnityEngine;

namespace OrganizedCrime.Runtime.Police;

internal interface IOcOfficerGuidWorld {
    void ClearOwnedGuids();
}
