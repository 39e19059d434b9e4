/*
 * Exercises the heat runtime at three levels. LocalPressureTests drives
 * LocalPressureRuntimeService through a scripted host adapter: the tests bump its folder, load,
 * save and minute values and then call PumpReadiness, which is when the service reacts.
 * LawWorldTests builds the same law composition over the live lifecycle adapter and the game
 * world, where heat tiers become officer dispatches and arrests become custody evidence.
 * LawHostTests runs whole scripted sessions twice over one save and checks their console lines.
 */
using OrganizedCrime.Model;
using OrganizedCrime.Persistence;
using OrganizedCrime.Runtime;

namespace OrganizedCrime.Tests;

public class LocalPressureTests : IDisposable
{
    /// <summary>
    /// Each test gets its own temporary save folder, so a sidecar written by one test never reaches
    /// another; Dispose deletes it recursively.
    /// </summary>
    private readonly string _save = Directory.CreateTempSubdirectory("oc-heat-").FullName;
    private readonly FakeHost _host = new();
    /// <summary>
    /// Set by Load from the composition it builds, so it always belongs to the most recent Load.
    /// </summary>
    private LocalPressureChiefObserver _chief = null!;
    /// <summary>
    /// Collects the warnings the composition reports; the faulted-sidecar test searches it for the
    /// range message.
    /// </summary>
    private readonly List<string> _warnings = new();

    public void Dispose() => Directory.Delete(_save, true);

    /// <summary>The repository factory OcCompositionRoot.CreateLocalPressureRepository hands the runtime.</summary>
    private static ILocalPressureStateRepository? Repository(string? folder) =>
        LocalPressureSavePath.TryCreate(folder, out var path, out _)
            ? new LocalPressureStateStoreRepository(new LocalPressureStateStore(path!))
            : null;

    /// <summary>Builds heat the way LawModule.BuildLaw does, through the law composition.</summary>
    private LocalPressureRuntimeService Load()
    {
        // A fresh composition on each call means a second Load starts with no heat in memory and
        // must read the sidecar, which is how the save test checks the round trip.
        var law = new NativeLawResponseModComposition(_host, Repository, _warnings.Add, _ => { }, receiptSink: _ => { });
        _chief = law.ChiefObserver;
        var service = law.LocalPressureRuntime.Service;
        // The folder and the bumped load count are set only after the composition exists, so the
        // first PumpReadiness sees a new load with a save folder and moves the service to Active.
        _host.Folder = _save;
        _host.Loads++;
        service.PumpReadiness();
        return service;
    }

    /// <summary>
    /// Applies evidence for the host player at the service's current epochs, so only the reason and
    /// correlation id vary; a test that wants a stale write calls TryApplyEvidence directly.
    /// </summary>
    private static LocalPressureEvidenceWriteResult Add(LocalPressureRuntimeService s, LocalPressureReasonCode reason, string id) =>
        s.TryApplyEvidence("host", reason, id, s.SessionEpoch, s.LoadEpoch);

    [Fact]
    public void EvidenceRaisesHeatThroughTheTiersAndTellsTheChief()
    {
        var service = Load();
        Assert.Equal(LocalPressureRuntimePhase.Active, service.Phase);
        // Heat starts at zero. The witnessed crime alone is not checked, but together with the
        // contraband it reaches Noticed.
        Add(service, LocalPressureReasonCode.WitnessedCrime, "a");
        Assert.Equal(LocalPressureTier.Noticed, Add(service, LocalPressureReasonCode.ContrabandDiscovered, "b").State.Tier);
        Assert.Equal(LocalPressureTier.Watched, Add(service, LocalPressureReasonCode.Arrest, "c").State.Tier);
        Assert.Equal(LocalPressureTier.Critical, Add(service, LocalPressureReasonCode.PursuitEscalation, "d").State.Tier);
        // Evidence past Critical is clamped at MaxHeat rather than growing further.
        Assert.Equal(LocalPressureRules.MaxHeat, Add(service, LocalPressureReasonCode.ResistanceOrViolence, "e").State.Heat);

        // Correlation id e was already used, with a different reason, so the duplicate check goes
        // by id alone.
        var repeated = Add(service, LocalPressureReasonCode.EvadedPursuit, "e");
        // A write one load epoch behind the current one is refused as stale, even with an unused
        // id.
        var stale = service.TryApplyEvidence("host", LocalPressureReasonCode.VerifiedCurfewOrExposure, "f", service.SessionEpoch, service.LoadEpoch - 1);
        Assert.Equal(LocalPressureEvidenceWriteRejectReason.DuplicateCorrelation, repeated.RejectReason);
        Assert.Equal(LocalPressureEvidenceWriteRejectReason.StaleEpoch, stale.RejectReason);
        // Only the Watched and Critical rises reach the chief's queue, in that order; reaching
        // Noticed queues nothing ahead of them.
        Assert.True(_chief.TryDequeue(out var watched));
        Assert.True(_chief.TryDequeue(out var critical));
        Assert.Equal((Release1ChiefObservedEvent.RoseToWatched, Release1ChiefObservedEvent.RoseToCritical), (watched.Kind, critical.Kind));
    }

