/*
 * Keeps one native quest's numbered entries in step with a desired quest model. Project grows the
 * native entry list to the desired length, then overwrites each entry's text, map marker and state
 * in order. ReadEntryStates maps the native states back into the model's three states. The entry
 * list only grows, so a desired quest must have at least as many entries as have already been
 * created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OrganizedCrime.Model;
using S1API.Quests;
using S1API.Quests.Constants;
using UnityEngine;

namespace OrganizedCrime.Runtime;

/// <summary>
/// The <c>Family Work</c> quest during Chapter 3: desired job entries appear here as native
/// numbered entries under one quest. A Release 1 mission's quest is the same kind of quest under
/// the mission's title.
/// </summary>
public sealed class Chapter3JobQuest : Quest
{
    private readonly List<QuestEntry> _entries;
    private readonly string _title;
    private readonly string _description;

    public Chapter3JobQuest()
        : this("Family Work", "Jobs for the family, through Nell.")
    {
    }

    public Chapter3JobQuest(string title, string description)
    {
        // Fields are assigned before AddEntry(Title) because Title reads _title; the quest
        // therefore starts with one entry, whose placeholder text Project later overwrites.
        _title = title;
        _description = description;
        _entries = new List<QuestEntry> { AddEntry(Title) };
    }

    public int EntryCount => _entries.Count;
    protected override string Title => Release1PlayerCopy.Normalize(_title);
    protected override string Description => Release1PlayerCopy.Normalize(_description);

    /// <summary>Applies the native-prefix-projectable desired quest; never withdraws entries.</summary>
    public void Project(Release1DesiredQuest quest)
    {
        ArgumentNullException.ThrowIfNull(quest);
        while (_entries.Count < quest.Entries.Count)
        {
            _entries.Add(AddEntry(Title));
        }

        // Reached only when the desired quest has fewer entries than exist natively, since the
        // loop above filled any shortfall: three native entries against two desired throws, while
        // two native against five adds three and passes.
        if (quest.Entries.Count != _entries.Count)
        {
            throw new InvalidOperationException(
                $"Chapter 3 job quest desired entry count ({quest.Entries.Count}) does not match the quest's native entry count ({_entries.Count}).");
        }

        for (int index = 0; index < _entries.Count; index++)
        {
            ApplyEntry(_entries[index], quest.Entries[index]);
        }
    }

    public IReadOnlyList<Release1DesiredEntryState> ReadEntryStates() =>
        _entries.Select(entry => MapState(entry.State)).ToArray();

    private static void ApplyEntry(QuestEntry entry, Release1DesiredEntry desired)
    {
        // Raw vanilla QuestEntry.Title/POIPosition setters.
        entry.Title = Release1PlayerCopy.Normalize(desired.Text);
        if (desired.Marker is null)
        {
            entry.ClearPOI();
        }
        else
        {
            entry.POIPosition = new Vector3(desired.Marker.X, desired.Marker.Y, desired.Marker.Z);
        }

        // Begin and Complete use the entry's own transitions, and every other classification sets
        // Inactive directly.
        switch (Release1NativePresentationSupport.ClassifyEntryAction(desired.State))
        {
            case Release1QuestEntryProjectionAction.Begin:
                entry.Begin();
                break;
            case Release1QuestEntryProjectionAction.Complete:
                entry.Complete();
                break;
            default:
                entry.SetState(QuestState.Inactive);
                break;
        }
    }

    /// <summary>
    /// Any native state other than Active or Completed reads back as Inactive, so the round trip
    /// does not distinguish those states.
    /// </summary>
    private static Release1DesiredEntryState MapState(QuestState state) => state switch
    {
        QuestState.Active => Release1DesiredEntryState.Active,
        QuestState.Completed => Release1DesiredEntryState.Complete,
        _ => Release1DesiredEntryState.Inactive,
    };
}
