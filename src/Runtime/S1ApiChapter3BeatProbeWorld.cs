/*
 * Reads the local player's health, life, invincibility, cash and online balances, hotbar items,
 * position, elapsed days, clock time and pursuit level into a Chapter3BeatSnapshot, and reads or
 * sets player invincibility. Each Try method returns false with a reason rather than throwing,
 * whether the world is disposed, the local player is missing or a read throws. A thrown exception
 * is also sent to the warn callback by type name only. Inner reads for pursuit, time and hotbar
 * slots fall back to "unreadable", -1 or a skipped entry, so one bad field does not fail the whole
 * snapshot.
 */
using System;
using System.Collections.Generic;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;
using S1API.GameTime;
using Player = S1API.Entities.Player;
using S1API.Money;

namespace OrganizedCrime.Runtime;
/// <summary>Production read/grant surface behind the Chapter 3 beat probe.</summary>
public sealed class S1ApiChapter3BeatProbeWorld : IChapter3BeatProbeWorld, IDisposable
{
    private readonly Action<string> _warn;
    private readonly Func<bool> _isHost;
    private bool _disposed;

    public S1ApiChapter3BeatProbeWorld(Action<string> warn, Func<bool> isHost)
    {
        _warn = warn ?? throw new ArgumentNullException(nameof(warn));
        _isHost = isHost ?? throw new ArgumentNullException(nameof(isHost));
    }

    public bool IsHost
    {
        get
        {
            // A host check that throws is reported as not being the host.
            try { return _isHost(); }
            catch { return false; }
        }
    }

    public bool TryReadSnapshot(out Chapter3BeatSnapshot snapshot, out string reason)
    {
        return TryReadSnapshotCore(out snapshot, out reason);
    }

    public bool TryReadInvincible(out bool on, out string reason)
    {
        on = false;
        reason = string.Empty;
        // The disposed flag is checked before any game object is touched, so a disposed world
        // never reaches Player.Local.
        if (_disposed) { reason = "the beat probe world is disposed."; return false; }
        try
        {
            var player = Player.Local;
            if (player == null) { reason = "the local player was missing."; return false; }
            on = player.IsInvincible;
            return true;
        }
        catch (Exception exception)
        {
            FailClosed("read invincible", exception);
            reason = "reading invincibility threw.";
            return false;
        }
    }

    public bool TrySetInvincible(bool on, out string reason)
    {
        reason = string.Empty;
        if (_disposed) { reason = "the beat probe world is disposed."; return false; }
        try
        {
            var player = Player.Local;
            if (player == null) { reason = "the local player was missing."; return false; }
            player.IsInvincible = on;
            return true;
        }
        catch (Exception exception)
        {
            FailClosed("set invincible", exception);
            reason = "setting invincibility threw.";
            return false;
        }
    }

    public void Dispose()
    {
        // Dispose only sets the flag and releases nothing. Every later Try call fails with the
        // disposed reason.
        _disposed = true;
    }

    private bool TryReadSnapshotCore(out Chapter3BeatSnapshot snapshot, out string reason)
    {
        // The snapshot starts as the empty value, so callers get a defined snapshot even when the
        // method returns false.
        snapshot = EmptySnapshot();
        reason = string.Empty;
        if (_disposed) { reason = "the beat probe world is disposed."; return false; }
        try
        {
            var player = Player.Local;
            if (player == null) { reason = "the local player was missing."; return false; }
            var position = player.Position;
            string pursuit;
            // Pursuit is read in its own try. A throw or null CrimeData yields "unreadable" while
            // the rest of the snapshot still succeeds.
            try
            {
                var crimeData = player.CrimeData;
                pursuit = crimeData == null
                    ? "unreadable"
                    : crimeData.CurrentPursuitLevel.ToString();
            }
            catch { pursuit = "unreadable"; }
            int days; string time;
            // Days and time are reset together. If formatting the time throws after days was read,
            // days still becomes -1.
            try { days = TimeManager.ElapsedDays; time = TimeManager.GetFormatted12HourTime(); }
            catch { days = -1; time = "unreadable"; }
            snapshot = new Chapter3BeatSnapshot(
                player.CurrentHealth,
                player.MaxHealth,
                !player.IsDead,
                player.IsInvincible,
                Money.GetCashBalance(),
                Money.GetOnlineBalance(),
                ReadSlots(),
                position.x, position.y, position.z,
                days,
                time,
                pursuit);
            return true;
        }
        catch (Exception exception)
        {
            FailClosed("read snapshot", exception);
            reason = "reading the snapshot threw.";
            return false;
        }
    }

    private IReadOnlyList<Chapter3BeatSlot> ReadSlots()
    {
        var slots = new List<Chapter3BeatSlot>();
        try
        {
            // Each missing layer (no singleton, null inventory, null hotbar) returns an empty list
            // rather than failing the snapshot.
            if (!PlayerSingleton<PlayerInventory>.InstanceExists) return slots;
            var inventory = PlayerSingleton<PlayerInventory>.Instance;
            if (inventory == null) return slots;
            var hotbar = inventory.hotbarSlots;
            if (hotbar == null) return slots;
            foreach (var slot in hotbar)
            {
                if (slot == null) continue;
                string id;
                try { id = slot.ItemInstance?.GetItemData()?.ID ?? string.Empty; }
                catch { id = string.Empty; }
                // Slots whose item or ID is missing, blank or unreadable are left out. A quantity
                // that throws is kept as 0.
                if (string.IsNullOrWhiteSpace(id)) continue;
                var quantity = 0;
                try { quantity = slot.Quantity; }
                catch { }
                slots.Add(new Chapter3BeatSlot(id, quantity));
            }
        }
        catch (Exception exception)
        {
            // A failure partway through the loop keeps the slots already added. It is warned about
            // and not rethrown, so the snapshot still succeeds.
            _warn($"Chapter 3 beat probe slot read failed: {exception.GetType().Name}.");
        }
        return slots;
    }

    private void FailClosed(string what, Exception exception)
    {
        _warn($"Chapter 3 beat probe {what} failed closed: {exception.GetType().Name}.");
    }

    private static Chapter3BeatSnapshot EmptySnapshot()
    {
        // Uses the same markers as the inner fallbacks: -1 days and "unreadable" for time and
        // pursuit, so an empty snapshot reads as unreadable rather than as a real day zero.
        return new Chapter3BeatSnapshot(
            0, 0, false, false, 0, 0, Array.Empty<Chapter3BeatSlot>(),
            0, 0, 0, -1, "unreadable", "unreadable");
    }
}
