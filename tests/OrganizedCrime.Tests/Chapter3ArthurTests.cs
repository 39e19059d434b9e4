/*
 * Runs Chapter 3's Arthur end to end on a temporary save: the constructor wires the composition
 * root and the Chapter 3 modules, then loads the save, and each test drives simulated frames and
 * checks log lines, Arthur's NPC and the chapter state. Every log sink writes into one shared
 * list, so many assertions pin the exact start of a message. OverdueAt writes an unpaid make-good
 * into the save through the state store, reloads, and moves the game clock to an evening three
 * days on. Console runs owner QA commands with a preferences file that turns QA on. Dispose undoes
 * the wiring, Harmony patches and temporary folder.
 */
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using OrganizedCrime.Model;
using OrganizedCrime.Persistence;
using OrganizedCrime.Runtime;
using UnityEngine;
using GameClock = Il2CppScheduleOne.GameTime.TimeManager;
using GameNpc = Il2CppScheduleOne.NPCs.NPC;

namespace OrganizedCrime.Tests;

/// <summary>
/// Arthur through Chapter 3 as Chapter3Module wires him (BuildCore: Arthur runtime, response
/// patch, real-time clock, beat probe and beating worlds; BuildPresence; BuildDemand: visit
/// conditions and phone), on the game stand-in's loaded save, with the frame slot ArthurPoll.
/// BuildWallet's world is the Release 1 courtesy world, over the same HQ storage as the HQ.
/// </summary>
[Collection("World")]
public sealed class Chapter3ArthurTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary root, which Dispose deletes recursively.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("oc-arthur-").FullName;
    private readonly string _save;
    /// <summary>
    /// The engine, logging policy, storage, courtesy world and HQ all append here, so the tests can
    /// match line prefixes no matter which part logged.
    /// </summary>
    private readonly List<string> _log = new();
    private readonly HarmonyLib.Harmony _harmony = new("oc.tests.arthur");
    private readonly SyndicateHqHostContextAdapter _context = new();
    private readonly OrganizedCrime.Runtime.Composition.OcCompositionRoot _oc;
    private readonly Release1PayphoneBanner _banner = new();
    private readonly Unlock _unlock = new();
    private readonly SyndicateHqRuntimeService _hqRuntime;
    private readonly SyndicateHqRuntimeComposition _hq;
    private readonly Chapter3RuntimeService _service;

    public Chapter3ArthurTests()
    {
        // The nested Saves folder is the path that LoadGame receives and that
        // Chapter3SavePath.TryCreate later turns into the chapter's store path.
        _save = Path.Combine(_root, "Saves", "76561190000000013", "SaveGame_1");
        Directory.CreateDirectory(_save);
        var engine = new OrganizedCrime.Runtime.Composition.MelonEngineAdapters(_harmony, _log.Add);
        // The mod's logging policy takes the "[Organized Crime]" prefix off, as it does in the game.
        var logging = new OcLoggingPolicy(_log.Add, _log.Add);
        _oc = new OrganizedCrime.Runtime.Composition.OcCompositionRoot(engine, logging.Information, logging.Warning);
        // Only the service is kept from BuildCore, and BuildWallet, BuildPresence and BuildDemand
        // all take it, so it has to be built first.
        _service = OrganizedCrime.Runtime.Composition.Chapter3Module.BuildCore(_oc, engine, _context, null!, _oc.Warn, _oc.Log).Service;
        var storage = new SyndicateHqNativeStorageRuntime(new SyndicateHqNativeStorageBoundary(), _log.Add, _log.Add);
        OrganizedCrime.Runtime.Composition.Chapter3Module.BuildWallet(engine, _service, new S1ApiRelease1SmallCourtesyWorld(_context, storage, _log.Add, _harmony));
        (_hqRuntime, var door, _hq) = Chapter3TestSetup.Hq(_context, _unlock, storage, _log.Add);
        OrganizedCrime.Runtime.Composition.Chapter3Module.BuildPresence(engine, _oc, _service, _hqRuntime);
        // The door is passed as a lambda over the local that Chapter3TestSetup.Hq filled in, and
        // BuildDemand reads it through that lambda.
        OrganizedCrime.Runtime.Composition.Chapter3Module.BuildDemand(_oc, engine, _service, storage, () => door, _banner, _oc.Warn);
        // Load runs last so that every module is wired before the pre-load and load-complete hooks
        // fire.
        Load();
    }

    public void Dispose()
    {
        // The service is disposed first, then the HQ, then the composition root's overnight line
        // and day clock. Unpatching only this Harmony id and exiting to the menu keep this test's
        // patches and the loaded game out of other tests in the World collection.
        _service.Dispose();
        _hq.TryDispose();
        _oc.OvernightLine!.Dispose();
        _oc.Engine.DisposeDayClock(_oc.DayClock!);
        _harmony.UnpatchAll("oc.tests.arthur");
        Singleton<LoadManager>.Instance?.ExitToMenu();
        Directory.Delete(_root, true);
    }

    private void Load()
    {
        // The pre-load hooks run as HQ, S1API lifecycle, then service, before the game loads the
        // save. The load-complete hooks follow after the load, in the same order.
        _hq.OnPreLoad();
        S1API.Lifecycle.GameLifecycle.RaisePreLoad();
        _service.OnPreLoad();
        LoadManager.Boot().LoadGame(_save);
        S1API.Lifecycle.GameLifecycle.RaiseLoadComplete();
        // PrepareLoadComplete must succeed before the HQ's OnLoadComplete. The service must then
        // report no reject reason, or the load is treated as failed.
        Assert.True(_hq.PrepareLoadComplete());
        _hq.OnLoadComplete();
        Assert.Equal(Chapter3RuntimeRejectReason.None, _service.OnLoadComplete().RejectReason);
    }

    /// <summary>Frames of a tenth of a second, each running the HQ's update and the ArthurPoll slot.</summary>
    private void Frames(float seconds, KeyCode key = KeyCode.None)
    {
        // Steps are 0.1 s, so Frames(2f) runs about twenty frames. Because t builds up as a float,
        // the count can be one off at the boundary.
        for (var t = 0f; t < seconds; t += 0.1f)
        {
            if (key != KeyCode.None)
            {
                // The key is queued again on every iteration, so each frame of the call sees it
                // pressed.
                Input.PressNextFrame(key);
            }

            Time.Advance(0.1f);
            // The HQ updates before the Arthur poll, so the poll sees the HQ state from the same
            // frame.
            _hq.Update();
            _service.PollArthurVisit();
        }
    }

    private void EnterHq()
    {
        // The door only lets the player in once the unlock reports open. One frame follows the
        // interaction, and a second frame with E pressed completes the entry.
        _unlock.Open = true;
        Assert.True(WorldScene.Interact("OC_SyndicateHQ_Door"));
        Frames(0.1f);
        Frames(0.1f, KeyCode.E);
        Assert.True(_hqRuntime.IsInside);
    }

    /// <summary>
    /// Single throws if the registry holds no NPC with this ID, or more than one.
    /// </summary>
    private static GameNpc Arthur => Il2CppScheduleOne.NPCs.NPCManager.NPCRegistry.Single(npc => npc.ID == "oc_chapter3_arthur");

    /// <summary>
    /// Debt also asserts that the ledger holds exactly one make-good.
    /// </summary>
    private Chapter3MakeGood Debt => Assert.Single(_service.State.Ledger.Entries);

    /// <summary>A started chapter whose save carries an unpaid make-good, three days on, at the given time.</summary>
    private void OverdueAt(int hhmm)
    {
        Assert.True(_service.TryQaStartNow());
        var state = _service.State;
        // The 500 here matches the amount that WarningLines(500) and PhoneWarning(500) are built
        // from in the tests below.
        var ledger = Chapter3MakeGoods.OpenForFailedJob(state.Ledger, 1, Chapter3JobType.DeadDrop, 500, 0).Ledger;
        // A save cycle is run first so the service has written its state to disk before the store
        // is updated directly with the new ledger.
        _service.OnSaveStart();
        _service.OnSaveComplete();
        Assert.True(Chapter3SavePath.TryCreate(_save, out var path, out _));
        Assert.True(new Chapter3StateStore(path!).TryUpdate(state with { Ledger = ledger, Revision = state.Revision + 1 }, out _));
        // Reloading makes the service read the unpaid make-good from disk, as a real load would.
        Load();
        Frames(2f);
        var clock = GameClock.Instance;
        // HHMM becomes minutes since midnight by integer division and remainder. For example, at
        // 0700 with hhmm 1830 the clock gains 3*1440 + 1110 - 420 = 5010 minutes, which lands on
        // 18:30 three days on.
        clock.AddMinutes(3 * 1440 + hhmm / 100 * 60 + hhmm % 100 - (clock.CurrentTime / 100 * 60 + clock.CurrentTime % 100));
    }

    [Fact]
    public void AfterALoadArthurIsReconciledAndParkedOutOfSight()
    {
        Frames(2f);

        Assert.Contains(_log, line => line.StartsWith("Chapter 3 Arthur visit Parked: park Succeeded"));
        // A parked Arthur sits far below the map at y -10000, with his game object inactive and
        // not visible.
        Assert.Equal(new Vector3(0f, -10000f, 0f), Arthur.transform.position);
        Assert.False(Arthur.gameObject.activeSelf);
        Assert.False(Arthur.IsVisible);
        Assert.Equal("Selby", Arthur.LastName);
    }

    [Fact]
    public void AnEveningWarningVisitWalksUpFastSaysItsLinesLeavesAndIsRecorded()
    {
        OverdueAt(1830);
        Assert.Equal(Chapter3MakeGoodStage.WarningDue, Debt.Stage);

        Frames(1f);
        Assert.Contains(_log, line => line.StartsWith("Chapter 3 Arthur warning visit started"));
        // The walk speed checked is 1.2 scaled by 1.35, compared to three decimals.
        Assert.Equal(1.2f * 1.35f, Arthur.Movement._agent.speed, 3);
        Frames(30f);

        Assert.Equal(Chapter3ArthurCopy.WarningLines(500).Count, _log.Count(line => line.StartsWith("Chapter 3 Arthur visit says line")));
        Assert.Contains(_log, line => line.Contains("warning visit delivered (all lines delivered)"));
        // Day 3 is the day OverdueAt moved the clock to.
        Assert.Equal(3, Debt.WarningDeliveredDay);
        Assert.Equal(1, _service.State.ArthurWarningFollowups);
        Assert.Equal(new Vector3(0f, -10000f, 0f), Arthur.transform.position);
    }

    [Theory]
    [InlineData("paid")]
    [InlineData("vehicle")]
    public void AWalkingVisitIsCancelledWhenPaidOrThePlayerDrivesOff(string why)
    {
        OverdueAt(1830);
        // Half a second in, the visit has started but Arthur has not yet arrived, so either cause
        // cancels it before any line is spoken.
        Frames(0.5f);
        if (why == "paid")
        {
            Assert.Equal(Chapter3MoneyOutcome.Applied, _service.TryPayMakeGood(1).Outcome);
        }
        else
        {
            // Setting CurrentVehicle is how the player getting into a vehicle is simulated.
            Player.Local.CurrentVehicle = new GameObject("car").AddComponent<Il2CppScheduleOne.Vehicles.LandVehicle>();
        }

        Frames(5f);

        Assert.Contains(_log, line => line.StartsWith("Chapter 3 Arthur warning visit cancelled: " + (why == "paid" ? "paid before he arrived" : "the player got into a vehicle")));
        Assert.DoesNotContain(_log, line => line.StartsWith("Chapter 3 Arthur visit says line"));
        // A cancelled visit leaves the warning undelivered and counts no follow-up.
        Assert.Null(Debt.WarningDeliveredDay);
        Assert.Equal(0, _service.State.ArthurWarningFollowups);
    }

    [Fact]
    public void APlayerWhoWalksOffMidLinesIsCountedAsRanOff()
    {
        OverdueAt(1830);
        Frames(3f);
        // A teleport 40 m along x puts the player out of range in the middle of Arthur's lines;
        // the log reports the distance as 40.0 m.
        PlayerSingleton<PlayerMovement>.Instance.Teleport(new Vector3(40f, 1f, 0f), false);
        Frames(3f);

        Assert.Contains(_log, line => line.StartsWith("Chapter 3 Arthur warning visit delivered (the player moved 40.0 m away); Nell's ran-off text"));
        // Walking off counts as a ran-off rather than a follow-up, yet the warning is still marked
        // delivered.
        Assert.Equal((1, 0), (_service.State.ArthurRanOffs, _service.State.ArthurWarningFollowups));
        Assert.Equal(3, Debt.WarningDeliveredDay);
    }

    [Fact]
    public void TwoMissedEveningsTurnAWarningVisitIntoAPhoneCallWithThePayphoneCue()
    {
        OverdueAt(1830);
        // The player is placed in a property for the evenings below.
        Player.Local.CurrentProperty = Il2CppScheduleOne.Property.Property.Properties[0];
        for (var evening = 1; evening <= 2; evening++)
        {
            Frames(2f);
            // Adding 300 minutes moves 18:30 to 23:30. The 1140 minutes added afterwards bring the
            // clock to 18:30 the next day, since 300 + 1140 = 1440.
            GameClock.Instance.AddMinutes(300);
            Frames(2f);
            Assert.Equal(evening, _service.State.ArthurVisitMissedEvenings);
            GameClock.Instance.AddMinutes(1140);
        }

        Frames(2f);

        var call = Assert.Single(Singleton<Il2CppScheduleOne.Calling.CallManager>.Instance.QueuedCalls);
        Assert.Equal(("Arthur Selby", Chapter3ArthurCopy.PhoneWarning(500)), (call.CallerName, Assert.Single(call.Stages)));
        _banner.OnGUI();
        Assert.Contains(Release1PayphoneBanner.Text, GUI.Drawn);
        // After two missed evenings on days 3 and 4, the warning goes out by phone on day 5.
        Assert.Equal(5, Debt.WarningDeliveredDay);
        Assert.Contains(_log, line => line.StartsWith("Chapter 3 Arthur warning call delivered: called as Arthur Selby"));
        // No walking visit is ever started on the way to the phone call.
        Assert.DoesNotContain(_log, line => line.Contains("visit started"));
    }

    [Fact]
    public void ADueBeatingVisitRunsTheBeatingToTheHospitalBillAndIsRecorded()
    {
        OverdueAt(1830);
        Frames(30f);
        // The warning visit has already run in the 30 s of frames. Two more days then move the
        // make-good to BeatingDue, and the beating is delivered on day 5.
        GameClock.Instance.AddMinutes(2 * 1440);
        Assert.Equal(Chapter3MakeGoodStage.BeatingDue, Debt.Stage);
        var health = Player.Local.Health;

        Frames(30f);

        Assert.Contains(_log, line => line.StartsWith("Chapter 3 Arthur beating begins (scheduled)"));
        Assert.True(Singleton<Il2CppScheduleOne.UI.HospitalBillScreen>.Instance.isOpen);
        // The beating leaves the player at 25 health, checked to one decimal place.
        Assert.Equal(25f, health.CurrentHealth, 1);
        Assert.Equal(5, Debt.BeatingDeliveredDay);
        Assert.Equal(1, _service.State.ArthurBeatings);
        Assert.Equal(new Vector3(0f, -10000f, 0f), Arthur.transform.position);
    }

    [Fact]
    public void PunchingArthurOnAVisitDoesHimNoHarmAndStartsTheAttackBeating()
    {
        OverdueAt(1830);
        Frames(3f);
        Assert.Contains(_log, line => line.StartsWith("Chapter 3 Arthur visit Arrived"));

        // The player punches Arthur for 30 damage. Arthur still has 100 health afterwards, and the
        // attack beating is recorded instead.
        Player.Local.Punch(Arthur, 30f);
        Frames(30f);

        Assert.Equal(100f, Arthur.Health.Health);
        Assert.Contains(_log, line => line == "Chapter 3 Arthur was attacked (visit).");
        Assert.Contains(_log, line => line.StartsWith("Chapter 3 Arthur beating recorded (attack)"));
        Assert.Equal(1, _service.State.ArthurBeatings);
        Assert.NotNull(Debt.BeatingDeliveredDay);
    }

    [Fact]
    public void ArthurWaitsInTheHqWhileTheChapterIsActiveAndThePlayerIsInside()
    {
        Assert.True(_service.TryQaStartNow());
        Frames(2f);
        EnterHq();
        Frames(1.5f);

        var root = GameObject.Find(SyndicateHqInteriorDefinition.RootName)!.transform.position;
        Assert.Contains(_log, line => line.StartsWith("Chapter 3 Arthur visit HqPlaced: placed at the HQ spot"));
        Assert.True(Arthur.gameObject.activeSelf && Arthur.IsVisible);
        // Arthur's HQ spot is checked as offsets from the interior root: -2.9 on x and +3.7 on z.
        Assert.Equal(root.x - 2.9f, Arthur.transform.position.x, 2);
        Assert.Equal(root.z + 3.7f, Arthur.transform.position.z, 2);

        Assert.True(_hqRuntime.TryExit());
        Frames(0.5f);
        // Leaving the HQ parks him again.
        Assert.Equal(new Vector3(0f, -10000f, 0f), Arthur.transform.position);
    }

    /// <summary>Lines typed in the game console with the owner's QA switched on; the replies.</summary>
    private List<string> Console(params string[] lines)
    {
        // Inside a try block, the current directory is switched to the temporary root so that the
        // relative UserData/MelonPreferences.cfg is written there with OwnerQaKeys on. The finally
        // block restores the reply sink, the QA service and the directory even if a command
        // throws.
        var previous = Directory.GetCurrentDirectory();
        var replies = new List<string>();
        try
        {
            Directory.SetCurrentDirectory(_root);
            Directory.CreateDirectory("UserData");
            File.WriteAllLines(Path.Combine("UserData", "MelonPreferences.cfg"), new[] { "[OrganizedCrime]", "OwnerQaKeys = true" });
            Chapter3QaAccess.Service = _service;
            OrganizedCrimeLog.CommandResponse = replies.Add;
            Chapter3QaConsoleCommand.TryRegisterForOwner(_log.Add);
            foreach (var line in lines)
            {
                S1API.Console.CustomConsoleRegistry.Execute(line);
                // Two seconds of frames after each command let the world act on it before the next
                // command runs.
                Frames(2f);
            }
        }
        finally
        {
            OrganizedCrimeLog.CommandResponse = _ => { };
            Chapter3QaAccess.Service = null;
            Directory.SetCurrentDirectory(previous);
        }

        return replies;
    }

    [Fact]
    public void OwnerQaDrivesArthurFromTheConsole()
    {
        OverdueAt(1200);
        var replies = Console(
            "oc_ch3 arthur come", "oc_ch3 arthur say Evening.", "oc_ch3 arthur leave", "oc_ch3 arthur status",
            "oc_ch3 arthur visit call", "oc_ch3 arthur visit warn", "oc_ch3 arthur come", "oc_ch3 arthur beat");
        Frames(30f);
        EnterHq();
        replies.AddRange(Console("oc_ch3 arthur hq off", "oc_ch3 arthur hq on", "oc_ch3 arthur hq here", "oc_ch3 arthur hq auto"));

        // Each expected reply only has to start one of the replies, and the order is not checked.
        foreach (var expected in new[]
        {
            "Chapter 3 QA arthur come: unparked", "Chapter 3 QA arthur say: showed \"Evening.\"", "Chapter 3 QA arthur leave: walking",
            "arthur: parked", "visit pending: warning", "Chapter 3 QA arthur visit: forced the warning call.",
            "Chapter 3 QA arthur visit refused: no warning visit is pending.", "Chapter 3 QA arthur beat: the attack beating starts.",
            "Chapter 3 QA arthur hq: HQ presence override off (was auto).", "Chapter 3 QA arthur hq: HQ presence override on (was off).",
            "Chapter 3 QA arthur hq here: Arthur HQ spot: local (0.00, 0.00, 3.60) yaw 0 (place succeeded",
        })
        {
            Assert.Contains(replies, reply => reply.StartsWith(expected));
        }

        Assert.Equal(3, Debt.WarningDeliveredDay);
        Assert.Equal(1, _service.State.ArthurBeatings);
        var (player, arthur) = (Player.Local.transform.position, Arthur.transform.position);
        // After these commands Arthur stands at the player's x and z.
        Assert.Equal((player.x, player.z), (arthur.x, arthur.z));
    }

    [Fact]
    public void OwnerQaProbesTheBeatFromTheConsole()
    {
        OverdueAt(1830);
        var replies = Console("oc_ch3 beat probe snapshot", "oc_ch3 beat probe invincible on", "oc_ch3 beat probe anim Punch");
        Assert.True(Player.Local.Health.IsInvincible);
        replies.AddRange(Console("oc_ch3 beat probe invincible off"));

        // Unlike the test above, this one checks the exact replies in order, including the
        // snapshot of health, money, inventory, position, time and pursuit at 18:30 on day 3.
        Assert.Equal(new[]
        {
            "health: 100 / 100 (alive, invincible off)", "cash: $500, bank: $2000", "inventory: 0 slots", "position: (0.0, 1.0, 0.0)",
            "time: 6:30 PM, day 3", "pursuit: None", "Chapter 3 QA beat probe invincible: on.",
            "Chapter 3 QA beat probe anim: played animation trigger \"Punch\".", "Chapter 3 QA beat probe invincible: off, restored.",
        }, replies);
        Assert.Equal("Punch", Arthur.LastAnimationTrigger);
        Assert.False(Player.Local.Health.IsInvincible);
    }

    /// <summary>The story's unlock of the HQ door.</summary>
    private sealed class Unlock : ISyndicateHqUnlockAuthority
    {
        public bool Open { get; set; }

        public bool IsUnlocked(out string reason)
        {
            reason = Open ? string.Empty : "closed";
            return Open;
        }
    }
}
