using System;
using System.Collections.Generic;
using System.Text;
using OrganizedCrime.Model;

namespace OrganizedCrime.Runtime;

/// <summary>
/// Outcome of one call into the game's phone and quest surfaces. Only Succeeded means the call
/// took effect; NotReady (no contact or quest surface yet) and Missing (nothing to read or end)
/// are quiet and retried, while Faulted is logged.
/// </summary>
public enum Release1NativePresentationStatus
{
    Succeeded,
    NotReady,
    Missing,
    Faulted
}

/// <summary>The decision the contact currently offers: its id (null for one not ours) and its labels in order.</summary>
public sealed record Release1ObservedDecision(string? Id, IReadOnlyList<string> Labels);

/// <summary>The entry states of a shown quest, in entry order.</summary>
public sealed record Release1ObservedQuest(string QuestId, IReadOnlyList<Release1DesiredEntryState> EntryStates);

/// <summary>One answer of a decision and what choosing it does.</summary>
public sealed record Release1LabeledDecisionOption(string Label, Action OnChosen);

/// <summary>A prompt with its answers, shown as the contact's response choices.</summary>
public sealed record Release1LabeledDecision(string Id, string Prompt, IReadOnlyList<Release1LabeledDecisionOption> Options);

/// <summary>What projecting a desired entry state does to a native quest entry.</summary>
public enum Release1QuestEntryProjectionAction
{
    LeaveInactive,
    Begin,
    Complete
}

public static class Release1NativePresentationSupport
{
    /// <summary>Active begins the entry, Complete completes it, anything else leaves it inactive.</summary>
    public static Release1QuestEntryProjectionAction ClassifyEntryAction(Release1DesiredEntryState state) => state switch
    {
        Release1DesiredEntryState.Active => Release1QuestEntryProjectionAction.Begin,
        Release1DesiredEntryState.Complete => Release1QuestEntryProjectionAction.Complete,
        _ => Release1QuestEntryProjectionAction.LeaveInactive
    };
}

/// <summary>
/// Text shown to the player goes through here, so the phone and quest log get plain ASCII
/// punctuation the game's fonts carry and no stray whitespace.
/// </summary>
public static class Release1PlayerCopy
{
    public static string Normalize(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        var builder = new StringBuilder(text.Length);
        var space = false;
        foreach (var character in text.Trim())
        {
            var plain = character switch
            {
                '\u2018' or '\u2019' => '\'',
                '\u201C' or '\u201D' => '"',
                '\u2013' or '\u2014' => '-',
                '\u2026' => '.',
                _ => character
            };
            if (char.IsWhiteSpace(plain) && plain != '\n')
            {
                space = true;
                continue;
            }

            if (space)
            {
                builder.Append(' ');
                space = false;
            }

            builder.Append(plain);
        }

        return builder.ToString();
    }
}

/// <summary>
/// The game's phone contact and quest log as Release 1 and Chapter 3 drive them: one contact who
/// sends messages and offers labeled decisions, and quests applied and ended by id.
/// </summary>
public interface IRelease1NativePresentation
{
    /// <summary>Forgets native objects of the scene being left, so the next load starts clean.</summary>
    void OnPreLoad();

    /// <summary>Lets quests be kept or dropped from the vanilla save as the policy says.</summary>
    void OnSaveStart();

    Release1NativePresentationStatus TryEnsureContact();

    Release1NativePresentationStatus TrySendMessage(string text);

    Release1NativePresentationStatus TryClearDecision();

    Release1NativePresentationStatus TrySetLabeledDecision(Release1LabeledDecision decision);

    /// <summary>Succeeded with a null decision means none is offered.</summary>
    Release1NativePresentationStatus TryReadDecision(out Release1ObservedDecision? decision);

    /// <summary>Succeeded with a null quest means none is shown under that id.</summary>
    Release1NativePresentationStatus TryReadQuest(string questId, out Release1ObservedQuest? quest);

    Release1NativePresentationStatus TryEndQuest(string questId);

    Release1NativePresentationStatus TryApplyQuest(Release1DesiredQuest quest);
}