    [Fact]
    public void BeforeALoadTheLiveHostAnswersThatNoFolderIsLoaded()
    {
        // The live adapter, with no game loaded, still reads successfully, reports both folder and
        // minutes as null, and warns about nothing.
        using var host = new LocalPressureHostLifecycleAdapter(_warnings.Add);
        Assert.Equal(LocalPressureReadStatus.Succeeded, host.TryReadLifecycle(out var life));
        Assert.Equal((null, null), (life.SaveFolder, life.GameMinutes));
        Assert.Empty(_warnings);
    }

    [Fact]
    public void HeatDecaysOnlyPastItsPauses()
    {
        var service = Load();
        // The clock is moved to 1000 and pumped before the evidence, so the decay anchor starts at
        // minute 1000.
        _host.Minutes = 1000;
        service.PumpReadiness();
        Add(service, LocalPressureReasonCode.EvadedPursuit, "a");
        var state = service.TryGetState("host", out var s) ? s : null!;

        // Each Decay call gets the same state with a different clock. 1100 falls within the first
        // 120 minutes after the evidence. 1400 is past them, but a pursuit is active. 900 is
        // earlier than the anchor. 1150 is only 30 minutes past the grace, short of a whole point.
        LocalPressureRules.Decay(state, 1100, false, out var grace);
        LocalPressureRules.Decay(state, 1400, true, out var pursuit);
        LocalPressureRules.Decay(state, 900, false, out var rewound);
        LocalPressureRules.Decay(state, 1150, false, out var partial);
        Assert.Equal(
            new[] { LocalPressureDecayPauseReason.QuietGrace, LocalPressureDecayPauseReason.ActivePursuit, LocalPressureDecayPauseReason.TimeRewound, LocalPressureDecayPauseReason.NoWholePointAccrued },
            new[] { grace, pursuit, rewound, partial });

        // 1450 is 120 minutes of grace, five whole hours and 30 spare minutes after the anchor.
        // The pump leaves heat at 15 and moves the anchor only to 1420, the end of the last whole
        // hour, so the spare 30 minutes count toward the next point.
        _host.Minutes = 1000 + 120 + 5 * 60 + 30;
        service.PumpReadiness();
        Assert.True(service.TryGetState("host", out var decayed));
        Assert.Equal(15, decayed.Heat);
        Assert.Equal(1000 + 120 + 5 * 60, decayed.DecayAnchorMinutes);
    }

    [Fact]
    public void HeatIsWrittenOnSaveAndReadBackOnLoad()
    {
        var service = Load();
        Add(service, LocalPressureReasonCode.Arrest, "a");
        // Adding evidence alone writes nothing. The sidecar appears only when the host's save
        // count changes and readiness is pumped.
        Assert.False(File.Exists(Sidecar().SidecarFilePath));
        _host.Saves++;
        service.PumpReadiness();

        // A second composition over the same folder starts empty and reads the sidecar, so the one
        // arrest comes back as 30 heat at Noticed.
        var reloaded = Load();
        Assert.True(reloaded.TryGetState("host", out var state));
        Assert.Equal((30, LocalPressureTier.Noticed), (state.Heat, state.Tier));
        // Used correlation ids are saved with the heat, so evidence a is still a duplicate after
        // the reload.
        Assert.Equal(LocalPressureEvidenceWriteRejectReason.DuplicateCorrelation, Add(reloaded, LocalPressureReasonCode.Arrest, "a").RejectReason);
    }

