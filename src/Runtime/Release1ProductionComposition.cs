/*
 * Builds the Release 1 mission services, the phone call service, the payphone banner and the
 * presentation projector around one shared story runtime and world, and drives them each tick.
 * Update does nothing until the story phase is Active. It then recognizes the unlock, offers the
 * next missions, lets each mission service watch the world, and reconciles the projector last, so
 * what is shown reflects this tick's transitions. Player choices come back through TryInvoke,
 * which acts only on the offer the projector finds in the current story state. Transitions go
 * under receipts built from mission key, transition kind and attempt, so the same step on the same
 * attempt always carries the same receipt. Loads and scene changes reset the phone, the projector
 * and several services, and a pending offer rings again once a load completes.
 */
using System;
using System.Collections.Generic;
using OrganizedCrime.Model;
using OrganizedCrime.Runtime.Release1.Missions;

namespace OrganizedCrime.Runtime;

/// <summary>
/// Runs the Release 1 missions in the world. Once the post-Benzies unlock reads open, the story is
/// recognized and the missions are offered one after another by phone; the player accepts or
/// defers each offer through the phone decision (native presentation) or the Y/N card (fallback),
/// and the mission services watch the world for what completes or fails an accepted mission.
/// </summary>
public sealed class Release1ProductionComposition : IRelease1PresentationCommandSink, IDisposable
{
    /// <summary>The fixed receipt of the unlock's recognition, so a repeated unlock read is a replay.</summary>
    public const string RecognitionReceipt = "release1-post-benzies-recognized-v1";

    /// <summary>
    /// Shared with every mission service built below; its State and Phase are read fresh on each
    /// call and never cached here.
    /// </summary>
    private readonly Release1StoryRuntimeService _story;
    private readonly IRelease1PostBenziesUnlockReader _unlock;
    private readonly IRelease1ProductionWorld _world;
    private readonly Action<string> _log;
    /// <summary>
    /// Set once by Dispose. Update, OnGUI, TryInvoke and OnLoadComplete check it, while OnPreLoad
    /// and the save hooks forward regardless.
    /// </summary>
    private bool _disposed;

    public Release1ProductionComposition(
        Release1StoryRuntimeService story,
        IRelease1PostBenziesUnlockReader unlock,
        IRelease1PhoneCallQueue phone,
        IRelease1ProductionWorld world,
        Action<string> log,
        Release1PresentationMode presentationMode,
        IRelease1NativePresentation? nativePresentation,
        Func<Release1WorldPoint?> envelopeAnchorProvider,
        Func<bool> decisionOwnedElsewhere)
    {
        _story = story ?? throw new ArgumentNullException(nameof(story));
        _unlock = unlock ?? throw new ArgumentNullException(nameof(unlock));
        _world = world ?? throw new ArgumentNullException(nameof(world));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        // Banner must exist before Phone, which is handed it, and Phone before WrongAddress, which
        // is handed Phone, so these assignments keep their order.
        Banner = new Release1PayphoneBanner();
        Phone = new Release1PhoneCallService(phone ?? throw new ArgumentNullException(nameof(phone)), Banner, log);
        KeepTheLightsOff = new Release1KeepTheLightsOffComposition(new Release1KeepTheLightsOffMissionService(story, world, log));
        TheEnvelope = new Release1TheEnvelopeComposition(new Release1TheEnvelopeMissionService(story, world, log));
        WrongAddress = new Release1WrongAddressComposition(story, world, Phone, log);
        SmallCourtesy = new Release1SmallCourtesyMissionService(story, world, log);
        ShortNotice = new Release1ShortNoticeMissionService(story, world, log);
        RoomWithNoName = new Release1RoomWithNoNameMissionService(story, world, log);
        // The projector gets this composition as its command sink, so choices it presents come
        // back through TryInvoke; it shares the story and world with the services.
        Projector = new Release1PresentationProjector(story, world, this, presentationMode, nativePresentation, envelopeAnchorProvider, decisionOwnedElsewhere, log);
    }

