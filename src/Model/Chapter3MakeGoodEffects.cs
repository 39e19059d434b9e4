namespace OrganizedCrime.Model;

/// <summary>
/// Base type for the events a make-good ledger change produces; the runtime logs each by its kind.
/// </summary>
public abstract record Chapter3MakeGoodEffect;

/// <summary>
/// Raised when a failed job, missed cut or missed demand opens a make-good.
/// </summary>
public sealed record Chapter3MakeGoodOpenedEffect(Chapter3MakeGood MakeGood) : Chapter3MakeGoodEffect;

/// <summary>
/// Raised once when a make-good passes its due day unpaid.
/// </summary>
public sealed record Chapter3MakeGoodOverdueEffect(Chapter3MakeGood MakeGood) : Chapter3MakeGoodEffect;

/// <summary>
/// Raised with the overdue effect: Arthur's warning visit is owed.
/// </summary>
public sealed record Chapter3WarningDueEffect(Chapter3MakeGood MakeGood) : Chapter3MakeGoodEffect;

/// <summary>
/// Raised when an overdue make-good is still unpaid after the warning: Arthur's beating is owed.
/// </summary>
public sealed record Chapter3BeatingDueEffect(Chapter3MakeGood MakeGood) : Chapter3MakeGoodEffect;