    [Fact]
    public void AnUnreadableSidecarFaultsInsteadOfStartingFromZero()
    {
        var service = Load();
        // The sidecar is written by hand with a heat of 400, then a new load is signalled so the
        // service reads it again.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Sidecar().SidecarFilePath)!);
        File.WriteAllText(Sidecar().SidecarFilePath, "{\"schemaVersion\":1,\"players\":[{\"playerId\":\"host\",\"heat\":400,\"revision\":1}]}");
        _host.Loads++;
        service.PumpReadiness();
        // An out-of-range value faults the runtime and raises a warning instead of resetting the
        // player to zero heat.
        Assert.Equal(LocalPressureRuntimePhase.Faulted, service.Phase);
        Assert.Contains(_warnings, w => w.Contains("Heat was outside"));
    }

    [Fact]
    public void ARaidAppliesItsCoolingOnce()
    {
        var service = Load();
        // Both calls return true, but the second call with the same raid id leaves the revision
        // unchanged, so the cooling is applied once.
        Assert.True(service.TryApplyRaidCooling("raid-1"));
        Assert.True(service.TryGetState("host", out var first));
        Assert.True(service.TryApplyRaidCooling("raid-1"));
        Assert.True(service.TryGetState("host", out var again));
        Assert.Equal((LocalPressureTier.Critical, "raid-1"), (first.Tier, first.LastAppliedRaidCoolingId));
        Assert.Equal(first.Revision, again.Revision);
    }

    [Fact]
    public void QaSetsTheTierAndListsTheHeat()
    {
        var service = Load();
        // QaSetTier(Watched) leaves the host at 50 heat, as the status line shows.
        Assert.True(service.QaSetTier(LocalPressureTier.Watched).Ok);
        Assert.Contains(service.QaStatus(), line => line.StartsWith("heat host: 50 (Watched)"));
        // A composition that was never pumped into a load refuses the QA tier.
        Assert.False(new NativeLawResponseModComposition(_host, Repository, _ => { }, _ => { }, _ => { }).LocalPressureRuntime.Service.QaSetTier(LocalPressureTier.Quiet).Ok);
    }

    [Fact]
    public void CustodyRaisesHeatOnceAndRefusesRepeatsAndStaleEntries()
    {
        var service = Load();
        // The bridge passes each custody entry through a CustodyEntryGate before it reaches the
        // heat service.
        var bridge = new PoliceCustodyEvidenceBridge(new CustodyEntryGate(), service, _warnings.Add);
        Assert.True(bridge.OnPlayerTakenIntoCustody("host", "", existingCustody: false)!.Accepted);
        // Flagged as an existing custody, the second entry is refused and adds no heat.
        var again = bridge.OnPlayerTakenIntoCustody("host", "", existingCustody: true)!;
        service.TryGetActiveEvidenceSnapshot(out var active);
        // The active evidence snapshot supplies the epochs the bridge compares against, so an
        // entry one load epoch behind is refused as stale.
        var stale = bridge.OnCustodyEntered(new CustodyEntryOccurrence("host", service.SessionEpoch, service.LoadEpoch - 1, "", ""), false, active)!;

        Assert.Equal((CustodyEntryRejectReason.ExistingCustody, CustodyEntryRejectReason.StaleEpoch), (again.RejectReason, stale.RejectReason));
        Assert.True(service.TryGetState("host", out var state));
        // Only the first custody entry counted, so heat equals exactly one arrest's points.
        Assert.Equal(LocalPressureRules.PointsFor(LocalPressureReasonCode.Arrest), state.Heat);
    }

    /// <summary>
    /// Rebuilds the sidecar path from _save and throws if the folder cannot produce one.
    /// </summary>
    private LocalPressureSavePath Sidecar() => LocalPressureSavePath.TryCreate(_save, out var p, out _) ? p! : throw new InvalidOperationException();

    /// <summary>
    /// Scripted host: the tests change these public fields and then pump readiness, and every read
    /// succeeds.
    /// </summary>
    private sealed class FakeHost : ILocalPressureRuntimeHostAdapter
    {
        public string? Folder;
        public long Loads;
        public long Saves;
        /// <summary>
        /// The game minutes the lifecycle snapshot reports; the decay test moves them forward.
        /// </summary>
        public double? Minutes = 0;

