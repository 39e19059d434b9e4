/*
 * Runs OC police officers, checkpoints and patrols against the game world scene. The roster owns
 * cloned officers in capped slots and moves them forward on each Update. The checkpoint service
 * reads the hand-built chief's heat and protection, plus production activity from Mission, and
 * asks the roster for officers at its posts. The patrol service polls an input delegate and turns
 * its tier into foot and vehicle duties. Play advances the game clock one minute at a time and
 * updates the chief, checkpoints and roster in that order; Tick updates only the roster.
 */
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Law;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Police;
using OrganizedCrime.Chief;
using OrganizedCrime.Model;
using OrganizedCrime.Runtime;
using OrganizedCrime.Runtime.Chapter3;
using OrganizedCrime.Runtime.Police;
using OrganizedCrime.Runtime.Release1.World;

namespace OrganizedCrime.Tests;

/// <summary>
/// OC police officers, checkpoints and patrols over the worlds and swap patch the engine adapters give
/// Chapter3Module (roster over the officer world, checkpoint service over the checkpoint world, patrol
/// service over the roster) on the game stand-in's world. The Chief and the chapter 3 host are made by
/// hand here, so a test can set heat and the checkpoint target directly; PoliceHostTests runs the
/// module's own wiring.
/// </summary>
[Collection("World")]
public sealed class PoliceTests : IDisposable
{
    /// <summary>
    /// Log lines from every service; tests search it for messages such as the template rebuild
    /// count.
    /// </summary>
    private readonly List<string> _log = new();
    private readonly OcOfficerRosterService _roster;
    /// <summary>
    /// The number of native officers once the scene is built; every clone count is measured against
    /// it.
    /// </summary>
    private readonly int _natives;
    /// <summary>
    /// A chief world with ample cash, so protection can be bought, and with its own temporary
    /// folder.
    /// </summary>
    private readonly ChiefTests.World _chiefWorld = new() { Cash = 100000, Folder = Directory.CreateTempSubdirectory("oc-police-").FullName };
    /// <summary>
    /// Heat tier per player id. The chief's ledger reader turns each tier into that tier's floor
    /// heat, so a test raises heat by changing this entry.
    /// </summary>
    private readonly Dictionary<string, LocalPressureTier> _heat = new() { ["host"] = LocalPressureTier.Quiet };
    private readonly Mission _mission = new();
    private readonly Host _host = new();
    private readonly Release1ChiefService _chief;
    private readonly Chapter3CheckpointService _checkpoints;

    public PoliceTests()
    {
        // The scene is built before the natives are counted and before the engine adapters create
        // their worlds.
        WorldScene.Build("76561190000000003");
        _natives = PoliceOfficer.Officers.Count;
        var engine = new OrganizedCrime.Runtime.Composition.MelonEngineAdapters(new HarmonyLib.Harmony("oc.tests.police"), _log.Add);
        _roster = new OcOfficerRosterService(engine.CreateOfficerWorld(_log.Add), null, _log.Add);
        var law = new ChiefTests.Law();
        var observer = new LocalPressureChiefObserver();
        // The observer and the epoch reader both use Guid.Empty and load epoch 1, so their epochs
        // match.
        observer.ResetForEpoch(Guid.Empty, 1);
        // The chief world's clock is set from the game clock before the chief is built, and Play
        // keeps it in step.
        _chiefWorld.Minutes = Mission.Now;
        _chief = new Release1ChiefService(
            _chiefWorld, observer,
            new Release1ChiefLedgerReader(id => _heat.TryGetValue(id, out var t) ? LocalPressureState.Empty(id) with { Heat = LocalPressureRules.FloorOf(t) } : null),
            new Release1ChiefLedgerWiper(_ => true),
            new Release1ChiefEpochReader((out Guid s, out long l) => { s = Guid.Empty; l = 1; return true; }),
            _ => { }, () => 3, law, day => day, () => true, law, law, law, law, law, (_, _) => true);
        _checkpoints = new Chapter3CheckpointService(_host, _chief, _mission, engine.CreateCheckpointWorld(_log.Add, _log.Add), _roster, _log.Add);
        // The swap patch is applied after the services exist; the checkpoint test checks that it
        // staffed OC checkpoints rather than the native Western one.
        Assert.True(engine.ApplyCheckpointSwap(_log.Add));
    }

