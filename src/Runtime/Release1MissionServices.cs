using System;
using System.Collections.Generic;
using System.Linq;
using OrganizedCrime.Model;
using OrganizedCrime.Runtime.Release1.Missions;
using OrganizedCrime.Runtime.Release1.World;

namespace OrganizedCrime.Runtime;

/// <summary>What the quiet-area census saw: no production running, production running, or no reading.</summary>
public enum Release1QuietCensusObservation
{
    Clear,
    Present,
    Unreadable
}

/// <summary>What the quiet window asks of Keep the Lights Off on this pass.</summary>
public enum Release1QuietDecision
{
    None,
    ConfirmClear,
    ClearBreach,
    RecordBreach,
    Complete,
    FailWindow,
    Hold
}

/// <summary>Shared steps of the mission services: the running mission and story commands for it.</summary>
internal static class Release1MissionSteps
{
    public static Release1MissionRecord? Running(Release1StoryState? state, string missionKey)
    {
        var index = Release1MissionCatalog.IndexOf(missionKey);
        var mission = state is null || index < 0 ? null : state.Missions[index];
        return mission?.State is Release1MissionState.Active or Release1MissionState.MakeGoodActive or Release1MissionState.RecoveryActive
            ? mission
            : null;
    }

    /// <summary>The products, drops and brick packaging an ask is drawn from; false while any is unread.</summary>
    public static bool ReadCatalog(
        IProductCatalogWorld world,
        out IReadOnlyList<Release1SmallCourtesyProductCandidate> products,
        out IReadOnlyList<Release1SmallCourtesyDropCandidate> drops,
        out Release1SmallCourtesyPackagingCandidate packaging)
    {
        drops = Array.Empty<Release1SmallCourtesyDropCandidate>();
        packaging = null!;
        return world.TryReadProducts(out products) == Release1SmallCourtesyWorldReadStatus.Ready
            && world.TryReadDeadDrops(out drops) == Release1SmallCourtesyWorldReadStatus.Ready
            && world.TryReadPackaging(Release1SmallCourtesyPackageKind.Brick, out packaging) == Release1SmallCourtesyWorldReadStatus.Ready;
    }

    /// <summary>The family's ask: the priciest discovered product, ties going to the ordinal-first id so list order never decides.</summary>
    public static Release1SmallCourtesyProductCandidate? Priciest(IEnumerable<Release1SmallCourtesyProductCandidate> products)
        => products.Where(candidate => candidate.IsDiscovered)
            .OrderByDescending(candidate => candidate.AskingPrice)
            .ThenBy(candidate => candidate.ProductId, StringComparer.Ordinal)
            .FirstOrDefault();

    /// <summary>
    /// Takes exactly the ordered stack from the drop and pays its asking value times the multiplier
    /// (the default courtesy rate when none is given); false while the drop does not hold it.
    /// </summary>
    public static bool TryCollect(IRelease1ProductionWorld world, string dropGuid, Release1ConsignmentFingerprint goods, double? multiplier, out float reward)
    {
        reward = 0f;
        if (world.TryReadDeadDropSlots(dropGuid, out var slots) != Release1SmallCourtesyWorldMutationStatus.Applied
            || Release1ConsignmentClassifier.Classify(slots, goods, out var slot) != Release1ContainerObservation.ExactlyOne
            || world.TryChangeSlotQuantity(dropGuid, slot, -goods.Quantity) != Release1SmallCourtesyWorldMutationStatus.Applied)
        {
            return false;
        }

        var price = world.TryReadProducts(out var products) == Release1SmallCourtesyWorldReadStatus.Ready
            ? products.FirstOrDefault(product => product.ProductId == goods.ProductId)?.AskingPrice ?? 0d
            : 0d;
        var value = (float)(price * goods.Quantity);
        var quote = multiplier is { } rate ? Release1RewardMath.QuoteWholeDollars(value, (decimal)rate) : Release1RewardMath.QuoteWholeDollars(value);
        if (quote is > 0f && world.TryChangeCashBalance(quote.Value) == Release1SmallCourtesyWorldMutationStatus.Applied)
        {
            reward = quote.Value;
        }

        return true;
    }