        public LocalPressureReadStatus TryReadSupportedPlayers(out IReadOnlyList<LocalPressurePlayerSample> players)
        {
            // There is always exactly one supported player, with id host, so every heat state in
            // these tests is keyed host.
            players = new[] { new LocalPressurePlayerSample("host", true, true, "host", "", "", new object()) };
            return LocalPressureReadStatus.Succeeded;
        }

        public LocalPressureReadStatus TryReadLifecycle(out LocalPressureHostLifecycleSnapshot snapshot)
        {
            // A new snapshot on each read, so a change to any field is seen by the next pump.
            snapshot = new(Folder, Loads, Saves, Minutes, false);
            return LocalPressureReadStatus.Succeeded;
        }
    }
}

/// <summary>Heat and the law response on the game stand-in, with the live host adapter.</summary>
[Collection("World")]
public sealed class LawWorldTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("oc-law-").FullName;
    private readonly string _save;
    private readonly List<string> _log = new();
    private readonly NativeLawResponseModComposition _law;

    public LawWorldTests()
    {
        // The save folder sits under Saves, a player-id folder and SaveGame_1, and the tests read
        // heat under that same id.
        _save = Path.Combine(_root, "Saves", "76561190000000001", "SaveGame_1");
        Directory.CreateDirectory(_save);
        // Unlike LocalPressureTests, this composition uses the live lifecycle adapter, so
        // readiness follows the game's own load rather than counters.
        _law = new NativeLawResponseModComposition(
            new LocalPressureHostLifecycleAdapter(_log.Add),
            folder => LocalPressureSavePath.TryCreate(folder, out var path, out _)
                ? new LocalPressureStateStoreRepository(new LocalPressureStateStore(path!))
                : null,
            _log.Add, _log.Add, _log.Add);
        // Loading in the constructor means every test starts with heat already set up for this
        // save.
        LoadGame();
    }

    private LocalPressureRuntimeService Heat => _law.LocalPressureRuntime.Service;

    public void Dispose()
    {
        // Static gate and custody patch state are reset first, because tests in the World
        // collection share them. The composition is disposed before the game exits to the menu,
        // and the folder is removed last.
        Release1ProtectionGateState.Reset();
        PoliceCustodyPatch.Reset();
        _law.Dispose();
        Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Persistence.LoadManager>.Instance?.ExitToMenu();
        Directory.Delete(_root, true);
    }

    private void LoadGame()
    {
        // Loads the save, raises load-complete, then pumps readiness in that order; the first test
        // asserts this leaves the runtime Active.
        Il2CppScheduleOne.Persistence.LoadManager.Boot().LoadGame(_save);
        S1API.Lifecycle.GameLifecycle.RaiseLoadComplete();
        Heat.PumpReadiness();
    }

    [Fact]
    public void CriticalHeatSendsNativeOfficersButNeverWithAnOcCloneInThePool()
    {
        Assert.Equal(LocalPressureRuntimePhase.Active, Heat.Phase);
        var player = Il2CppScheduleOne.PlayerScripts.Player.Local;
        var station = Il2CppScheduleOne.Map.PoliceStation.GetClosestPoliceStation(player.transform.position);
        // Officers waiting at the nearest station; a dispatch takes officers out of this pool, so
        // the count shows how many were sent.
        int standby = station.OfficerPool.Count;

        var adapter = (OrganizedCrime.Integrations.S1.NativePoliceDispatchAdapter)_law.LawResponseAdapter;
        // Marking the pool's first officer as an OC-owned clone makes the adapter refuse the
        // request as Failed and leave the pool untouched.
        adapter.ConfigureOfficerPools(new OwnedPools(station.OfficerPool[0].Pointer));
        var refused = adapter.TryRequest(new NativeLawResponseRequest(
            Heat.SessionEpoch, Heat.LoadEpoch, "76561190000000001", player, "oc-clone", LocalPressureTier.Critical,
            SourceMarker: null, NativeDeliveryBracket: null, NativeLawResponseProfile.VehicleTwoOfficerV1));
        Assert.Equal((NativeLawResponseResultState.Failed, standby), (refused.State, station.OfficerPool.Count));

        // With no owned officers configured, a QA rise to Critical dispatches through the
        // controller and draws three officers from the pool.
        adapter.ConfigureOfficerPools(null);
        Assert.True(Heat.QaSetTier(LocalPressureTier.Critical).Ok);
        Assert.Equal(NativeLawResponseResultState.Dispatched, _law.Controller.LastResult!.State);
        Assert.Equal(standby - 3, station.OfficerPool.Count);
    }

    [Fact]
    public void NoLawResponseGoesOutWhileTheChiefCoversThePlayer()
    {
        var station = Il2CppScheduleOne.Map.PoliceStation.GetClosestPoliceStation(Il2CppScheduleOne.PlayerScripts.Player.Local.transform.position);
        int standby = station.OfficerPool.Count;
        // The protection gate is configured with delegates that answer true, true and zero, and
        // under that cover a Critical rise sends nothing, so the controller records no result.
        new OrganizedCrime.Runtime.Composition.MelonEngineAdapters(new HarmonyLib.Harmony("oc.tests.cover"), _log.Add)
            .ConfigureProtectionGate(() => true, () => true, () => 0);

        Assert.True(Heat.QaSetTier(LocalPressureTier.Critical).Ok);
        Assert.Null(_law.Controller.LastResult);
        Assert.Equal(standby, station.OfficerPool.Count);
    }

    [Fact]
    public void AnArrestRaisesHeatThroughTheCustodyPatch()
    {
        var bridge = new PoliceCustodyEvidenceBridge(new CustodyEntryGate(), Heat, _log.Add);
        // The custody patch makes the game's own Arrest call feed the bridge, so heat rises by one
        // arrest's points.
        Assert.True(PoliceCustodyPatch.Apply(new HarmonyLib.Harmony("oc.tests.custody"), bridge, _log.Add));
        Il2CppScheduleOne.PlayerScripts.Player.Local.Arrest();
        Assert.True(Heat.TryGetState("76561190000000001", out var arrested));
        Assert.Equal(LocalPressureRules.PointsFor(LocalPressureReasonCode.Arrest), arrested.Heat);
    }

    [Fact]
    public void CustodyEndsTheNextMorningSoALaterArrestRaisesHeatAgain()
    {
        var bridge = new PoliceCustodyEvidenceBridge(new CustodyEntryGate(), Heat, _log.Add);
        Assert.True(PoliceCustodyPatch.Apply(new HarmonyLib.Harmony("oc.tests.custody"), bridge, _log.Add));
        var player = Il2CppScheduleOne.PlayerScripts.Player.Local;
        int points = LocalPressureRules.PointsFor(LocalPressureReasonCode.Arrest);
        // Two arrests in the same custody add the points only once.
        player.Arrest();
        player.Arrest();
        Assert.True(Heat.TryGetState("76561190000000001", out var sameCustody));
        Assert.Equal(points, sameCustody.Heat);

        // Advancing a full day ends the custody, so the third arrest is a new entry and doubles
        // the heat.
        Il2CppScheduleOne.GameTime.TimeManager.Instance.AddMinutes(24 * 60);
        Assert.False(player.IsArrested);
        player.Arrest();
        Assert.True(Heat.TryGetState("76561190000000001", out var newCustody));
        Assert.Equal(2 * points, newCustody.Heat);
    }

    [Fact]
    public void OfficersSentAtAPlayerNobodyPursuesGoBackAtTheNextFrame()
    {
        var station = Il2CppScheduleOne.Map.PoliceStation.GetClosestPoliceStation(Il2CppScheduleOne.PlayerScripts.Player.Local.transform.position);
        int standby = station.OfficerPool.Count;
        // Nobody pursues the player, so one second later all three officers are back in the pool.
        Assert.True(Heat.QaSetTier(LocalPressureTier.Critical).Ok);
        Assert.Equal(standby - 3, station.OfficerPool.Count);

        UnityEngine.Time.Advance(1f);
        Assert.Equal(standby, station.OfficerPool.Count);
    }

    [Fact]
    public void APursuitEndsOnceThePoliceGoLongerThanTheSearchTimeWithoutSightingThePlayer()
    {
        var player = Il2CppScheduleOne.PlayerScripts.Player.Local;
        var station = Il2CppScheduleOne.Map.PoliceStation.GetClosestPoliceStation(player.transform.position);
        int standby = station.OfficerPool.Count;
        player.CrimeData.SetPursuitLevel(Il2CppScheduleOne.PlayerScripts.PlayerCrimeData.EPursuitLevel.Arresting);
        // Sends two officers while the player is wanted at Arresting.
        station.Dispatch(2, player, true);

        // Exactly SearchTime seconds without a sighting keeps the pursuit and both officers out.
        // Only the following second ends it, which returns the officers and clears the deployed
        // vehicles.
        for (int second = 0; second < player.CrimeData.SearchTime; second++)
            UnityEngine.Time.Advance(1f);
        Assert.Equal((Il2CppScheduleOne.PlayerScripts.PlayerCrimeData.EPursuitLevel.Arresting, standby - 2),
            (player.CrimeData.CurrentPursuitLevel, station.OfficerPool.Count));

        UnityEngine.Time.Advance(1f);
        Assert.Equal((Il2CppScheduleOne.PlayerScripts.PlayerCrimeData.EPursuitLevel.None, standby, 0),
            (player.CrimeData.CurrentPursuitLevel, station.OfficerPool.Count, station.deployedVehicleCount));
    }

    /// <summary>
    /// Reports only the one given pointer as an OC officer; the other members do nothing.
    /// </summary>
    private sealed class OwnedPools(long owned) : OrganizedCrime.Runtime.Police.IOcOfficerPoolRecoveryWorld
    {
        public bool IsOwnedOfficer(long pointer) => pointer == owned;
        public void SetPoolRelease(Action<long>? release) { }
        public void PollOfficerPools() { }
        public void ResetOfficerPoolWarnings() { }
    }
}

