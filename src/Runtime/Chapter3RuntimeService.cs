/*
 * Runs the Chapter 3 runtime: it builds one shared feature context, binds each feature owner to it
 * and routes host events, polls, player commands and QA commands into those owners. All shared
 * state lives in _ctx and is guarded by _gate, and most entry points refuse to act unless the
 * service is not disposed, the phase is Active and State is set. The save lifecycle clears state
 * before a load, creates or checks the repository, loads or creates State, and at save time writes
 * a captured snapshot. Day ticks run delivery, storage, cash, shutdown and expiry checks for the
 * current chapter day, then ProcessTickLocked commits the new state and logs its effects. Wire*
 * methods and setters attach host adapters after construction; the raid feature exists only after
 * WireRaidWorld supplies a seizure-capable world and WireRaids is then called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OrganizedCrime.Core.Diagnostics;
using OrganizedCrime.Core.Lifecycle;
using OrganizedCrime.Model;
using OrganizedCrime.Runtime.Police;
using OrganizedCrime.Runtime.Release1;
using OrganizedCrime.Persistence;

namespace OrganizedCrime.Runtime
{
    /// <summary>Coordinates Chapter 3 state, persistence and elapsed-day event ingestion.</summary>
    public sealed class Chapter3RuntimeService : IDisposable, IChapter3QaTarget, IChapter3CheckpointHost, IChapter3PatrolQaTarget,
        OrganizedCrime.Runtime.Chapter3.IChapter3SweepQaTarget, OrganizedCrime.Runtime.Chapter3.IChapter3StorageQaTarget,
        OrganizedCrime.Runtime.Chapter3.IChapter3CashQaTarget, OrganizedCrime.Runtime.Chapter3.IChapter3ShutdownQaTarget,
        OrganizedCrime.Runtime.Chapter3.IChapter3RaidQaTarget, OrganizedCrime.Runtime.Chapter3.IChapter3RaidSeizureQaTarget,
        IChapter3PressureQaTarget
    {
        /// <summary>The Pressure QA fact source; a fresh snapshot per read, never cached.</summary>
        private Func<IReadOnlyList<string>> _pressureQaStatus;
        /// <summary>
        /// Stays null until WireRaids finds a seizure-capable raid world. Every use below is
        /// null-conditional, so lifecycle steps skip it and the raid QA commands report "not wired"
        /// instead.
        /// </summary>
        private OrganizedCrime.Runtime.Chapter3.Chapter3RaidFeature _raid;
        /// <summary>
        /// Set by WireRaidWorld and replaced on each call. ClearForLifecycle also checks it for the
        /// load-world interface before it clears state.
        /// </summary>
        private OrganizedCrime.Runtime.Chapter3.IChapter3RaidWorld _raidWorld;
        /// <summary>
        /// Built on the first WireRaidWorld call only. Later calls replace _raidWorld, but this
        /// preview keeps the world it was built with.
        /// </summary>
        private OrganizedCrime.Runtime.Chapter3.Chapter3RaidPreview _raidPreview;
        /// <summary>
        /// Created in the constructor. Its input and presentation arrive later through WireSweeps.
        /// </summary>
        private readonly OrganizedCrime.Runtime.Chapter3.Chapter3SweepFeature _sweep;

    // Feature wiring: the shared context plus the extracted feature owners.
    private readonly OrganizedCrime.Runtime.Chapter3.Chapter3FeatureContext _ctx;
    private readonly OrganizedCrime.Runtime.Chapter3.Chapter3OffersFeature _offers;
    /// <summary>
    /// Passed into the storage, cash, shutdown and offers features, and reports dead-drop closes
    /// back through OnDeadDropClosed.
    /// </summary>
    private readonly OrganizedCrime.Runtime.Chapter3.Chapter3DeliveryFeature _delivery;
    private readonly OrganizedCrime.Runtime.Chapter3.Chapter3DemandFeature _demand;
    private readonly OrganizedCrime.Runtime.Chapter3.Chapter3PaymentsFeature _payments;
    private readonly OrganizedCrime.Runtime.Chapter3.Chapter3WarehouseFeature _warehouse;
    private readonly OrganizedCrime.Runtime.Chapter3.Chapter3ArthurFeature _arthur;
    /// <summary>
    /// Generic phase machine whose hooks come from CreateSaveLifecycle. All four public lifecycle
    /// entry points call it while holding _gate.
    /// </summary>
    private readonly Core.Lifecycle.SaveLifecycle<
        Chapter3RuntimePhase,
        Chapter3RuntimeLifecycleResult,
        Persistence.Chapter3SaveEnvelope> _saveLifecycle;
    /// <summary>
    /// Receives _gate and a disposed check in the constructor, so its commands can serialise on the
    /// same lock as this service.
    /// </summary>
    private readonly OrganizedCrime.Runtime.Chapter3.Chapter3QaFacade _qaFacade;

        /// <summary>QA: attach the snapshot provider behind the pressure status read; an unwired
        /// provider reads as no lines. Pressure QA is read-only.</summary>
        internal void WirePressureStatus(Func<IReadOnlyList<string>> read) { _pressureQaStatus = read; }
        /// <summary>
        /// Invokes the provider on every read. A null provider and a null result both come back as
        /// an empty list.
        /// </summary>
        IReadOnlyList<string> IChapter3PressureQaTarget.PressureStatus()
        => _pressureQaStatus?.Invoke() ?? Array.Empty<string>();

        /// <summary>Raid Day QA: build the raid feature once, and only when the attached raid world
        /// can also seize.</summary>
        internal void WireRaids(
            Func<OrganizedCrime.Runtime.Chapter3.Chapter3RaidInput> input,
            Func<string, bool> cooling,
            Func<string, bool?> coolingApplied = null)
        {
            // Both conditions must hold: the world attached by WireRaidWorld must also implement
            // the seizure interface, and no feature may exist yet. Called before WireRaidWorld, or
            // with a world that cannot seize, this does nothing. A repeat call keeps the first
            // feature and its delegates.
            if (_raidWorld is OrganizedCrime.Runtime.Chapter3.IChapter3RaidSeizureWorld typed && _raid == null)
                _raid = new OrganizedCrime.Runtime.Chapter3.Chapter3RaidFeature(
                    _ctx, _raidWorld, typed, input, cooling, coolingApplied);
        }

        /// <summary>
        /// With no raid feature this returns a failed result instead of queueing. SkipCap and
        /// Status below follow the same rule.
        /// </summary>
        Chapter3QaResult OrganizedCrime.Runtime.Chapter3.IChapter3RaidSeizureQaTarget.RaidNow(string code, bool forceAway)
            => _raid?.Queue(code, forceAway) ?? new Chapter3QaResult(false, "raid: not wired.");
        Chapter3QaResult OrganizedCrime.Runtime.Chapter3.IChapter3RaidSeizureQaTarget.RaidSkipCap()
            => _raid?.SkipCap() ?? new Chapter3QaResult(false, "raid: not wired.");
        IReadOnlyList<string> OrganizedCrime.Runtime.Chapter3.IChapter3RaidSeizureQaTarget.RaidStatus()
            => _raid?.Status() ?? new[] { "raid: not wired." };

        /// <summary>Raid Day: attach the raid world and build its preview once.</summary>
        internal void WireRaidWorld(OrganizedCrime.Runtime.Chapter3.IChapter3RaidWorld world)
        {
            // The world is replaced on every call, whether or not a preview already exists.
            _raidWorld = world;
            // The delegates read minutes and State at each preview call, so later state
            // replacements are seen. A failed minutes read yields null rather than a stale value.
            if (_raidPreview == null)
                _raidPreview = new OrganizedCrime.Runtime.Chapter3.Chapter3RaidPreview(
                    world, () => _ctx.TryReadCanonicalMinutesLocked(out var m) ? m : null, () => _ctx.State);
        }

        /// <summary>
        /// The activity check comes first. Only an active chapter reaches the preview, and a
        /// missing preview then yields the "not wired" line.
        /// </summary>
        IReadOnlyList<string> OrganizedCrime.Runtime.Chapter3.IChapter3RaidQaTarget.RaidPreview(string code)
            => _ctx.Disposed || _ctx.Phase != Chapter3RuntimePhase.Active || _ctx.State == null
                ? (IReadOnlyList<string>)new[] { "raid preview refused: Chapter 3 is not active." }
                : _raidPreview?.Preview(code) ?? new[] { "raid preview: not wired." };

        /// <summary>Thirty-Three Minutes QA: queue a storage command with the storage feature.</summary>
        Chapter3QaResult OrganizedCrime.Runtime.Chapter3.IChapter3StorageQaTarget.StorageCommand(string command)
            => _ctx.Storage.Queue(command);

        /// <summary>Thirty-Three Minutes QA: the storage feature's status read.</summary>
        IReadOnlyList<string> OrganizedCrime.Runtime.Chapter3.IChapter3StorageQaTarget.StorageStatus()
            => _ctx.Storage.Status();

        /// <summary>
        /// Forwards straight to the cash feature built in the constructor. No lock or phase check
        /// is taken here.
        /// </summary>
        Chapter3QaResult OrganizedCrime.Runtime.Chapter3.IChapter3CashQaTarget.CashCommand(string command)
            => _ctx.Cash.Queue(command);
        IReadOnlyList<string> OrganizedCrime.Runtime.Chapter3.IChapter3CashQaTarget.CashStatus()
            => _ctx.Cash.Status();

        /// <summary>
        /// Stores the world in the context without taking _gate.
        /// </summary>
        internal void WireCashWorld(OrganizedCrime.Runtime.Release1.World.IHoldRoomWorld world)
        {
            _ctx.CashWorld = world;
        }

        /// <summary>
        /// Stores the world in the context without taking _gate, like WireCashWorld.
        /// </summary>
        internal void WireShutdownWorld(OrganizedCrime.Runtime.Release1.World.IProductionActivityWorld world)
        {
            _ctx.ShutdownWorld = world;
        }

        /// <summary>
        /// Forwards straight to the shutdown feature, with no lock or phase check here.
        /// </summary>
        Chapter3QaResult OrganizedCrime.Runtime.Chapter3.IChapter3ShutdownQaTarget.ShutdownCommand(string command)
            => _ctx.Shutdown.Queue(command);
        IReadOnlyList<string> OrganizedCrime.Runtime.Chapter3.IChapter3ShutdownQaTarget.ShutdownStatus()
            => _ctx.Shutdown.Status();

        /// <summary>Thirty-Three Minutes QA: attach the storage-room reader and its marker.</summary>
        internal void WireStorageRoom(
            Func<Release1HoldRoomSnapshot> reader,
            Func<Release1WorldPoint> marker)
        {
            // Overwrites any reader the DeadDropWorld setter built. Whichever of the two runs last
            // decides the reader.
            _ctx.StorageRoomReader = reader;
            _ctx.StorageRoomMarker = marker;
        }

        // ----- NPC Patrols: the OFFICERS QA commands, built around the ordinary PatrolService -----

        /// <summary>NPC Patrols: attach the patrol service and the generic heat/lockdown tools.</summary>
        internal void WirePatrols(OrganizedCrime.Runtime.Chapter3.Chapter3PatrolService patrols,
                                         Func<LocalPressureTier, Chapter3QaResult> heat,
                                         Func<bool, Chapter3QaResult> lockdown)
        {
            // The facade holds the patrol service and both tool delegates. PatrolStatus below
            // reads Patrols back from the facade.
            _qaFacade.Patrols = patrols;
            _qaFacade.PatrolHeat = heat;
            _qaFacade.PatrolLockdown = lockdown;
        }

        /// <summary>IChapter3PatrolQaTarget implementation, forwarding the existing facade (the facade defines the returns — never re-wrap
        /// here).</summary>
        Chapter3QaResult IChapter3PatrolQaTarget.PatrolAuto(bool enabled) => _qaFacade.SetPatrolAuto(enabled);
        /// <summary>
        /// Heat and lockdown forward unchanged, so the facade's result is returned as is.
        /// </summary>
        Chapter3QaResult IChapter3PatrolQaTarget.PatrolHeat(LocalPressureTier tier)     => _qaFacade.SetPatrolHeat(tier);
        Chapter3QaResult IChapter3PatrolQaTarget.PatrolLockdown(bool enabled)           => _qaFacade.SetPatrolLockdown(enabled);

        /// <summary>
        /// Checks disposal, then the roster. Any exception from the roster becomes a failed result
        /// carrying its message, so a QA caller never sees the throw. No lock is taken on this
        /// path.
        /// </summary>
        Chapter3QaResult IChapter3PatrolQaTarget.PatrolHere(OcPatrolDuty duty)
        {
            if (_ctx.Disposed) return new Chapter3QaResult(false, "patrol refused: Chapter 3 service disposed.");
            if (_ctx.OfficerRoster == null) return new Chapter3QaResult(false, "patrol refused: roster not wired.");
            try { return _ctx.OfficerRoster.QaPatrolHere(duty); }
            catch (Exception e) { return new Chapter3QaResult(false, "patrol refused: the roster threw (" + e.Message + ")."); }
        }

        /// <summary>
        /// Same guard and catch pattern as PatrolHere, with a stop-specific refusal message.
        /// </summary>
        Chapter3QaResult IChapter3PatrolQaTarget.PatrolStop()
        {
            if (_ctx.Disposed) return new Chapter3QaResult(false, "patrol refused: Chapter 3 service disposed.");
            if (_ctx.OfficerRoster == null) return new Chapter3QaResult(false, "patrol refused: roster not wired.");
            try { return _ctx.OfficerRoster.QaPatrolStop(); }
            catch (Exception e) { return new Chapter3QaResult(false, $"patrol stop refused: the roster threw ({e.Message})."); }
        }

        /// <summary>
        /// Refuses with a single line when the service is disposed or the roster is missing, before
        /// the patrol service is consulted at all.
        /// </summary>
        IReadOnlyList<string> IChapter3PatrolQaTarget.PatrolStatus()
        {
            if (_ctx.Disposed) return new[] { "patrol: Chapter 3 service disposed." };
            if (_ctx.OfficerRoster == null) return new[] { "patrol: roster not wired." };
            try
            {
                // Patrol service lines come first, then roster lines. A missing patrol service
                // adds nothing, whereas a missing roster already returned above.
                return (_qaFacade.Patrols?.Status() ?? Array.Empty<string>())
                    .Concat(_ctx.OfficerRoster.QaPatrolStatus())
                    .ToArray();
            }
            catch (Exception e) { return new[] { "patrol status: the roster threw (" + e.Message + ")." }; }
        }

        // ----- NPC Patrols: the sweep orchestrator -----

        /// <summary>Attach the sweep orchestrator's input and presentation surface.</summary>
        internal void WireSweeps(Func<OrganizedCrime.Runtime.Chapter3.Chapter3SweepInput> read,
            IRelease1NativePresentation presentation)
            => _sweep.Wire(read, presentation);

        /// <summary>Suspends the live sweep and raid and resets the raid preview.</summary>
        internal void SuspendSweeps()
        {
            // Suspends the sweep first, then the raid if one exists, and lastly clears the
            // preview.
            _sweep.Suspend();
            _raid?.Suspend();
            _raidPreview?.Reset();
        }

        /// <summary>The sweep command and status tokens — one class, two boundary interfaces.</summary>
        Chapter3QaResult OrganizedCrime.Runtime.Chapter3.IChapter3SweepQaTarget.SweepCommand(string command)
            => _sweep.Queue(command);
        /// <summary>
        /// The sweep status gets State through the locked property. The full patrol status is then
        /// appended, refusal lines included.
        /// </summary>
        IReadOnlyList<string> OrganizedCrime.Runtime.Chapter3.IChapter3SweepQaTarget.SweepStatus()
            => _sweep.Status(State)
                .Concat(((IChapter3PatrolQaTarget)this).PatrolStatus())
                .ToArray();

        /// <summary>
        /// The one lock for the whole service. Every locked property, lifecycle call and tick takes
        /// it, and feature methods named *Locked expect it to be held.
        /// </summary>
        readonly object _gate = new object();

        /// <summary>Canonical composition path. The caller must already satisfy the host-context authority contract.</summary>
        public Chapter3RuntimeService(
            IRelease1StoryHostContext context,
            IChapter3Repository repository,
            IChapter3StoryGate storyGate,
            IChapter3DayClock clock,
            Action<string> log = null,
            IChapter3WarehouseOwnership ownership = null)
            : this(context, storyGate, clock, log, ownership)
        {
            // Must run after the chained constructor, which sets Repository to null.
            // RepositoryFactory stays null on this path, so CreateRepositoryForLifecycle leaves
            // this repository in place.
            _ctx.Repository = repository ?? throw new ArgumentNullException(nameof(repository));
        }

        /// <summary>
        /// Host path that creates the repository only after the active save folder is known.
        /// </summary>
        public Chapter3RuntimeService(
            IRelease1StoryHostContext context,
            Func<string, IChapter3Repository> repositoryFactory,
            IChapter3StoryGate storyGate,
            IChapter3DayClock clock,
            Action<string> log = null,
            IChapter3WarehouseOwnership ownership = null)
            : this(context, storyGate, clock, log, ownership)
        {
            // Repository stays null on this path until the lifecycle calls
            // CreateRepositoryForLifecycle with the active save folder.
            _ctx.RepositoryFactory = repositoryFactory ?? throw new ArgumentNullException(nameof(repositoryFactory));
        }

        /// <summary>
        /// Shared constructor for both public paths. It builds the context and the features, but
        /// leaves the repository choice to the caller.
        /// </summary>
        private Chapter3RuntimeService(
            IRelease1StoryHostContext context,
            IChapter3StoryGate storyGate,
            IChapter3DayClock clock,
            Action<string> log,
            IChapter3WarehouseOwnership ownership)
        {
            // Created first, because every feature constructor below takes it.
            _ctx = new OrganizedCrime.Runtime.Chapter3.Chapter3FeatureContext();
            _ctx.Context = context ?? throw new ArgumentNullException(nameof(context));
            _ctx.StoryGate = storyGate ?? throw new ArgumentNullException(nameof(storyGate));
            _ctx.Clock = clock ?? throw new ArgumentNullException(nameof(clock));
            _ctx.Ownership = ownership;
            // A null log becomes a no-op delegate, so every _ctx.Log call works without a null
            // check.
            _ctx.Log = log ?? (_ => { });
            // Once seams for the duplicate-free delivery-hold logs; cleared with every state reset.
            _ctx.LoggedDeliveryHolds = new OnceLog(_ctx.Log);
            // Both public constructors fill in either Repository or RepositoryFactory after this
            // line runs.
            _ctx.Repository = null;
            // Both clock subscriptions are removed in Dispose. The handlers return early unless
            // the phase is Active, so ticks before a completed load do nothing.
            _ctx.Clock.DayPassed += OnDayPassed;
            _ctx.Clock.WeekPassed += OnWeekPassed;
            // The pump reads ArthurClock through a lambda, so a later ArthurClock assignment takes
            // effect without rebuilding the pump.
            _ctx.ArthurPump = new Chapter3ArthurVisitPump(() => _ctx.ArthurClock());
            // Built before the features. Its hooks are method groups run later, so they may use
            // features assigned below.
            _saveLifecycle = CreateSaveLifecycle();

            // Bind the feature owners to the shared context. Delivery reports dead-drop closes back to this service.
            _delivery = new OrganizedCrime.Runtime.Chapter3.Chapter3DeliveryFeature(_ctx, OnDeadDropClosed);
                // Storage, cash and shutdown attach by construction.
            _ctx.Storage = new OrganizedCrime.Runtime.Chapter3.Chapter3StorageFeature(_ctx, _delivery);
            // Cash receives the delivery owner, like storage on the line before.
            _ctx.Cash = new OrganizedCrime.Runtime.Chapter3.Chapter3CashFeature(_ctx, _delivery);
            // Shutdown receives the delivery owner, like storage and cash.
            _ctx.Shutdown = new OrganizedCrime.Runtime.Chapter3.Chapter3ShutdownFeature(_ctx, _delivery);
            _demand = new OrganizedCrime.Runtime.Chapter3.Chapter3DemandFeature(_ctx);
        // The sweep takes only the context. Its input and presentation come later through
        // WireSweeps.
        _sweep = new OrganizedCrime.Runtime.Chapter3.Chapter3SweepFeature(_ctx);
            _payments = new OrganizedCrime.Runtime.Chapter3.Chapter3PaymentsFeature(_ctx);
            _warehouse = new OrganizedCrime.Runtime.Chapter3.Chapter3WarehouseFeature(_ctx);
            _arthur = new OrganizedCrime.Runtime.Chapter3.Chapter3ArthurFeature(_ctx);
            // Offers are built last among the features and also take the delivery owner.
            _offers = new OrganizedCrime.Runtime.Chapter3.Chapter3OffersFeature(_ctx, _delivery);

            // The QA facade is bound to the one service lock and the shared disposed flag.
        _qaFacade = new OrganizedCrime.Runtime.Chapter3.Chapter3QaFacade(
            _gate,
            () => _ctx.Disposed,
            _ctx,
            _offers,
            _delivery,
            _demand,
            _payments,
            _arthur);
    }

        /// <summary>
        /// Locked read of the current runtime phase.
        /// </summary>
        public Chapter3RuntimePhase Phase
        {
            get
            {
                lock (_gate) return _ctx.Phase;
            }
        }

        /// <summary>
        /// Returns the State reference held at the moment of the read. Ticks in this class replace
        /// _ctx.State with new `with` copies rather than assigning into this one.
        /// </summary>
        public Chapter3State State
        {
            get
            {
                lock (_gate) return _ctx.State;
            }
        }

        /// <summary>
        /// Locked pass-through to the context's wallet. Null is accepted.
        /// </summary>
        public IChapter3Wallet Wallet
        {
            get
            {
                lock (_gate) return _ctx.Wallet;
            }
            set
            {
                lock (_gate) _ctx.Wallet = value;
            }
        }

        /// <summary>
        /// Locked pass-through. The setter also rebuilds the storage-room reader.
        /// </summary>
        public OrganizedCrime.Runtime.Release1.World.IChapter3DeliveryWorld DeadDropWorld
        {
            get
            {
                lock (_gate) return _ctx.DeadDropWorld;
            }
            set
            {
                lock (_gate)
                {
                    // Assigning this also rewrites StorageRoomReader, which overrides an earlier
                    // WireStorageRoom. A world without the hold-room interface leaves the reader
                    // null. Otherwise the reader returns the snapshot only when TryReadHoldRoom's
                    // result equals its type's default, and null on any other result.
                    _ctx.DeadDropWorld = value;
                    // A delivery world that can also read the hold room doubles as the storage-room reader.
                    _ctx.StorageRoomReader = value is OrganizedCrime.Runtime.Release1.World.IHoldRoomWorld roomWorld
                        ? new Func<Release1HoldRoomSnapshot>(
                            () => roomWorld.TryReadHoldRoom(out var snapshot) != default ? null : snapshot)
                        : null;
                }
            }
        }

        /// <summary>
        /// Null is accepted. GetPresentationPlan then treats the warehouse as not owned.
        /// </summary>
        public IChapter3WarehouseAcquisition WarehouseAcquisition
        {
            get
            {
                lock (_gate) return _ctx.WarehouseAcquisition;
            }
            set
            {
                lock (_gate) _ctx.WarehouseAcquisition = value;
            }
        }

        /// <summary>
        /// Locked pass-through to the context. Null is accepted.
        /// </summary>
        public IChapter3WarehouseCapacity WarehouseCapacity
        {
            get
            {
                lock (_gate) return _ctx.WarehouseCapacity;
            }
            set
            {
                lock (_gate) _ctx.WarehouseCapacity = value;
            }
        }

        /// <summary>
        /// Locked pass-through to the context. Null is accepted.
        /// </summary>
        public IFishWarehouseStaffReturnBannerSender StaffReturnBannerSender
        {
            get
            {
                lock (_gate) return _ctx.StaffReturnBannerSender;
            }
            set
            {
                lock (_gate) _ctx.StaffReturnBannerSender = value;
            }
        }

        /// <summary>
        /// Read only through ReadProtectionSnapshotLocked, which turns a null delegate or a
        /// throwing read into a null snapshot.
        /// </summary>
        public Func<Release1ChiefProtectionSnapshot> ProtectionSnapshot
        {
            get
            {
                lock (_gate) return _ctx.ProtectionSnapshot;
            }
            set
            {
                lock (_gate) _ctx.ProtectionSnapshot = value;
            }
        }

        /// <summary>
        /// Locked pass-through to the context. Null is accepted.
        /// </summary>
        public IRelease1ChiefForcedWantedQa ChiefForcedWantedQa
        {
            get
            {
                lock (_gate) return _ctx.ChiefForcedWantedQa;
            }
            set
            {
                lock (_gate) _ctx.ChiefForcedWantedQa = value;
            }
        }

        /// <summary>
        /// Locked pass-through to the context. Null is accepted.
        /// </summary>
        public IRelease1ChiefProtectionQa ChiefProtectionQa
        {
            get
            {
                lock (_gate) return _ctx.ChiefProtectionQa;
            }
            set
            {
                lock (_gate) _ctx.ChiefProtectionQa = value;
            }
        }

        /// <summary>
        /// The patrol QA methods read _ctx.OfficerRoster directly and without _gate. Only this
        /// property's accessors lock.
        /// </summary>
        public OcOfficerRosterService OfficerRoster
        {
            get
            {
                lock (_gate) return _ctx.OfficerRoster;
            }
            set
            {
                lock (_gate) _ctx.OfficerRoster = value;
            }
        }

        /// <summary>The checkpoint service, held by the QA facade.</summary>
        public Chapter3CheckpointService Checkpoints
        {
            // The facade owns the checkpoint service, so unlike the properties around it this
            // pass-through takes no lock.
            get => _qaFacade.Checkpoints;
            set => _qaFacade.Checkpoints = value;
        }

        /// <summary>
        /// Locked pass-through to the context. Null is accepted.
        /// </summary>
        public IChapter3ProductionDemandWorld DemandWorld
        {
            get
            {
                lock (_gate) return _ctx.DemandWorld;
            }
            set
            {
                lock (_gate) _ctx.DemandWorld = value;
            }
        }

        /// <summary>
        /// Locked pass-through. PollArthurVisit reads it each poll and does nothing while it is
        /// null or lacks authority.
        /// </summary>
        public IChapter3ArthurWorld ArthurWorld
        {
            get
            {
                lock (_gate) return _ctx.ArthurWorld;
            }
            set
            {
                lock (_gate) _ctx.ArthurWorld = value;
            }
        }

        /// <summary>
        /// The only setter here that rejects null, because the pump's lambda calls this delegate
        /// directly.
        /// </summary>
        public Func<float> ArthurClock
        {
            get
            {
                lock (_gate) return _ctx.ArthurClock;
            }
            set
            {
                lock (_gate) _ctx.ArthurClock = value ?? throw new ArgumentNullException(nameof(value));
            }
        }

        /// <summary>
        /// Copied into the pump at every PollArthurVisit, so a new value applies from the next
        /// poll.
        /// </summary>
        public IChapter3HqPresence HqPresence
        {
            get
            {
                lock (_gate) return _ctx.HqPresence;
            }
            set
            {
                lock (_gate) _ctx.HqPresence = value;
            }
        }

        /// <summary>
        /// Locked pass-through to the context. Null is accepted.
        /// </summary>
        public IChapter3ArthurVisitConditions VisitConditions
        {
            get
            {
                lock (_gate) return _ctx.VisitConditions;
            }
            set
            {
                lock (_gate) _ctx.VisitConditions = value;
            }
        }

        /// <summary>
        /// Locked pass-through to the context. Null is accepted.
        /// </summary>
        public IChapter3ArthurPhone ArthurPhone
        {
            get
            {
                lock (_gate) return _ctx.ArthurPhone;
            }
            set
            {
                lock (_gate) _ctx.ArthurPhone = value;
            }
        }

        /// <summary>
        /// Setting the world also replaces the invincibility probe built around it.
        /// </summary>
        public IChapter3BeatProbeWorld BeatProbeWorld
        {
            get
            {
                lock (_gate) return _ctx.BeatProbeWorld;
            }
            set
            {
                lock (_gate)
                {
                    _ctx.BeatProbeWorld = value;
                    // A new probe wraps each new world, and null clears the probe together with
                    // the world.
                    _ctx.BeatInvincible = value == null ? null : new Chapter3BeatInvincibleProbe(value);
                }
            }
        }

        /// <summary>
        /// Locked pass-through to the context. Null is accepted.
        /// </summary>
        public IChapter3BeatingWorld BeatingWorld
        {
            get
            {
                lock (_gate) return _ctx.BeatingWorld;
            }
            set
            {
                lock (_gate) _ctx.BeatingWorld = value;
            }
        }

        /// <summary>
        /// Locked pass-through to the context. Null is accepted.
        /// </summary>
        public IChapter3BeatingHq BeatingHq
        {
            get
            {
                lock (_gate) return _ctx.BeatingHq;
            }
            set
            {
                lock (_gate) _ctx.BeatingHq = value;
            }
        }

        /// <summary>
        /// The lifecycle decides the outcome, including repeats and disposal, and
        /// BuildLifecycleResult turns that outcome into the returned result.
        /// </summary>
        public Chapter3RuntimeLifecycleResult OnPreLoad()
        { lock (_gate) return _saveLifecycle.OnPreLoad(); }

        /// <summary>
        /// Runs the lifecycle's load step under _gate and returns its result.
        /// </summary>
        public Chapter3RuntimeLifecycleResult OnLoadComplete()
        { lock (_gate) return _saveLifecycle.OnLoadComplete(); }

        /// <summary>
        /// Raid suspension and preview reset happen here, before the lifecycle captures the save
        /// snapshot, and still under the same lock.
        /// </summary>
        public Chapter3RuntimeLifecycleResult OnSaveStart()
        { lock (_gate)
        {
            // Suspend BEFORE the snapshot; nothing suspends from inside the envelope builder.
            _raid?.Suspend();
            _raidPreview?.Reset();
            // The snapshot hook stores the current State reference as SaveSnapshot, so
            // OnSaveComplete writes the state captured here.
            return _saveLifecycle.OnSaveStart(); } }

        /// <summary>Raid Day: completes the save under the service lock, then resumes the raid while Chapter 3 is active.</summary>
        public Chapter3RuntimeLifecycleResult OnSaveComplete()
        { lock (_gate) { var r = _saveLifecycle.OnSaveComplete(); if (_ctx.Phase == Chapter3RuntimePhase.Active) _raid?.Resume(); return r; } }

        /// <summary>
        /// Maps the generic lifecycle onto this service. Its phases are the Chapter 3 enum values,
        /// phase reads and writes go to _ctx.Phase, and each step hook points at a method below.
        /// SaveUpdate writes SaveSnapshot rather than live State, so the persisted state is the one
        /// captured at save start even if State is replaced before completion.
        /// </summary>
        private SaveLifecycle<
            Chapter3RuntimePhase,
            Chapter3RuntimeLifecycleResult,
            Chapter3SaveEnvelope> CreateSaveLifecycle()
            => new SaveLifecycle<
                Chapter3RuntimePhase,
                Chapter3RuntimeLifecycleResult,
                Chapter3SaveEnvelope>(new SaveLifecycleHooks<
                    Chapter3RuntimePhase,
                    Chapter3RuntimeLifecycleResult,
                    Chapter3SaveEnvelope>
                {
                    AwaitingLoadPhase = Chapter3RuntimePhase.AwaitingLoad,
                    ActivePhase = Chapter3RuntimePhase.Active,
                    SavingPhase = Chapter3RuntimePhase.Saving,
                    QuarantinedPhase = Chapter3RuntimePhase.Quarantined,
                    GetPhase = () => _ctx.Phase,
                    SetPhase = phase => _ctx.Phase = phase,
                    IsDisposed = () => _ctx.Disposed,
                    BuildResult = BuildLifecycleResult,
                    MapContextStatus = MapContextStatusForLifecycle,
                    BeforeLoadGuard = ArmArthurForLifecycle,
                    ReadContext = ReadContextForLifecycle,
                    CreateRepository = CreateRepositoryForLifecycle,
                    GetBoundSaveFolder = GetBoundSaveFolderForLifecycle,
                    SameSaveFolder = SameSaveFolder,
                    Load = LoadForLifecycle,
                    Activate = ActivateForLifecycle,
                    AfterLoad = AfterLoadForLifecycle,
                    BeforeClear = AbortBeatingForLifecycle,
                    ClearForLoad = ClearForLifecycle,
                    PreserveQuarantined = PreserveQuarantinedSidecar,
                    CaptureSaveSnapshot = () => _ctx.SaveSnapshot = _ctx.State,
                    ClearSaveSnapshot = () => _ctx.SaveSnapshot = null,
                    SaveUpdate = SaveUpdateForLifecycle
                });

        /// <summary>
        /// Maps each outcome to a reject reason and a message. Repeat and no-op outcomes carry
        /// None. Faulted and failed outcomes pass the lifecycle's own message through; for example
        /// LoadFailed with message "bad json" yields reason SidecarLoadFailed with text "bad json".
        /// An unlisted outcome throws.
        /// </summary>
        private Chapter3RuntimeLifecycleResult BuildLifecycleResult(
            SaveLifecycleOutcome outcome,
            string message)
            => outcome switch
            {
                SaveLifecycleOutcome.Disposed => Lifecycle(
                    Chapter3RuntimeRejectReason.Disposed,
                    "Service was disposed."),
                SaveLifecycleOutcome.PreLoadRepeat => Lifecycle(
                    Chapter3RuntimeRejectReason.None,
                    "PreLoad was already handled."),
                SaveLifecycleOutcome.LoadRepeat => Lifecycle(
                    Chapter3RuntimeRejectReason.None,
                    "LoadComplete was already handled."),
                SaveLifecycleOutcome.SaveStartRepeat => Lifecycle(
                    Chapter3RuntimeRejectReason.None,
                    "SaveStart was already handled."),
                SaveLifecycleOutcome.SaveCompleteNoop => Lifecycle(
                    Chapter3RuntimeRejectReason.None,
                    "SaveComplete was a lifecycle no-op."),
                SaveLifecycleOutcome.ContextPending => Lifecycle(
                    Chapter3RuntimeRejectReason.ContextPending,
                    "Host context is pending."),
                SaveLifecycleOutcome.NotAuthoritative => Lifecycle(
                    Chapter3RuntimeRejectReason.NotAuthoritative,
                    "Host authority is still settling during load."),
                SaveLifecycleOutcome.RepositoryUnbound => Lifecycle(
                    Chapter3RuntimeRejectReason.RepositoryUnbound,
                    "Repository was not bound to a validated save folder."),
                SaveLifecycleOutcome.PathMismatch => Lifecycle(
                    Chapter3RuntimeRejectReason.RepositoryPathMismatch,
                    "Repository save folder did not match host context."),
                SaveLifecycleOutcome.IdentityMismatch => Lifecycle(
                    Chapter3RuntimeRejectReason.IdentityMismatch,
                    "Chapter 3 sidecar identity did not match host context."),
                SaveLifecycleOutcome.SaveInactive => Lifecycle(
                    Chapter3RuntimeRejectReason.Inactive,
                    "Only an active Chapter 3 can save."),
                SaveLifecycleOutcome.PreLoadOk => Lifecycle(
                    Chapter3RuntimeRejectReason.None,
                    "Chapter 3 state was cleared for load."),
                SaveLifecycleOutcome.LoadOk => Lifecycle(
                    Chapter3RuntimeRejectReason.None,
                    "Chapter 3 runtime is active."),
                SaveLifecycleOutcome.SaveStartOk => Lifecycle(
                    Chapter3RuntimeRejectReason.None,
                    "Chapter 3 save snapshot captured."),
                SaveLifecycleOutcome.SaveCompleteOk => Lifecycle(
                    Chapter3RuntimeRejectReason.None,
                    "Chapter 3 save snapshot persisted."),
                SaveLifecycleOutcome.ContextFaulted => Lifecycle(
                    Chapter3RuntimeRejectReason.ContextFaulted,
                    message),
                SaveLifecycleOutcome.FactoryFaulted => Lifecycle(
                    Chapter3RuntimeRejectReason.RepositoryFaulted,
                    message),
                SaveLifecycleOutcome.LoadFaulted => Lifecycle(
                    Chapter3RuntimeRejectReason.RepositoryFaulted,
                    message),
                SaveLifecycleOutcome.LoadFailed => Lifecycle(
                    Chapter3RuntimeRejectReason.SidecarLoadFailed,
                    message),
                SaveLifecycleOutcome.SaveFaulted => Lifecycle(
                    Chapter3RuntimeRejectReason.RepositoryFaulted,
                    message),
                SaveLifecycleOutcome.SaveFailed => Lifecycle(
                    Chapter3RuntimeRejectReason.SidecarSaveFailed,
                    message),
                _ => throw new ArgumentOutOfRangeException(
                    nameof(outcome),
                    outcome,
                    "Unknown save lifecycle outcome.")
            };

        /// <summary>
        /// Every unusable context status gets the same message. Only the reason varies, as chosen
        /// by Map.
        /// </summary>
        private Chapter3RuntimeLifecycleResult MapContextStatusForLifecycle(
            Release1StoryHostContextReadStatus status)
            => Lifecycle(
                Map(status),
                "Host context was not safe for Chapter 3 activation.");

        /// <summary>
        /// Runs as the lifecycle's before-load guard. It also resets the raid preview and starts
        /// the Arthur pump's after-load handling.
        /// </summary>
        private void ArmArthurForLifecycle()
        {
            // A load must not inherit a dead session's raid state.
            _raid?.Suspend();
            _raidPreview?.Reset();
            // Called after the raid is suspended and the preview reset, so a new load starts
            // without the previous session's raid activity.
            _ctx.ArthurPump.BeginAfterLoad();
        }

        /// <summary>
        /// Pairs the context's read status with the snapshot that TryRead produced, for the
        /// lifecycle to check.
        /// </summary>
        private SaveLifecycleContextRead ReadContextForLifecycle()
            => new SaveLifecycleContextRead(
                _ctx.Context.TryRead(out var contextSnapshot),
                contextSnapshot);

        /// <summary>
        /// Only the factory path creates a repository. When the repository was passed in directly,
        /// this leaves it unchanged.
        /// </summary>
        private void CreateRepositoryForLifecycle(string activeSaveFolder)
        {
            // A factory that returns null throws InvalidOperationException, so Repository is never
            // left null by this step.
            if (_ctx.RepositoryFactory != null)
                _ctx.Repository = _ctx.RepositoryFactory(activeSaveFolder)
                    ?? throw new InvalidOperationException("Repository factory returned null.");
        }

        /// <summary>
        /// A repository without the bound-folder interface reports (false, null) and no folder to
        /// compare.
        /// </summary>
        private SaveLifecycleBoundFolder GetBoundSaveFolderForLifecycle()
            => _ctx.Repository is IChapter3SaveFolderBoundRepository bound
                ? new SaveLifecycleBoundFolder(true, bound.BoundSaveFolder)
                : new SaveLifecycleBoundFolder(false, null);

        /// <summary>
        /// A failed load keeps the raw bytes and reports the failure message. A successful one
        /// reports whether a state exists, its player id and the envelope, which may lack state on
        /// a fresh save.
        /// </summary>
        private SaveLifecycleLoadAttempt<Chapter3SaveEnvelope> LoadForLifecycle()
        {
            var loadResult = _ctx.Repository.Load();

            if (!loadResult.Succeeded)
            {
                // Kept so PreserveQuarantinedSidecar can write the bytes back unchanged.
                // ClearForLifecycle resets this to null.
                _ctx.QuarantinedRawContents = loadResult.RawContents;

                return SaveLifecycleLoadAttempt<Chapter3SaveEnvelope>.Failed(
                    loadResult.Message);
            }

            // The first argument is true only when both the envelope and its State are non-null.
            return SaveLifecycleLoadAttempt<Chapter3SaveEnvelope>.Loaded(
                loadResult.Envelope?.State is not null,
                loadResult.Envelope?.State?.PlayerId,
                loadResult.Envelope);
        }

        /// <summary>
        /// A null envelope or null State makes a fresh initial state for the host snapshot's player
        /// id.
        /// </summary>
        private void ActivateForLifecycle(
            Chapter3SaveEnvelope? envelope,
            Release1StoryHostContextSnapshot snapshot)
            => _ctx.State = envelope?.State
                ?? Chapter3State.CreateInitial(snapshot.PlayerId);

        /// <summary>
        /// Runs after activation. It resets raid transients, settles emergency expiry for the last
        /// processed day, refreshes drop subscriptions and records whether a warehouse build is
        /// pending.
        /// </summary>
        private Chapter3RuntimeLifecycleResult AfterLoadForLifecycle()
        {
            // The dead session's raid transient state always resets on load.
            _raid?.ResetTransient();
            // Uses the stored LastProcessedElapsedDay rather than the clock. A null chapter day
            // skips the expiry check.
            var chapterDay = _ctx.State.ChapterDayAt(_ctx.State.LastProcessedElapsedDay);

            if (chapterDay is not null)
                _delivery.CheckEmergencyExpiryLocked(chapterDay.Value);

            _delivery.RefreshDropSubscriptionsLocked();
            // True when a warehouse build was already pending as the load finished.
            _ctx.LoadBuildArmed = _warehouse.HasPendingWarehouseBuildLocked();

            // This hook produces no lifecycle result of its own.
            return null;
        }

        /// <summary>
        /// Wired as the lifecycle's before-clear hook, so it runs ahead of ClearForLifecycle.
        /// </summary>
        private void AbortBeatingForLifecycle()
        {
            // Abort a windup/beating before the clear, which voids PendingRemoval.
            _arthur.AbortBeatingForUnloadLocked("the scene is unloading.");
        }

        /// <summary>
        /// Returns the service to an AwaitingLoad phase with no State. A raid world with the load
        /// interface hears about the pre-load before anything is cleared. Snapshot, quarantine
        /// bytes, slot locks, subscriptions, demand and QA leftovers are then all reset.
        /// </summary>
        private void ClearForLifecycle()
        {
            if (_raidWorld is OrganizedCrime.Runtime.Chapter3.IChapter3RaidLoadWorld load)
                load.OnPreLoad();

            _raidPreview?.Reset();
            _sweep.ResetTransient();
            _ctx.State = null;
            _ctx.SaveSnapshot = null;
            _ctx.QuarantinedRawContents = null;
            _ctx.LastOvernightLineElapsedDay = null;
            // The phase is set directly here as part of the clear, alongside the state reset.
            _ctx.Phase = Chapter3RuntimePhase.AwaitingLoad;
            _ctx.LoadBuildArmed = false;
            _ctx.UnsettledBuildNotified = false;
            _delivery.DisposeDropSubscriptionsLocked();
            _delivery.ReleaseSlotLockLocked();
            _demand.ReleaseDemandSlotLockLocked();
            // Clearing the once-log lets delivery-hold messages log again in the next session.
            _ctx.LoggedDeliveryHolds.ClearAll();
            _ctx.PendingRemoval = null;
            _ctx.DemandStationBaseline = null;
            _ctx.DemandLockerNameReceiptLogged = false;
            _demand.ResetReceiptDelayLocked();
            _ctx.DemandHoldKey = null;
            _ctx.ForceNextEmergencyOffer = false;
            _ctx.Storage.ClearQaForLoad();
            _ctx.Cash.ClearQaForLoad();
            _ctx.Shutdown.ClearQaForLoad();
            _ctx.VisitProgress = null;
            // Negative infinity is below any real time, so the first visit tick after a load has
            // no earlier tick to compare against.
            _ctx.LastVisitTickAt = float.NegativeInfinity;
            _ctx.LastVisitStartFailure = null;
        }

        /// <summary>
        /// Writes the captured SaveSnapshot, not live State. A failed update returns its message,
        /// while an exception from Update reaches the lifecycle unhandled here.
        /// </summary>
        private SaveLifecycleSaveAttempt SaveUpdateForLifecycle()
        {
            var update = _ctx.Repository.Update(_ctx.SaveSnapshot);

            if (!update.Succeeded)
            {
                return SaveLifecycleSaveAttempt.Failed(update.Message);
            }

            return SaveLifecycleSaveAttempt.Ok();
        }

        /// <summary>
        /// Clock DayPassed handler. It does nothing unless the service is active with State, and it
        /// runs fully under _gate.
        /// </summary>
        public void OnDayPassed()
        {
            lock (_gate)
            {
                if (_ctx.Disposed
                    || _ctx.Phase != Chapter3RuntimePhase.Active
                    || _ctx.State == null)
                {
                    return;
                }

                // An unreadable clock skips the whole tick, ProcessTickLocked included, after a
                // warning.
                if (!_ctx.Clock.TryReadElapsedDays(out var elapsedDays))
                {
                    OrganizedCrimeLog.Warning(
                        "Chapter 3 day tick skipped: the host clock was unreadable.");

                    return;
                }

                // Expiry and dispatch consult the clock, not the last-processed marker.
                var chapterDay = _ctx.State.ChapterDayAt(elapsedDays);

                // A null chapter day skips only the per-day checks. ProcessTickLocked still runs,
                // and may start the chapter on this elapsed day.
                if (chapterDay is not null)
                {
                    // Delivery and recovery are checked before the storage, cash and shutdown
                    // polls, and emergency expiry comes last.
                    _delivery.CheckDeadDropDeliveryLocked(chapterDay.Value);
                    _delivery.CheckRecoveryLocked(chapterDay.Value);

                    // Storage first, so an item landing on the expiry day pays before the job is flattened.
                    _ctx.Storage.Poll(chapterDay.Value);
                    _ctx.Cash.Poll(chapterDay.Value);
                    // Shutdown is polled after cash and before the emergency expiry check.
                    _ctx.Shutdown.Poll(chapterDay.Value);

                    _delivery.CheckEmergencyExpiryLocked(chapterDay.Value);
                }

                // ReadGate turns a throwing story gate into false, so a faulty gate cannot abort
                // the tick.
                ProcessTickLocked(elapsedDays, ReadGate());
                // Runs after the tick, so drop subscriptions follow the state the tick just
                // committed.
                _delivery.RefreshDropSubscriptionsLocked();
            }
        }

        /// <summary>
        /// Clock WeekPassed handler, with the same activity guard as the day tick.
        /// </summary>
        public void OnWeekPassed()
        {
            lock (_gate)
            {
                if (_ctx.Disposed || _ctx.Phase != Chapter3RuntimePhase.Active || _ctx.State is null)
                    return;
                if (!_ctx.Clock.TryReadElapsedDays(out var elapsedDays))
                {
                    OrganizedCrimeLog.Warning("Chapter 3 week tick skipped: the host clock was unreadable.");
                    return;
                }
                // A week before the chapter has a chapter day does nothing.
                if (_ctx.State.ChapterDayAt(elapsedDays) is not { } chapterDay)
                    return;
                // The week index comes from elapsed days through WeekIndexAt. The chapter day is
                // passed in alongside it.
                _payments.ProcessWeekPassLocked(OrganizedCrime.Runtime.Chapter3.Chapter3FeatureContext.WeekIndexAt(elapsedDays), chapterDay);
            }
        }

        /// <summary>Dead Drop QA: settle the expiry tick from a QA god-command.</summary>
        public void PollEmergencyExpiry()
        {
            lock (_gate)
            {
                // Same activity guard as the clock ticks, but the day below comes from the last
                // processed elapsed day, not a fresh clock read.
                if (_ctx.Disposed || _ctx.Phase != Chapter3RuntimePhase.Active || _ctx.State == null)
                    return;
                if (_ctx.State.ChapterDayAt(_ctx.State.LastProcessedElapsedDay) is not { } chapterDay)
                    return;
                // Expiry runs before the storage, cash and shutdown polls here, which is the
                // reverse of OnDayPassed's order.
                _delivery.CheckEmergencyExpiryLocked(chapterDay);
                // Storage shares the attention, and a flattened contract's QA haul dies with it.
                _ctx.Storage.Poll(chapterDay);
                _ctx.Cash.Poll(chapterDay);
                _ctx.Shutdown.Poll(chapterDay);
            }
        }

        /// <summary>One lock-held pass over the production-world reads: warehouse capacity, sweeps, officers,
        /// raids and demand.</summary>
        public void PollProductionDemand()
        {
            // Capacity reconciliation runs whenever the chapter is active. Sweeps, officers, raids
            // and demand need a chapter day for the last processed elapsed day.
            lock (_gate)
            {
                if (_ctx.Disposed || _ctx.Phase != Chapter3RuntimePhase.Active || _ctx.State == null)
                    return;
                _warehouse.ReconcileWarehouseCapacityLocked();
                if (_ctx.State.ChapterDayAt(_ctx.State.LastProcessedElapsedDay) is null)
                    return;
                // Sweep, officer roster, raid preview, raid and demand each poll once, in that
                // order.
                _sweep.PollLocked();
                _ctx.OfficerRoster?.PollDependencies();
                _raidPreview?.Poll();
                _raid?.PollLocked();
                _demand.PollDemandLocked();
            }
        }

        /// <summary>The runtime clock calls this from its own frame loop, so an Arthur spawn or walk can complete on it.</summary>
        public void PollArthurVisit()
        {
            // Checks only disposal, not phase, so the pump and the beating tick can run whenever
            // the Arthur world has authority.
            lock (_gate)
            {
                if (_ctx.Disposed)
                    return;

                var arthurWorld = _ctx.ArthurWorld;

                // No HQ authority, no progress.
                if (arthurWorld == null || !arthurWorld.HasAuthority)
                    return;

                // Copied on every poll, so an HqPresence change applies from the next pump.
                _ctx.ArthurPump.HqPresence = _ctx.HqPresence;

                // A null step means the pump had nothing to report. Lines for an Attacked outcome
                // are logged as is, and others get a prefix; for example ReadFailed with line "no
                // path" logs "Chapter 3 Arthur visit ReadFailed: no path".
                if (_ctx.ArthurPump.Pump(arthurWorld) is { } step)
                {
                    // Each line next to its outcome, in pump order.
                    foreach (var line in step.Lines)
                        _ctx.Log(step.Outcome == Chapter3ArthurVisitOutcome.Attacked
                            ? line
                            : $"Chapter 3 Arthur visit {step.Outcome}: {line}");
                    // The parked diagnostic fires only when a read failure leaves the pump parked.
                    if (step.Outcome == Chapter3ArthurVisitOutcome.ReadFailed && _ctx.ArthurPump.State == Chapter3ArthurVisitState.Parked)
                        OrganizedCrimeLog.Diagnostic("Chapter 3 Arthur is parked.", _ctx.Log);

                    // An attack starts the beating after the step's lines are logged.
                    if (step.Outcome == Chapter3ArthurVisitOutcome.Attacked)
                        _arthur.StartAttackBeatingLocked();
                }

                // Both ticks run on every poll that passes the authority check, even when the pump
                // returned no step.
                _arthur.TickBeatingLocked();
                _arthur.TickArthurVisitLocked();
            }
        }

        /// <summary>Internal QA helper: run one runtime tick using the live host's present state.</summary>
        public bool TryQaStartNow()
        {
            // Same guard and clock read as a day tick, but refusals go to the service log instead
            // of a warning.
            lock (_gate)
            {
                if (_ctx.Disposed
                    || _ctx.Phase != Chapter3RuntimePhase.Active
                    || _ctx.State == null)
                {
                    _ctx.Log("Chapter 3 QA start refused: Chapter 3 is not active.");

                    return false;
                }

                if (!_ctx.Clock.TryReadElapsedDays(out var elapsedDays))
                {
                    _ctx.Log("Chapter 3 QA start refused: the host clock was unreadable.");

                    return false;
                }

                // Passes true for the envelope instead of asking the story gate, and skips the
                // delivery and storage checks that OnDayPassed makes.
                ProcessTickLocked(elapsedDays, envelopeSatisfied: true);

                return true;
            }
        }

        /// <summary>
        /// The QA commands from here on forward to the facade unchanged, and it applies its own
        /// lock and disposal checks.
        /// </summary>
        public Chapter3QaResult QaAcceptOpenOffer() => _qaFacade.QaAcceptOpenOffer();

        public Chapter3QaResult QaFailActiveJob() => _qaFacade.QaFailActiveJob();

        public Chapter3QaResult QaPayMakeGood(int id) => _qaFacade.QaPayMakeGood(id);

        /// <summary>Inside Promise QA: record one warning through the facade.</summary>
        public Chapter3QaResult QaRecordWarning(int id) => _qaFacade.QaRecordWarning(id);


        /// <summary>Inside Promise QA: run the weekly ledger pass only.</summary>
        public Chapter3QaResult QaSimulateWeekPass() => _qaFacade.QaSimulateWeekPass();

        public Chapter3QaResult QaDeliverActiveJob() => _qaFacade.QaDeliverActiveJob();

        /// <summary>Internal-QA seam: forwards to the facade.</summary>
        public Chapter3QaResult QaOfferEmergency() => _qaFacade.QaOfferEmergency();

        public int? QaEmergencyMinutesLeft() => _qaFacade.QaEmergencyMinutesLeft();

        /// <summary>The Warehouse QA: offer the warehouse on demand through the facade.</summary>
        public Chapter3QaResult QaOfferWarehouse() => _qaFacade.QaOfferWarehouse();

        /// <summary>The Warehouse QA: true iff the warehouse is owned. A facade read; no mutation.</summary>
        public bool QaWarehouseOwned() => _qaFacade.QaWarehouseOwned();

        /// <summary>Capacity QA: status, unlock, set a tier and place it here.</summary>
        public IReadOnlyList<string> QaCapacityStatus() => _qaFacade.QaCapacityStatus();
        public Chapter3QaResult QaCapacityUnlock() => _qaFacade.QaCapacityUnlock();
        public Chapter3QaResult QaCapacitySet(int tier) => _qaFacade.QaCapacitySet(tier);
        public Chapter3QaResult QaCapacityHere() => _qaFacade.QaCapacityHere();

        /// <summary>Capacity QA: the warehouse spawn catalog read.</summary>
        public IReadOnlyList<string> QaWarehouseSpawns() => _qaFacade.QaWarehouseSpawns();

        /// <summary>Capacity QA: spawn one warehouse building here.</summary>
        public Chapter3QaResult QaWarehouseSpawnHere(bool exterior) => _qaFacade.QaWarehouseSpawnHere(exterior);

        /// <summary>Patrol Protection QA.</summary>
        public Chapter3QaResult QaProtectionOffer() => _qaFacade.QaProtectionOffer();

        public Chapter3QaResult QaProtectionLapse() => _qaFacade.QaProtectionLapse();

        public Release1ChiefProtectionSnapshot QaProtectionSnapshot() => _qaFacade.QaProtectionSnapshot();

        /// <summary>NPC Patrol Officers QA.</summary>
        public IReadOnlyList<string> QaOfficersStatus() => _qaFacade.QaOfficersStatus();

        public Chapter3QaResult QaOfficersSpawn(int count) => _qaFacade.QaOfficersSpawn(count);

        public Chapter3QaResult QaOfficersClear() => _qaFacade.QaOfficersClear();

        /// <summary>Internal-QA seam: the checkpoint QA commands (status/spot/test/clear/pick) through the facade.</summary>
        public IReadOnlyList<string> QaCheckpointStatus() => _qaFacade.QaCheckpointStatus();
        public Chapter3QaResult QaCheckpointSpotHere(string label) => _qaFacade.QaCheckpointSpotHere(label);
        public Chapter3QaResult QaCheckpointTest(string label) => _qaFacade.QaCheckpointTest(label);
        public Chapter3QaResult QaCheckpointClear()   => _qaFacade.QaCheckpointClear();
        public Chapter3QaResult QaCheckpointPick()    => _qaFacade.QaCheckpointPick();

        /// <summary>Internal-QA seam: age the lockdown by the given hours.</summary>
        public Chapter3QaResult QaLockdownAge(double hours) => _qaFacade.QaLockdownAge(hours);

        /// <summary>Chief Protection QA: the forced-wanted snapshot.</summary>
        public Release1ChiefForcedWantedSnapshot QaForcedWantedSnapshot() => _qaFacade.QaForcedWantedSnapshot();

        public Chapter3QaResult QaNoticeShow() => _qaFacade.QaNoticeShow();
        public Chapter3QaResult QaNoticeHide() => _qaFacade.QaNoticeHide();

        /// <summary>Inside Promise QA: confirm one held Pay Cut through the facade.</summary>
        public Chapter3QaResult QaPayCut(int weekIndex) => _qaFacade.QaPayCut(weekIndex);


        /// <summary>Demand QA: try the demand activation now. Refusing is an outcome, not an error.</summary>
        public Chapter3QaResult QaDemandNow() => _qaFacade.QaDemandNow();

        /// <summary>Demand QA: the eligible universe as status lines.</summary>
        public IReadOnlyList<string> QaDemandEligible() => _qaFacade.QaDemandEligible();

        /// <summary>Demand QA: the fresh bucket as status lines.</summary>
        public IReadOnlyList<string> QaDemandFresh() => _qaFacade.QaDemandFresh();

        /// <summary>Demand QA: add up to <paramref name="units"/> of fresh product.</summary>
        public Chapter3QaResult QaDemandFreshAdd(int units) => _qaFacade.QaDemandFreshAdd(units);

        /// <summary>Demand QA: add what one other eligible product needs.</summary>
        public Chapter3QaResult QaDemandEligibleAdd(string productId) => _qaFacade.QaDemandEligibleAdd(productId);

        /// <summary>Demand QA: the expire leg.</summary>
        public Chapter3QaResult QaDemandExpire() => _qaFacade.QaDemandExpire();

        /// <summary>The single Chapter 3 presentation match expression: papers, warning, tether, timer and HUD.</summary>
        public Chapter3PresentationPlan GetPresentationPlan(bool release1HasNellDecision)
        {
            // Returns the empty plan unless the chapter is active, so nothing is projected during
            // load, save or after disposal.
            lock (_gate)
            {
                // Only an active Chapter 3 may project.
                if (_ctx.Disposed || _ctx.Phase != Chapter3RuntimePhase.Active || _ctx.State == null)
                    return Chapter3PresentationPlan.Empty;
                // Logs at most once for each job id, and only for a job whose quest destination
                // cannot be mapped.
                ReportUnfrozenQuestOnceLocked(_ctx.State.JobBoard.ActiveJob);
                // A null acquisition counts as not owned. The returned plan is the planner's base
                // plan, overlaid first by storage and then by cash, so cash sees the storage
                // result.
                var warehouseOwned = _ctx.WarehouseAcquisition != null
                    && _ctx.WarehouseAcquisition.IsOwned();

                // Storage and cash overlay the base plan.
                return _ctx.Cash.Project(_ctx.Storage.Project(Chapter3PresentationPlanner.Build(
                    _ctx.State,
                    release1HasNellDecision,
                    warehouseOwned,
                    ReadProtectionSnapshotLocked(),
                    _demand.ReceiptReadyLocked())));
            }
        }

        /// <summary>Read the protection projection; a host read that throws yields "no snapshot" rather than a
        /// fabricated or last-good value.</summary>
        private Release1ChiefProtectionSnapshot ReadProtectionSnapshotLocked()
        {
            // A null delegate means no protection snapshot.
            var read = _ctx.ProtectionSnapshot;

            if (read == null)
                return null;

            // Any exception from the host read yields null, the same as an unset delegate.
            try
            {
                return read();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Job types other than recovery, dead drop and emergency supply always count as mapped.
        /// </summary>
        private void ReportUnfrozenQuestOnceLocked(Chapter3ActiveJob job)
        {
            if (job == null)
                return;
            // A recovery or drop job with no frozen destination renders no quest; report it once.
            var mapped = job.JobType switch
            {
                Chapter3JobType.PackageRecovery => Chapter3QuestCopy.HasMappablePosition(job.Recovery),
                // The drop anchor alone is the quest destination.
                Chapter3JobType.DeadDrop => Chapter3QuestCopy.HasMappablePosition(job.Delivery),
                Chapter3JobType.EmergencySupply => Chapter3QuestCopy.HasMappablePosition(job.Delivery),
                _ => true
            };

            if (mapped)
                return;

            // Only the last logged id is remembered. Job 7 logs once and stays silent on repeat,
            // job 8 then logs, and job 7 would log again after that.
            if (_ctx.UnfrozenQuestLoggedJobId is { } loggedId && loggedId == job.JobId)
                return;

            _ctx.UnfrozenQuestLoggedJobId = job.JobId;
            _ctx.Log(
                $"Chapter 3 job {job.JobId} has no frozen drop position; no quest projected.");
        }

        /// <summary>Accept exactly the currently visible open offer.</summary>
        public Chapter3OfferResult TryAcceptOffer()
        {
            // PresentationCommandReady supplies the revision that AcceptOfferLocked receives with
            // the offer, both read under the same lock.
            lock (_gate)
            {
                if (!_ctx.PresentationCommandReady(out var expectedRevision))
                    return new Chapter3OfferResult(false, null);

                // Only the current offer may ever become active; a stale or other offer is never accepted.
                if (_ctx.State.JobBoard.OpenOffer is not { } visibleOffer)
                    return new Chapter3OfferResult(false, null);

                // The visible offer and the expected revision go to the offers owner, which
                // returns the accept result.
                return _offers.AcceptOfferLocked(visibleOffer, expectedRevision);
            }
        }

        /// <summary>Dead-drop close callback; the delivery owner handles it under the service lock.</summary>
        private void OnDeadDropClosed(string deadDropGuid)
        {
            // Monitor locks are reentrant, so this callback works whether or not its caller
            // already holds _gate.
            lock (_gate)
            {
                _delivery.OnDeadDropClosedLocked(deadDropGuid);
            }
        }

        /// <summary>Visible new-job refusal.</summary>
        public Chapter3DeclineResult TryDeclineOffer()
        {
            // No activity check is made here. The offers owner decides the refusal.
            lock (_gate)
            {
                return _offers.TryDeclineOfferLocked();
            }
        }

        /// <summary>
        /// Under _gate; the payments owner decides both the refusal and the payment.
        /// </summary>
        public Chapter3MoneyResult TryPayMakeGood(int id)
        {
            // Locked forward to the payments owner.
            lock (_gate) return _payments.TryPayMakeGoodLocked(id);
        }

        /// <summary>Inside Promise: confirm one held Pay Cut.</summary>
        public Chapter3MoneyResult TryPayCut(int weekIndex)
        {
            // The week index selects the held cut.
            lock (_gate) return _payments.TryPayCutLocked(weekIndex);
        }

        /// <summary>Manual buy of more time.</summary>
        public Chapter3MoneyResult TryBuyTime()
        {
            // Locked forward to the payments owner.
            lock (_gate) return _payments.TryBuyTimeLocked();
        }

        /// <summary>The Warehouse: deliberately buy the warehouse.</summary>
        public Chapter3MoneyResult TryBuyWarehouse()
        {
            // Locked forward to the warehouse owner.
            lock (_gate) return _warehouse.TryBuyWarehouseLocked();
        }


        /// <summary>Warehouse Requisition: purchase additional warehouse capacity.</summary>
        public Chapter3MoneyResult TryBuyWarehouseCapacity()
        {
            // Locked forward to the warehouse owner.
            lock (_gate) return _warehouse.TryBuyWarehouseCapacityLocked();
        }

        public int ReadWarehouseTierCapacity()
        {
            // Locked read forwarded to the warehouse owner.
            lock (_gate) return _warehouse.ReadWarehouseTierCapacityLocked();
        }

        /// <summary>True while the warehouse still waits on a pending build. A safe read, no mutation.</summary>
        public bool HasPendingWarehouseBuild
        {
            get
            {
                // Read under _gate with no activity check here.
                lock (_gate) return _warehouse.ReadHasPendingWarehouseBuildLocked();
            }
        }

        /// <summary>Build any pending warehouse batch. A no-op once nothing waits.</summary>
        public bool TryBuildPendingWarehouse()
        {
            lock (_gate)
            {
                // Refuses with false unless the chapter is active, before the warehouse owner is
                // asked.
                if (_ctx.Disposed || _ctx.Phase != Chapter3RuntimePhase.Active || _ctx.State == null)
                    return false;

                return _warehouse.TryBuildPendingWarehouseLocked();
            }
        }

        /// <summary>
        /// No activity check here. The warehouse owner receives the sleep probe under _gate.
        /// </summary>
        public void PollPendingWarehouseBuild(Func<bool> sleepEventsRunning)
        {
            lock (_gate)
            {
                _warehouse.PollPendingWarehouseBuildLocked(sleepEventsRunning);
            }
        }

        public void NotifySleepStarted()
        {
            lock (_gate)
            {
                // Locked forward to the warehouse owner.
                _warehouse.NotifySleepStartedLocked();
            }
        }

        public OrganizedCrime.Model.Chapter3CheckpointTarget ReadCheckpointTarget()
        {
            lock (_gate)
            {
                // An inactive chapter reads as a target with both fields null.
                if (_ctx.Disposed || _ctx.Phase != Chapter3RuntimePhase.Active || _ctx.State == null)
                    return new OrganizedCrime.Model.Chapter3CheckpointTarget(null, null);
                return new OrganizedCrime.Model.Chapter3CheckpointTarget(
                    _ctx.State.CheckpointTargetCode, _ctx.State.CheckpointTargetDay);
            }
        }

        /// <summary>
        /// A successful write replaces the target code and pick day and raises Revision by one, for
        /// example 12 to 13. A null target or an inactive chapter returns false with no change.
        /// </summary>
        public bool TryWriteCheckpointTarget(OrganizedCrime.Model.Chapter3CheckpointTarget target)
        {
            lock (_gate)
            {
                if (_ctx.Disposed || _ctx.Phase != Chapter3RuntimePhase.Active || _ctx.State == null)
                    return false;
                if (target == null)
                    return false;
                _ctx.State = _ctx.State with
                {
                    CheckpointTargetCode = target.PropertyCode,
                    CheckpointTargetDay = target.PickDay,
                    Revision = _ctx.State.Revision + 1
                };
                return true;
            }
        }


        /// <summary>Record one presentation receipt for this player's Chapter 3 correlation ID. Duplicates are
        /// accepted without a second write; foreign or unparsable IDs are refused.</summary>
        public bool TryRecordPresentationReceipt(string correlationId)
        {
            lock (_gate)
            {
                if (_ctx.Disposed || _ctx.Phase != Chapter3RuntimePhase.Active || _ctx.State == null)
                    return false;
                // A correlation id that fails to parse, or that belongs to another player, returns
                // false with no write.
                if (!Chapter3PresentationReceipt.TryParse(correlationId, out var playerId, out _)
                    || playerId != _ctx.State.PlayerId)
                {
                    return false;
                }
                // A duplicate returns true without appending and without raising Revision.
                if (_ctx.State.PresentationReceipts.Any(receipt => receipt.CorrelationId == correlationId))
                    return true;

                // The receipt carries the revision the state is about to get. At revision 40 the
                // receipt is stamped 41 and State.Revision becomes 41.
                var receipt = new Chapter3PresentationReceipt(correlationId, _ctx.State.Revision + 1);
                _ctx.State = _ctx.State with
                {
                    PresentationReceipts = _ctx.State.PresentationReceipts.Append(receipt).ToArray(),
                    Revision = _ctx.State.Revision + 1
                };

                // The raid notice's receipt is stamped on the raid record.
                if (_ctx.State.Raid is { } raid && correlationId == raid.NoticeCorrelation(_ctx.State.PlayerId))
                    _ctx.State = _ctx.State with { Raid = raid with { NoticeReceipt = correlationId } };

                // Returns true whether or not the raid record was also stamped. The raid stamp
                // does not raise Revision again.
                return true;
            }
        }

        /// <summary>Host-side sleep hook: returns a one-line overnight notice the first time per night, or null.
        /// Nothing saves at this instant.</summary>
        public string GetOvernightLineForSleep()
        {
            lock (_gate)
            {
                if (_ctx.Disposed || _ctx.Phase != Chapter3RuntimePhase.Active || _ctx.State == null)
                    return null;
                // One line per elapsed day: after a line on elapsed day 15, further calls that day
                // return null and day 16 may return one again. An unreadable clock also returns
                // null.
                if (!_ctx.Clock.TryReadElapsedDays(out var elapsedDays) || elapsedDays == _ctx.LastOvernightLineElapsedDay)
                    return null;

                if (_ctx.State.ChapterDayAt(elapsedDays) is not { } chapterDay)
                    return null;
                var line = OrganizedCrime.Model.Chapter3OvernightLine.Select(_ctx.State, chapterDay);

                // When Select yields no line, nothing is recorded, so a later call on the same day
                // may still return one.
                if (line == null)
                    return null;

                // Recorded only when a line is actually returned. ClearForLifecycle resets it on
                // load.
                _ctx.LastOvernightLineElapsedDay = elapsedDays;

                return line;
            }
        }

        /// <summary>Arthur QA commands, forwarded to the facade.</summary>
        public Chapter3QaResult QaArthurCome() => _qaFacade.QaArthurCome();

        /// <summary>
        /// Forwards the text unchanged to the facade.
        /// </summary>
        public Chapter3QaResult QaArthurSay(string text) => _qaFacade.QaArthurSay(text);

        public Chapter3QaResult QaArthurLeave() => _qaFacade.QaArthurLeave();

        public IReadOnlyList<string> QaArthurStatus() => _qaFacade.QaArthurStatus();


        /// <summary>
        /// Forwards the HQ mode string unchanged to the facade.
        /// </summary>
        public Chapter3QaResult QaArthurHq(string mode) => _qaFacade.QaArthurHq(mode);

        public Chapter3QaResult QaArthurHqHere() => _qaFacade.QaArthurHqHere();

        /// <summary>Arthur Beating QA: snapshot, invincibility and animation commands, forwarded to the facade.</summary>
        public IReadOnlyList<string> QaBeatSnapshot() => _qaFacade.QaBeatSnapshot();

        /// <summary>
        /// Forwards the on/off flag unchanged to the facade.
        /// </summary>
        public IReadOnlyList<string> QaBeatInvincible(bool on) => _qaFacade.QaBeatInvincible(on);

        public IReadOnlyList<string> QaBeatAnim(string trigger) => _qaFacade.QaBeatAnim(trigger);

        /// <summary>
        /// The raid is suspended on every call, then a repeat call returns at once, before the
        /// cleanup and before the unsubscribes. State itself is left in place.
        /// </summary>
        public void Dispose()
        {
            lock (_gate)
            {
                // Unload/service disposal supersedes the old actor without a domain outcome: no payment, no item removal.
                _raid?.Suspend();

                if (_ctx.Disposed)
                {
                    return;
                }

                _raidPreview?.Reset();

                // The disposed flag and phase are set before the beating abort and the releases
                // below.
                _ctx.Disposed = true;
                _ctx.Phase = Chapter3RuntimePhase.Disposed;
                _arthur.AbortBeatingForUnloadLocked("the service is disposed.");
                _delivery.DisposeDropSubscriptionsLocked();
                _delivery.ReleaseSlotLockLocked();
                _demand.ReleaseDemandSlotLockLocked();
                _ctx.LoggedDeliveryHolds.ClearAll();
                _ctx.PendingRemoval = null;
                _ctx.DemandStationBaseline = null;
                _ctx.DemandHoldKey = null;
            }

            // Unsubscribing happens after the lock is released, and any exception from the clock
            // is swallowed.
            try
            {
                _ctx.Clock.DayPassed -= OnDayPassed;
            }
            catch
            {
                // Early disposal during composition remains inert.
            }

            try
            {
                _ctx.Clock.WeekPassed -= OnWeekPassed;
            }
            catch
            {
                // The week event may never have subscribed.
            }
        }

        /// <summary>
        /// Runs the day transition, then freezes fresh offers, commits State, applies cuts and
        /// ledgers, updates the warehouse and demand, cleans up failed jobs and logs, in that
        /// order. Callers must hold _gate and have State set.
        /// </summary>
        private void ProcessTickLocked(int elapsedDays, bool envelopeSatisfied)
        {
            var activeBefore = _ctx.State.JobBoard.ActiveJob;
            var oldBoard = _ctx.State.JobBoard;
            // Takes the current State, the elapsed day and the gate result, and returns the next
            // state with its effects.
            var transition = Chapter3State.ProcessDayTick(_ctx.State, elapsedDays, envelopeSatisfied);

            // The same State reference means nothing changed. Cuts, ledgers, the warehouse, demand
            // and logging are all skipped for this tick.
            if (transition.State == _ctx.State)
            {
                return;
            }

            // Each freeze compares the pre-tick board with the result of the previous freeze, so
            // emergency, storage, cash and shutdown offers are frozen one after another.
            var resultingBoard = _offers.FreezeFreshEmergencyOfferLocked(oldBoard, transition.State.JobBoard);
            resultingBoard = _offers.FreezeFreshStorageOfferLocked(oldBoard, resultingBoard);
            resultingBoard = _offers.FreezeFreshCashOfferLocked(oldBoard, resultingBoard);
            resultingBoard = _offers.FreezeFreshShutdownOfferLocked(oldBoard, resultingBoard);
            var effects = transition.Effects;

            // When a freeze replaced the board, the OfferCreated effect whose offer id matches the
            // frozen open offer is rewritten to carry the frozen offer, so the logs show it.
            if (!ReferenceEquals(resultingBoard, transition.State.JobBoard))
            {
                var freshOffer = resultingBoard.OpenOffer;

                effects = transition.Effects
                    .Select(effect => effect is Chapter3OfferCreatedEffect created
                            && freshOffer is not null
                            && created.Offer.OfferId == freshOffer.OfferId
                        ? created with { Offer = freshOffer }
                        : effect)
                    .ToArray();
            }

            // The frozen board is committed before cuts run, so ApplyCutsTickLocked builds on this
            // state.
            _ctx.State = transition.State with { JobBoard = resultingBoard };

            // Due cuts and missed-cut make-good openings; consequences follow transition order.
            var (cutEffects, ledgerEffects) = ApplyCutsTickLocked(transition.ChapterDay);

            // Delivery ledger effects are appended after the make-good effects for missed cuts.
            ledgerEffects.AddRange(_delivery.ApplyLedgerTickLocked(effects, transition.ChapterDay));

            _warehouse.UpdateWarehouseOfferLocked(transition.ChapterDay);

            // Demand runs after the warehouse offer update for the same chapter day.
            _demand.ApplyDemandTickLocked(transition.ChapterDay);

            // Cleanup after failed recovery or storage jobs only.
            if (activeBefore?.Recovery != null
                && activeBefore.JobType == Chapter3JobType.PackageRecovery
                && effects.OfType<Chapter3JobCompletedEffect>().Any(
                    effect => effect.JobId == activeBefore.JobId && !effect.Succeeded))
            {
                // Cleanup happens only when the recovery job active before the tick completed
                // without success in this tick's effects.
                _delivery.CleanupRecoveryLocked(activeBefore.JobId, activeBefore.Recovery);
            }

            if (activeBefore?.StorageRun is { } failedStorageRun
                && effects.OfType<Chapter3JobCompletedEffect>().Any(
                    effect => effect.JobId == activeBefore.JobId && !effect.Succeeded))
            {
                // Same rule for storage runs, keyed on the pre-tick job's storage run and not its
                // job type.
                _delivery.CleanupStorageLocked(activeBefore.JobId, failedStorageRun.Route);
            }

            // Logged on the tick that starts the chapter, naming the elapsed day that becomes day
            // 0.
            if (transition.Started)
                _ctx.Log($"Chapter 3 started; day 0 is elapsed day {elapsedDays}");

            if (transition.ChapterDay is not null)
                OrganizedCrimeLog.Diagnostic(
                    $"Chapter 3 day {transition.ChapterDay.Value}",
                    _ctx.Log);

            // Log order is transition effects, then weekly cut effects, then ledger effects.
            foreach (var effect in effects)
            {
                _ctx.Log(OrganizedCrime.Runtime.Chapter3.Chapter3FeatureContext.FormatEffect(effect));
            }

            foreach (var cut in cutEffects)
            {
                _ctx.Log(OrganizedCrime.Runtime.Chapter3.Chapter3FeatureContext.FormatCutEffect(cut));
            }

            foreach (var ledgerEffect in ledgerEffects)
            {
                _ctx.Log(OrganizedCrime.Runtime.Chapter3.Chapter3FeatureContext.FormatLedgerEffect(ledgerEffect));
            }
        }

        /// <summary>
        /// A null chapter day returns two empty lists and leaves State untouched.
        /// </summary>
        private (List<Chapter3WeeklyCutEffect> CutEffects, List<Chapter3MakeGoodEffect> LedgerEffects)
            ApplyCutsTickLocked(int? chapterDay)
        {
            var cutEffects = new List<Chapter3WeeklyCutEffect>();
            var ledgerEffects = new List<Chapter3MakeGoodEffect>();

            if (chapterDay is null)
            {
                return (cutEffects, ledgerEffects);
            }

            // The cut transition is committed to State before make-goods open.
            var cutTransition = Chapter3WeeklyCutTransitions.OnDayTick(_ctx.State.Cuts, chapterDay.Value);
            _ctx.State = _ctx.State with { Cuts = cutTransition.Cuts };
            cutEffects.AddRange(cutTransition.Effects);

            var ledger = _ctx.State.Ledger;

            // The ledger is threaded through each missed cut. Misses for weeks 2 and 3 open one
            // make-good on the ledger, then another on that result.
            foreach (var missed in cutEffects.OfType<Chapter3WeeklyCutMissedEffect>())
            {
                var ledgerTransition = Chapter3MakeGoods.OpenForMissedCut(
                    ledger,
                    missed.Cut.WeekIndex,
                    missed.Cut.Amount,
                    chapterDay.Value);
                ledger = ledgerTransition.Ledger;
                ledgerEffects.AddRange(ledgerTransition.Effects);
            }

            // State is written twice in this method, once for cuts and once for the final ledger.
            _ctx.State = _ctx.State with { Ledger = ledger };
            return (cutEffects, ledgerEffects);
        }

        /// <summary>
        /// Any gate exception logs a warning and counts as unsatisfied.
        /// </summary>
        private bool ReadGate()
        {
            try
            {
                return _ctx.StoryGate.IsEnvelopeSatisfied();
            }
            catch (Exception exception)
            {
                OrganizedCrimeLog.Warning(
                    "Chapter 3 envelope gate faulted; treating The Envelope as unsatisfied: "
                    + exception.Message);

                return false;
            }
        }

        /// <summary>The quarantine path: rewrite the raw sidecar bytes byte-for-byte.</summary>
        private Chapter3RuntimeLifecycleResult PreserveQuarantinedSidecar()
        {
            // Missing bytes, a repository without raw preservation and a successful write all
            // report Quarantined. A thrown exception reports RepositoryFaulted, and an
            // unsuccessful write reports SidecarSaveFailed.
            if (_ctx.QuarantinedRawContents == null)
            {
                return Lifecycle(
                    Chapter3RuntimeRejectReason.Quarantined,
                    "Quarantined Chapter 3 has no sidecar bytes to preserve.");
            }

            if (_ctx.Repository is not IChapter3RawContentPreservingRepository preserving)
            {
                return Lifecycle(
                    Chapter3RuntimeRejectReason.Quarantined,
                    "Quarantined Chapter 3 repository cannot preserve raw bytes.");
            }

            Chapter3StoreUpdateResult preserveResult;

            try
            {
                preserveResult = preserving.PreserveRawContents(_ctx.QuarantinedRawContents);
            }
            catch (Exception exception)
            {
                return Lifecycle(Chapter3RuntimeRejectReason.RepositoryFaulted, exception.Message);
            }

            if (!preserveResult.Succeeded)
            {
                return Lifecycle(
                    Chapter3RuntimeRejectReason.SidecarSaveFailed,
                    preserveResult.Message);
            }

            return Lifecycle(
                Chapter3RuntimeRejectReason.Quarantined,
                "Quarantined Chapter 3 sidecar bytes were preserved.");
        }

        /// <summary>
        /// Every result is stamped with the phase current when it is built, not the phase at the
        /// start of the call.
        /// </summary>
        private Chapter3RuntimeLifecycleResult Lifecycle(
            Chapter3RuntimeRejectReason reason,
            string message)
            => new Chapter3RuntimeLifecycleResult(_ctx.Phase, reason, message);

        /// <summary>
        /// Compares full paths case-insensitively, so "C:\Saves\A" and "c:\saves\a" match. If
        /// GetFullPath throws, for example on null, the raw strings are compared instead, and two
        /// nulls then count as equal.
        /// </summary>
        private static bool SameSaveFolder(string bound, string active)
        {
            try
            {
                return string.Equals(
                    System.IO.Path.GetFullPath(bound),
                    System.IO.Path.GetFullPath(active),
                    StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return string.Equals(
                    bound,
                    active,
                    StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>QA visit trigger, forwarded to the facade.</summary>
        public Chapter3QaResult QaArthurVisit(string kind) => _qaFacade.QaArthurVisit(kind);

        /// <summary>QA beating trigger, forwarded to the facade.</summary>
        public Chapter3QaResult QaArthurBeat() => _qaFacade.QaArthurBeat();

        /// <summary>
        /// Any status outside the three listed ones, including ones added later, maps to
        /// ContextFaulted, the same as Faulted.
        /// </summary>
        private static Chapter3RuntimeRejectReason Map(
            Release1StoryHostContextReadStatus status)
            => status switch
            {
                Release1StoryHostContextReadStatus.UnsupportedMultiplayer =>
                    Chapter3RuntimeRejectReason.UnsupportedMultiplayer,

                Release1StoryHostContextReadStatus.AmbiguousIdentity =>
                    Chapter3RuntimeRejectReason.AmbiguousIdentity,

                Release1StoryHostContextReadStatus.Faulted =>
                    Chapter3RuntimeRejectReason.ContextFaulted,

                _ => Chapter3RuntimeRejectReason.ContextFaulted
            };
    }
}