    public void Dispose()
    {
        _checkpoints.Dispose();
        _roster.Dispose();
        WorldScene.TearDown();
        Directory.Delete(_chiefWorld.Folder!, true);
    }

    private void Tick(int frames)
    {
        // Only the roster moves forward; the game clock stays where it is.
        for (var i = 0; i < frames; i++) _roster.Update();
    }

    /// <summary>Game minutes pass one at a time, each a frame of the chief, checkpoints and roster.</summary>
    private void Play(int minutes)
    {
        for (var i = 0; i < minutes; i++)
        {
            // The clock moves first, so the chief, checkpoints and roster all see the new minute
            // in the same frame.
            NetworkSingleton<TimeManager>.Instance.AddMinutes(1);
            _chiefWorld.Minutes = Mission.Now;
            _chief.Update();
            _checkpoints.Update();
            _roster.Update();
        }
    }

    /// <summary>
    /// Finds the live clone of a slot by its id; Single throws if there is none or more than one.
    /// </summary>
    private static PoliceOfficer Clone(OcOfficerSlotSnapshot slot) =>
        PoliceOfficer.Officers.Single(officer => officer.ID == slot.CloneId);

    [Fact]
    public void RosterClonesNativeOfficersRespawnsKnockoutsAfterTwoHoursAndWalksAwayForTheSave()
    {
        // Three QA slots, taking 3 of the default 8.
        Assert.True(_roster.QaSpawn(3).Ok);
        Tick(5);
        Assert.All(_roster.Snapshot(), s => Assert.Equal(OcOfficerSlotState.Active, s.State));
        Assert.Equal(_natives + 3, PoliceOfficer.Officers.Count);
        Assert.Contains(_roster.QaStatus(), line => line.StartsWith("OC officers: 3/8 slots held"));

        var first = _roster.Snapshot()[0];
        // The knocked-out slot stays KnockedOut at 119 minutes. At 120 it respawns with a new
        // clone id under the same owner key, and the old clone is gone.
        Clone(first).Health.KnockOut();
        Tick(1);
        Assert.Equal(OcOfficerSlotState.KnockedOut, _roster.Snapshot()[0].State);
        NetworkSingleton<TimeManager>.Instance.AddMinutes(119);
        Tick(3);
        Assert.Equal(OcOfficerSlotState.KnockedOut, _roster.Snapshot()[0].State);
        NetworkSingleton<TimeManager>.Instance.AddMinutes(1);
        Tick(5);
        var respawned = _roster.Snapshot()[0];
        Assert.Equal((OcOfficerSlotState.Active, "qa:0"), (respawned.State, respawned.OwnerKey));
        Assert.NotEqual(first.CloneId, respawned.CloneId);
        Assert.DoesNotContain(PoliceOfficer.Officers, officer => officer.ID == first.CloneId);
        Assert.False(Clone(respawned).Health.IsKnockedOut);

        // Save start removes every clone, so the save holds only natives; after save complete the
        // next updates bring the three back.
        _roster.OnSaveStart();
        Assert.Equal(_natives, PoliceOfficer.Officers.Count);
        _roster.OnSaveComplete();
        Tick(5);
        Assert.Equal(_natives + 3, PoliceOfficer.Officers.Count);
        Assert.Contains(_log, line => line.StartsWith("OC officers: despawned 3 for save."));
        Assert.Contains(_log, line => line.StartsWith("OC officers: respawned"));

        // Clearing empties the roster and removes the clones.
        Assert.True(_roster.QaClear().Ok);
        Tick(5);
        Assert.Empty(_roster.Snapshot());
        Assert.Equal(_natives, PoliceOfficer.Officers.Count);
    }

