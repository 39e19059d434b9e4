/*
 * Declares the outcome codes a save lifecycle reports, a small success-or-message record for one
 * save attempt, and a generic holder of phase values and caller-supplied delegates. The hooks
 * class only stores these values; nothing here invokes a delegate or changes a phase. Whoever runs
 * the lifecycle reads the phase through GetPhase, writes it through SetPhase and builds each
 * result through BuildResult or MapContextStatus.
 */
using System;
using OrganizedCrime.Model;
using OrganizedCrime.Runtime;

namespace OrganizedCrime.Core.Lifecycle;

/// <summary>
/// No member has an explicit value, so each numeric value follows declaration order and reordering
/// changes any stored or compared integer.
/// </summary>
public enum SaveLifecycleOutcome
{
    Disposed,
    PreLoadRepeat,
    LoadRepeat,
    SaveStartRepeat,
    SaveCompleteNoop,
    ContextPending,
    NotAuthoritative,
    RepositoryUnbound,
    PathMismatch,
    IdentityMismatch,
    SaveInactive,
    PreLoadOk,
    LoadOk,
    SaveStartOk,
    SaveCompleteOk,
    ContextFaulted,
    FactoryFaulted,
    LoadFaulted,
    LoadFailed,
    SaveFaulted,
    SaveFailed
}

public sealed record SaveLifecycleSaveAttempt(
    bool Succeeded,
    string? Message)
{
    /// <summary>
    /// Ok leaves Message null; Failed sets Succeeded to false and keeps the given message.
    /// </summary>
    public static SaveLifecycleSaveAttempt Ok() => new(true, null);
    public static SaveLifecycleSaveAttempt Failed(string message) => new(false, message);
}

/// <summary>
/// TPhase must be a non-nullable enum and TEnvelope a reference type; TResult is unconstrained.
/// </summary>
public sealed class SaveLifecycleHooks<TPhase, TResult, TEnvelope>
    where TPhase : struct, Enum
    where TEnvelope : class
{
    /// <summary>
    /// The four phase values are plain settable properties and hold default(TPhase) until they are
    /// assigned.
    /// </summary>
    public TPhase AwaitingLoadPhase { get; set; }
    public TPhase ActivePhase { get; set; }
    public TPhase SavingPhase { get; set; }
    public TPhase QuarantinedPhase { get; set; }

    /// <summary>
    /// The null! initializers only silence nullability warnings; an unassigned delegate is still
    /// null at run time, and invoking it throws NullReferenceException, so every hook must be set
    /// before use.
    /// </summary>
    public Func<TPhase> GetPhase { get; set; } = null!;
    public Action<TPhase> SetPhase { get; set; } = null!;
    public Func<bool> IsDisposed { get; set; } = null!;
    public Func<SaveLifecycleOutcome, string, TResult> BuildResult { get; set; } = null!;
    public Func<Release1StoryHostContextReadStatus, TResult> MapContextStatus { get; set; } = null!;
    public Action BeforeLoadGuard { get; set; } = null!;
    public Func<SaveLifecycleContextRead> ReadContext { get; set; } = null!;
    public Action<string> CreateRepository { get; set; } = null!;
    public Func<SaveLifecycleBoundFolder> GetBoundSaveFolder { get; set; } = null!;
    public Func<string, string, bool> SameSaveFolder { get; set; } = null!;
    public Func<SaveLifecycleLoadAttempt<TEnvelope>> Load { get; set; } = null!;
    public Action<TEnvelope, Release1StoryHostContextSnapshot> Activate { get; set; } = null!;
    public Func<TResult> AfterLoad { get; set; } = null!;
    public Action BeforeClear { get; set; } = null!;
    public Action ClearForLoad { get; set; } = null!;
    public Func<TResult> PreserveQuarantined { get; set; } = null!;
    public Action CaptureSaveSnapshot { get; set; } = null!;
    public Action ClearSaveSnapshot { get; set; } = null!;
    public Func<SaveLifecycleSaveAttempt> SaveUpdate { get; set; } = null!;
    public Action AfterSave { get; set; } = null!;
}
