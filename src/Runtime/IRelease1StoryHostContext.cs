using OrganizedCrime.Model;

namespace OrganizedCrime.Runtime;

// Moved here from Release1Interfaces.cs so the HQ and the story can share it without the rest of
// that file.

/// <summary>
/// Who is hosting which save right now; Ready carries the snapshot.
/// </summary>
public interface IRelease1StoryHostContext
{
    Release1StoryHostContextReadStatus TryRead(out Release1StoryHostContextSnapshot snapshot);
}
