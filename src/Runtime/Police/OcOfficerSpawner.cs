/*
 * Creates and tears down host-owned police officer clones from a prepared template, keeping the
 * shared world context's ownership tables in step with the game's native officer lists.
 * TrySpawnClone instantiates the template and keeps the copy inactive while it strips and rebinds
 * its parts and checks that officer references stay inside the copy. It then activates the copy,
 * checks that it registered itself, and only then spawns its top NetworkObject on the server and
 * records it. A failure on the way is cleaned up by RemoveSpawnedClone or the finally block, which
 * quiesce the copy, release its GUID reservation and destroy it. TryRemoveClone reverses a spawn:
 * it releases the GUID, unbinds duty, drops the pointer from native lists, despawns and destroys
 * the root, then clears the ownership maps.
 */
using System;
using System.Collections.Generic;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.AvatarFramework;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Actions;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.NPCs.Responses;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.VoiceOver;
using OrganizedCrime.Runtime.Platform;
using UnityEngine;
using Il2CppFishNet;
using Il2CppFishNet.Connection;
using Il2CppFishNet.Object;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.SceneManagement;

namespace OrganizedCrime.Runtime.Police
{
    internal sealed partial class OcOfficerSpawner
    {
        /// <summary>
        /// Holds the host flag, the template and the ownership tables (pointers, clone ids, refs,
        /// roots, GUID reservations, serial) that both spawn and removal read and change.
        /// </summary>
        private readonly OcOfficerWorldContext _context;
        private readonly OcOfficerTemplateBuilder _templates;

        internal OcOfficerSpawner(OcOfficerWorldContext context, OcOfficerTemplateBuilder templates)
        { _context = context; _templates = templates; }

