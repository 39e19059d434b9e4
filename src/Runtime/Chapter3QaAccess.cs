/*
 * Defines the QA hooks a Chapter 3 target exposes for testing, plus a static slot that holds the
 * current target. Actions return an Ok flag with a message, while status queries return lines of
 * text or snapshot values. The members from the capacity-here hook through the checkpoint-pick
 * hook have default bodies that refuse with a "not supported" message or return null. An
 * implementer therefore only has to supply the earlier members and may override the rest.
 */
using System.Collections.Generic;
using OrganizedCrime.Model;

namespace OrganizedCrime.Runtime;

/// <summary>
/// Ok reports whether the QA action took effect; Message is the text shown to the tester, including
/// any refusal reason.
/// </summary>
public sealed record Chapter3QaResult(bool Ok, string Message);
public interface IChapter3QaTarget
{
    Chapter3State State { get; }
    Chapter3QaResult QaAcceptOpenOffer();
    Chapter3QaResult QaFailActiveJob();
    Chapter3QaResult QaPayMakeGood(int id);
    Chapter3QaResult QaRecordWarning(int id);
    Chapter3QaResult QaSimulateWeekPass();
    Chapter3QaResult QaPayCut(int weekIndex);
    Chapter3QaResult QaDeliverActiveJob();
    Chapter3QaResult QaOfferEmergency();
    int? QaEmergencyMinutesLeft();
    Chapter3QaResult QaOfferWarehouse();
    bool QaWarehouseOwned();
    Chapter3QaResult QaArthurCome();
    Chapter3QaResult QaArthurSay(string text);
    Chapter3QaResult QaArthurLeave();
    IReadOnlyList<string> QaArthurStatus();
    Chapter3QaResult QaArthurHq(string mode);
    Chapter3QaResult QaArthurHqHere();
    Chapter3QaResult QaArthurVisit(string kind);
    Chapter3QaResult QaArthurBeat();
    IReadOnlyList<string> QaBeatSnapshot();
    IReadOnlyList<string> QaBeatInvincible(bool on);
    IReadOnlyList<string> QaBeatAnim(string trigger);
    Chapter3QaResult QaDemandNow();
    IReadOnlyList<string> QaDemandEligible();
    IReadOnlyList<string> QaDemandFresh();
    Chapter3QaResult QaDemandExpire();
    Chapter3QaResult QaDemandFreshAdd(int units);
    Chapter3QaResult QaDemandEligibleAdd(string productId);
    IReadOnlyList<string> QaCapacityStatus();
    Chapter3QaResult QaCapacityUnlock();
    Chapter3QaResult QaCapacitySet(int tier);
    /// <summary>
    /// From here on each member has a default body that reports Ok false with a "not supported"
    /// message, so implementers compile without defining them. As default interface members they
    /// can be called only through an IChapter3QaTarget reference, not through the implementing
    /// class.
    /// </summary>
    public Chapter3QaResult QaCapacityHere() => new(false, "Chapter 3 QA capacity here refused: not supported.");
    public IReadOnlyList<string> QaWarehouseSpawns() => new[] { "warehouse spawns: not supported." };
    public Chapter3QaResult QaWarehouseSpawnHere(bool exterior) => new(false, "Chapter 3 QA spawn here refused: not supported.");
    public Chapter3QaResult QaNoticeShow() => new(false, "Chapter 3 QA notice refused: not supported.");
    public Chapter3QaResult QaNoticeHide() => new(false, "Chapter 3 QA notice refused: not supported.");
    public Chapter3QaResult QaProtectionOffer() => new(false, "Chapter 3 QA protection refused: not supported.");
    public Chapter3QaResult QaProtectionLapse() => new(false, "Chapter 3 QA protection refused: not supported.");
    /// <summary>
    /// Both snapshot hooks default to null, so callers must treat null as no snapshot available.
    /// </summary>
    public Release1ChiefProtectionSnapshot? QaProtectionSnapshot() => null;
    public Chapter3QaResult QaLockdownAge(double hours) => new(false, "Chapter 3 QA lockdown refused: not supported.");
    public Release1ChiefForcedWantedSnapshot? QaForcedWantedSnapshot() => null;
    /// <summary>
    /// List-returning defaults give one line of text rather than an empty list, so a status
    /// printout still shows why nothing is listed.
    /// </summary>
    public IReadOnlyList<string> QaOfficersStatus() => new[] { "officers: not supported." };
    public Chapter3QaResult QaOfficersSpawn(int count) => new(false, "Chapter 3 QA officers spawn refused: not supported.");
    public Chapter3QaResult QaOfficersClear() => new(false, "Chapter 3 QA officers clear refused: not supported.");
    public IReadOnlyList<string> QaCheckpointStatus() => new[] { "checkpoint: not supported." };
    public Chapter3QaResult QaCheckpointSpotHere(string label) => new(false, "Chapter 3 QA checkpoint spot here refused: not supported.");
    public Chapter3QaResult QaCheckpointTest(string label) => new(false, "Chapter 3 QA checkpoint test refused: not supported.");
    public Chapter3QaResult QaCheckpointClear() => new(false, "Chapter 3 QA checkpoint clear refused: not supported.");
    public Chapter3QaResult QaCheckpointPick() => new(false, "Chapter 3 QA checkpoint pick refused: not supported.");
}
/// <summary>
/// Process-wide handoff point for the QA target. It is null until something assigns it, so every
/// caller must check for null before use.
/// </summary>
public static class Chapter3QaAccess
{
    public static IChapter3QaTarget? Service { get; set; }
}
