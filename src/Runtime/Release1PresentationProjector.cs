using System;
using System.Collections.Generic;
using System.Linq;
using OrganizedCrime.Model;
using OrganizedCrime.Runtime.Release1.Missions;
using UnityEngine;

namespace OrganizedCrime.Runtime;

/// <summary>
/// What Release 1 wants the player to see: the offer awaiting an answer (null while none waits)
/// and the quest of the running mission with its accepted terms (null while none runs).
/// </summary>
public sealed record Release1PresentationPlan(Release1LabeledDecision? Decision, Release1DesiredQuest? Quest);

/// <summary>
/// Release 1's presentation, beside Chapter 3's projector: each pass plans the offer decision and
/// the running mission's quest from the story, then brings the phone decision and quest log (or,
/// in the fallback mode, the Y/N card) to that plan. Answers go back through the command sink.
/// </summary>
public sealed class Release1PresentationProjector
{
    /// <summary>Each mission's title and what its offer call says.</summary>
    internal static readonly IReadOnlyDictionary<string, (string Title, string[] Call)> Copy =
        new Dictionary<string, (string, string[])>(StringComparer.Ordinal)
        {
            [Release1SmallCourtesyMissionService.MissionKey] = (Release1MissionDescriptors.SmallCourtesy.DisplayName, ["The family noticed how you handled Benzies.", "We have a small courtesy to ask. Interested?"]),
            [Release1WrongAddressMissionService.MissionKey] = (Release1MissionDescriptors.WrongAddress.DisplayName, ["A package went to the wrong address.", "We need someone quiet to put it right."]),
            [Release1RoomWithNoNameMissionService.MissionKey] = (Release1MissionDescriptors.RoomWithNoName.DisplayName, ["There is a room that does not exist on any plan.", "Something has to sit in it for a while."]),
            [Release1ShortNoticeMissionService.MissionKey] = (Release1MissionDescriptors.ShortNotice.DisplayName, ["Short notice, I know.", "A drop needs stocking before the day is out."]),
            [Release1KeepTheLightsOffMissionService.MissionKey] = (Release1MissionDescriptors.KeepTheLightsOff.DisplayName, ["Things are warm right now.", "Keep every cook cold for three days."]),
            [Release1TheEnvelopeMissionService.MissionKey] = (Release1MissionDescriptors.TheEnvelope.DisplayName, ["Time to settle up.", "Leave an envelope in the hold room."])
        };

    private readonly Release1StoryRuntimeService _story;
    private readonly IRelease1ProductionWorld _world;
    private readonly IRelease1PresentationCommandSink _commands;
    private readonly Release1PresentationMode _mode;
    private readonly IRelease1NativePresentation? _native;
    private readonly Func<Release1WorldPoint?> _anchor;
    private readonly Func<bool> _decisionOwnedElsewhere;
    private readonly Action<string> _log;
    private readonly HashSet<(string MissionKey, int Attempt)> _putOff = new();
    private string? _presentedOffer;
    private string? _questKey;
    private string[]? _questRows;

    public Release1PresentationProjector(
        Release1StoryRuntimeService story,
        IRelease1ProductionWorld world,
        IRelease1PresentationCommandSink commands,
        Release1PresentationMode mode,
        IRelease1NativePresentation? native,
        Func<Release1WorldPoint?> anchor,
        Func<bool> decisionOwnedElsewhere,
        Action<string> log)
    {
        _story = story ?? throw new ArgumentNullException(nameof(story));
        _world = world ?? throw new ArgumentNullException(nameof(world));
        _commands = commands ?? throw new ArgumentNullException(nameof(commands));
        _mode = mode;
        _native = native;
        _anchor = anchor ?? (() => null);
        _decisionOwnedElsewhere = decisionOwnedElsewhere ?? (() => false);
        _log = log ?? (_ => { });
    }

    /// <summary>The plan of the latest pass; null before the first pass after a load.</summary>
    public Release1PresentationPlan? LastPlan { get; private set; }

    public void Reconcile()
    {
        var state = _story.State;
        var offer = FindOffer(state);
        LastPlan = new Release1PresentationPlan(offer is null ? null : Decision(offer), Quest(state));
        if (_mode == Release1PresentationMode.ImguiFallback)
        {
            if (offer is null) return;
            if (Input.GetKeyDown(KeyCode.Y)) _commands.TryInvoke(new Release1PresentationCommand(offer.MissionKey, Release1PresentationChoice.Accept));
            else if (Input.GetKeyDown(KeyCode.N)) _commands.TryInvoke(new Release1PresentationCommand(offer.MissionKey, Release1PresentationChoice.Defer));
            return;
        }

        if (_native is null) return;
        ReconcileDecision(offer, LastPlan.Decision);
        ReconcileQuest(LastPlan.Quest);
    }