    /// <summary>
    /// Update always routes its tick through Timing.Measure under the name release1.production; the
    /// default is the Disabled receipts.
    /// </summary>
    public OrganizedCrimeTimingReceipts Timing { get; set; } = OrganizedCrimeTimingReceipts.Disabled;

    /// <summary>The payphone cue: it shows while a queued Release 1 or Chapter 3 call waits.</summary>
    public Release1PayphoneBanner Banner { get; }

    public Release1PhoneCallService Phone { get; }

    public Release1KeepTheLightsOffComposition KeepTheLightsOff { get; }

    public Release1TheEnvelopeComposition TheEnvelope { get; }

    public Release1WrongAddressComposition WrongAddress { get; }

    public Release1SmallCourtesyMissionService SmallCourtesy { get; }

    public Release1ShortNoticeMissionService ShortNotice { get; }

    public Release1RoomWithNoNameMissionService RoomWithNoName { get; }

    /// <summary>The offer decision and the running mission's quest, as the player is shown them.</summary>
    public Release1PresentationProjector Projector { get; }

    public void Update()
    {
        // Recognition, offers and world watching all wait until the story itself reports the
        // Active phase.
        if (_disposed || _story.Phase != Release1StoryRuntimePhase.Active)
        {
            return;
        }

        Timing.Measure("release1.production", () =>
        {
            // Recognize runs before OfferNext, which reads the story state afresh, so a story
            // recognized this tick can get its first offer in the same tick; Projector.Reconcile
            // comes after every service has had its turn.
            Recognize();
            OfferNext();
            SmallCourtesy.Update();
            WrongAddress.Update();
            RoomWithNoName.Update();
            ShortNotice.Update();
            KeepTheLightsOff.Service.Update();
            TheEnvelope.Service.Update();
            Projector.Reconcile();
        });
    }

    public void OnGUI()
    {
        if (_disposed)
        {
            return;
        }

        // Unlike Update, this does not check the story phase; only disposal stops drawing.
        Banner.OnGUI();
        Projector.OnGUI();
    }

    /// <summary>Accepts, defers or reviews the offered mission; false when nothing changed.</summary>
    public bool TryInvoke(Release1PresentationCommand command)
    {
        // A command counts only for the offer found in the current state, so a stale or mismatched
        // mission key returns false without touching the story.
        if (_disposed || command is null) return false;
        var state = _story.State;
        var offer = Projector.FindOffer(state);
        if (offer is null || offer.MissionKey != command.MissionKey)
        {
            return false;
        }

        switch (command.Choice)
        {
            case Release1PresentationChoice.Accept:
                // Accept builds the assignment and accepts it in one step; any status other than
                // Rejected ends the offer's banner and returns true.
                var accepted = Accept(offer);
                _log($"Release 1 {Release1PresentationProjector.Copy[offer.MissionKey].Title} acceptance: {accepted.Status} {accepted.Message}");
                if (accepted.Status == Release1StoryCommandStatus.Rejected) return false;
                EndOffer(offer);
                return true;
            case Release1PresentationChoice.Defer:
                // A make-good is deferred as MakeGoodDeferred and any other offer as
                // MissionDeferred; a RecoveryAvailable offer cannot be deferred at all and returns
                // false. On attempt 2 the receipt reads key-MissionDeferred-2.
                var kind = offer.State == Release1MissionState.MakeGoodOffered ? Release1TransitionKind.MakeGoodDeferred : Release1TransitionKind.MissionDeferred;
                if (offer.State == Release1MissionState.RecoveryAvailable) return false;
                var deferred = Execute(offer.MissionKey, kind, $"{offer.MissionKey}-{kind}-{offer.Attempt}");
                if (!deferred.Accepted) return false;
                // Only after the story takes the deferral is the offer put off in the projector
                // and its banner ended; a refused deferral leaves both as they were.
                Projector.PutOff(offer);
                EndOffer(offer);
                return true;
            default:
                // Any other choice changes no state: it logs the offer's title and call lines and
                // returns true.
                var copy = Release1PresentationProjector.Copy[offer.MissionKey];
                _log($"Release 1 {copy.Title}: {string.Join(" ", copy.Call)}");
                return true;
        }
    }

