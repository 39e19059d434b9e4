using OrganizedCrime.Model;
using OrganizedCrime.Persistence;
using OrganizedCrime.Runtime;

namespace OrganizedCrime.Tests;

public class LocalPressureTests : IDisposable
{
    private readonly string _save = Directory.CreateTempSubdirectory("oc-heat-").FullName;
    private readonly FakeHost _host = new();
    private readonly LocalPressureChiefObserver _chief = new();
    private readonly List<string> _warnings = new();

    public void Dispose() => Directory.Delete(_save, true);

    /// <summary>The repository factory OcCompositionRoot.CreateLocalPressureRepository hands the runtime.</summary>
    private static ILocalPressureStateRepository? Repository(string? folder) =>
        LocalPressureSavePath.TryCreate(folder, out var path, out _)
            ? new LocalPressureStateStoreRepository(new LocalPressureStateStore(path!))
            : null;

    private LocalPressureRuntimeService Load()
    {
        var service = new LocalPressureRuntimeService(_host, Repository, _chief, _warnings.Add, _ => { });
        _host.Folder = _save;
        _host.Loads++;
        service.PumpReadiness();
        return service;
    }

    private static LocalPressureEvidenceWriteResult Add(LocalPressureRuntimeService s, LocalPressureReasonCode reason, string id) =>
        s.TryApplyEvidence("host", reason, id, s.SessionEpoch, s.LoadEpoch);

    [Fact]
    public void EvidenceRaisesHeatThroughTheTiersAndTellsTheChief()
    {
        var service = Load();
        Assert.Equal(LocalPressureRuntimePhase.Active, service.Phase);
        Add(service, LocalPressureReasonCode.WitnessedCrime, "a");
        Assert.Equal(LocalPressureTier.Noticed, Add(service, LocalPressureReasonCode.ContrabandDiscovered, "b").State.Tier);
        Assert.Equal(LocalPressureTier.Watched, Add(service, LocalPressureReasonCode.Arrest, "c").State.Tier);
        Assert.Equal(LocalPressureTier.Critical, Add(service, LocalPressureReasonCode.PursuitEscalation, "d").State.Tier);
        Assert.Equal(LocalPressureRules.MaxHeat, Add(service, LocalPressureReasonCode.ResistanceOrViolence, "e").State.Heat);

        var repeated = Add(service, LocalPressureReasonCode.EvadedPursuit, "e");
        var stale = service.TryApplyEvidence("host", LocalPressureReasonCode.VerifiedCurfewOrExposure, "f", service.SessionEpoch, service.LoadEpoch - 1);
        Assert.Equal(LocalPressureEvidenceWriteRejectReason.DuplicateCorrelation, repeated.RejectReason);
        Assert.Equal(LocalPressureEvidenceWriteRejectReason.StaleEpoch, stale.RejectReason);
        Assert.True(_chief.TryDequeue(out var watched));
        Assert.True(_chief.TryDequeue(out var critical));
        Assert.Equal((Release1ChiefObservedEvent.RoseToWatched, Release1ChiefObservedEvent.RoseToCritical), (watched.Kind, critical.Kind));
    }

    [Fact]
    public void HeatDecaysOnlyPastItsPauses()
    {
        var service = Load();
        _host.Minutes = 1000;
        service.PumpReadiness();
        Add(service, LocalPressureReasonCode.EvadedPursuit, "a");
        var state = service.TryGetState("host", out var s) ? s : null!;

        LocalPressureRules.Decay(state, 1100, false, out var grace);
        LocalPressureRules.Decay(state, 1400, true, out var pursuit);
        LocalPressureRules.Decay(state, 900, false, out var rewound);
        LocalPressureRules.Decay(state, 1150, false, out var partial);
        Assert.Equal(
            new[] { LocalPressureDecayPauseReason.QuietGrace, LocalPressureDecayPauseReason.ActivePursuit, LocalPressureDecayPauseReason.TimeRewound, LocalPressureDecayPauseReason.NoWholePointAccrued },
            new[] { grace, pursuit, rewound, partial });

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
        Assert.False(File.Exists(Sidecar().SidecarFilePath));
        _host.Saves++;
        service.PumpReadiness();

        var reloaded = Load();
        Assert.True(reloaded.TryGetState("host", out var state));
        Assert.Equal((30, LocalPressureTier.Noticed), (state.Heat, state.Tier));
        Assert.Equal(LocalPressureEvidenceWriteRejectReason.DuplicateCorrelation, Add(reloaded, LocalPressureReasonCode.Arrest, "a").RejectReason);
    }

    [Fact]
    public void AnUnreadableSidecarFaultsInsteadOfStartingFromZero()
    {
        var service = Load();
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Sidecar().SidecarFilePath)!);
        File.WriteAllText(Sidecar().SidecarFilePath, "{\"schemaVersion\":1,\"players\":[{\"playerId\":\"host\",\"heat\":400,\"revision\":1}]}");
        _host.Loads++;
        service.PumpReadiness();
        Assert.Equal(LocalPressureRuntimePhase.Faulted, service.Phase);
        Assert.Contains(_warnings, w => w.Contains("Heat was outside"));
    }

    [Fact]
    public void ARaidAppliesItsCoolingOnce()
    {
        var service = Load();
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
        Assert.True(service.QaSetTier(LocalPressureTier.Watched).Ok);
        Assert.Contains(service.QaStatus(), line => line.StartsWith("heat host: 50 (Watched)"));
        Assert.False(new LocalPressureRuntimeService(_host, Repository, null, _ => { }, _ => { }).QaSetTier(LocalPressureTier.Quiet).Ok);
    }

    [Fact]
    public void CustodyRaisesHeatOnceAndRefusesRepeatsAndStaleEntries()
    {
        var service = Load();
        var bridge = new PoliceCustodyEvidenceBridge(new CustodyEntryGate(), service, _warnings.Add);
        Assert.True(bridge.OnPlayerTakenIntoCustody("host", "", existingCustody: false)!.Accepted);
        var again = bridge.OnPlayerTakenIntoCustody("host", "", existingCustody: true)!;
        service.TryGetActiveEvidenceSnapshot(out var active);
        var stale = bridge.OnCustodyEntered(new CustodyEntryOccurrence("host", service.SessionEpoch, service.LoadEpoch - 1, "", ""), false, active)!;

        Assert.Equal((CustodyEntryRejectReason.ExistingCustody, CustodyEntryRejectReason.StaleEpoch), (again.RejectReason, stale.RejectReason));
        Assert.True(service.TryGetState("host", out var state));
        Assert.Equal(LocalPressureRules.PointsFor(LocalPressureReasonCode.Arrest), state.Heat);
    }

    private LocalPressureSavePath Sidecar() => LocalPressureSavePath.TryCreate(_save, out var p, out _) ? p! : throw new InvalidOperationException();

    private sealed class FakeHost : ILocalPressureRuntimeHostAdapter
    {
        public string? Folder;
        public long Loads;
        public long Saves;
        public double? Minutes = 0;

        public LocalPressureReadStatus TryReadSupportedPlayers(out IReadOnlyList<LocalPressurePlayerSample> players)
        {
            players = new[] { new LocalPressurePlayerSample("host", true, true, "host", "", "", new object()) };
            return LocalPressureReadStatus.Succeeded;
        }

        public LocalPressureReadStatus TryReadLifecycle(out LocalPressureHostLifecycleSnapshot snapshot)
        {
            snapshot = new(Folder, Loads, Saves, Minutes, false);
            return LocalPressureReadStatus.Succeeded;
        }
    }
}
