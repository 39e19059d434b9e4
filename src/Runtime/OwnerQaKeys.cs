/*
 * Maps keyboard keys to owner QA actions and fires them from a per-frame poll. The constructor
 * pulls the engine adapters and log sink from the composition root and builds a fixed binding
 * table once. Each frame, Poll first checks the typing gate and the enable switch, then runs the
 * handler of every binding whose key the engine reports down. Handlers read services from the root
 * only when they fire, so a service that is missing at that moment makes the press a silent no-op.
 * Some handlers alternate between two actions by flipping a flag on the root's Lifetime object, so
 * successive presses take turns.
 */
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Storage;
using OrganizedCrime.Runtime.Composition;
using UnityEngine;

namespace OrganizedCrime.Runtime;

/// <summary>One owner-QA key: the key, its diagnostic name, and the no-argument action it
/// fires.</summary>
internal sealed record QaKeyBinding(KeyCode Key, string Name, Action Handler);

/// <summary>The owner-QA hotkeys: a per-frame pump that fires the bound QA actions.
/// <para>The single gate for typing is <see cref="IOcEngineAdapters.IsPlayerTyping"/>,
/// checked ONCE at the top of <see cref="Poll"/>, followed by the owner-QA enable
/// switch.</para></summary>
internal sealed class OwnerQaKeys
{
    /// <summary>
    /// Kept so handlers read the root's services (warehouse runtime, courtesy world, Chapter 3,
    /// story, lifetime flags) at press time rather than at construction, picking up services set
    /// after this object was built.
    /// </summary>
    private readonly OcCompositionRoot _root;
    /// <summary>
    /// Captured once at construction; both gates in Poll and the lockdown toggle's direction go
    /// through this adapter.
    /// </summary>
    private readonly IOcEngineAdapters _engine;
    /// <summary>
    /// Log sink taken from the root; most handlers write through it directly, some via
    /// OrganizedCrimeLog.Diagnostic.
    /// </summary>
    private readonly Action<string> _log;

    public OwnerQaKeys(OcCompositionRoot root)
    {
        // A null root throws here, before Engine or Log are read from it.
        _root = root ?? throw new ArgumentNullException(nameof(root));
        _engine = root.Engine;
        _log = root.Log;
        // Built once; Poll walks this same array every frame, so adding a key means adding an
        // entry in BuildBindings.
        Bindings = BuildBindings();
    }

    /// <summary>The binding table, in fire order.</summary>
    public IReadOnlyList<QaKeyBinding> Bindings { get; }

    /// <summary>The per-frame entry point: the typing gate, the enable switch, then every
    /// bound key in table order.</summary>
    public void Poll()
    {
        // Checked before anything else, so keys typed into a text field never reach the enable
        // switch or any handler that frame.
        if (_engine.IsPlayerTyping())
        {
            return;
        }
        // Read every frame rather than cached, so turning owner QA keys on or off takes effect on
        // the next Poll without rebuilding the table.
        if (!_root.OwnerQaKeysEnabled)
        {
            return;
        }
        // There is no break after a match: if several bound keys are down in the same frame, each
        // handler runs, in table order.
        foreach (var binding in Bindings)
        {
            if (_engine.IsKeyDown(binding.Key))
            {
                // Exceptions from a handler are not caught here; one would leave Poll and skip the
                // bindings after it for that frame.
                binding.Handler();
            }
        }
    }

