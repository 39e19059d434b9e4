/*
 * Tests the story runtime on its own, against a temporary save folder and a host context whose
 * load epoch and player id each test can change. They cover transitions, acceptance with
 * assignments, saving to and loading from the sidecar, quarantine on a foreign or damaged file,
 * and stale commands. Commands come from CreateCommand, which ties them to the current load, and
 * TryExecute or TryAccept applies them. A second class runs the story over a loaded game through
 * the HQ host adapter, checking owner recognition, the HQ unlock and the cartel-based unlock
 * reader.
 */
using OrganizedCrime.Model;
using OrganizedCrime.Persistence;
using OrganizedCrime.Runtime;
using OrganizedCrime.Runtime.Release1.Missions;

namespace OrganizedCrime.Tests;

public sealed class Release1StoryTests : IDisposable
{
    private readonly string _save = Directory.CreateTempSubdirectory("oc-story-").FullName;
    private readonly HostContext _host;

    public Release1StoryTests() => _host = new HostContext(_save);

    public void Dispose() => Directory.Delete(_save, true);

    /// <summary>
    /// Tests read this sidecar path directly to see whether, and what, the runtime wrote.
    /// </summary>
    private string StoryFile => Path.Combine(_save, "OrganizedCrime", "release1-story.json");

    /// <summary>The runtime as Release1Module.BuildStory makes it, with the composition root's repository factory.</summary>
    private Release1StoryRuntimeService Loaded()
    {
        // Pre-load then load complete is the order the runtime needs, and the load must be
        // accepted before any command runs.
        var story = new Release1StoryRuntimeService(_host, OrganizedCrime.Runtime.Composition.OcCompositionRoot.CreateRelease1StoryRepository);
        story.OnPreLoad();
        Assert.Equal(Release1StoryRuntimeRejectReason.None, story.OnLoadComplete().RejectReason);
        return story;
    }

    private static Release1StoryRuntimeCommandResult Step(
        Release1StoryRuntimeService story,
        string mission,
        Release1TransitionKind kind,
        Release1CompletionTiming? timing = null)
    {
        // The idempotency key joins mission, kind and current revision, for example
        // "release1.small-courtesy-MissionOffered-3". Repeated steps therefore differ and are not
        // taken as replays. Timing is set with a with-expression after the command is built.
        var command = story.CreateCommand(mission, kind, $"{mission}-{kind}-{story.State!.Revision}")!;
        return story.TryExecute(command with { CompletionTiming = timing });
    }

    private static Release1StoryRuntimeCommandResult AcceptSmallCourtesy(
        Release1StoryRuntimeService story,
        Release1SmallCourtesyAssignmentMode mode,
        Release1TransitionKind kind)
    {
        var descriptor = Release1MissionDescriptors.SmallCourtesy;
        // The accept command carries the descriptor's terms version. The assignment reuses the
        // command's attempt and correlation id, which ties it to that acceptance.
        var command = story.CreateCommand(descriptor.MissionKey, kind, "accept-" + story.State!.Revision, descriptor.TermsVersion)!;
        var assignment = new Release1SmallCourtesyAssignment(descriptor.MissionKey, command.Attempt, mode, command.CorrelationId, "ogkush", "brick", 1, "drop", "Drop");
        return story.TryAccept(descriptor, command, assignment);
    }

    [Fact]
    public void AMissionMovesFromLockedThroughAcceptanceToSatisfiedAndOpensTheNext()
    {
        var story = Loaded();
        const string courtesy = "release1.small-courtesy";

        // An offer before the story is recognized is an invalid transition.
        Assert.Equal(Release1StoryRuntimeRejectReason.InvalidTransition, Step(story, courtesy, Release1TransitionKind.MissionOffered).RejectReason);
        Assert.True(Step(story, courtesy, Release1TransitionKind.Release1Recognized).Accepted);
        Assert.True(Step(story, courtesy, Release1TransitionKind.MissionOffered).Accepted);
        // Acceptance stores the assignment and activates the primary mission in one go.
        var accepted = AcceptSmallCourtesy(story, Release1SmallCourtesyAssignmentMode.Primary, Release1TransitionKind.MissionAccepted);
        Assert.True(accepted.Accepted, accepted.Message);
        Assert.Equal(Release1MissionState.Active, story.State!.Missions[0].State);
        Assert.Single(story.State.SmallCourtesyAssignments);
        // Acceptance writes the sidecar at once, whereas the deferral test shows a deferral writes
        // nothing until a save.
        Assert.True(File.Exists(StoryFile));

        // Completion without a timing is an invalid transition, and the same step with OnTime is
        // accepted.
        Assert.Equal(Release1StoryRuntimeRejectReason.InvalidTransition, Step(story, courtesy, Release1TransitionKind.MissionCompleted).RejectReason);
        Assert.True(Step(story, courtesy, Release1TransitionKind.MissionCompleted, Release1CompletionTiming.OnTime).Accepted);
        Assert.Equal(Release1MissionOutcome.OnTime, story.State!.Missions[0].Outcome);
        Assert.True(Step(story, "release1.wrong-address", Release1TransitionKind.MissionOffered).Accepted);

        // The same command again is a no-op, not a second step.
        var replay = story.CreateCommand("release1.wrong-address", Release1TransitionKind.MissionDeferred, "defer-1")!;
        Assert.True(story.TryExecute(replay).Accepted);
        Assert.Equal(Release1StoryCommandStatus.NoOp, story.TryExecute(replay).Status);
    }