    public void OnPreLoad()
    {
        // Resets the phone service and the per-load state of the projector, Wrong Address, Room
        // With No Name and Keep the Lights Off before a save loads.
        Phone.Reset();
        Projector.OnPreLoad();
        WrongAddress.OnPreLoad();
        RoomWithNoName.OnPreLoad();
        KeepTheLightsOff.Service.OnPreLoad();
    }

    public void OnLoadComplete()
    {
        // A call that was waiting when the save was written rings again after the load; a
        // recovery never rang, so it does not either.
        if (!_disposed && Projector.FindOffer(_story.State) is { State: not Release1MissionState.RecoveryAvailable } offer)
        {
            // Rings under the receipt the original call used, so a make-good waiting on attempt 3
            // rings again as key-MakeGoodOffered-3.
            Ring(offer.MissionKey, Receipt(offer), "rings again");
        }

        // Wrong Address hears of the load even when no offer is pending or the composition is
        // disposed.
        WrongAddress.OnLoadComplete();
    }

    /// <summary>
    /// Save start and save end are forwarded only to Wrong Address.
    /// </summary>
    public void OnSaveStart() => WrongAddress.OnSaveStart();

    public void OnSaveComplete() => WrongAddress.OnSaveComplete();

    public void OnPreSceneChange()
    {
        // A scene change gets exactly the same reset as a load.
        OnPreLoad();
    }

    public void Dispose()
    {
        // A second call returns at once; the flag is set before Wrong Address and the banner are
        // released.
        if (_disposed) return;
        _disposed = true;
        WrongAddress.Dispose();
        Banner.Dispose();
    }

    private void Recognize()
    {
        // The pattern fails for a null state as well as a recognized one, so recognition is tried
        // only on a present, unrecognized state.
        if (_story.State is not { Recognized: false }) return;
        // Any read status other than Ready, or an unlock that is not open, simply retries on the
        // next tick.
        if (_unlock.TryRead(out var unlock) != Release1PostBenziesUnlockReadStatus.Ready || !unlock.Unlocked) return;
        // Recorded against Small Courtesy's key under the fixed receipt, and persisted, unlike
        // every other transition here, which passes persist false.
        var result = Execute(Release1SmallCourtesyMissionService.MissionKey, Release1TransitionKind.Release1Recognized, RecognitionReceipt, persist: true);
        _log($"Release 1 recognized after the cartel was {unlock.CartelStatus}: {result.Status}.");
    }

