// Stand-in for S1API's messaging namespace (S1API.Messaging): a reply the player can pick in a
// conversation with an NPC. The mod names the type only (keyed by label in its own maps).
namespace S1API.Messaging;

/// <summary>A reply option in an NPC conversation.</summary>
public class Response
{
}