        /// <summary>
        /// Returns Ok only after the server flags the top NetworkObject as spawned; every other
        /// exit leaves clone as default and explains itself through detail.
        /// </summary>
        public OcOfficerWorldStatus TrySpawnClone(OcOfficerPosition position, string cloneId,
            out OcOfficerCloneRef clone, out string detail)
        {
            clone = default(OcOfficerCloneRef); detail = string.Empty;
            // Declared outside the try so the finally block can see them; instance is set back to
            // null whenever the copy has been handed off or already removed, which disarms that
            // cleanup.
            GameObject instance = null; PoliceOfficer cloneOfficer = null;
            try
            {
                if (!_context.IsHost) { detail = "not host"; return OcOfficerWorldStatus.NotHost; }
                OcOfficerWorldContext.OfficerTemplate template = _context._template;
                OcOfficerTemplateStatus templateStatus;
                if (template == null || !_templates.TemplateValid(out templateStatus))
                { detail = "template invalid"; return OcOfficerWorldStatus.NotReady; }
                instance = UnityEngine.Object.Instantiate(template.Root);
                // The copy stays inactive through all binding below; BindMovement and WakeTargets
                // throw if they find it active.
                instance.SetActive(false); instance.name = cloneId;
                Il2CppArrayBase<PoliceOfficer> shells = instance.GetComponentsInChildren<PoliceOfficer>(true);
                // Exactly one PoliceOfficer must be in the copy; zero or several marks the
                // template as faulty instead of picking one.
                if (shells.Length != 1 || shells[0] == null)
                    return _templates.FaultTemplate(template, $"template instance holds {shells.Length} officers, expected 1", out detail);
                // cloneOfficer stays null until an officer is found, so the finally block only
                // quiesces and releases a GUID when there is an officer to release it for.
                PoliceOfficer officer = shells[0]; cloneOfficer = officer;
                int removedAttachments = 0;
                try
                {
                    // Prepare receives the strip, bind and fresh-GUID steps as separate callbacks;
                    // an exception from them, from attachment cleanup or from ValidateOwned lands
                    // in the catch below and faults the template with an apply-input snapshot.
                    OcOfficerCloneLifetime.Prepare(
                        () => OcOfficerNativeLifetime.StripCopies(instance, officer),
                        () =>
                        {
                            OcOfficerNativeLifetime.BindDependencies(instance, officer);
                            BindMovement(instance, officer);
                            BindSpeedController(instance, officer, template.Officer);
                            WakeTargets(instance, officer);
                        },
                        () => OcOfficerNativeLifetime.FreshGuid(officer, _context._ownGuids));
                    // The removed count is only used in the receipt log after a successful spawn.
                    removedAttachments = OcOfficerAttachmentCleanup.RemoveBeforeActivation(instance, officer);
                    ValidateOwned(instance, officer);
                }
                catch (Exception ex)
                { return _templates.FaultTemplate(template,
                    "pre-activation binding failed (" + ex.Message + "); "
                    + OcOfficerDiagnostics.SnapshotApplyInputs(officer), out detail); }
                // Position and yaw are applied while the copy is still inactive; pitch and roll
                // are fixed at zero.
                instance.transform.position = new Vector3(position.X, position.Y, position.Z);
                instance.transform.rotation = Quaternion.Euler(0f, position.YawDegrees, 0f);
                NetworkObject top;
                // The top NetworkObject is chosen before activation, so an ambiguous hierarchy is
                // rejected before the copy is ever activated.
                if (!TrySelectTopNetwork(instance, officer, out top))
                    return _templates.FaultTemplate(template, "no single top NetworkObject; "
                        + OcOfficerDiagnostics.SnapshotApplyInputs(officer), out detail);
                // Snapshot taken before activation so later fault details show the inputs going
                // in, even if activation throws or changes them.
                string preActivationApplyInputs = OcOfficerDiagnostics.SnapshotApplyInputs(officer);
                try
                {
                    officer.AutoDeactivate = false;
                    instance.SetActive(true);
                }
                catch (Exception activationError)
                { return _templates.FaultTemplate(template,
                    "activation threw (" + activationError.GetType().Name + "); "
                    + preActivationApplyInputs, out detail); }
                // Post-activation faults from ValidateAwake and the dependency report are pooled;
                // the report passes only if it starts with the exact ordinal prefix, otherwise its
                // whole text becomes a fault.
                List<string> awakeFaults = ValidateAwake(officer);
                string dependencies = OcOfficerNativeLifetime.Dependencies(instance, officer, awaitingCombatStart: true);
                if (!dependencies.StartsWith("dependencies: ok;", StringComparison.Ordinal))
                    awakeFaults.Add(dependencies);
                if (awakeFaults.Count > 0)
                {
                    // Once active, the copy may already sit in native lists, so RemoveSpawnedClone
                    // does the full cleanup; nulling instance stops the finally block from
                    // repeating it.
                    RemoveSpawnedClone(officer, instance, top);
                    instance = null;
                    return _templates.FaultTemplate(template, "awake validation: "
                        + string.Join("; ", awakeFaults) + "; " + preActivationApplyInputs, out detail);
                }
                // On failure officerIdentity carries the reason and becomes detail; on success it
                // is appended to the Ok detail.
                string officerIdentity;
                if (!TryAssignCloneId(officer, template.Officer, cloneId, out officerIdentity))
                {
                    RemoveSpawnedClone(officer, instance, top);
                    instance = null;
                    detail = officerIdentity;
                    return OcOfficerWorldStatus.Failed;
                }
                // Pulled out of every station's officer pool before the network spawn so no
                // station pool holds the clone.
                RemoveFromStationPools(officer.Pointer.ToInt64());
                try { InstanceFinder.ServerManager.Spawn(top, null, default(Scene)); }
                catch (Exception ex)
                { RemoveSpawnedClone(officer, instance, top);
                    instance = null;
                    detail = "server spawn threw (" + ex.GetType().Name + ")"; return OcOfficerWorldStatus.Failed; }
                // A spawn call that returns without setting IsSpawned is treated like a throw and
                // cleaned up the same way.
                if (!top.IsSpawned)
                { RemoveSpawnedClone(officer, instance, top);
                    instance = null;
                    detail = "server spawn did not flag IsSpawned"; return OcOfficerWorldStatus.Failed; }
                // The serial grows only on successful spawns, so each ref gets a distinct number;
                // all four maps are keyed by the native pointer, e.g. a clone at pointer P gets P
                // in _ownPointers plus entries under P in _ownCloneIds, _ownClones and
                // _ownCloneRoots.
                _context._serial += 1;
                long pointer = officer.Pointer.ToInt64();
                _context._ownPointers.Add(pointer);
                _context._ownCloneIds[pointer] = cloneId;
                clone = new OcOfficerCloneRef(officer, pointer, _context._serial);
                _context._ownClones[pointer] = clone;
                _context._ownCloneRoots[pointer] = instance;
                // Logging errors are swallowed so they cannot turn a finished spawn into a
                // failure.
                try { OrganizedCrimeLog.Receipt(
                    $"OC officer clone {cloneId}: removed {removedAttachments} unparented template attachments."); }
                catch { }
                // The root now belongs to _ownCloneRoots, so instance is cleared to keep the
                // finally block from destroying it.
                instance = null;
                detail = $"spawned {cloneId} from template PrefabId {top.PrefabId}; {officerIdentity}";
                return OcOfficerWorldStatus.Ok;
            }
            catch (Exception ex)
            { _context._warn("OC officer spawn failed (" + ex.GetType().Name + ")."); detail = "spawn failed (" + ex.GetType().Name + ")";
                return OcOfficerWorldStatus.Failed; }
            finally
            {
                // Non-null here only when a return or exception left the copy unowned and not yet
                // removed; quiesce runs only if both objects are still alive, the GUID reservation
                // is released, and the copy is destroyed immediately rather than at frame end.
                if (instance is not null)
                {
                    try
                    {
                        if (cloneOfficer is not null && UnityLife.IsAlive(instance) && UnityLife.IsAlive(cloneOfficer))
                            OcOfficerNativeLifetime.Quiesce(instance, cloneOfficer);
                    }
                    catch (Exception ex)
                    { _context._warn("OC officer abandoned instance quiescence failed (" + ex.GetType().Name + ")."); }
                    if (cloneOfficer is not null)
                        _context._ownGuids.Release(cloneOfficer.Pointer.ToInt64(), OcOfficerNativeLifetime.DeregisterGuid);
                    try { UnityEngine.Object.DestroyImmediate(instance); }
                    catch (Exception ex)
                    { _context._warn("OC officer abandoned instance destroy failed (" + ex.GetType().Name + ")."); }
                }
            }
        }

