/*
 * Keeps a single native quest entry for The Envelope in step with a desired quest model. Project
 * copies each desired entry's text, marker position and state onto the native entry at the same
 * index. ReadEntryStates maps native states back to desired states. The desired model must
 * therefore list exactly as many entries as the constructor created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OrganizedCrime.Model;
using S1API.Quests;

namespace OrganizedCrime.Runtime;

public sealed class Release1TheEnvelopeQuest : Quest
{
    public const string DisplayTitle = "The Envelope";

    /// <summary>
    /// Built once in the constructor; index order is what pairs each native entry with a desired
    /// entry in Project and ReadEntryStates.
    /// </summary>
    private readonly QuestEntry[] _entries;

    public Release1TheEnvelopeQuest()
    {
        var normalizedTitle = Release1PlayerCopy.Normalize(DisplayTitle);
        _entries = new[]
        {
            AddEntry(normalizedTitle),
        };
    }

    protected override string Title => Release1PlayerCopy.Normalize(DisplayTitle);

    protected override string Description => Release1PlayerCopy.Normalize(DisplayTitle);

    public void Project(Release1DesiredQuest quest)
    {
        ArgumentNullException.ThrowIfNull(quest);

        // A count mismatch throws before any entry is touched, so no partial update is applied.
        if (quest.Entries.Count != _entries.Length)
        {
            throw new InvalidOperationException(
                $"Release 1 The Envelope quest desired entry count ({quest.Entries.Count}) " +
                $"does not match the quest's native entry count ({_entries.Length}).");
        }

        for (var index = 0; index < _entries.Length; index++)
        {
            ApplyEntry(_entries[index], quest.Entries[index]);
        }
    }

    public IReadOnlyList<Release1DesiredEntryState> ReadEntryStates()
    {
        return _entries
            .Select(entry => MapState(entry.State))
            .ToArray();
    }

    private static void ApplyEntry(QuestEntry entry, Release1DesiredEntry desired)
    {
        entry.Title = Release1PlayerCopy.Normalize(desired.Text);
        // A null marker puts the point of interest at the origin instead of keeping the previous
        // position.
        entry.POIPosition = desired.Marker is null
            ? UnityEngine.Vector3.zero
            : new UnityEngine.Vector3(desired.Marker.X, desired.Marker.Y, desired.Marker.Z);

        switch (Release1NativePresentationSupport.ClassifyEntryAction(desired.State))
        {
            case Release1QuestEntryProjectionAction.Begin:
                entry.Begin();
                break;
            case Release1QuestEntryProjectionAction.Complete:
                entry.Complete();
                break;
            // Any action other than Begin or Complete sets the entry to Inactive.
            default:
                entry.SetState(S1API.Quests.Constants.QuestState.Inactive);
                break;
        }
    }

    private static Release1DesiredEntryState MapState(S1API.Quests.Constants.QuestState state)
    {
        // Any native state other than Active or Completed reads back as Inactive.
        return state switch
        {
            S1API.Quests.Constants.QuestState.Active => Release1DesiredEntryState.Active,
            S1API.Quests.Constants.QuestState.Completed => Release1DesiredEntryState.Complete,
            _ => Release1DesiredEntryState.Inactive,
        };
    }
}