    /// <summary>
    /// Offers the first locked mission whose turn has come, and a make-good for an abandoned one;
    /// each offer rings the phone once.
    /// </summary>
    private void OfferNext()
    {
        var state = _story.State;
        if (state is null || !state.Recognized) return;
        // Loops over the missions that have presentation copy; the record at index count is then
        // taken as the chief's, so Missions must hold at least count + 1 entries in catalog order.
        var count = Release1PresentationProjector.Copy.Count;
        for (var index = 0; index < count; index++)
        {
            var mission = state.Missions[index];
            // A Locked mission is offered only when it is first or the one before it is Satisfied,
            // an Abandoned one gets a make-good offer, and every other state is skipped. With
            // missions 0 and 1 Satisfied and 2 and 3 Locked, only mission 2 is offered.
            var kind = mission.State switch
            {
                Release1MissionState.Locked when index == 0 || state.Missions[index - 1].State == Release1MissionState.Satisfied => Release1TransitionKind.MissionOffered,
                Release1MissionState.Abandoned => Release1TransitionKind.MakeGoodOffered,
                _ => (Release1TransitionKind?)null
            };
            if (kind is null) continue;
            // Uses the attempt before the transition, e.g. key-MakeGoodOffered-1 for an abandoned
            // first attempt. The offer is tried on every tick the mission stays in that state, and
            // only an accepted transition rings.
            var receipt = $"{mission.MissionKey}-{kind}-{mission.Attempt}";
            if (Execute(mission.MissionKey, kind.Value, receipt).Accepted)
            {
                // A make-good offer starts the next attempt; its call goes under the offer's own receipt.
                Ring(mission.MissionKey, Receipt(_story.State!.Missions[index]), $"offered ({kind})");
            }
        }

        // With The Envelope settled, Chief Campbell's account opens; he speaks for himself through
        // his own service, so the story only records that he is met and then takes his receipts.
        var chief = state.Missions[count];
        // No call is rung and the result is not checked, so the offer is tried again each tick
        // while the chief's record stays Locked.
        if (chief.State == Release1MissionState.Locked && state.Missions[count - 1].State == Release1MissionState.Satisfied)
        {
            Execute(chief.MissionKey, Release1TransitionKind.MissionOffered, $"{chief.MissionKey}-{Release1TransitionKind.MissionOffered}-{chief.Attempt}");
        }
    }

    /// <summary>The family calls about the mission; the payphone banner shows while the call waits.</summary>
    private void Ring(string missionKey, string receipt, string what)
    {
        var copy = Release1PresentationProjector.Copy[missionKey];
        // The call's outcome is only logged; a call the phone service declines still leaves the
        // offer standing in the story.
        Phone.TryCall(receipt, new Release1PhoneCallRequest("Unknown Number", copy.Call), out var reason);
        _log($"Release 1 {copy.Title} {what}: {reason}");
    }

    /// <summary>The receipt the waiting offer's call was placed under.</summary>
    private static string Receipt(Release1MissionRecord offer) =>
        $"{offer.MissionKey}-{(offer.State == Release1MissionState.MakeGoodOffered ? Release1TransitionKind.MakeGoodOffered : Release1TransitionKind.MissionOffered)}-{offer.Attempt}";

    /// <summary>
    /// Called with the offer record taken before the transition, so the receipt matches the one its
    /// call was rung under even though the story has moved on.
    /// </summary>
    private void EndOffer(Release1MissionRecord offer) => Banner.End(Receipt(offer));

    /// <summary>
    /// A null command from CreateCommand comes back as Rejected with reason Inactive, so callers
    /// only need to look at Status or Accepted.
    /// </summary>
    private Release1StoryRuntimeCommandResult Execute(string missionKey, Release1TransitionKind kind, string receipt, bool persist = false)
    {
        var command = _story.CreateCommand(missionKey, kind, receipt);
        return command is null
            ? new Release1StoryRuntimeCommandResult(Release1StoryCommandStatus.Rejected, Release1StoryRuntimeRejectReason.Inactive, null, "Story is not active.")
            : _story.TryExecute(command, persist);
    }