        /// <summary>
        /// Only pointers in _ownPointers are accepted, so a ref that was never recorded here or was
        /// already removed returns InvalidHandle without touching native lists.
        /// </summary>
        public OcOfficerWorldStatus TryRemoveClone(OcOfficerCloneRef clone, out string detail)
        {
            detail = string.Empty;
            try
            {
                if (!_context.IsHost) { detail = "not host"; return OcOfficerWorldStatus.NotHost; }
                long pointer = clone.Pointer;
                if (!_context._ownPointers.Contains(pointer))
                { detail = "clone is not owned by this world"; return OcOfficerWorldStatus.InvalidHandle; }
                PoliceOfficer actualOfficer;
                // officerAlive is false when the ref's native object is gone or its pointer no
                // longer matches; then only the GUID, duty binding, list entries and ownership
                // maps are cleaned, with no quiesce, despawn or destroy.
                bool officerAlive = TryGetOfficer(clone, out actualOfficer) && actualOfficer is not null;
                GameObject activeRoot = _context._ownCloneRoots.GetValueOrDefault(pointer);
                // Released first, so the reservation is freed even if a later step throws into the
                // catch.
                _context._ownGuids.Release(pointer, OcOfficerNativeLifetime.DeregisterGuid);
                string unbindOutcome = OcOfficerDutyBinder.UnbindCloneForRemove(
                    officerAlive ? actualOfficer : null, pointer);
                // Officers and NPCRegistry are cleared here and again after despawn, and the final
                // counts report any entries that still name the pointer.
                RemoveFromOfficers(pointer);
                RemoveFromRegistry(pointer);
                RemoveFromStationPools(pointer);
                if (officerAlive) RemoveFromOwnCheckpoint(actualOfficer);
                if (officerAlive)
                {
                    // If the stored root is gone while the officer lives, RetireMissingRoot tears
                    // down the officer's own GameObject and drops ownership, and the call reports
                    // InvalidHandle.
                    if (!UnityLife.IsAlive(activeRoot))
                    {
                        RetireMissingRoot(clone, actualOfficer);
                        detail = "owned clone retained root unavailable; retired remaining officer and released ownership";
                        return OcOfficerWorldStatus.InvalidHandle;
                    }
                    OcOfficerNativeLifetime.Quiesce(activeRoot, actualOfficer);
                }
                string despawnOutcome = "not spawned";
                NetworkObject network = null;
                if (officerAlive)
                { try { TrySelectTopNetwork(activeRoot, actualOfficer, out network); } catch { network = null; } }
                if (network != null)
                {
                    // A throw while reading IsSpawned counts as not spawned, so despawn is skipped
                    // and the outcome stays "not spawned".
                    bool isSpawned = false; try { isSpawned = network.IsSpawned; } catch { isSpawned = false; }
                    if (isSpawned) { try { InstanceFinder.ServerManager.Despawn(
                        network, new Il2CppSystem.Nullable<DespawnType>(DespawnType.Destroy)); despawnOutcome = "despawned"; }
                        catch (Exception ex) { despawnOutcome = "despawn threw (" + ex.GetType().Name + ")"; } }
                }
                // Destroy takes effect at frame end, unlike the DestroyImmediate used for failed
                // spawns.
                if (officerAlive) { try { if (activeRoot != null) UnityEngine.Object.Destroy(activeRoot); }
                    catch (Exception ex) { despawnOutcome += "; destroy threw (" + ex.GetType().Name + ")"; } }
                _context._ownPointers.Remove(pointer);
                _context._ownCloneIds.Remove(pointer);
                _context._ownClones.Remove(pointer);
                _context._ownCloneRoots.Remove(pointer);
                RemoveFromOfficers(pointer); RemoveFromRegistry(pointer);
                int officersLeft = OcOfficerDiagnostics.CountPointer(PoliceOfficer.Officers, pointer);
                int registryLeft = OcOfficerDiagnostics.CountPointer(NPCManager.NPCRegistry, pointer);
                detail = officerAlive
                    ? $"removed ({despawnOutcome}; {unbindOutcome}); Officers left {officersLeft}, NPCRegistry left {registryLeft}"
                    : $"already destroyed ({unbindOutcome}); Officers left {officersLeft}, NPCRegistry left {registryLeft}";
                // Leftover entries only warn; the call still returns Ok because ownership has
                // already been dropped.
                if (officersLeft > 0 || registryLeft > 0)
                    _context._warn($"OC officer removal left Officers {officersLeft}, NPCRegistry {registryLeft}.");
                return OcOfficerWorldStatus.Ok;
            }
            catch (Exception ex)
            { _context._warn("OC officer removal failed (" + ex.GetType().Name + ")."); detail = "removal failed (" + ex.GetType().Name + ")";
                return OcOfficerWorldStatus.Failed; }
        }