    /// <summary>
    /// Whether a stage finished now is past its deadline, counted in game minutes from its
    /// acceptance; never for a stage without a deadline or an acceptance time on file.
    /// </summary>
    public static bool IsLate(IRelease1ProductionWorld world, double? acceptedAtGameMinutes, double? deadlineGameMinutes) =>
        acceptedAtGameMinutes is { } accepted && deadlineGameMinutes is { } deadline
        && world.TryReadCanonicalTotalMinutes(out var now) == Release1SmallCourtesyWorldReadStatus.Ready
        && now - accepted > deadline;

    /// <summary>
    /// Completes the running stage on time or late, or fails it with the failure of its own kind;
    /// written to the story file at once.
    /// </summary>
    public static Release1StoryRuntimeCommandResult Finish(Release1StoryRuntimeService story, Release1MissionRecord mission, bool completed, bool late = false)
    {
        var kind = completed
            ? Release1TransitionKind.MissionCompleted
            : mission.State switch
            {
                Release1MissionState.MakeGoodActive => Release1TransitionKind.MakeGoodFailed,
                Release1MissionState.RecoveryActive => Release1TransitionKind.RecoveryFailed,
                _ => Release1TransitionKind.RequiredFailure
            };
        var command = story.CreateCommand(mission.MissionKey, kind, $"{mission.MissionKey}-{kind}-{mission.Attempt}");
        return command is null
            ? new(Release1StoryCommandStatus.Rejected, Release1StoryRuntimeRejectReason.Inactive, null, "Story is not active.")
            : story.TryExecute(completed ? command with { CompletionTiming = late ? Release1CompletionTiming.Late : Release1CompletionTiming.OnTime } : command, persistImmediately: true);
    }
}

public sealed class Release1KeepTheLightsOffComposition
{
    public Release1KeepTheLightsOffComposition(Release1KeepTheLightsOffMissionService service)
    {
        Service = service ?? throw new ArgumentNullException(nameof(service));
    }

    public Release1KeepTheLightsOffMissionService Service { get; }
}

/// <summary>
/// Keep the Lights Off: once accepted, no production may run at any owned property for 72 game
/// hours. The window opens at the first clear reading; production seen running opens a breach,
/// which heals if the lights go off within the grace and fails the stage if it outlasts it.
/// </summary>
public sealed class Release1KeepTheLightsOffMissionService
{
    public const string MissionKey = "release1.keep-the-lights-off";
    public const double WindowGameMinutes = 72d * 60d;
    private readonly Release1StoryRuntimeService _story;
    private readonly IRelease1ProductionWorld _world;
    private readonly Action<string> _log;

    public Release1KeepTheLightsOffMissionService(Release1StoryRuntimeService story, IRelease1ProductionWorld world, Action<string> log)
    {
        _story = story ?? throw new ArgumentNullException(nameof(story));
        _world = world ?? throw new ArgumentNullException(nameof(world));
        _log = log ?? (_ => { });
    }

    public OrganizedCrimeTimingReceipts Timing { get; set; } = OrganizedCrimeTimingReceipts.Disabled;

    /// <summary>The last decision of the quiet window, for the owner's production gate proof.</summary>
    public Release1QuietDecision LastDecision { get; private set; } = Release1QuietDecision.None;

    public void Update() => Timing.Measure("release1.keep-the-lights-off", UpdateCore);

    public void OnPreLoad() => LastDecision = Release1QuietDecision.None;

