namespace OrganizedCrime.Model;

/// <summary>
/// One authoritative read of the host context: the session and load epochs that tie commands to
/// this load, the canonical host player id and the save folder that was loaded. A class, so a
/// read that is not Ready can leave it null.
/// </summary>
public sealed record Release1StoryHostContextSnapshot(
    Guid SessionEpoch,
    long LoadEpoch,
    string PlayerId,
    string ActiveSaveFolder);
