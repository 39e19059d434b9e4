namespace OrganizedCrime.Core.Hosting;

/// <summary>
/// Read-only host authority. Implementations must not change scene state.
/// </summary>
public interface IHostGate
{
    /// <summary>
    /// Read on demand and never cached here, so each check sees the implementation's current
    /// answer.
    /// </summary>
    bool IsHost { get; }
}
