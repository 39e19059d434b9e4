using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.Persistence.Loaders;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Property;
using OrganizedCrime.Model;
using UnityEngine;

namespace OrganizedCrime.Runtime;

/// <summary>
/// Takes the Fish Warehouse's record out of the vanilla property load on the authoritative host
/// and hands it to the capture service; every other record, and every record on a client, loads
/// as the game loads it.
/// </summary>
internal static class FishWarehousePropertyLoadCapturePatch
{
    private static Func<bool>? _isHost;
    private static Func<string?>? _saveFolder;
    private static FishWarehousePropertyCaptureService? _capture;
    private static Action<string>? _log;

    public static void Apply(Harmony harmony, Func<bool> isHost, Func<string?> saveFolder, FishWarehousePropertyCaptureService capture, Action<string> log)
    {
        _isHost = isHost;
        _saveFolder = saveFolder;
        _capture = capture;
        _log = log;
        harmony.Patch(
            AccessTools.DeclaredMethod(typeof(PropertyLoader), nameof(PropertyLoader.Load), new[] { typeof(string) }),
            prefix: new HarmonyMethod(typeof(FishWarehousePropertyLoadCapturePatch), nameof(Prefix)));
    }

    public static void Reset()
    {
        _isHost = null;
        _saveFolder = null;
        _capture = null;
        _log = null;
    }

    private static bool Prefix(string mainPath)
    {
        try
        {
            if (_capture is null || _isHost?.Invoke() != true
                || !string.Equals(System.IO.Path.GetFileNameWithoutExtension(mainPath), RuntimePropertyDefinition.FishWarehouse.PropertyCode, StringComparison.Ordinal))
            {
                return true;
            }

            return _capture.Capture(mainPath, _saveFolder?.Invoke()).RunOriginal;
        }
        catch (Exception error)
        {
            _log?.Invoke("Fish Warehouse property capture failed safely: " + error.Message);
            return true;
        }
    }
}

/// <summary>
/// While the warehouse's native record on disk is the only good copy, the host's property save
/// writes nothing for it (an empty result), so the game keeps the old record.
/// </summary>
internal static class FishWarehouseNativePropertyWriteGuardPatch
{
    private static Func<bool>? _isHost;
    private static Func<bool>? _isDegraded;

    public static void Apply(Harmony harmony, Func<bool> isHost, Func<bool> isDegraded)
    {
        _isHost = isHost;
        _isDegraded = isDegraded;
        harmony.Patch(
            AccessTools.DeclaredMethod(typeof(Property), nameof(Property.GetSaveString)),
            prefix: new HarmonyMethod(typeof(FishWarehouseNativePropertyWriteGuardPatch), nameof(Prefix)));
    }

    public static void Reset()
    {
        _isHost = null;
        _isDegraded = null;
    }

    internal static FishWarehousePropertyWriteGuardDecision Decide(string propertyCode, bool isHost, bool isDegraded) =>
        isHost && isDegraded && propertyCode == RuntimePropertyDefinition.FishWarehouse.PropertyCode
            ? FishWarehousePropertyWriteGuardDecision.SuppressWithEmptyResult
            : FishWarehousePropertyWriteGuardDecision.RunOriginal;

    private static bool Prefix(Property __instance, ref string __result)
    {
        if (_isHost is null || _isDegraded is null
            || Decide(__instance.PropertyCode, _isHost(), _isDegraded()) == FishWarehousePropertyWriteGuardDecision.RunOriginal)
        {
            return true;
        }

        __result = string.Empty;
        return false;
    }
}

/// <summary>
/// Holds saved deliveries to the Fish Warehouse until its runtime property can receive them (the
/// game would drop them otherwise); the replay releases the held ones.
/// </summary>
internal static class FishWarehouseDeliveryRestorePatch
{
    private static readonly List<DeliveryInstance> Held = new();
    private static Func<bool>? _isReady;
    private static Action<string>? _log;

    public static void Apply(Harmony harmony, Func<bool> isReady, Action<string> log)
    {
        _isReady = isReady;
        _log = log;
        harmony.Patch(
            AccessTools.DeclaredMethod(typeof(DeliveryManager), nameof(DeliveryManager.RestoreDelivery)),
            prefix: new HarmonyMethod(typeof(FishWarehouseDeliveryRestorePatch), nameof(Prefix)));
    }

