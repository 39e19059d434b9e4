// Stand-in for S1API's phone call namespace (S1API.PhoneCalls): a mod's phone call (caller name
// and stages of text) and queueing it on the game's call manager (Il2CppScheduleOne.Calling).
using System;
using System.Collections.Generic;
using System.Linq;
using GameCallManager = Il2CppScheduleOne.Calling.CallManager;
using GameCallData = Il2CppScheduleOne.Calling.PhoneCallData;

namespace S1API.PhoneCalls;

/// <summary>A phone call a mod defines: who calls and what is said, stage by stage.</summary>
public abstract class PhoneCallDefinition
{
    private readonly List<CallStageEntry> _stages = new();

    protected PhoneCallDefinition(string name)
    {
        Name = name;
    }

    /// <summary>The caller's name as the phone shows it.</summary>
    internal string Name { get; }

    /// <summary>Adds a stage (one screen of the caller's text) after the others.</summary>
    protected CallStageEntry AddStage(string text)
    {
        var stage = new CallStageEntry(text);
        _stages.Add(stage);
        return stage;
    }

    internal IReadOnlyList<CallStageEntry> Stages => _stages;
}

/// <summary>One stage of a call.</summary>
public class CallStageEntry
{
    internal CallStageEntry(string text)
    {
        Text = text;
    }

    internal string Text { get; }
}

/// <summary>Queues calls on the game's phone.</summary>
public static class CallManager
{
    /// <summary>Hands the call to the game's call manager, which rings when it comes up.</summary>
    public static void QueueCall(PhoneCallDefinition call)
    {
        ArgumentNullException.ThrowIfNull(call);
        var manager = GameCallManager.Instance
            ?? throw new InvalidOperationException("The game's call manager is not loaded.");
        manager.QueueCall(new GameCallData(call.Name, call.Stages.Select(stage => stage.Text).ToArray()));
    }
}