    private void UpdateCore()
    {
        var state = _story.State;
        var mission = Release1MissionSteps.Running(state, MissionKey);
        if (mission is null || _world.TryReadCanonicalTotalMinutes(out var now) != Release1SmallCourtesyWorldReadStatus.Ready)
        {
            return;
        }

        var observation = _world.TryReadProductionActivity(out var activity) != Release1SmallCourtesyWorldReadStatus.Ready
            ? Release1QuietCensusObservation.Unreadable
            : activity.Properties.Any(property => property.Stations.Any(station => station.Running))
                ? Release1QuietCensusObservation.Present
                : Release1QuietCensusObservation.Clear;
        var progress = state!.KeepTheLightsOffProgress.FirstOrDefault(entry => entry.Attempt == mission.Attempt)
            ?? new Release1KeepTheLightsOffProgress(mission.Attempt, null, null);
        LastDecision = Release1QuietWindow.Decide(observation, progress, now, WindowGameMinutes);
        Release1KeepTheLightsOffProgress? next = LastDecision switch
        {
            Release1QuietDecision.ConfirmClear => progress with { ClearConfirmedAtGameMinutes = now },
            Release1QuietDecision.RecordBreach => progress with { BreachSincePassGameMinutes = now },
            Release1QuietDecision.ClearBreach => progress with { BreachSincePassGameMinutes = null },
            _ => null
        };
        if (next is not null)
        {
            _story.TrySetProgress(Release1MissionDescriptors.KeepTheLightsOffProgress, next);
        }
        else if (LastDecision is Release1QuietDecision.Complete or Release1QuietDecision.FailWindow)
        {
            var result = Release1MissionSteps.Finish(_story, mission, LastDecision == Release1QuietDecision.Complete);
            _log($"Keep the Lights Off {(LastDecision == Release1QuietDecision.Complete ? "kept" : "broken")}: {result.Status}.");
        }
    }
}

public sealed class Release1TheEnvelopeComposition
{
    public Release1TheEnvelopeComposition(Release1TheEnvelopeMissionService service)
    {
        Service = service ?? throw new ArgumentNullException(nameof(service));
    }

    public Release1TheEnvelopeMissionService Service { get; }
}

/// <summary>
/// The Envelope: once accepted, the player leaves the envelope's cash in the HQ hold room's
/// closets. When the closets hold the amount, the family takes exactly that much, slot by slot,
/// and the mission is satisfied. Cash left over several closets is noted as spread.
/// </summary>
public sealed class Release1TheEnvelopeMissionService
{
    public const string MissionKey = "release1.the-envelope";
    public const string QuestId = "release1.the-envelope";
    public const int Amount = 5000;
    private readonly Release1StoryRuntimeService _story;
    private readonly IRelease1ProductionWorld _world;
    private readonly Action<string> _log;

    public Release1TheEnvelopeMissionService(Release1StoryRuntimeService story, IRelease1ProductionWorld world, Action<string> log)
    {
        _story = story ?? throw new ArgumentNullException(nameof(story));
        _world = world ?? throw new ArgumentNullException(nameof(world));
        _log = log ?? (_ => { });
    }

    public OrganizedCrimeTimingReceipts Timing { get; set; } = OrganizedCrimeTimingReceipts.Disabled;

    public void Update() => Timing.Measure("release1.the-envelope", UpdateCore);

    private void UpdateCore()
    {
        var state = _story.State;
        var mission = Release1MissionSteps.Running(state, MissionKey);
        if (mission is null || _world.TryReadHoldRoom(out var room) != Release1SmallCourtesyWorldReadStatus.Ready || room.Readiness != Release1HoldRoomReadiness.Ready)
        {
            return;
        }

        var cash = new List<(string Closet, int Slot, float Balance)>();
        foreach (var closet in room.Closets)
        {
            for (var slot = 0; slot < closet.SlotCount; slot++)
            {
                if (_world.TryReadHoldRoomSlotCashBalance(closet.ClosetGuid, slot, out var balance) == Release1SmallCourtesyWorldReadStatus.Ready && balance > 0f)
                {
                    cash.Add((closet.ClosetGuid, slot, balance));
                }
            }
        }

        if (cash.Select(entry => entry.Closet).Distinct(StringComparer.Ordinal).Count() > 1)
        {
            _story.TrySetProgress(Release1MissionDescriptors.TheEnvelopeProgress, new Release1TheEnvelopeProgress(mission.Attempt, true));
        }

        if (cash.Sum(entry => entry.Balance) < Amount)
        {
            return;
        }

        float remaining = Amount;
        foreach (var (closet, slot, balance) in cash)
        {
            var take = Math.Min(balance, remaining);
            if (_world.TryChangeHoldRoomSlotCashBalance(closet, slot, -take) != Release1SmallCourtesyWorldMutationStatus.Applied)
            {
                _log($"The Envelope could not take cash from closet {closet} slot {slot}; holding.");
                return;
            }

            remaining -= take;
            if (remaining <= 0f) break;
        }

        var result = Release1MissionSteps.Finish(_story, mission, completed: true);
        _log($"The Envelope was collected: {result.Status}.");
    }
}