    private IReadOnlyList<QaKeyBinding> BuildBindings()
    {
        // The warehouse entries use ?. on WarehouseRuntime, so with no warehouse runtime
        // constructed those presses do nothing and log nothing.
        return new[]
        {
            new QaKeyBinding(
                KeyCode.Backslash,
                "warehouse-lifecycle",
                () => _root.WarehouseRuntime?.ToggleDeveloperLifecycle()),
            new QaKeyBinding(
                KeyCode.O,
                "warehouse-unlock",
                () => _root.WarehouseRuntime?.TryUnlockDeveloperLifecycle()),
            new QaKeyBinding(
                KeyCode.P,
                "warehouse-place-home",
                () => _root.WarehouseRuntime?.TryPlaceEmployeeHome()),
            new QaKeyBinding(
                KeyCode.Semicolon,
                "warehouse-lamp-add",
                () => _root.WarehouseRuntime?.TryLightingAddLamp()),
            new QaKeyBinding(
                KeyCode.Quote,
                "warehouse-lamp-remove",
                () => _root.WarehouseRuntime?.TryLightingRemoveLamp()),
            new QaKeyBinding(
                KeyCode.PageUp,
                "warehouse-lamp-raise",
                () => _root.WarehouseRuntime?.TryLightingRaiseLamp()),
            new QaKeyBinding(
                KeyCode.PageDown,
                "warehouse-lamp-lower",
                () => _root.WarehouseRuntime?.TryLightingLowerLamp()),
            new QaKeyBinding(
                KeyCode.LeftBracket,
                "warehouse-lamp-dim",
                () => _root.WarehouseRuntime?.TryLightingDimLamps()),
            new QaKeyBinding(
                KeyCode.RightBracket,
                "warehouse-lamp-brighten",
                () => _root.WarehouseRuntime?.TryLightingBrightenLamps()),
            new QaKeyBinding(
                KeyCode.Comma,
                "warehouse-lamp-yaw",
                () => _root.WarehouseRuntime?.TryLightingToggleLampYaw()),
            new QaKeyBinding(
                KeyCode.Equals,
                "warehouse-lamp-layout",
                () => _root.WarehouseRuntime?.TryLightingLogLayout()),
            new QaKeyBinding(KeyCode.F8, "recognition", HandleRecognition),
            new QaKeyBinding(KeyCode.Minus, "chapter3-start", HandleChapter3Start),
            new QaKeyBinding(KeyCode.F9, "staging-stage", HandleStagingStage),
            new QaKeyBinding(KeyCode.F10, "staging-dump", HandleStagingDump),
            new QaKeyBinding(KeyCode.F11, "hold-room-dump", HandleHoldRoomDump),
            new QaKeyBinding(KeyCode.F6, "quantity-decrement", HandleQuantityDecrement),
            new QaKeyBinding(KeyCode.F1, "cash-gate", HandleCashGate),
            new QaKeyBinding(KeyCode.F2, "closet-cash-gate", HandleClosetCashGate),
            new QaKeyBinding(KeyCode.Home, "production-gate", HandleProductionGate),
            new QaKeyBinding(KeyCode.End, "lockdown-toggle", HandleLockdownToggle),
            new QaKeyBinding(KeyCode.Insert, "npc-registry", HandleNpcRegistry),
        };
    }

    // Owner QA. Key: F8. Runs the recognition proof through the HQ context and
    // the story runtime; does nothing unless both are constructed.
    private void HandleRecognition()
    {
        var hqAdapter = _root.HqContext;
        var story = _root.Story;
        // Both the HQ context and the story runtime are required; with either missing the press
        // returns without logging.
        if (hqAdapter == null || story == null)
        {
            return;
        }
        // The harness's status and message go out on a single log line.
        var recognition = Release1StoryOwnerQaRecognitionHarness.TryRecognize(hqAdapter, story);
        _log($"[Organized Crime] OC-48 owner QA recognition: {recognition.Status}: {recognition.Message}");
    }

    // Owner QA. Key: Minus. Starts Chapter 3 now through the Chapter 3 service; the
    // service owns the outcome and its detail.
    private void HandleChapter3Start()
    {
        // Logged before the null check, so the press shows up in the log even when the service is
        // absent.
        _log("[Organized Crime] Chapter 3 QA start key pressed.");
        var chapter3 = _root.Chapter3;
        if (chapter3 == null)
        {
            _log("[Organized Crime] Chapter 3 QA start refused: the Chapter 3 service is not constructed.");
            return;
        }
        // The return value is not used here; per the comment above, the service reports the
        // outcome itself.
        chapter3.TryQaStartNow();
    }