    [Fact]
    public void ASlotThatFailsThreeTimesRetriesWithAFreshCloneAfterThirtyGameMinutes()
    {
        // A roster with prefix t, whose clone ids take the form oc_officer_t_ followed by a
        // number.
        using var roster = new OcOfficerRosterService(new Il2CppOcOfficerWorld(_log.Add), "t", _log.Add);
        // An NPC already answering to the first clone id makes that clone's identity fail.
        var imposter = new UnityEngine.GameObject("imposter").AddComponent<Il2CppScheduleOne.NPCs.NPC>();
        imposter.ID = "oc_officer_t_1";
        Assert.Equal(OcOfficerRequestStatus.Accepted, roster.TryRequest("qa:0", new OcOfficerPosition(0f, 0f, 0f), out var handle));
        // After three failed attempts on the taken id, the slot is Failed and no clone is left.
        for (var i = 0; i < 100; i++) roster.Update();
        var failed = roster.Snapshot()[handle];
        Assert.Equal((OcOfficerSlotState.Failed, 3), (failed.State, failed.Attempts));
        Assert.Equal(_natives, PoliceOfficer.Officers.Count);

        // At 29 minutes the slot still waits. At 30 it retries with the free id oc_officer_t_2,
        // and two updates bring it to Active.
        NetworkSingleton<TimeManager>.Instance.AddMinutes(29);
        roster.Update();
        Assert.Equal(OcOfficerSlotState.Failed, roster.Snapshot()[handle].State);
        NetworkSingleton<TimeManager>.Instance.AddMinutes(1);
        roster.Update();
        roster.Update();
        var retried = roster.Snapshot()[handle];
        Assert.Equal((OcOfficerSlotState.Active, "oc_officer_t_2"), (retried.State, retried.CloneId));
        UnityEngine.Object.Destroy(imposter.gameObject);
    }

    [Fact]
    public void ATemplateFaultRebuildsTheTemplateThreeTimesAnHourBeforeItCountsAgainstTheSlot()
    {
        // Officers without a dialogue handler copy into clones that fail their awake validation.
        foreach (var officer in PoliceOfficer.Officers) officer.DialogueHandler = null;
        Assert.Equal(OcOfficerRequestStatus.Accepted, _roster.TryRequest("qa:0", new OcOfficerPosition(0f, 0f, 0f), out var handle));
        for (var i = 0; i < 100; i++) _roster.Update();
        // The first three failures rebuild the template without counting against the slot. Once
        // the rebuild cap is reached, failures count, and three of them fail the slot.
        Assert.Equal(3, _log.Count(line => line.Contains("template rebuilt, attempt not counted")));
        Assert.Contains(_log, line => line.Contains("rebuild cap (3 per game hour) reached"));
        Assert.Equal((OcOfficerSlotState.Failed, 3), (_roster.Snapshot()[handle].State, _roster.Snapshot()[handle].Attempts));
        Assert.Equal(_natives, PoliceOfficer.Officers.Count);
    }

    [Fact]
    public void TheCapIsEightUnlessPatrolsRaiseItToTen()
    {
        var here = new OcOfficerPosition(0f, 0f, 0f);
        // Eight requests fill the default cap, so the ninth is refused.
        for (var i = 0; i < 8; i++) Assert.Equal(OcOfficerRequestStatus.Accepted, _roster.TryRequest($"t:{i}", here, out _));
        Assert.Equal(OcOfficerRequestStatus.RefusedCap, _roster.TryRequest("t:8", here, out _));
        // A patrol capacity of 12 lifts the cap only to ten: t:8 and t:9 are accepted, and t:10 is
        // refused.
        _roster.SetPatrolCapacity(12);
        Assert.Equal(OcOfficerRequestStatus.Accepted, _roster.TryRequest("t:8", here, out _));
        Assert.Equal(OcOfficerRequestStatus.Accepted, _roster.TryRequest("t:9", here, out _));
        Assert.Equal(OcOfficerRequestStatus.RefusedCap, _roster.TryRequest("t:10", here, out _));
    }

