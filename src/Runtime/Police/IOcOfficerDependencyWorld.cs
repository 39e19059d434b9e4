/*
 * Polls officer dependencies, resets their warnings, and reads one clone's dependencies as a
 * string.
 */
using System.Text.Json;
using UnityEngine;

namespace OrganizedCrime.Runtime.Police;

internal interface IOcOfficerDependencyWorld {
    void PollDependencies();
    void ResetDependencyWarnings();
    string ReadDependencies(OcOfficerCloneRef clone);
}
