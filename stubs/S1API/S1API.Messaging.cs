// Stand-in for S1API's messaging namespace (S1API.Messaging): a reply the player can pick in a
// conversation with an NPC. The mod keys them by label; the host picks one by invoking OnTriggered.
using System;

namespace S1API.Messaging;

public class Response
{
    /// <summary>The mod's key for the reply.</summary>
    public string Label { get; set; } = string.Empty;

    /// <summary>What the reply button shows.</summary>
    public string Text { get; set; } = string.Empty;

    /// <summary>Runs when the player picks the reply.</summary>
    public Action? OnTriggered { get; set; }
}