    [Fact]
    public void CheckpointsGoUpAroundTheBusiestPropertyAtWatchedHeatAndTheirOfficersBindAtTheirPosts()
    {
        // dockswarehouse is owned and busy, so the first minute picks it as the target, but at
        // Quiet heat nothing is staffed.
        UnityEngine.Object.FindObjectsOfType<Il2CppScheduleOne.Property.Property>(true).Single(p => p.PropertyCode == "dockswarehouse").SetOwned();
        _mission.Busy("dockswarehouse");
        _checkpoints.OnLoadComplete();
        Play(1);
        Assert.Equal("dockswarehouse", _host.Target.PropertyCode);
        Assert.Empty(_checkpoints.Snapshot().Managed);

        // The next day's pick waits for 06:00.
        _mission.Busy("motelroom");
        // This is 1378 minutes, after which the target is still unchanged. One more minute moves
        // it to motelroom with pick day 1.
        Play(1440 - 7 * 60 + 6 * 60 - 2);
        Assert.Equal("dockswarehouse", _host.Target.PropertyCode);
        Play(1);
        Assert.Equal(("motelroom", 1), (_host.Target.PropertyCode, _host.Target.PickDay));

        // Within 30 minutes, Watched heat staffs one checkpoint with two officers bound within 3 m
        // of their posts, owned under checkpoint keys carrying its label.
        _heat["host"] = LocalPressureTier.Watched;
        Play(30);
        var checkpoint = Assert.Single(_checkpoints.Snapshot().Managed);
        Assert.Equal(2, checkpoint.Officers.Count);
        Assert.All(checkpoint.Officers, officer => Assert.Equal(Chapter3BindState.Bound, officer.BindState));
        Assert.All(checkpoint.Officers, officer => Assert.InRange(officer.DistanceM!.Value, 0, 3));
        Assert.Equal(2, _roster.Snapshot().Count(s => s.OwnerKey.StartsWith("checkpoint:" + checkpoint.Label)));
        // The swap patch staffed the OC checkpoint, not the native Western one, and put it back.
        var western = NetworkSingleton<CheckpointManager>.Instance.WesternCheckpoint;
        Assert.Equal("Western Checkpoint Site", western.transform.parent.name);
        Assert.Empty(western.AssignedNPCs);
        // Each clone's checkpoint behaviour points at a post other than the Western one, and that
        // post lists the clone as assigned.
        Assert.All(_roster.Snapshot(), s =>
        {
            var post = Clone(s).CheckpointBehaviour.Checkpoint;
            Assert.True(post != western && post.AssignedNPCs.Contains(Clone(s)));
        });

        // Bought protection takes the checkpoint down although the heat stays Watched.
        Assert.True(_chief.QaProtectionOffer().Ok);
        // Paying removes the checkpoint and its officers within three minutes, though the heat
        // tier is unchanged.
        Assert.Equal(Release1ChiefPaymentStatus.Paid, _chief.TryBuyProtection(out _));
        Play(3);
        Assert.Empty(_checkpoints.Snapshot().Managed);
        Assert.Empty(_roster.Snapshot());
    }

