using System.Collections.Generic;
using System.Reflection;
using Il2CppFishNet.Object;
using Il2CppFishNet.Object.Synchronizing;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.IntroCinematic;
using Il2CppScheduleOne.MapTools;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.NPCs.Schedules;
using Il2CppScheduleOne.NPCs.CharacterClasses;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Tools;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Money;
using Assembly = System.Reflection.Assembly;
using OrganizedCrime.Model;
using UnityEngine;
using UnityEngine.Rendering;
using EMessageType = Il2CppScheduleOne.Messaging.EMessageType;
using IMessageSender = Il2CppScheduleOne.Messaging.IMessageSender;
using MessageConversation = Il2CppScheduleOne.Messaging.Conversation;

namespace OrganizedCrime.Runtime;

/// <summary>
/// Diagnostic record for one checkpoint. Spawned reports the spawn state, and Officers lists the
/// officers reported for that checkpoint.
/// </summary>
public sealed record Chapter3CheckpointStatusEntry(
    string Label,
    string WorldHandle,
    bool Spawned,
    IReadOnlyList<Chapter3CheckpointOfficerEntry> Officers);

/// <summary>
/// Overall diagnostic snapshot. Tier is nullable, so a missing pressure tier is reported as null
/// rather than as a default tier. Managed and Tests keep managed and test checkpoints in separate
/// lists. AssertedNative holds the native assertion result as text.
/// </summary>
public sealed record Chapter3CheckpointSnapshot(
    LocalPressureTier? Tier,
    bool Protected,
    Chapter3CheckpointTarget Target,
    IReadOnlyList<string> ActiveLabels,
    IReadOnlyList<Chapter3CheckpointStatusEntry> Managed,
    IReadOnlyList<Chapter3CheckpointStatusEntry> Tests,
    string AssertedNative);
