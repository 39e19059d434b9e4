using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Police;
using OrganizedCrime.Runtime;

namespace OrganizedCrime.Tests;

/// <summary>
/// OC police officers, checkpoints and patrols, built as Chapter3Module builds them (roster over the
/// Il2Cpp officer world, checkpoint service over the Il2Cpp checkpoint world, patrol service over the
/// roster) on the game stand-in's world.
/// </summary>
[Collection("World")]
public sealed class PoliceTests : IDisposable
{
    private readonly List<string> _log = new();
    private readonly OcOfficerRosterService _roster;
    private readonly int _natives;

    public PoliceTests()
    {
        WorldScene.Build("76561190000000003");
        _natives = PoliceOfficer.Officers.Count;
        _roster = new OcOfficerRosterService(new Il2CppOcOfficerWorld(_log.Add), null, _log.Add);
    }

    public void Dispose()
    {
        _roster.Dispose();
        WorldScene.TearDown();
    }

    private void Tick(int frames)
    {
        for (var i = 0; i < frames; i++) _roster.Update();
    }

    private static PoliceOfficer Clone(OcOfficerSlotSnapshot slot) =>
        PoliceOfficer.Officers.Single(officer => officer.ID == slot.CloneId);

    [Fact]
    public void RosterClonesNativeOfficersRespawnsKnockoutsAfterTwoHoursAndWalksAwayForTheSave()
    {
        Assert.True(_roster.QaSpawn(3).Ok);
        Tick(5);
        Assert.All(_roster.Snapshot(), s => Assert.Equal(OcOfficerSlotState.Active, s.State));
        Assert.Equal(_natives + 3, PoliceOfficer.Officers.Count);
        Assert.Contains(_roster.QaStatus(), line => line.StartsWith("OC officers: 3/8 slots held"));

        var first = _roster.Snapshot()[0];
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

        _roster.OnSaveStart();
        Assert.Equal(_natives, PoliceOfficer.Officers.Count);
        _roster.OnSaveComplete();
        Tick(5);
        Assert.Equal(_natives + 3, PoliceOfficer.Officers.Count);
        Assert.Contains(_log, line => line.StartsWith("OC officers: despawned 3 for save."));
        Assert.Contains(_log, line => line.StartsWith("OC officers: respawned"));

        Assert.True(_roster.QaClear().Ok);
        Tick(5);
        Assert.Empty(_roster.Snapshot());
        Assert.Equal(_natives, PoliceOfficer.Officers.Count);
    }

    [Fact]
    public void TheCapIsEightUnlessPatrolsRaiseItToTen()
    {
        var here = new OcOfficerPosition(0f, 0f, 0f);
        for (var i = 0; i < 8; i++) Assert.Equal(OcOfficerRequestStatus.Accepted, _roster.TryRequest($"t:{i}", here, out _));
        Assert.Equal(OcOfficerRequestStatus.RefusedCap, _roster.TryRequest("t:8", here, out _));
        _roster.SetPatrolCapacity(12);
        Assert.Equal(OcOfficerRequestStatus.Accepted, _roster.TryRequest("t:8", here, out _));
        Assert.Equal(OcOfficerRequestStatus.Accepted, _roster.TryRequest("t:9", here, out _));
        Assert.Equal(OcOfficerRequestStatus.RefusedCap, _roster.TryRequest("t:10", here, out _));
    }
}