/// <summary>
/// Short Notice: once accepted, the player stocks the assigned drop with the assigned quantity of
/// the product in its packaging. Exactly that stack in one slot satisfies the mission: the family
/// takes it and pays its asking value times the reward multiplier in cash, and the mission counts
/// as late when stocked past its deadline. The right goods spread over several slots are noted,
/// and wait until they lie in one stack.
/// </summary>
public sealed class Release1ShortNoticeMissionService
{
    public const string MissionKey = "release1.short-notice";
    private readonly Release1StoryRuntimeService _story;
    private readonly IRelease1ProductionWorld _world;
    private readonly Action<string> _log;

    public Release1ShortNoticeMissionService(Release1StoryRuntimeService story, IRelease1ProductionWorld world, Action<string> log)
    {
        _story = story ?? throw new ArgumentNullException(nameof(story));
        _world = world ?? throw new ArgumentNullException(nameof(world));
        _log = log ?? (_ => { });
    }

    public void Update()
    {
        var state = _story.State;
        var mission = Release1MissionSteps.Running(state, MissionKey);
        var assignment = mission is null ? null : state!.ShortNoticeAssignments.FirstOrDefault(candidate => candidate.Attempt == mission.Attempt);
        if (mission is null || assignment is null) return;
        // The first pass that sees the stage running is the one that accepted it; its deadline runs from there.
        var progress = state!.ShortNoticeProgress.FirstOrDefault(entry => entry.Attempt == mission.Attempt) ?? new Release1ShortNoticeProgress(mission.Attempt, false);
        if (progress.AcceptedAtGameMinutes is null && _world.TryReadCanonicalTotalMinutes(out var accepted) == Release1SmallCourtesyWorldReadStatus.Ready)
            _story.TrySetProgress(Release1MissionDescriptors.ShortNoticeProgress, progress = progress with { AcceptedAtGameMinutes = accepted });
        if (_world.TryReadDeadDropSlots(assignment.DropGuid, out var slots) != Release1SmallCourtesyWorldMutationStatus.Applied) return;

        var goods = new Release1ConsignmentFingerprint(assignment.ProductId, assignment.PackagingId, assignment.Quantity);
        if (!Release1MissionSteps.TryCollect(_world, assignment.DropGuid, goods, assignment.RewardMultiplier, out var reward))
        {
            if (Release1ConsignmentClassifier.CountIdentityMatches(slots, goods, out _) > 1)
                _story.TrySetProgress(Release1MissionDescriptors.ShortNoticeProgress, progress with { SpreadNoticed = true });
            return;
        }

        var late = Release1MissionSteps.IsLate(_world, progress.AcceptedAtGameMinutes, assignment.DeadlineGameMinutes);
        var result = Release1MissionSteps.Finish(_story, mission, completed: true, late);
        _log($"Short Notice stocked at {assignment.DropName}{(late ? " late" : string.Empty)}; paid {reward}: {result.Status}.");
    }
}

/// <summary>
/// Room With No Name: the consignment is staged at the legacy drop; the player takes it into
/// custody, stows it in one closet of the HQ hold room and leaves it there for the hold hours; then
/// it goes on to the Syndicate drop, where the family takes it and pays its value times the reward
/// multiplier; delivered past the deadline, the mission counts as late. Each step is recorded in
/// the attempt's progress, so a load resumes where it stood; the hold is timed again from the
/// load, since only its completion is on file.
/// </summary>
public sealed class Release1RoomWithNoNameMissionService
{
    public const string MissionKey = "release1.room-with-no-name";
    private readonly Release1StoryRuntimeService _story;
    private readonly IRelease1ProductionWorld _world;
    private readonly Action<string> _log;
    private double? _heldSince;

