// Stand-in for S1API's quest namespace (S1API.Quests): mod quests and their numbered entries.
// A quest keeps its entries until it is ended; an entry keeps its title, marker and state. Host read
// members: Quest.All, ShownTitle and Entries (what the player's quest list shows).
using System.Collections.Generic;
using S1API.Quests.Constants;
using UnityEngine;

namespace S1API.Quests;

/// <summary>A quest a mod defines; its entries show as numbered lines under its title.</summary>
public abstract class Quest
{
    private readonly List<QuestEntry> _entries = new();

    /// <summary>Host: every quest the mods made, oldest first.</summary>
    public static readonly List<Quest> All = new();

    protected Quest()
    {
        All.Add(this);
    }

    /// <summary>Host: the title the player's quest list shows.</summary>
    public string ShownTitle => Title;

    /// <summary>Host: the quest's entries, in their numbered order.</summary>
    public IReadOnlyList<QuestEntry> Entries => _entries;

    protected abstract string Title { get; }

    protected abstract string Description { get; }

    /// <summary>True once the quest has been ended and left the quest log.</summary>
    public bool IsEnded { get; private set; }

    /// <summary>Ends the quest: it leaves the quest log with its entries.</summary>
    public void End() => IsEnded = true;

    /// <summary>Adds an entry, inactive and without a marker, at the end of the quest.</summary>
    protected QuestEntry AddEntry(string title)
    {
        var entry = new QuestEntry(title);
        _entries.Add(entry);
        return entry;
    }
}

/// <summary>One numbered line of a quest.</summary>
public class QuestEntry
{
    internal QuestEntry(string title)
    {
        Title = title;
    }

    public string Title { get; set; }

    /// <summary>Where the entry's map marker points; null after ClearPOI.</summary>
    public Vector3 POIPosition
    {
        get => _poi ?? Vector3.zero;
        set => _poi = value;
    }

    private Vector3? _poi;

    public QuestState State { get; private set; } = QuestState.Inactive;

    public void ClearPOI() => _poi = null;

    public void Begin() => State = QuestState.Active;

    public void Complete() => State = QuestState.Completed;

    public void SetState(QuestState state) => State = state;
}