    [Fact]
    public void QaCheckpointSpotHereIsStaffedAndCleared()
    {
        // QaSpotHere reports the new spot as a line of source code built from the player's
        // position.
        var here = _checkpoints.QaSpotHere("here");
        Assert.True(here.Ok, here.Message);
        Assert.StartsWith("new Chapter3CheckpointSpot(\"here\", 0.00f, 1.60f, 0.00f, 0.00f),", here.Message);
        // An unknown spot name cannot spawn a test checkpoint.
        Assert.False(_checkpoints.QaSpawnTest("nowhere").Ok);
        // Ten minutes staff the here spot with two bound officers; clearing then brings the
        // officer count back to the natives.
        Play(10);
        var test = Assert.Single(_checkpoints.Snapshot().Tests);
        Assert.All(test.Officers, officer => Assert.Equal(Chapter3BindState.Bound, officer.BindState));
        Assert.Contains(_checkpoints.QaStatus(), line => line.Contains("here") && line.Contains("2 bound"));
        Assert.True(_checkpoints.QaClearTests().Ok);
        Play(3);
        Assert.Empty(_checkpoints.Snapshot().Tests);
        Assert.Equal(_natives, PoliceOfficer.Officers.Count);
    }

    [Fact]
    public void AutomaticPatrolsFollowTheTierAndQaPatrolsWalkFromThePlayer()
    {
        var tier = LocalPressureTier.Critical;
        var target = new OcOfficerPosition(-20f, 0f, -30f);
        // The input delegate reads the captured tier variable on every Poll, so assigning tier
        // later changes what the next poll sees.
        using var patrols = new Chapter3PatrolService(_roster,
            () => new Chapter3PatrolInput(true, true, Mission.Now, tier, false, false, target, 0), _log.Add, _log.Add);
        NetworkSingleton<TimeManager>.Instance.AddMinutes(12 * 60);
        var station = PoliceStation.PoliceStations[0];
        // The station's free cars, counted so the test can check that the vehicle duty borrows one
        // and gives it back.
        var freeCars = station.AvailableVehicleCount;
        for (var i = 0; i < 40; i++) { patrols.Poll(); _roster.Update(); }

        var duties = _roster.PatrolDuties();
        // Critical asks for exactly one foot duty and one vehicle duty, on the Downtown Beat and
        // Docks Loop routes.
        Assert.Equal(new[] { OcPatrolDuty.Foot, OcPatrolDuty.Vehicle }, duties.Values.OrderBy(d => d));
        Assert.Contains("profile=critical", patrols.Status()[0]);
        var officers = _roster.Snapshot().Select(Clone).ToArray();
        Assert.Contains(officers, o => o.FootPatrolBehaviour.Enabled && o.FootPatrolBehaviour.Group.Route.RouteName == "Downtown Beat");
        Assert.Contains(officers, o => o.VehiclePatrolBehaviour.Enabled && o.CurrentVehicle != null && o.VehiclePatrolBehaviour.Route.RouteName == "Docks Loop");
        Assert.Equal(freeCars - 1, station.AvailableVehicleCount);

        // Dropping to Quiet releases every patrol officer and returns the car.
        tier = LocalPressureTier.Quiet;
        for (var i = 0; i < 20; i++) { patrols.Poll(); _roster.Update(); }
        Assert.Empty(_roster.Snapshot());
        Assert.Equal(freeCars, station.AvailableVehicleCount);

        // A QA foot patrol starts at the player and is bound within three roster updates; stopping
        // it removes the clone.
        Assert.True(_roster.QaPatrolHere(OcPatrolDuty.Foot).Ok);
        Tick(3);
        Assert.Contains(_roster.QaPatrolStatus(), line => line.Contains("duty=Foot") && line.Contains("state=bound"));
        Assert.True(_roster.QaPatrolStop().Ok);
        Tick(3);
        Assert.Equal(_natives, PoliceOfficer.Officers.Count);
    }

    /// <summary>
    /// Keeps the target in memory. Writes always succeed, so a test reads Target directly to see
    /// the service's pick.
    /// </summary>
    private sealed class Host : IChapter3CheckpointHost
    {
        /// <summary>
        /// Starts with no target.
        /// </summary>
        public Chapter3CheckpointTarget Target = new(null, null);
        public Chapter3State State { get; } = new("host", Chapter3Phase.Active, 0, 0, 1);
        public Chapter3CheckpointTarget ReadCheckpointTarget() => Target;
        public bool TryWriteCheckpointTarget(Chapter3CheckpointTarget target) { Target = target; return true; }
    }