    // Owner QA. Key: F9. QA ONLY.
    private void HandleStagingStage()
    {
        // With no courtesy world the press is a silent no-op.
        var stagingWorld = _root.CourtesyWorld;
        if (stagingWorld != null)
        {
            var stage = Release1WrongAddressStagingHarness.TryStage(stagingWorld);
            OrganizedCrimeLog.Diagnostic($"[Organized Crime] OC-52 staging proof: stage status {stage.Status}", _log);
            foreach (var line in stage.Lines)
            {
                OrganizedCrimeLog.Diagnostic("[Organized Crime] OC-52 staging proof: " + line, _log);
            }
        }
    }

    // Owner QA. Key: F10. The staging dump, followed by a read-only dump of every
    // world storage entity and every dead drop.
    private void HandleStagingDump()
    {
        var stagingWorld = _root.CourtesyWorld;
        if (stagingWorld != null)
        {
            var dump = Release1WrongAddressStagingHarness.TryDump(stagingWorld);
            OrganizedCrimeLog.Diagnostic($"[Organized Crime] OC-52 staging proof: dump status {dump.Status}", _log);
            foreach (var line in dump.Lines)
            {
                OrganizedCrimeLog.Diagnostic("[Organized Crime] OC-52 staging proof: " + line, _log);
            }
            // The storage and dead-drop dumps sit in separate try blocks, so a failure in the
            // first still lets the second run; only the exception message is logged.
            try
            {
                Il2CppSystem.Collections.Generic.List<WorldStorageEntity> storages = WorldStorageEntity.All;
                // A null list is reported as zero entities and the per-entity loop is skipped.
                var worldStorageCount = storages == null ? 0 : storages.Count;
                OrganizedCrimeLog.Diagnostic($"[Organized Crime] OC-52 staging proof: world storage entities: {worldStorageCount}", _log);
                if (storages != null)
                {
                    foreach (var candidateStorage in storages)
                    {
                        // Null entries are skipped without being counted or logged.
                        if (candidateStorage == null)
                        {
                            continue;
                        }
                        var slots = candidateStorage.ItemSlots;
                        var totalSlots = slots == null ? 0 : slots.Count;
                        // Counts only slots holding a positive quantity; for example, 6 slots with
                        // items in 2 logs "slots 6 occupied 2".
                        var occupied = 0;
                        if (slots != null)
                        {
                            foreach (var slot in slots)
                            {
                                if (slot != null && slot.Quantity > 0)
                                {
                                    occupied++;
                                }
                            }
                        }
                        OrganizedCrimeLog.Diagnostic($"[Organized Crime] OC-52 staging proof: entity {candidateStorage.GUID} name {candidateStorage.gameObject.name} changed {candidateStorage.HasChanged} slots {totalSlots} occupied {occupied}", _log);
                        if (slots != null)
                        {
                            // An index loop so each logged slot carries its position; empty slots
                            // are not listed.
                            for (var slotIndex = 0; slotIndex < slots.Count; slotIndex++)
                            {
                                var slot = slots[slotIndex];
                                if (slot != null && slot.Quantity > 0)
                                {
                                    var instance = slot.ItemInstance;
                                    // A slot with quantity but no item instance is logged with id
                                    // "null" rather than skipped.
                                    var id = instance == null ? "null" : instance.ID;
                                    OrganizedCrimeLog.Diagnostic($"[Organized Crime] OC-52 staging proof: entity {candidateStorage.GUID} slot {slotIndex} id {id} quantity {slot.Quantity}", _log);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _log($"[Organized Crime] OC-52 staging proof: world storage dump failed: {e.Message}");
            }
            try
            {
                Il2CppSystem.Collections.Generic.List<DeadDrop> drops = DeadDrop.DeadDrops;
                // Same null-as-zero rule as the storage count.
                var dropCount = drops == null ? 0 : drops.Count;
                OrganizedCrimeLog.Diagnostic($"[Organized Crime] OC-52 staging proof: dead drops: {dropCount}", _log);
                if (drops != null)
                {
                    foreach (var drop in drops)
                    {
                        if (drop == null)
                        {
                            continue;
                        }
                        var storage = drop.Storage;
                        // A drop without storage is still logged, marked "storage null", so it is
                        // not lost from the dump.
                        if (storage == null)
                        {
                            OrganizedCrimeLog.Diagnostic($"[Organized Crime] OC-52 staging proof: drop {drop.DeadDropName} guid {drop.GUID} storage null", _log);
                        }
                        else
                        {
                            OrganizedCrimeLog.Diagnostic($"[Organized Crime] OC-52 staging proof: drop {drop.DeadDropName} guid {drop.GUID} storage {storage.GUID} storageName {storage.gameObject.name}", _log);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _log($"[Organized Crime] OC-52 staging proof: dead drop dump failed: {e.Message}");
            }
        }
    }

    // Owner QA. Key: F11. The hold-room dump; QA only.
    private void HandleHoldRoomDump()
    {
        var holdWorld = _root.CourtesyWorld;
        if (holdWorld != null)
        {
            var dump = Release1RoomWithNoNameHoldRoomHarness.TryDump(holdWorld);
            // Unlike the staging dump, these lines go straight to _log rather than through
            // OrganizedCrimeLog.Diagnostic.
            _log($"[Organized Crime] OC-57 hold room proof: dump status {dump.Status}");
            foreach (var line in dump.Lines)
            {
                _log("[Organized Crime] OC-57 hold room proof: " + line);
            }
        }
    }

    // Owner QA. Key: F6. QA ONLY. Decrements the chosen product slot by two.
    private void HandleQuantityDecrement()
    {
        var quantityWorld = _root.CourtesyWorld;
        if (quantityWorld != null)
        {
            // Which product slot is decremented is the harness's choice; only its status and lines
            // are logged here.
            var decrement = Release1ShortNoticeQuantityHarness.TryDecrementByTwo(quantityWorld);
            _log($"[Organized Crime] OC-58 quantity proof: status {decrement.Status}");
            foreach (var line in decrement.Lines)
            {
                _log("[Organized Crime] OC-58 quantity proof: " + line);
            }
        }
    }

    // Owner QA. Key: F1. QA ONLY. Alternates between decrementing the first cash
    // slot and dumping the cash slots.
    private void HandleCashGate()
    {
        var cashWorld = _root.CourtesyWorld;
        if (cashWorld != null)
        {
            // The Lifetime flag picks the action before it runs: with the flag false the first
            // press decrements, the next press dumps, and so on.
            var cashGate = _root.Lifetime.TheEnvelopeCashGateDumpNext
                ? Release1TheEnvelopeCashGateHarness.TryDumpCashSlots(cashWorld)
                : Release1TheEnvelopeCashGateHarness.TryDecrementFirstCashSlot(cashWorld);
            // Derived from the same flag before it is flipped, so the label matches the action
            // that just ran.
            var cashGateMode = _root.Lifetime.TheEnvelopeCashGateDumpNext ? "dump" : "decrement";
            _log($"[Organized Crime] OC-60 cash gate proof ({cashGateMode}): status {cashGate.Status}");
            foreach (var line in cashGate.Lines)
            {
                _log("[Organized Crime] OC-60 cash gate proof: " + line);
            }
            // Flipped after logging, whatever the status, so a failed decrement still makes the
            // next press a dump.
            _root.Lifetime.TheEnvelopeCashGateDumpNext = !_root.Lifetime.TheEnvelopeCashGateDumpNext;
        }
    }

    // Owner QA. Key: F2. QA ONLY. Closet cash gate, alternating like the cash gate.
    private void HandleClosetCashGate()
    {
        var closetWorld = _root.CourtesyWorld;
        if (closetWorld != null)
        {
            // Same alternation as the cash gate, but on its own Lifetime flag, so F1 and F2 keep
            // separate turns.
            var closetGate = _root.Lifetime.TheEnvelopeClosetCashGateDumpNext
                ? Release1TheEnvelopeClosetCashGateHarness.TryDumpClosetCashSlots(closetWorld)
                : Release1TheEnvelopeClosetCashGateHarness.TryDecrementFirstClosetCashSlot(closetWorld);
            var closetGateMode = _root.Lifetime.TheEnvelopeClosetCashGateDumpNext ? "dump" : "decrement";
            _log($"[Organized Crime] OC-61 closet cash gate proof ({closetGateMode}): status {closetGate.Status}");
            foreach (var line in closetGate.Lines)
            {
                _log("[Organized Crime] OC-61 closet cash gate proof: " + line);
            }
            // Flipped whatever the status, as with the cash gate.
            _root.Lifetime.TheEnvelopeClosetCashGateDumpNext = !_root.Lifetime.TheEnvelopeClosetCashGateDumpNext;
        }
    }

    // Owner QA. Key: Home. QA ONLY. Alternates between cross-checking unpaid
    // employees and dumping production activity.
    private void HandleProductionGate()
    {
        var productionWorld = _root.CourtesyWorld;
        if (productionWorld != null)
        {
            // With the flag false the press cross-checks unpaid employees; with it true it dumps
            // production activity.
            var productionGate = _root.Lifetime.KeepTheLightsOffProductionGateDumpNext
                ? Release1KeepTheLightsOffProductionGateHarness.TryDumpProductionActivity(productionWorld)
                : Release1KeepTheLightsOffProductionGateHarness.TryCrossCheckUnpaidEmployees(productionWorld);
            // Label taken from the flag before the flip, so it names the action that just ran.
            var productionGateMode = _root.Lifetime.KeepTheLightsOffProductionGateDumpNext ? "dump" : "cross check";
            _log($"[Organized Crime] OC-65 production gate proof ({productionGateMode}): status {productionGate.Status}");
            foreach (var line in productionGate.Lines)
            {
                _log("[Organized Crime] OC-65 production gate proof: " + line);
            }
            // Toggled unconditionally, so each press swaps the next action even after a failure.
            _root.Lifetime.KeepTheLightsOffProductionGateDumpNext = !_root.Lifetime.KeepTheLightsOffProductionGateDumpNext;
        }
    }

    // Development QA. Key: End. QA ONLY. Manual engage/release toggle.
    private void HandleLockdownToggle()
    {
        var lockdownWorld = _root.CourtesyWorld;
        if (lockdownWorld != null)
        {
            // The engine's current lockdown state picks the direction, so each press undoes the
            // last one. The reason is declared in the first branch and reused by the second.
            var status = _engine.IsLockdownActive()
                ? lockdownWorld.TryReleaseLockdown(out var reason)
                : lockdownWorld.TryEngageLockdown(out reason);
            // The status is always logged; the reason line is added only when the world returned
            // non-empty text.
            _log($"[Organized Crime] OC-73 lockdown gate: status {status}");
            if (!string.IsNullOrEmpty(reason))
            {
                _log("[Organized Crime] OC-73 lockdown gate: " + reason);
            }
        }
    }

    // Owner QA. Key: Insert. Diagnostic-only owner key.
    private void HandleNpcRegistry()
    {
        // Needs no courtesy world or other root service, so this key works even when those are not
        // constructed.
        var registry = Release1NpcRegistryDumpHarness.TryDump();
        _log($"[Organized Crime] OC-56 npc registry: status {registry.Status}");
        foreach (var line in registry.Lines)
        {
            _log("[Organized Crime] OC-56 npc registry: " + line);
        }
    }
}