    /// <summary>
    /// Restores every held delivery now; one that is held again (the property still cannot
    /// receive it) makes the flush unsuccessful.
    /// </summary>
    public static FishWarehouseDeliveryRestoreFlushResult Flush()
    {
        var manager = Il2CppScheduleOne.DevUtilities.NetworkSingleton<DeliveryManager>.Instance;
        if (manager == null)
        {
            return new FishWarehouseDeliveryRestoreFlushResult(Held.Count == 0, 0, "the delivery manager is not loaded.");
        }

        var pending = Held.ToArray();
        Held.Clear();
        foreach (var delivery in pending)
        {
            manager.RestoreDelivery(delivery);
        }

        var released = pending.Length - Held.Count;
        if (released > 0)
        {
            _log?.Invoke($"Fish Warehouse released {released} held deliver{(released == 1 ? "y" : "ies")}.");
        }

        return new FishWarehouseDeliveryRestoreFlushResult(Held.Count == 0, released, Held.Count == 0 ? null : "the warehouse cannot receive deliveries yet.");
    }

    /// <summary>
    /// The game saves only the deliveries in play, so the held ones are put in play while it writes
    /// its save (from save start to save complete) and held again after it.
    /// </summary>
    public static void ShowHeldToSave(bool saving)
    {
        var deliveries = Il2CppScheduleOne.DevUtilities.NetworkSingleton<DeliveryManager>.Instance?.Deliveries;
        foreach (var delivery in Held)
        {
            if (saving) deliveries?.Add(delivery);
            else deliveries?.Remove(delivery);
        }
    }

    /// <summary>
    /// Drops what is held from the last load. It runs before every load as well as at teardown,
    /// so the readiness check stays in place until the next Apply replaces it.
    /// </summary>
    public static void Reset()
    {
        Held.Clear();
    }

    private static bool Prefix(DeliveryInstance delivery)
    {
        if (_isReady is null || delivery?.DestinationCode != RuntimePropertyDefinition.FishWarehouse.PropertyCode || _isReady())
        {
            return true;
        }

        Held.Add(delivery);
        return false;
    }
}

/// <summary>
/// The management clipboard opens on the property the game puts the player in, which the
/// runtime warehouse never is; while he stands in the warehouse room it opens on the warehouse.
/// </summary>
internal static class FishWarehouseManagementCanvasPatch
{
    private static Property? _target;

    public static void Apply(Harmony harmony)
    {
        harmony.Patch(
            AccessTools.DeclaredMethod(typeof(ManagementClipboard), nameof(ManagementClipboard.Open)),
            postfix: new HarmonyMethod(typeof(FishWarehouseManagementCanvasPatch), nameof(Postfix)));
    }

    public static void SetTargetProperty(Property? property) => _target = property;

    private static void Postfix(ManagementClipboard __instance)
    {
        var target = _target;
        var player = Player.Local;
        if (target == null || player == null || __instance.CurrentProperty != null)
        {
            return;
        }

        var local = target.transform.InverseTransformPoint(player.transform.position);
        if (FishWarehousePropertyBoundsDefinition.Contains(local.x, local.y, local.z))
        {
            __instance.CurrentProperty = target;
        }
    }
}

/// <summary>
/// The game places items only inside a property's native bounds, which cover only part of the
/// warehouse room; for the Fish Warehouse the room's own bounds decide.
/// </summary>
internal static class FishWarehouseNativeGridPlacementPatches
{
    public static void Apply(Harmony harmony)
    {
        harmony.Patch(
            AccessTools.DeclaredMethod(typeof(GridPlacement), nameof(GridPlacement.CanPlace)),
            prefix: new HarmonyMethod(typeof(FishWarehouseNativeGridPlacementPatches), nameof(Prefix)));
    }

    private static bool Prefix(Property property, Vector3 worldPosition, ref bool __result)
    {
        if (property == null || property.PropertyCode != RuntimePropertyDefinition.FishWarehouse.PropertyCode)
        {
            return true;
        }

        var local = property.transform.InverseTransformPoint(worldPosition);
        __result = property.IsOwned && FishWarehousePropertyBoundsDefinition.Contains(local.x, local.y, local.z);
        return false;
    }
}

/// <summary>
/// The game forgets a dock's van when it no longer sees it parked, and the runtime warehouse's
/// dock does not see it; a van that still carries goods keeps its place at the warehouse dock.
/// </summary>
internal static class FishWarehouseDockOccupantRefreshPatch
{
    public static void Apply(Harmony harmony)
    {
        harmony.Patch(
            AccessTools.DeclaredMethod(typeof(LoadingDock), nameof(LoadingDock.RefreshOccupant)),
            prefix: new HarmonyMethod(typeof(FishWarehouseDockOccupantRefreshPatch), nameof(Prefix)));
    }

    private static bool Prefix(LoadingDock __instance)
    {
        var van = __instance.DynamicOccupant;
        var cargo = van != null ? van.Storage : null;
        return !FishWarehouseDockOccupantRefreshPolicy.ShouldSuppressOccupantClear(
            __instance.ParentProperty != null && __instance.ParentProperty.PropertyCode == RuntimePropertyDefinition.FishWarehouse.PropertyCode,
            van != null,
            cargo != null && cargo.ItemSlots.ToArray().Any(slot => slot != null && slot.Quantity > 0));
    }
}