    /// <summary>The fallback card: the waiting offer with its Y/N keys.</summary>
    public void OnGUI()
    {
        var offer = FindOffer(_story.State);
        if (_mode == Release1PresentationMode.ImguiFallback && offer is not null)
        {
            GUI.Box(
                new Rect((Screen.width - 520f) / 2f, Screen.height - 160f, 520f, 120f),
                new GUIContent { text = Release1PlayerCopy.Normalize($"{Copy[offer.MissionKey].Title}: {string.Join(" ", Copy[offer.MissionKey].Call)}   [Y] Accept   [N] Not now") });
        }
    }

    /// <summary>The scene's phone decision and quests go with it, so the next pass presents afresh.</summary>
    public void OnPreLoad()
    {
        _putOff.Clear();
        _presentedOffer = null;
        _questKey = null;
        _questRows = null;
        LastPlan = null;
    }

    /// <summary>The first mission whose offer waits for an answer, if any.</summary>
    public Release1MissionRecord? FindOffer(Release1StoryState? state) =>
        state?.Missions.Take(Copy.Count).FirstOrDefault(mission => (mission.State is
            Release1MissionState.Offered or Release1MissionState.MakeGoodOffered or Release1MissionState.RecoveryAvailable)
            && !_putOff.Contains((mission.MissionKey, mission.Attempt)));

    /// <summary>
    /// An offer the player put off waits unanswered until the next load offers it again; a
    /// make-good keeps its state and attempt meanwhile, as a deferred offer waits in Deferred.
    /// </summary>
    public void PutOff(Release1MissionRecord offer) => _putOff.Add((offer.MissionKey, offer.Attempt));

    private Release1LabeledDecision Decision(Release1MissionRecord offer)
    {
        var key = offer.MissionKey;
        Release1LabeledDecisionOption Option(string label, Release1PresentationChoice choice) =>
            new(label, () => _commands.TryInvoke(new Release1PresentationCommand(key, choice)));
        // A recovery cannot be put off, so it offers only Accept.
        Release1LabeledDecisionOption[] options = offer.State == Release1MissionState.RecoveryAvailable
            ? [Option("Accept", Release1PresentationChoice.Accept)]
            : [Option("Accept", Release1PresentationChoice.Accept), Option("Not now", Release1PresentationChoice.Defer)];
        return new Release1LabeledDecision($"{key}-{offer.State}-{offer.Attempt}", Copy[key].Title, options);
    }

    private void ReconcileDecision(Release1MissionRecord? offer, Release1LabeledDecision? decision)
    {
        if (decision is null)
        {
            // The answered offer's buttons go once no offer waits.
            if (_presentedOffer is not null && _native!.TryClearDecision() != Release1NativePresentationStatus.Faulted) _presentedOffer = null;
            return;
        }

        // A tap or a later message takes the buttons off the thread; an offer still waiting is presented again.
        if (_presentedOffer is not null && _native!.TryReadDecision(out var offered) == Release1NativePresentationStatus.Succeeded && offered?.Id != _presentedOffer)
            _presentedOffer = null;
        // While Chapter 3's plan holds the phone decision, Release 1 leaves the decision alone.
        if (_presentedOffer == decision.Id || _decisionOwnedElsewhere()) return;
        if (_native!.TryEnsureContact() != Release1NativePresentationStatus.Succeeded
            || _native.TrySendMessage(Release1PlayerCopy.Normalize(string.Join(" ", Copy[offer!.MissionKey].Call))) != Release1NativePresentationStatus.Succeeded)
        {
            return;
        }

        if (_native.TrySetLabeledDecision(decision) == Release1NativePresentationStatus.Succeeded) _presentedOffer = decision.Id;
    }

    /// <summary>
    /// Ends the quest of a mission no longer running and applies the running one's when it is not
    /// showing or its rows changed since they were applied.
    /// </summary>
    private void ReconcileQuest(Release1DesiredQuest? quest)
    {
        if (_questKey is not null && _questKey != quest?.Key)
        {
            if (_native!.TryEndQuest(_questKey) is Release1NativePresentationStatus.Faulted or Release1NativePresentationStatus.NotReady) return;
            OrganizedCrimeLog.Diagnostic($"Release 1 quest: ended {_questKey}.", _log);
            _questKey = null;
            _questRows = null;
        }

        if (quest is null || _native!.TryReadQuest(quest.Key, out var shown) != Release1NativePresentationStatus.Succeeded) return;
        var rows = quest.Entries.Select(entry => $"{entry.State} {entry.Text}").ToArray();
        if (shown is not null && _questRows is not null && _questRows.SequenceEqual(rows, StringComparer.Ordinal)) return;
        if (_native.TryApplyQuest(quest) != Release1NativePresentationStatus.Succeeded) return;
        _questKey = quest.Key;
        _questRows = rows;
        OrganizedCrimeLog.Diagnostic($"Release 1 quest: applied {quest.Title}.", _log);
    }

