/*
 * Read-only snapshot listing a scene's shell path strings and door fingerprints.
 */
using System.Collections.Generic;

namespace OrganizedCrime.Model;

public sealed record SyndicateHqSceneSnapshot(
    IReadOnlyList<string> ShellPaths,
    IReadOnlyList<SyndicateHqDoorFingerprint> Doors);