    /// <summary>The stand-in's clock, and production activity with one busy owned property.</summary>
    private sealed class Mission : IProductionActivityMissionWorld
    {
        private string _busy = string.Empty;

        public static double Now
        {
            get
            {
                var clock = NetworkSingleton<TimeManager>.Instance;
                // Whole days in minutes, plus CurrentTime read as hours and minutes. For example,
                // day 2 at 1430 gives 2880 + 14 * 60 + 30 = 3750.
                return clock.ElapsedDays * 1440d + clock.CurrentTime / 100 * 60 + clock.CurrentTime % 100;
            }
        }

        /// <summary>
        /// Sets which property code gets an employee in the next production activity read.
        /// </summary>
        public void Busy(string code) => _busy = code;

        public Release1SmallCourtesyWorldReadStatus TryReadCanonicalTotalMinutes(out double totalMinutes)
        {
            totalMinutes = Now;
            return Release1SmallCourtesyWorldReadStatus.Ready;
        }

        public Release1SmallCourtesyWorldReadStatus TryReadContext(out Release1StoryHostContextSnapshot context)
        {
            context = new Release1StoryHostContextSnapshot(Guid.Empty, 1, "host", "save");
            return Release1SmallCourtesyWorldReadStatus.Ready;
        }

        public Release1SmallCourtesyWorldReadStatus TryReadProductionActivity(out Release1ProductionActivitySnapshot activity)
        {
            // Both properties are always listed; only the busy one has an employee, and none has
            // stations.
            activity = new Release1ProductionActivitySnapshot(new[] { "motelroom", "dockswarehouse" }
                .Select(code => new Release1ProductionPropertySnapshot(code, code,
                    code == _busy ? new[] { new Release1ProductionEmployeeSnapshot("e", true) } : Array.Empty<Release1ProductionEmployeeSnapshot>(),
                    Array.Empty<Release1ProductionStationSnapshot>()))
                .ToArray());
            return Release1SmallCourtesyWorldReadStatus.Ready;
        }
    }
}

/// <summary>
/// Patrols as Chapter3Module.BuildCheckpoints wires them (ReadPatrolInput over the Chief and the heat
/// runtime), in the whole mod driven through examples/Host.
/// </summary>
[Collection("World")]
public sealed class PoliceHostTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("oc-police-host-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void InterceptOfficersAreAskedForByTierAndNoneWhileTheChiefCoversThePlayer()
    {
        string save = Path.Combine(_root, "Saves", "76561198000000001", "SaveGame_1");
        Directory.CreateDirectory(save);
        // Cash for the Chief's first demand and a week of his cover.
        File.WriteAllText(Path.Combine(save, "Game.json"), "{\"CurrentTime\":700,\"CashBalance\":100000}");
        // The script buys cover between the Watched and Critical status reads, then lets it lapse
        // before the last read.
        var output = HostStartTests.RunHost(_root, ownerQaKeys: true, $"load {save}", "key Minus",
            "oc_ch3 heat Watched", "wait 1", "oc_ch3 patrol status",
            "reply Pay $25000", "oc_ch3 protection offer", "wait 1", "reply Buy a week ($30000)",
            "oc_ch3 heat Critical", "wait 1", "oc_ch3 patrol status",
            "oc_ch3 protection lapse", "wait 1", "oc_ch3 patrol status", "quit");

        Assert.Contains(output, line => line.Contains("you're covered until day 7."));
        // The checkpoint desired counts in order: 2 at Watched, 0 at Critical while covered, and 6
        // at Critical once the cover lapses.
        var desired = output.Where(line => line.Contains("checkpoint desired="))
            .Select(line => line.Split("checkpoint desired=")[1].Split(' ')[0]);
        Assert.Equal(new[] { "2", "0", "6" }, desired);
    }
}