    /// <summary>The running mission's quest: one row per term of its assignment for the attempt.</summary>
    private Release1DesiredQuest? Quest(Release1StoryState? state)
    {
        var mission = state?.Missions.Take(Copy.Count).FirstOrDefault(record => Release1MissionSteps.Running(state, record.MissionKey) is not null);
        if (mission is null) return null;
        const Release1DesiredEntryState active = Release1DesiredEntryState.Active;
        IReadOnlyList<Release1DesiredEntry>? rows = mission.MissionKey switch
        {
            Release1SmallCourtesyMissionService.MissionKey => state!.SmallCourtesyAssignments.FirstOrDefault(terms => terms.Attempt == mission.Attempt) is { } ask
                ? [new(Release1QuestCopy.LeaveEntryText(Release1QuestCopy.Goods(ask.Quantity, ask.PackagingId, ProductName(ask.ProductId)), ask.DropName), active)]
                : null,
            Release1WrongAddressMissionService.MissionKey => state!.WrongAddressAssignments.FirstOrDefault(terms => terms.Attempt == mission.Attempt) is { } route
                ?
                [
                    new(Release1QuestCopy.PickUpEntryText(Release1QuestCopy.Goods(1, route.PackagingId, ProductName(route.ProductId)), route.WrongDropName), active),
                    new(Chapter3QuestCopy.RecoveryHandoffEntryText(route.RightDropName), active)
                ]
                : null,
            Release1RoomWithNoNameMissionService.MissionKey => state!.RoomWithNoNameAssignments.FirstOrDefault(terms => terms.Attempt == mission.Attempt) is { } job
                ? RoomWithNoNameRows(job, state.RoomWithNoNameProgress.FirstOrDefault(entry => entry.Attempt == mission.Attempt))
                : null,
            Release1ShortNoticeMissionService.MissionKey => state!.ShortNoticeAssignments.FirstOrDefault(terms => terms.Attempt == mission.Attempt) is { } order
                ? ShortNoticeRows(order, state.ShortNoticeProgress.FirstOrDefault(entry => entry.Attempt == mission.Attempt))
                : null,
            Release1KeepTheLightsOffMissionService.MissionKey =>
            [
                new(Release1QuestCopy.QuietEntryText(
                    Release1KeepTheLightsOffMissionService.WindowGameMinutes,
                    state!.KeepTheLightsOffProgress.FirstOrDefault(entry => entry.Attempt == mission.Attempt)?.ClearConfirmedAtGameMinutes), active)
            ],
            _ => [new(Release1QuestCopy.EnvelopeEntryText(Release1TheEnvelopeMissionService.Amount), active, _anchor())]
        };
        return rows is null ? null : new Release1DesiredQuest(mission.MissionKey, Copy[mission.MissionKey].Title, rows);
    }

    private Release1DesiredEntry[] RoomWithNoNameRows(Release1RoomWithNoNameAssignment job, Release1RoomWithNoNameProgress? progress)
    {
        var goods = Release1QuestCopy.Goods(job.Quantity, job.PackagingName, job.ProductName);
        return
        [
            new(Release1QuestCopy.PickUpEntryText(goods, job.LegacyDropName), State(progress?.Custody == true),
                new Release1WorldPoint((float)job.LegacyX, (float)job.LegacyY, (float)job.LegacyZ)),
            new(Release1QuestCopy.HoldEntryText(job.HoldHours), State(progress?.HoldSatisfied == true), _anchor()),
            new(Chapter3QuestCopy.RecoveryHandoffEntryText(job.SyndicateDropName), Release1DesiredEntryState.Active,
                new Release1WorldPoint((float)job.SyndicateX, (float)job.SyndicateY, (float)job.SyndicateZ)),
            new(Release1QuestCopy.DeadlineEntryText(job.DeadlineGameMinutes, progress?.AcceptedAtGameMinutes), Release1DesiredEntryState.Active)
        ];
    }

    private static Release1DesiredEntry[] ShortNoticeRows(Release1ShortNoticeAssignment order, Release1ShortNoticeProgress? progress)
    {
        var stock = new Release1DesiredEntry(
            Release1QuestCopy.LeaveEntryText(Release1QuestCopy.Goods(order.Quantity, order.PackagingName, order.ProductName) + " in one stack", order.DropName),
            Release1DesiredEntryState.Active,
            new Release1WorldPoint((float)order.X, (float)order.Y, (float)order.Z));
        // A recovery runs without a deadline, so it has no deadline row.
        return order.DeadlineGameMinutes is { } deadline
            ? [stock, new(Release1QuestCopy.DeadlineEntryText(deadline, progress?.AcceptedAtGameMinutes), Release1DesiredEntryState.Active)]
            : [stock];
    }

    private static Release1DesiredEntryState State(bool done) => done ? Release1DesiredEntryState.Complete : Release1DesiredEntryState.Active;

    /// <summary>The product's name among the known products; its id when the world cannot tell.</summary>
    private string ProductName(string productId) =>
        _world.TryReadProducts(out var products) == Release1SmallCourtesyWorldReadStatus.Ready
            ? products.FirstOrDefault(product => product.ProductId == productId)?.ProductName ?? productId
            : productId;
}