    [Fact]
    public void AnAbandonedMissionIsMadeGoodAndAFailedMakeGoodLeavesARecovery()
    {
        var story = Loaded();
        const string courtesy = "release1.small-courtesy";
        Step(story, courtesy, Release1TransitionKind.Release1Recognized);
        Step(story, courtesy, Release1TransitionKind.MissionOffered);
        AcceptSmallCourtesy(story, Release1SmallCourtesyAssignmentMode.Primary, Release1TransitionKind.MissionAccepted);

        // The chain is abandon, then make-good offered, then make-good accepted, then failed. Each
        // make-good or recovery acceptance adds an assignment at the next attempt.
        Assert.True(Step(story, courtesy, Release1TransitionKind.MissionAbandoned).Accepted);
        Assert.True(Step(story, courtesy, Release1TransitionKind.MakeGoodOffered).Accepted);
        // A make-good needs no activation, so its acceptance reports the stored stage as a no-op.
        Assert.Equal(Release1StoryCommandStatus.NoOp, AcceptSmallCourtesy(story, Release1SmallCourtesyAssignmentMode.MakeGood, Release1TransitionKind.MakeGoodAccepted).Status);
        Assert.Equal(Release1MissionState.MakeGoodActive, story.State!.Missions[0].State);
        Assert.True(Step(story, courtesy, Release1TransitionKind.MakeGoodFailed).Accepted);
        // A failed make-good sets the mission's recovery mode to guaranteed recovery, and the
        // recovery is then accepted as attempt 3.
        Assert.Equal(Release1RecoveryMode.GuaranteedRecovery, story.State!.Missions[0].RecoveryMode);
        AcceptSmallCourtesy(story, Release1SmallCourtesyAssignmentMode.Recovery, Release1TransitionKind.RecoveryAccepted);

        var mission = story.State!.Missions[0];
        Assert.Equal((Release1MissionState.RecoveryActive, 3), (mission.State, mission.Attempt));
        Assert.Equal(new[] { 1, 2, 3 }, story.State.SmallCourtesyAssignments.Select(a => a.Attempt));
    }

    [Fact]
    public void TheStoryIsSavedToItsSidecarAndADeferredMissionIsReofferedOnLoad()
    {
        var story = Loaded();
        const string courtesy = "release1.small-courtesy";
        Step(story, courtesy, Release1TransitionKind.Release1Recognized);
        Step(story, courtesy, Release1TransitionKind.MissionOffered);
        Step(story, courtesy, Release1TransitionKind.MissionDeferred);
        // Deferring alone leaves no file, and only the save start and complete pair writes it.
        Assert.False(File.Exists(StoryFile));
        Assert.Equal(Release1StoryRuntimeRejectReason.None, story.OnSaveStart().RejectReason);
        Assert.Equal(Release1StoryRuntimeRejectReason.None, story.OnSaveComplete().RejectReason);
        var saved = story.State;

        // Raising the epoch stands for a new load. The reload re-offers the deferred mission at
        // attempt 2 and raises the revision by one.
        _host.LoadEpoch++;
        var reloaded = Loaded();
        var mission = reloaded.State!.Missions[0];
        Assert.Equal((Release1MissionState.Offered, 2), (mission.State, mission.Attempt));
        Assert.Equal(saved!.Revision + 1, reloaded.State.Revision);
    }