/// <summary>Heat and the Chief as the mod composes them (LawModule, Release1Module.BuildChief), driven through examples/Host.</summary>
[Collection("World")]
public sealed class LawHostTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("oc-law-host-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void AnArrestAndQaHeatReachTheChiefAndBothAreSavedAndReadBack()
    {
        string save = Path.Combine(_root, "Saves", "76561198000000001", "SaveGame_1");
        // One whole session in the example host: load, arrest, raise heat to Critical by QA, offer
        // protection, save and quit. Its output lines are collected for the asserts.
        var first = HostStartTests.RunHost(_root, ownerQaKeys: true, $"load {save}", "wait 1", "arrest", "wait 1", "oc_ch3 status", "oc_ch3 heat Critical", "wait 1",
            "oc_ch3 protection offer", "oc_ch3 protection status", "save", "quit");
        // The arrest alone gives 30 heat at Noticed, before QA raises it.
        Assert.Contains(first, l => l.Contains("heat 76561198000000001: 30 (Noticed)"));
        Assert.Contains(first, l => l.Contains("Law response at 76561198000000001: Dispatched"));
        Assert.Contains(first, l => l.Contains("Town is locked down until I'm paid."));
        Assert.Contains(first, l => l.Contains("protection: offered yes, until none, covered now no"));

        // A second session over the same save reads back Critical at 75 heat and the engaged
        // lockdown.
        var second = HostStartTests.RunHost(_root, ownerQaKeys: true, $"load {save}", "wait 1", "oc_ch3 status", "oc_ch3 wanted status", "key End", "wait 1", "quit");
        Assert.Contains(second, l => l.Contains("heat 76561198000000001: 75 (Critical)"));
        Assert.Contains(second, l => l.Contains("wanted: lockdown engaged"));
        // The saved lockdown is back on the game, so the End key releases it.
        Assert.Contains(second, l => l.Contains("OC-73 lockdown gate: checkpoints may stand down again."));
    }

    [Fact]
    public void ALaterCriticalRiseSendsOfficersAgainOnceTheFirstPursuitEnded()
    {
        string save = Path.Combine(_root, "Saves", "76561198000000001", "SaveGame_1");
        // Critical dispatches, the arrest ends that pursuit, and dropping to Noticed and back to
        // Critical dispatches again, so exactly two dispatch lines appear.
        var output = HostStartTests.RunHost(_root, ownerQaKeys: true, $"load {save}", "wait 1", "oc_ch3 heat Critical", "wait 1", "arrest",
            "oc_ch3 heat Noticed", "wait 1", "oc_ch3 heat Critical", "quit");
        Assert.Equal(2, output.Count(l => l.Contains("Law response at 76561198000000001: Dispatched")));
    }
}
