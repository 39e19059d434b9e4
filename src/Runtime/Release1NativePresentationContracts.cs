using System;
using System.Collections.Generic;
using OrganizedCrime.Model;

namespace OrganizedCrime.Runtime;

/// <summary>
/// How a story shows itself in the game's own UI: Nell's phone contact, her messages, one labeled
/// decision (the buttons) and native quests by key. Every call answers with a status so the
/// projector can retry a not-ready UI quietly and log a fault once.
/// </summary>
public interface IRelease1NativePresentation
{
    /// <summary>Drops what was shown for the old save before another is loaded.</summary>
    void OnPreLoad();

    void OnSaveStart();

    Release1NativePresentationStatus TryEnsureContact();

    Release1NativePresentationStatus TrySendMessage(string text);

    Release1NativePresentationStatus TryReadDecision(out Release1ObservedDecision? decision);

    Release1NativePresentationStatus TrySetLabeledDecision(Release1LabeledDecision decision);

    Release1NativePresentationStatus TryClearDecision();

    /// <summary>A quest that is not showing reads as Succeeded with a null quest.</summary>
    Release1NativePresentationStatus TryReadQuest(string questId, out Release1ObservedQuest? quest);

    Release1NativePresentationStatus TryApplyQuest(Release1DesiredQuest quest);

    Release1NativePresentationStatus TryEndQuest(string questId);
}

/// <summary>
/// Succeeded: done. Unavailable: the UI is not ready yet, retry later without logging.
/// Faulted: something broke, worth one log line.
/// </summary>
public enum Release1NativePresentationStatus
{
    Succeeded,
    Unavailable,
    Faulted,
}

/// <summary>The buttons showing now; Id is null when the UI cannot tell whose they are.</summary>
public sealed record Release1ObservedDecision(string? Id, IReadOnlyList<string> Labels);

/// <summary>The entry states of a native quest as the game shows them, in entry order.</summary>
public sealed record Release1ObservedQuest(IReadOnlyList<Release1DesiredEntryState> EntryStates);

/// <summary>A prompt with buttons; choosing one runs its action.</summary>
public sealed record Release1LabeledDecision(string Id, string Prompt, IReadOnlyList<Release1LabeledDecisionOption> Options);

public sealed record Release1LabeledDecisionOption(string Label, Action OnChosen);

/// <summary>What a native quest entry must do to reach a desired state.</summary>
public enum Release1QuestEntryProjectionAction
{
    Deactivate,
    Begin,
    Complete,
}

public static class Release1NativePresentationSupport
{
    public static Release1QuestEntryProjectionAction ClassifyEntryAction(Release1DesiredEntryState state) => state switch
    {
        Release1DesiredEntryState.Active => Release1QuestEntryProjectionAction.Begin,
        Release1DesiredEntryState.Complete => Release1QuestEntryProjectionAction.Complete,
        _ => Release1QuestEntryProjectionAction.Deactivate,
    };
}
