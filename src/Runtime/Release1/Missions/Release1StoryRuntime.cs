/*
 * Signature for running a story command, with a flag that requests immediate persistence,
 * returning the command's result.
 */
using System.Collections.Concurrent;
using OrganizedCrime.Model;
using OrganizedCrime.Runtime.Release1.World;

namespace OrganizedCrime.Runtime.Release1.Missions;

internal delegate Release1StoryRuntimeCommandResult TryExecuteCoreDelegate(Release1StoryCommand command, bool persistImmediately);