        /// <summary>
        /// Clears the GUID reservations through OcOfficerNativeLifetime.DeregisterGuid, the same
        /// callback single removals use.
        /// </summary>
        internal void ClearOwnedGuids()
        { _context._ownGuids.Clear(OcOfficerNativeLifetime.DeregisterGuid); }

        /// <summary>
        /// Hands four steps to OcOfficerCloneLifetime.RetireMissingRoot: quiesce the officer's own
        /// GameObject and deactivate it even if quiesce throws, despawn its top NetworkObject if
        /// spawned, destroy it, then drop the four ownership entries.
        /// </summary>
        private void RetireMissingRoot(OcOfficerCloneRef clone, PoliceOfficer officer)
        {
            OcOfficerCloneLifetime.RetireMissingRoot(
                () =>
                {
                    GameObject shell = officer.gameObject;
                    try { OcOfficerNativeLifetime.Quiesce(shell, officer); }
                    finally { shell.SetActive(false); }
                },
                () =>
                {
                    NetworkObject network;
                    if (TrySelectTopNetwork(officer.gameObject, officer, out network) && network.IsSpawned)
                        InstanceFinder.ServerManager.Despawn(network, new Il2CppSystem.Nullable<DespawnType>(DespawnType.Destroy));
                },
                () => UnityEngine.Object.Destroy(officer.gameObject),
                () =>
                {
                    _context._ownPointers.Remove(clone.Pointer);
                    _context._ownCloneIds.Remove(clone.Pointer);
                    _context._ownClones.Remove(clone.Pointer);
                    _context._ownCloneRoots.Remove(clone.Pointer);
                });
        }