    public Release1RoomWithNoNameMissionService(Release1StoryRuntimeService story, IRelease1ProductionWorld world, Action<string> log)
    {
        _story = story ?? throw new ArgumentNullException(nameof(story));
        _world = world ?? throw new ArgumentNullException(nameof(world));
        _log = log ?? (_ => { });
    }

    public void OnPreLoad() => _heldSince = null;

    public void Update()
    {
        var state = _story.State;
        var mission = Release1MissionSteps.Running(state, MissionKey);
        var assignment = mission is null ? null : state!.RoomWithNoNameAssignments.FirstOrDefault(candidate => candidate.Attempt == mission.Attempt);
        if (mission is null || assignment is null) return;
        var progress = state!.RoomWithNoNameProgress.FirstOrDefault(entry => entry.Attempt == mission.Attempt)
            ?? new Release1RoomWithNoNameProgress(mission.Attempt, false, false, false, false);
        // The first pass that sees the stage running is the one that accepted it; its deadline runs from there.
        if (progress.AcceptedAtGameMinutes is null && _world.TryReadCanonicalTotalMinutes(out var accepted) == Release1SmallCourtesyWorldReadStatus.Ready)
            _story.TrySetProgress(Release1MissionDescriptors.RoomWithNoNameProgress, progress = progress with { AcceptedAtGameMinutes = accepted });
        var goods = new Release1ConsignmentFingerprint(assignment.ProductId, assignment.PackagingId, assignment.Quantity);
        var next = progress;

        if (!progress.Staged)
        {
            if (Count(assignment.LegacyDropGuid, goods) is not 0) return;
            if (_world.TryInsertPackagedProduct(assignment.LegacyDropGuid, 0, assignment.ProductId, assignment.PackagingId, assignment.Quantity, out var message)
                != Release1SmallCourtesyWorldMutationStatus.Applied)
            {
                _log("Room With No Name could not stage the consignment: " + message);
                return;
            }

            next = progress with { Staged = true };
        }
        else if (!progress.Custody)
        {
            if (Count(assignment.LegacyDropGuid, goods) is 0) next = progress with { Custody = true };
        }
        else if (!progress.HoldSatisfied)
        {
            var held = _world.TryReadHoldRoom(out var room) == Release1SmallCourtesyWorldReadStatus.Ready
                && Release1HoldRoomClassifier.Classify(room, goods, SyndicateHqStorageContract.Definitions.Count, out _) == Release1HoldObservation.Held;
            if (!held || _world.TryReadCanonicalTotalMinutes(out var now) != Release1SmallCourtesyWorldReadStatus.Ready)
            {
                _heldSince = null;
                return;
            }

            _heldSince ??= now;
            next = progress with { Stowed = true, HoldSatisfied = now - _heldSince.Value >= assignment.HoldHours * 60d };
        }
        else if (_world.TryReadDeadDropSlots(assignment.SyndicateDropGuid, out var slots) == Release1SmallCourtesyWorldMutationStatus.Applied
            && Release1ConsignmentClassifier.Classify(slots, goods, out var slot) == Release1ContainerObservation.ExactlyOne
            && _world.TryChangeSlotQuantity(assignment.SyndicateDropGuid, slot, -assignment.Quantity) == Release1SmallCourtesyWorldMutationStatus.Applied)
        {
            var price = _world.TryReadProducts(out var products) == Release1SmallCourtesyWorldReadStatus.Ready
                ? products.FirstOrDefault(product => product.ProductId == assignment.ProductId)?.AskingPrice ?? 0d
                : 0d;
            var reward = Release1RewardMath.QuoteWholeDollars((float)(price * assignment.Quantity), (decimal)assignment.RewardMultiplier);
            if (reward is > 0f) _world.TryChangeCashBalance(reward.Value);
            var late = Release1MissionSteps.IsLate(_world, progress.AcceptedAtGameMinutes, assignment.DeadlineGameMinutes);
            var result = Release1MissionSteps.Finish(_story, mission, completed: true, late);
            _log($"Room With No Name delivered to {assignment.SyndicateDropName}{(late ? " late" : string.Empty)}; paid {reward ?? 0f}: {result.Status}.");
            return;
        }

        if (next != progress) _story.TrySetProgress(Release1MissionDescriptors.RoomWithNoNameProgress, next);
    }