    /// <summary>Builds the offered mission's assignment for its stage and accepts both at once.</summary>
    private Release1StoryRuntimeCommandResult Accept(Release1MissionRecord offer)
    {
        // The stage strings must name a member of each mission's mode enum, since the generic
        // Accept parses them: MakeGood, Recovery, or Primary for any other offered state.
        var (kind, stage) = offer.State switch
        {
            Release1MissionState.MakeGoodOffered => (Release1TransitionKind.MakeGoodAccepted, "MakeGood"),
            Release1MissionState.RecoveryAvailable => (Release1TransitionKind.RecoveryAccepted, "Recovery"),
            _ => (Release1TransitionKind.MissionAccepted, "Primary")
        };
        // Each mission draws its assignment its own way. Small Courtesy and Wrong Address select
        // through their services, Keep the Lights Off and The Envelope are built directly, and
        // Room With No Name and Short Notice select from a fresh catalog read. Any unmatched key
        // falls to Short Notice.
        return offer.MissionKey switch
        {
            Release1SmallCourtesyMissionService.MissionKey => Accept(Release1MissionDescriptors.SmallCourtesy, kind, stage, (attempt, mode, correlation) =>
                SmallCourtesy.TrySelect(mode, attempt, correlation, out var selected) == Release1SmallCourtesyAssignmentSelectionStatus.Selected ? selected : null),
            Release1WrongAddressMissionService.MissionKey => Accept(Release1MissionDescriptors.WrongAddress, kind, stage, (attempt, mode, correlation) =>
                WrongAddress.Service.TrySelect(mode, attempt, correlation, out var selected) == Release1WrongAddressSelectionStatus.Selected ? selected : null),
            Release1KeepTheLightsOffMissionService.MissionKey => Accept(Release1MissionDescriptors.KeepTheLightsOff, kind, stage, (attempt, mode, correlation) =>
                new Release1KeepTheLightsOffAssignment(offer.MissionKey, attempt, mode, correlation)),
            Release1TheEnvelopeMissionService.MissionKey => Accept(Release1MissionDescriptors.TheEnvelope, kind, stage, (attempt, mode, correlation) =>
                new Release1TheEnvelopeAssignment(offer.MissionKey, attempt, mode, correlation)),
            Release1RoomWithNoNameMissionService.MissionKey => Accept(Release1MissionDescriptors.RoomWithNoName, kind, stage, (attempt, mode, correlation) =>
                Release1MissionSteps.ReadCatalog(_world, out var products, out var drops, out var packaging)
                && Release1RoomWithNoNameAssignmentSelector.TrySelect(products, drops, mode, attempt, correlation, packaging.PackagingId, packaging.PackagingName, out var selected, out _)
                    ? selected
                    : null),
            _ => Accept(Release1MissionDescriptors.ShortNotice, kind, stage, (attempt, mode, correlation) =>
                Release1MissionSteps.ReadCatalog(_world, out var products, out var drops, out var packaging)
                && Release1ShortNoticeAssignmentSelector.TrySelect(products, drops, mode, attempt, correlation, packaging.PackagingId, packaging.PackagingName, Release1ShortNoticeValueConvention.PerUnit, out var selected, out _)
                    ? selected
                    : null)
        };
    }

    private Release1StoryRuntimeCommandResult Accept<TAssignment, TMode>(
        Release1MissionDescriptor<TAssignment, TMode> descriptor,
        Release1TransitionKind kind,
        string stage,
        Func<int, TMode, string, TAssignment?> assign)
        where TMode : struct, Enum
    {
        // Enum.Parse throws when TMode has no member named as the stage.
        var mode = Enum.Parse<TMode>(stage);
        // The receipt takes its attempt from the record at the key's catalog index. The terms
        // version is passed only for the primary mode and null otherwise.
        var command = _story.CreateCommand(
            descriptor.MissionKey,
            kind,
            $"{descriptor.MissionKey}-{kind}-{_story.State!.Missions[Release1MissionCatalog.IndexOf(descriptor.MissionKey)].Attempt}",
            descriptor.IsPrimaryMode(mode) ? descriptor.TermsVersion : null);
        if (command is null)
        {
            return new(Release1StoryCommandStatus.Rejected, Release1StoryRuntimeRejectReason.Inactive, null, "Story is not active.");
        }

        // The assignment is drawn with the command's own attempt and correlation id. A null draw
        // is rejected as InvalidTransition with the current state attached, and nothing is
        // accepted.
        var assignment = assign(command.Attempt, mode, command.CorrelationId);
        return assignment is null
            ? new(Release1StoryCommandStatus.Rejected, Release1StoryRuntimeRejectReason.InvalidTransition, _story.State, "No assignment could be drawn from the world.")
            : _story.TryAccept(descriptor, command, assignment);
    }
}