        /// <summary>
        /// Wires Movement only when it is missing: the copy must be inactive and hold exactly one
        /// NPCMovement inside root; the backing field is written directly and read back through the
        /// property to confirm.
        /// </summary>
        private static void BindMovement(GameObject root, PoliceOfficer officer)
        {
            if (officer.Movement != null) return;
            if (root.activeInHierarchy || officer.gameObject.activeInHierarchy)
                throw new InvalidOperationException("Movement binding requires an inactive clone.");
            Il2CppArrayBase<NPCMovement> movements = root.GetComponentsInChildren<NPCMovement>(true);
            if (movements.Length != 1 || movements[0] == null || !IsInside(root, movements[0]))
                throw new InvalidOperationException(
                    $"Inactive clone needs exactly one owned NPCMovement (found {movements.Length}).");
            officer._Movement_k__BackingField = movements[0];
            if (officer.Movement != movements[0])
                throw new InvalidOperationException("Cloned NPC.Movement did not read back.");
        }

        /// <summary>
        /// Activates inactive ancestors between each target component and root, leaving root itself
        /// inactive, and throws if root became active anyway.
        /// </summary>
        private static void WakeTargets(GameObject root, PoliceOfficer officer)
        {
            OcOfficerDutyBinder.PrepareCopiedBehaviours(root);
            WakeTarget<DialogueHandler>(root, officer);
            WakeTarget<Il2CppScheduleOne.AvatarFramework.Avatar>(root, officer);
            WakeTarget<NPCAwareness>(root, officer);
            WakeTarget<NPCResponses>(root, officer);
            WakeTarget<NPCActions>(root, officer);
            WakeTarget<NPCBehaviour>(root, officer);
            WakeTarget<VOEmitter>(root, officer);
            if (root.activeInHierarchy)
                throw new InvalidOperationException("Clone root is active after waking children.");
        }

        /// <summary>
        /// Searches from the officer's GameObject and climbs from each component toward root,
        /// stopping at root or anything outside it; e.g. for a component on root/A/B/C with B
        /// inactive, C, B and A are set active if needed while root stays untouched.
        /// </summary>
        private static void WakeTarget<T>(GameObject root, PoliceOfficer officer) where T : Component
        {
            foreach (T component in officer.gameObject.GetComponentsInChildren<T>(true))
            {
                if (component == null) continue;
                Transform parent = component.transform;
                while (parent != null && parent != root.transform && parent.IsChildOf(root.transform))
                {
                    if (!parent.gameObject.activeSelf)
                        parent.gameObject.SetActive(true);
                    parent = parent.parent;
                }
            }
        }

        /// <summary>
        /// Throws if any reference listed by OfficerReferences lies outside root; null references
        /// pass because IsInside treats null as inside.
        /// </summary>
        private static void ValidateOwned(GameObject root, PoliceOfficer officer)
        {
            foreach (Component reference in OcOfficerTemplateBuilder.OfficerReferences(officer))
                if (!IsInside(root, reference))
                    throw new InvalidOperationException(
                        "Officer movement or behaviour points outside the cloned shell.");
        }