    [Fact]
    public void AStoryFileOfAnotherPlayerIsRefusedAndKeptAsItWas()
    {
        var story = Loaded();
        Step(story, "release1.small-courtesy", Release1TransitionKind.Release1Recognized);
        story.OnSaveStart();
        story.OnSaveComplete();
        var before = File.ReadAllText(StoryFile);

        // Changing the player id makes the saved story belong to someone else. The load is refused
        // and the runtime quarantined.
        _host.PlayerId = "someone-else";
        story.OnPreLoad();
        var load = story.OnLoadComplete();
        Assert.Equal(Release1StoryRuntimeRejectReason.IdentityMismatch, load.RejectReason);
        Assert.Equal(Release1StoryRuntimePhase.Quarantined, load.Phase);
        // Even a command built by hand is refused while quarantined, and so is a save, so the
        // file's text stays as it was.
        var refused = story.TryExecute(new Release1StoryCommand(
            Guid.Empty, 0, "someone-else", "release1.small-courtesy", 1, Release1TransitionKind.MissionOffered, "r", "c", null));
        Assert.Equal(Release1StoryRuntimeRejectReason.Quarantined, refused.RejectReason);
        Assert.Equal(Release1StoryRuntimeRejectReason.Quarantined, story.OnSaveStart().RejectReason);
        Assert.Equal(before, File.ReadAllText(StoryFile));
    }

    /// <summary>
    /// Each damaged content maps to the reason named in the load message: malformed JSON, an
    /// unsupported schema version, or an unknown top-level field.
    /// </summary>
    [Theory]
    [InlineData("{ not json", "EmptyOrMalformedJson")]
    [InlineData("{\"schemaVersion\":2,\"story\":{}}", "UnsupportedSchema")]
    [InlineData("{\"schemaVersion\":1,\"story\":{},\"extra\":1}", "UnknownField")]
    public void ADamagedStoryFileIsRefusedWithItsReasonAndItsBytesSurviveASave(string contents, string reason)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StoryFile)!);
        File.WriteAllText(StoryFile, contents);
        var story = new Release1StoryRuntimeService(_host, OrganizedCrime.Runtime.Composition.OcCompositionRoot.CreateRelease1StoryRepository);

        story.OnPreLoad();
        var load = story.OnLoadComplete();
        Assert.Equal(Release1StoryRuntimeRejectReason.SidecarLoadFailed, load.RejectReason);
        Assert.Contains(reason, load.Message);
        // After a failed load the runtime is quarantined, so a save is refused and the damaged
        // bytes stay on disk unchanged.
        Assert.Equal(Release1StoryRuntimeRejectReason.Quarantined, story.OnSaveStart().RejectReason);
        Assert.Equal(contents, File.ReadAllText(StoryFile));
    }

    [Fact]
    public void ACommandFromAnEarlierLoadIsRefused()
    {
        var story = Loaded();
        // The command is made under epoch 1, and the load under epoch 2 makes it stale.
        var stale = story.CreateCommand("release1.small-courtesy", Release1TransitionKind.Release1Recognized, "recognized")!;
        _host.LoadEpoch++;
        story.OnPreLoad();
        story.OnLoadComplete();

        Assert.Equal(Release1StoryRuntimeRejectReason.StaleEpoch, story.TryExecute(stale).RejectReason);
    }

    /// <summary>
    /// Always reports Ready with one session id per instance. Tests change LoadEpoch and PlayerId
    /// to act out a new load or another player.
    /// </summary>
    private sealed class HostContext(string folder) : IRelease1StoryHostContext
    {
        private readonly Guid _session = Guid.NewGuid();

        public long LoadEpoch { get; set; } = 1;

        public string PlayerId { get; set; } = "host-1";

        public Release1StoryHostContextReadStatus TryRead(out Release1StoryHostContextSnapshot snapshot)
        {
            snapshot = new Release1StoryHostContextSnapshot(_session, LoadEpoch, PlayerId, folder);
            return Release1StoryHostContextReadStatus.Ready;
        }
    }
}