    /// <summary>How many slots of the drop hold the consignment's product and packaging; null when unreadable.</summary>
    private int? Count(string dropGuid, Release1ConsignmentFingerprint goods) =>
        _world.TryReadDeadDropSlots(dropGuid, out var slots) == Release1SmallCourtesyWorldMutationStatus.Applied
            ? Release1ConsignmentClassifier.CountIdentityMatches(slots, goods, out _)
            : null;
}

/// <summary>
/// Small Courtesy: the family's first ask. Once accepted, the player leaves one brick of the
/// priciest product they know in the chosen empty drop; the family takes it and pays for it at the
/// courtesy rate.
/// </summary>
public sealed class Release1SmallCourtesyMissionService
{
    public const string MissionKey = "release1.small-courtesy";
    private readonly Release1StoryRuntimeService _story;
    private readonly IRelease1ProductionWorld _world;
    private readonly Action<string> _log;

    public Release1SmallCourtesyMissionService(Release1StoryRuntimeService story, IRelease1ProductionWorld world, Action<string> log)
    {
        _story = story ?? throw new ArgumentNullException(nameof(story));
        _world = world ?? throw new ArgumentNullException(nameof(world));
        _log = log ?? (_ => { });
    }

    /// <summary>Draws the ask for an acceptance: the priciest discovered product, one brick, and the empty drop the correlation picks.</summary>
    public Release1SmallCourtesyAssignmentSelectionStatus TrySelect(
        Release1SmallCourtesyAssignmentMode mode,
        int attempt,
        string correlationId,
        out Release1SmallCourtesyAssignment? assignment)
    {
        assignment = null;
        if (!Release1MissionSteps.ReadCatalog(_world, out var products, out var drops, out var packaging))
        {
            return Release1SmallCourtesyAssignmentSelectionStatus.InvalidInput;
        }

        var product = Release1MissionSteps.Priciest(products);
        if (product is null) return Release1SmallCourtesyAssignmentSelectionStatus.NoDiscoveredProduct;
        try
        {
            if (!Release1DeadDropSelection.TryChooseSingle(drops, correlationId, out var drop))
                return Release1SmallCourtesyAssignmentSelectionStatus.NoEmptyDeadDrop;
            assignment = new Release1SmallCourtesyAssignment(MissionKey, attempt, mode, correlationId, product.ProductId, packaging.PackagingId, 1, drop!.Guid, drop.Name);
            return Release1SmallCourtesyAssignmentSelectionStatus.Selected;
        }
        catch (ArgumentException)
        {
            return Release1SmallCourtesyAssignmentSelectionStatus.InvalidInput;
        }
    }

    public void Update()
    {
        var state = _story.State;
        var mission = Release1MissionSteps.Running(state, MissionKey);
        var assignment = mission is null ? null : state!.SmallCourtesyAssignments.FirstOrDefault(candidate => candidate.Attempt == mission.Attempt);
        if (mission is null || assignment is null) return;
        var goods = new Release1ConsignmentFingerprint(assignment.ProductId, assignment.PackagingId, assignment.Quantity);
        if (!Release1MissionSteps.TryCollect(_world, assignment.DropGuid, goods, null, out var reward)) return;
        var result = Release1MissionSteps.Finish(_story, mission, completed: true);
        _log($"Small Courtesy left at {assignment.DropName}; paid {reward}: {result.Status}.");
    }
}