        /// <summary>
        /// Null counts as inside, and so does root itself.
        /// </summary>
        private static bool IsInside(GameObject root, Component component)
        {
            return component == null || component.transform == root.transform
                || component.transform.IsChildOf(root.transform);
        }

        /// <summary>
        /// Picks the one NetworkObject with no NetworkObject ancestor inside root; e.g. N1 on root
        /// and N2 on a child: N2's nearest ancestor is N1, inside root, so N2 is skipped and N1
        /// chosen. Two uncovered objects, none, one whose subtree lacks the officer, or any
        /// exception give false.
        /// </summary>
        internal static bool TrySelectTopNetwork(GameObject root, PoliceOfficer officer, out NetworkObject top)
        {
            top = null;
            try
            {
                Il2CppArrayBase<NetworkObject> networks = root.GetComponentsInChildren<NetworkObject>(true);
                NetworkObject selected = null;
                for (int i = 0; i < networks.Length; i++)
                {
                    NetworkObject candidate = networks[i]; if (candidate == null) continue;
                    // Starts at the parent so the candidate does not count as its own ancestor.
                    NetworkObject ancestor = NearestNetworkAncestor(candidate.transform.parent);
                    if (ancestor != null && IsInside(root, ancestor)) continue;   // nested NO under one we own
                    if (selected != null) return false;   // two uncovered chains: ambiguous prefab
                    selected = candidate;
                }
                // The chosen object must be the officer's GameObject or one of its ancestors.
                if (selected == null || !IsInside(selected.gameObject, officer)) return false;
                top = selected; return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Walks upward and returns the first NetworkObject found; a GetComponent that throws skips
        /// that level instead of ending the walk.
        /// </summary>
        private static NetworkObject NearestNetworkAncestor(Transform transform)
        {
            Transform parent = transform;
            while (parent != null)
            {
                NetworkObject found; try { found = parent.GetComponent<NetworkObject>(); } catch { parent = parent.parent; continue; }
                if (found != null) return found;
                parent = parent.parent;
            }
            return null;
        }

        /// <summary>
        /// Collects post-activation faults rather than throwing; an unreadable ID or pointer ends
        /// the checks early, the pointer because the registry counts need it.
        /// </summary>
        private List<string> ValidateAwake(PoliceOfficer officer)
        {
            List<string> faults = new List<string>();
            try
            {
                string id;
                try { id = officer.ID; }
                catch (Exception ex) { faults.Add("ID unreadable (" + ex.GetType().Name + ")"); return faults; }
                if (string.IsNullOrWhiteSpace(id)) faults.Add("ID empty after activation");
                string apply = OcOfficerDiagnostics.SnapshotApplyInputs(officer);
                // Passes only when the snapshot starts with this exact ordinal prefix; otherwise
                // the whole snapshot becomes the fault text.
                if (!apply.StartsWith("apply-inputs: all present", StringComparison.Ordinal)) faults.Add(apply);
                long pointer;
                try { pointer = officer.Pointer.ToInt64(); }
                catch { faults.Add("pointer unreadable after activation"); return faults; }
                // Activation should have added the officer to both native lists; zero entries for
                // its pointer is a fault.
                if (OcOfficerDiagnostics.CountPointer(PoliceOfficer.Officers, pointer) == 0)
                    faults.Add("clone did not self-register in Officers");
                if (OcOfficerDiagnostics.CountPointer(NPCManager.NPCRegistry, pointer) == 0)
                    faults.Add("clone did not self-register in NPCRegistry");
            }
            catch (Exception ex) { faults.Add("validation threw (" + ex.GetType().Name + ")"); }
            return faults;
        }

        /// <summary>
        /// Cleanup for copies that were already activated: release the GUID, quiesce, despawn if
        /// spawned, destroy immediately, then remove the pointer from Officers, NPCRegistry and
        /// station pools. The pointer is read before destruction; a failed read leaves 0 and skips
        /// list removal.
        /// </summary>
        private void RemoveSpawnedClone(PoliceOfficer officer, GameObject root, NetworkObject network)
        {
            _context._ownGuids.Release(officer.Pointer.ToInt64(), OcOfficerNativeLifetime.DeregisterGuid);
            OcOfficerNativeLifetime.Quiesce(root, officer);
            long pointer; try { pointer = officer.Pointer.ToInt64(); } catch { pointer = 0; }
            try { if (network != null && network.IsSpawned) InstanceFinder.ServerManager.Despawn(
                network, new Il2CppSystem.Nullable<DespawnType>(DespawnType.Destroy)); }
            catch (Exception ex) { _context._warn("OC officer failed-spawn despawn threw (" + ex.GetType().Name + ")."); }
            try { if (root != null) UnityEngine.Object.DestroyImmediate(root); }
            catch (Exception ex) { _context._warn("OC officer failed-spawn destroy threw (" + ex.GetType().Name + ")."); }
            if (pointer != 0)
            {
                RemoveFromOfficers(pointer); RemoveFromRegistry(pointer); RemoveFromStationPools(pointer);
            }
        }

        /// <summary>
        /// Each station and each pool is handled in its own try, so one broken entry does not stop
        /// the rest.
        /// </summary>
        private static void RemoveFromStationPools(long pointer)
        {
            try
            {
                Il2CppSystem.Collections.Generic.List<PoliceStation> stations = PoliceStation.PoliceStations;
                if (stations == null) return;
                for (int i = 0; i < stations.Count; i++)
                {
                    PoliceStation station; try { station = stations[i]; } catch { continue; }
                    if (station == null) continue;
                    try { RemovePointer(station.OfficerPool, pointer); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Drops the officer from its checkpoint behaviour's checkpoint AssignedNPCs list, if it
        /// has one; errors are swallowed.
        /// </summary>
        private static void RemoveFromOwnCheckpoint(PoliceOfficer officer)
        {
            try
            {
                RoadCheckpoint checkpoint = officer.CheckpointBehaviour?.Checkpoint;
                if (checkpoint == null) return;
                RemovePointer(checkpoint.AssignedNPCs, officer.Pointer.ToInt64());
            }
            catch { }
        }

        private static void RemoveFromOfficers(long pointer)
        {
            try { RemovePointer(PoliceOfficer.Officers, pointer); } catch { }
        }

        private static void RemoveFromRegistry(long pointer)
        {
            try { RemovePointer(NPCManager.NPCRegistry, pointer); } catch { }
        }

        /// <summary>
        /// Matches by native pointer and walks backwards so RemoveAt never shifts unvisited items;
        /// every match is removed, e.g. duplicates at indices 5 and 2 both go.
        /// </summary>
        private static void RemovePointer<T>(Il2CppSystem.Collections.Generic.List<T> list, long pointer) where T : NPC
        {
            if (list == null) return;
            for (int i = list.Count - 1; i >= 0; i--)
            {
                try
                {
                    T item = list[i];
                    if (item == null)
                        continue;
                    if (item.Pointer.ToInt64() == pointer)
                        list.RemoveAt(i);
                }
                catch { }
            }
        }

        /// <summary>
        /// Accepts the ref only while its native object is a live, uncollected PoliceOfficer whose
        /// pointer still equals the stored one; null is checked both as a plain reference and
        /// through Unity's equality.
        /// </summary>
        internal static bool TryGetOfficer(OcOfficerCloneRef clone, out PoliceOfficer officer)
        {
            officer = null;
            try
            {
                PoliceOfficer candidate = clone.Native as PoliceOfficer;
                if (candidate is null || candidate == null) return false;
                if (candidate.WasCollected) return false;
                if (candidate.Pointer.ToInt64() != clone.Pointer) return false;
                officer = candidate; return true;
            }
            catch { return false; }
        }
    }
}
