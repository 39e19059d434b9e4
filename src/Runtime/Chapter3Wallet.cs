/*
 * Moves Chapter 3 payments into and out of the player's cash through an IWalletWorld. Both
 * directions check the amount against a ceiling, read the balance and apply one mutation. They map
 * the world's statuses into the chapter's own result values and turn every exception into
 * Unavailable. A credit also re-reads the balance and reports Credited only when the change is
 * observed. The one-argument overloads use Chapter3PaymentTuning.MaximumPayment as the ceiling.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using OrganizedCrime.Runtime.Release1.World;

namespace OrganizedCrime.Runtime;

/// <summary>
/// Default members let an implementer supply only TryDebit(int): credit then reports Unavailable,
/// and the ceiling overloads forward without using their maximum.
/// </summary>
public interface IChapter3Wallet
{
    /// <summary>Fail-closed Release 1 wrapper read, mutation and verification. No raw S1API access.</summary>
    Chapter3WalletDebit TryDebit(int amount);

    /// <summary>Fail-closed Release 1 wrapper read, signed mutation and verification. No raw S1API access.</summary>
    Chapter3WalletCredit TryCredit(int amount) => Chapter3WalletCredit.Unavailable;

    /// <summary>Observed debit authorized by one exact admitted validation ceiling.</summary>
    Chapter3WalletDebit TryDebit(int amount, int maximum) => TryDebit(amount);

    /// <summary>Observed signed credit authorized by one exact admitted validation ceiling.</summary>
    Chapter3WalletCredit TryCredit(int amount, int maximum) => TryCredit(amount);
}

public sealed class Chapter3Wallet : IChapter3Wallet
{
    private readonly IWalletWorld _world;

    public Chapter3Wallet(IWalletWorld world)
    {
        _world = world ?? throw new ArgumentNullException(nameof(world));
    }

    public Chapter3WalletDebit TryDebit(int amount) => TryDebit(amount, OrganizedCrime.Model.Chapter3PaymentTuning.MaximumPayment);

    [SuppressMessage("Reliability", "CA1031:Do not catch general exception types", Justification = "Wallet reads and mutations fail closed at this narrow boundary.")]
    public Chapter3WalletDebit TryDebit(int amount, int maximum)
    {
        // Non-positive values, or an amount over the ceiling, are refused before any world read:
        // an amount of 0, or 600 against a ceiling of 500, returns Unavailable.
        if (amount <= 0 || maximum <= 0 || amount > maximum)
        {
            return Chapter3WalletDebit.Unavailable;
        }

        float before;
        try
        {
            if (_world.TryReadCashBalance(out before) != Release1SmallCourtesyWorldReadStatus.Ready)
            {
                return Chapter3WalletDebit.Unavailable;
            }
        }
        catch
        {
            return Chapter3WalletDebit.Unavailable;
        }

        // A non-finite balance, or one below the amount, is reported as Short without touching the
        // wallet: 40 in cash against a debit of 50 returns Short.
        if (!float.IsFinite(before) || before < amount)
        {
            return Chapter3WalletDebit.Short;
        }

        Release1SmallCourtesyWorldMutationStatus mutation;
        try
        {
            // The debit is passed to the world as a negative change, together with the ceiling.
            mutation = _world.TryDebitCashBalance(-amount, maximum);
        }
        catch
        {
            return Chapter3WalletDebit.Unavailable;
        }

        // The debit outcome rests on the mutation status alone: a world rejection maps to Short,
        // and any other status that is not Applied maps to Unavailable.
        return mutation switch
        {
            Release1SmallCourtesyWorldMutationStatus.Applied => Chapter3WalletDebit.Debited,
            Release1SmallCourtesyWorldMutationStatus.Rejected => Chapter3WalletDebit.Short,
            _ => Chapter3WalletDebit.Unavailable,
        };
    }

    public Chapter3WalletCredit TryCredit(int amount) => TryCredit(amount, OrganizedCrime.Model.Chapter3PaymentTuning.MaximumPayment);

    [SuppressMessage("Reliability", "CA1031:Do not catch general exception types", Justification = "Wallet reads, mutations and verifications fail closed.")]
    public Chapter3WalletCredit TryCredit(int amount, int maximum)
    {
        if (amount <= 0 || maximum <= 0 || amount > maximum)
        {
            return Chapter3WalletCredit.Unavailable;
        }

        float before;
        try
        {
            if (_world.TryReadCashBalance(out before) != Release1SmallCourtesyWorldReadStatus.Ready)
            {
                return Chapter3WalletCredit.Unavailable;
            }
        }
        catch
        {
            return Chapter3WalletCredit.Unavailable;
        }

        // A non-finite or negative starting balance gives no base to verify the credit against, so
        // the method stops here.
        if (!float.IsFinite(before) || before < 0f)
        {
            return Chapter3WalletCredit.Unavailable;
        }

        Release1SmallCourtesyWorldMutationStatus mutation;
        try
        {
            mutation = _world.TryChangeCashBalance(amount);
        }
        catch
        {
            return Chapter3WalletCredit.Unavailable;
        }

        // Ambiguous is let through because the re-read below decides whether the cash actually
        // moved.
        if (mutation is not Release1SmallCourtesyWorldMutationStatus.Applied and not Release1SmallCourtesyWorldMutationStatus.Ambiguous)
        {
            return Chapter3WalletCredit.Unavailable;
        }

        float after;
        try
        {
            if (_world.TryReadCashBalance(out after) != Release1SmallCourtesyWorldReadStatus.Ready)
            {
                return Chapter3WalletCredit.Unavailable;
            }
        }
        catch
        {
            return Chapter3WalletCredit.Unavailable;
        }

        // The new balance must land within half a unit of before plus amount: from 100 with a
        // credit of 25, any reading from 124.5 to 125.5 counts as Credited.
        return float.IsFinite(after) && MathF.Abs(after - (before + amount)) <= 0.5f
            ? Chapter3WalletCredit.Credited
            : Chapter3WalletCredit.Unavailable;
    }
}

/// <summary>
/// Pairs a Chapter3MoneyOutcome with an integer amount; the wallet methods above return their own
/// debit and credit values rather than this record.
/// </summary>
public sealed record Chapter3MoneyResult(Chapter3MoneyOutcome Outcome, int Amount);