/// <summary>The story on the game stand-in's loaded save, read through the HQ's host context adapter.</summary>
[Collection("World")]
public sealed class Release1StoryWorldTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("oc-story-world-").FullName;
    private readonly SyndicateHqHostContextAdapter _host = new();
    private readonly Release1StoryRuntimeService _story;

    public Release1StoryWorldTests()
    {
        // The save folder must exist before LoadGame. The engine adapter here gets its own Harmony
        // id and discards its log.
        var save = Path.Combine(_root, "Saves", "76561190000000003", "SaveGame_1");
        Directory.CreateDirectory(save);
        _story = OrganizedCrime.Runtime.Composition.Release1Module.BuildStory(
            new OrganizedCrime.Runtime.Composition.MelonEngineAdapters(new HarmonyLib.Harmony("oc.tests.story"), _ => { }), _host);
        // The same order as the mission tests applies: the host begins the load, the story
        // pre-loads, the game loads, and then the story's load completes.
        _host.BeginLoad();
        _story.OnPreLoad();
        Il2CppScheduleOne.Persistence.LoadManager.Boot().LoadGame(save);
        Assert.Equal(Release1StoryRuntimeRejectReason.None, _story.OnLoadComplete().RejectReason);
    }

    public void Dispose()
    {
        Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Persistence.LoadManager>.Instance?.ExitToMenu();
        Directory.Delete(_root, true);
    }

    [Fact]
    public void F8RecognizesTheStoryOnceAndTheHqOpensWhenRoomWithNoNameIsOffered()
    {
        // The unlock reads the story through the host adapter, and it stays locked before
        // recognition.
        var unlock = new Release1StorySyndicateHqUnlockAuthority(_host, _story);
        Assert.False(unlock.IsUnlocked(out _));

        // Recognition works once. A second call reports AlreadyRecognized and leaves the story
        // unchanged.
        Assert.Equal(Release1StoryRecognitionStatus.Recognized, Release1StoryOwnerQaRecognitionHarness.TryRecognize(_host, _story).Status);
        Assert.Equal(Release1StoryRecognitionStatus.AlreadyRecognized, Release1StoryOwnerQaRecognitionHarness.TryRecognize(_host, _story).Status);

        Walk(Release1MissionDescriptors.SmallCourtesy, (key, attempt, correlation) =>
            new Release1SmallCourtesyAssignment(key, attempt, Release1SmallCourtesyAssignmentMode.Primary, correlation, "ogkush", "brick", 1, "drop", "Drop"));
        Walk(Release1MissionDescriptors.WrongAddress, (key, attempt, correlation) =>
            new Release1WrongAddressAssignment(key, attempt, Release1WrongAddressAssignmentMode.Primary, correlation, "ogkush", "brick", "a", "A", "b", "B"));
        // With Small Courtesy and Wrong Address completed, the HQ is still locked, and it opens
        // only once Room With No Name is offered.
        Assert.False(unlock.IsUnlocked(out _));
        var offer = _story.CreateCommand("release1.room-with-no-name", Release1TransitionKind.MissionOffered, "rwnn-offer")!;
        Assert.True(_story.TryExecute(offer).Accepted);
        Assert.True(unlock.IsUnlocked(out var reason), reason);
    }

    [Fact]
    public void ThePostBenziesUnlockOpensOnceTheCartelIsTrucedOrDefeated()
    {
        // The reader maps the game's cartel status through the status source. Hostile reads Ready
        // but stays locked, while Defeated unlocks.
        var reader = new Release1PostBenziesUnlockReader(_host, new S1CartelStatusSource());
        var cartel = Il2CppScheduleOne.Cartel.Cartel.Instance;
        cartel.Status = Il2Cpp.ECartelStatus.Hostile;
        Assert.Equal(Release1PostBenziesUnlockReadStatus.Ready, reader.TryRead(out var hostile));
        Assert.False(hostile.Unlocked);

        cartel.Status = Il2Cpp.ECartelStatus.Defeated;
        reader.TryRead(out var defeated);
        Assert.Equal((Release1CartelStatus.Defeated, true), (defeated.CartelStatus, defeated.Unlocked));
    }

    /// <summary>
    /// Takes one mission through offer, acceptance with its assignment, and Late completion.
    /// Idempotency keys come from the mission key, so missions never collide, and each step must be
    /// accepted.
    /// </summary>
    private void Walk<TAssignment, TMode>(
        Release1MissionDescriptor<TAssignment, TMode> descriptor,
        Func<string, int, string, TAssignment> assignment)
    {
        Assert.True(_story.TryExecute(_story.CreateCommand(descriptor.MissionKey, Release1TransitionKind.MissionOffered, descriptor.MissionKey + "-offer")!).Accepted);
        var accept = _story.CreateCommand(descriptor.MissionKey, Release1TransitionKind.MissionAccepted, descriptor.MissionKey + "-accept", descriptor.TermsVersion)!;
        Assert.True(_story.TryAccept(descriptor, accept, assignment(descriptor.MissionKey, accept.Attempt, accept.CorrelationId)).Accepted);
        var done = _story.CreateCommand(descriptor.MissionKey, Release1TransitionKind.MissionCompleted, descriptor.MissionKey + "-done")!;
        Assert.True(_story.TryExecute(done with { CompletionTiming = Release1CompletionTiming.Late }).Accepted);
    }
}
