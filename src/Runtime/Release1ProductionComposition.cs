using System;
using System.Collections.Generic;
using System.Linq;
using OrganizedCrime.Model;
using OrganizedCrime.Runtime.Release1.Missions;
using UnityEngine;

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

    private static readonly IReadOnlyDictionary<string, (string Title, string[] Call)> Copy =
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
    private readonly IRelease1PostBenziesUnlockReader _unlock;
    private readonly IRelease1ProductionWorld _world;
    private readonly Action<string> _log;
    private readonly Release1PresentationMode _mode;
    private readonly IRelease1NativePresentation? _native;
    private readonly Func<bool> _unlockProofHasAdvanced;
    private string? _presentedOffer;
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
        Func<bool> unlockProofHasAdvanced)
    {
        _story = story ?? throw new ArgumentNullException(nameof(story));
        _unlock = unlock ?? throw new ArgumentNullException(nameof(unlock));
        _world = world ?? throw new ArgumentNullException(nameof(world));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _mode = presentationMode;
        _native = nativePresentation;
        _unlockProofHasAdvanced = unlockProofHasAdvanced ?? (() => false);
        Banner = new Release1PayphoneBanner();
        Phone = new Release1PhoneCallService(phone ?? throw new ArgumentNullException(nameof(phone)), Banner, log);
        KeepTheLightsOff = new Release1KeepTheLightsOffComposition(new Release1KeepTheLightsOffMissionService(story, world, log));
        TheEnvelope = new Release1TheEnvelopeComposition(new Release1TheEnvelopeMissionService(story, world, nativePresentation, envelopeAnchorProvider, log));
        WrongAddress = new Release1WrongAddressComposition(story, world, Phone, log);
        SmallCourtesy = new Release1SmallCourtesyMissionService(story, world, log);
        ShortNotice = new Release1ShortNoticeMissionService(story, world, log);
        RoomWithNoName = new Release1RoomWithNoNameMissionService(story, world, log);
    }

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

    /// <summary>The mission whose offer waits for an answer, if any.</summary>
    public string? OfferedMissionKey => FindOffer(_story.State)?.MissionKey;

    public void Update()
    {
        if (_disposed || _story.Phase != Release1StoryRuntimePhase.Active)
        {
            return;
        }

        Timing.Measure("release1.production", () =>
        {
            Recognize();
            OfferNext();
            PresentOffer();
            SmallCourtesy.Update();
            WrongAddress.Update();
            RoomWithNoName.Update();
            ShortNotice.Update();
            KeepTheLightsOff.Service.Update();
            TheEnvelope.Service.Update();
        });
    }

    public void OnGUI()
    {
        if (_disposed)
        {
            return;
        }

        Banner.OnGUI();
        var offer = FindOffer(_story.State);
        if (_mode == Release1PresentationMode.ImguiFallback && offer is not null)
        {
            GUI.Box(
                new Rect((Screen.width - 520f) / 2f, Screen.height - 160f, 520f, 120f),
                new GUIContent { text = Release1PlayerCopy.Normalize($"{Copy[offer.MissionKey].Title}: {string.Join(" ", Copy[offer.MissionKey].Call)}   [Y] Accept   [N] Not now") });
        }
    }

    /// <summary>Accepts, defers or reviews the offered mission; false when nothing changed.</summary>
    public bool TryInvoke(Release1PresentationCommand command)
    {
        if (_disposed || command is null) return false;
        var state = _story.State;
        var offer = FindOffer(state);
        if (offer is null || offer.MissionKey != command.MissionKey)
        {
            return false;
        }

        switch (command.Choice)
        {
            case Release1PresentationChoice.Accept:
                var accepted = Accept(offer);
                _log($"Release 1 {Copy[offer.MissionKey].Title} acceptance: {accepted.Status} {accepted.Message}");
                if (accepted.Status == Release1StoryCommandStatus.Rejected) return false;
                EndOffer(offer);
                return true;
            case Release1PresentationChoice.Defer:
                var kind = offer.State == Release1MissionState.MakeGoodOffered ? Release1TransitionKind.MakeGoodDeferred : Release1TransitionKind.MissionDeferred;
                if (offer.State == Release1MissionState.RecoveryAvailable) return false;
                var deferred = Execute(offer.MissionKey, kind, $"{offer.MissionKey}-{kind}-{offer.Attempt}");
                if (!deferred.Accepted) return false;
                EndOffer(offer);
                return true;
            default:
                _log($"Release 1 {Copy[offer.MissionKey].Title}: {string.Join(" ", Copy[offer.MissionKey].Call)}");
                return true;
        }
    }

    public void OnPreLoad()
    {
        Phone.Reset();
        _presentedOffer = null;
        WrongAddress.OnPreLoad();
        RoomWithNoName.OnPreLoad();
        KeepTheLightsOff.Service.OnPreLoad();
        TheEnvelope.Service.OnPreLoad();
    }

    public void OnLoadComplete()
    {
        // A call that was waiting when the save was written rings again after the load.
        _presentedOffer = null;
        WrongAddress.OnLoadComplete();
    }

    public void OnSaveStart() => WrongAddress.OnSaveStart();

    public void OnSaveComplete() => WrongAddress.OnSaveComplete();

    public void OnPreSceneChange()
    {
        OnPreLoad();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        WrongAddress.Dispose();
        Banner.Dispose();
    }

    private void Recognize()
    {
        if (_story.State is not { Recognized: false }) return;
        if (_unlock.TryRead(out var unlock) != Release1PostBenziesUnlockReadStatus.Ready || !unlock.Unlocked) return;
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
        for (var index = 0; index < Copy.Count; index++)
        {
            var mission = state.Missions[index];
            var kind = mission.State switch
            {
                Release1MissionState.Locked when index == 0 || state.Missions[index - 1].State == Release1MissionState.Satisfied => Release1TransitionKind.MissionOffered,
                Release1MissionState.Abandoned => Release1TransitionKind.MakeGoodOffered,
                _ => (Release1TransitionKind?)null
            };
            if (kind is null) continue;
            var receipt = $"{mission.MissionKey}-{kind}-{mission.Attempt}";
            if (Execute(mission.MissionKey, kind.Value, receipt).Accepted)
            {
                var copy = Copy[mission.MissionKey];
                Phone.TryCall(receipt, new Release1PhoneCallRequest("Unknown Number", copy.Call), out var reason);
                _log($"Release 1 {copy.Title} offered ({kind}): {reason}");
            }
        }

        // With The Envelope settled, Chief Campbell's account opens; he speaks for himself through
        // his own service, so the story only records that he is met and then takes his receipts.
        var chief = state.Missions[Copy.Count];
        if (chief.State == Release1MissionState.Locked && state.Missions[Copy.Count - 1].State == Release1MissionState.Satisfied)
        {
            Execute(chief.MissionKey, Release1TransitionKind.MissionOffered, $"{chief.MissionKey}-{Release1TransitionKind.MissionOffered}-{chief.Attempt}");
        }
    }

    private void PresentOffer()
    {
        var offer = FindOffer(_story.State);
        if (offer is null) return;
        if (_mode == Release1PresentationMode.ImguiFallback)
        {
            if (Input.GetKeyDown(KeyCode.Y)) TryInvoke(new Release1PresentationCommand(offer.MissionKey, Release1PresentationChoice.Accept));
            else if (Input.GetKeyDown(KeyCode.N)) TryInvoke(new Release1PresentationCommand(offer.MissionKey, Release1PresentationChoice.Defer));
            return;
        }

        // While Chapter 3's plan holds the phone decision, Release 1 leaves the decision alone.
        var id = $"{offer.MissionKey}-{offer.State}-{offer.Attempt}";
        if (_native is null || _presentedOffer == id || _unlockProofHasAdvanced()) return;
        var copy = Copy[offer.MissionKey];
        if (_native.TryEnsureContact() != Release1NativePresentationStatus.Succeeded
            || _native.TrySendMessage(Release1PlayerCopy.Normalize(string.Join(" ", copy.Call))) != Release1NativePresentationStatus.Succeeded)
        {
            return;
        }

        var key = offer.MissionKey;
        Release1LabeledDecisionOption[] options = offer.State == Release1MissionState.RecoveryAvailable
            ? [new("Accept", () => TryInvoke(new(key, Release1PresentationChoice.Accept)))]
            :
            [
                new("Accept", () => TryInvoke(new(key, Release1PresentationChoice.Accept))),
                new("Not now", () => TryInvoke(new(key, Release1PresentationChoice.Defer)))
            ];
        if (_native.TrySetLabeledDecision(new Release1LabeledDecision(id, copy.Title, options)) == Release1NativePresentationStatus.Succeeded)
        {
            _presentedOffer = id;
        }
    }

    private void EndOffer(Release1MissionRecord offer)
    {
        Banner.End($"{offer.MissionKey}-{(offer.State == Release1MissionState.MakeGoodOffered ? Release1TransitionKind.MakeGoodOffered : Release1TransitionKind.MissionOffered)}-{offer.Attempt}");
        if (_presentedOffer is not null)
        {
            _native?.TryClearDecision();
            _presentedOffer = null;
        }
    }

    private static Release1MissionRecord? FindOffer(Release1StoryState? state) =>
        state?.Missions.Take(Copy.Count).FirstOrDefault(mission => mission.State is
            Release1MissionState.Offered or Release1MissionState.MakeGoodOffered or Release1MissionState.RecoveryAvailable);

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
        var (kind, stage) = offer.State switch
        {
            Release1MissionState.MakeGoodOffered => (Release1TransitionKind.MakeGoodAccepted, "MakeGood"),
            Release1MissionState.RecoveryAvailable => (Release1TransitionKind.RecoveryAccepted, "Recovery"),
            _ => (Release1TransitionKind.MissionAccepted, "Primary")
        };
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
        var mode = Enum.Parse<TMode>(stage);
        var command = _story.CreateCommand(
            descriptor.MissionKey,
            kind,
            $"{descriptor.MissionKey}-{kind}-{_story.State!.Missions[Release1MissionCatalog.IndexOf(descriptor.MissionKey)].Attempt}",
            descriptor.IsPrimaryMode(mode) ? descriptor.TermsVersion : null);
        if (command is null)
        {
            return new(Release1StoryCommandStatus.Rejected, Release1StoryRuntimeRejectReason.Inactive, null, "Story is not active.");
        }

        var assignment = assign(command.Attempt, mode, command.CorrelationId);
        return assignment is null
            ? new(Release1StoryCommandStatus.Rejected, Release1StoryRuntimeRejectReason.InvalidTransition, _story.State, "No assignment could be drawn from the world.")
            : _story.TryAccept(descriptor, command, assignment);
    }
}
