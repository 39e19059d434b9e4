// Stand-in for S1API's quest constants (S1API.Quests.Constants): the states of a quest entry.
namespace S1API.Quests.Constants;

/// <summary>The state of a quest entry.</summary>
public enum QuestState
{
    Inactive,
    Active,
    Completed,
}
