/*
 * Wraps the game and S1API calls a beating sequence needs, and gives each operation the same
 * shape. It refuses once disposed, checks that the singleton or player it needs exists, catches
 * exceptions, logs them through FailClosed and returns false with a reason string. The shared
 * state is _locked plus the three prior-state fields. TryLock writes them and TryUnlock reads
 * them, and _locked is cleared only when every restore step succeeds. TryUnlock skips the disposed
 * check, so Dispose can mark the object disposed first and still hand the player's state back.
 */
using System;
using System.Collections.Generic;
using Il2CppFishNet.Object;
using S1API.Property;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.PlayerScripts.Health;
using Il2CppScheduleOne.UI;

namespace OrganizedCrime.Runtime;

/// <summary>
/// The world-side port behind <see cref="IChapter3BeatingWorld"/>: reading and setting the
/// player's health, locking movement, inventory and invincibility, fading the screen, jolting the
/// camera, moving the player to a wake spot at a property and opening the hospital bill.
///
/// The lock takes one prior-state snapshot that <see cref="TryUnlock"/> and <see cref="Dispose"/>
/// hand back; a second lock while held is a no-op, never a re-snapshot of the locked state.
/// </summary>
public sealed class S1ApiChapter3BeatingWorld : IChapter3BeatingWorld, IDisposable
{
    /// <summary>
    /// Receives one-line messages that name the failed operation and the exception type.
    /// </summary>
    private readonly Action<string> _warn;
    /// <summary>
    /// Read only through IsHost.
    /// </summary>
    private readonly Func<bool> _isHost;
    private bool _disposed;
    /// <summary>
    /// True from a successful TryLock until a TryUnlock in which every restore step succeeded;
    /// TryLock and TryUnlock both return early on it.
    /// </summary>
    private bool _locked;
    /// <summary>
    /// Written only by TryLock just before applying the lock and read only by TryUnlock while
    /// _locked is true.
    /// </summary>
    private bool _priorInvincible;
    private bool _priorCanMove = true;
    private bool _priorEquipping = true;

    public S1ApiChapter3BeatingWorld(Action<string> warn, Func<bool> isHost)
    {
        _warn = warn ?? throw new ArgumentNullException(nameof(warn));
        _isHost = isHost ?? throw new ArgumentNullException(nameof(isHost));
    }

    /// <summary>
    /// The injected host check. Fail-closed: a thrown read is "not host".
    /// </summary>
    public bool IsHost
    {
        get
        {
            try
            {
                return _isHost();
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Whether the local player exists and is spawned; false on any failure.
    /// </summary>
    public bool IsPlayerSpawned
    {
        get
        {
            try
            {
                Player? player = Player.Local;
                return player is not null && player.IsSpawned;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Reads through the S1API player wrapper and, unlike TrySetHealth, does not require the player
    /// to be spawned or alive; both outputs stay 0 on failure.
    /// </summary>
    public bool TryReadHealth(out float health, out float maxHealth, out string reason)
    {
        health = 0f;
        maxHealth = 0f;
        reason = string.Empty;
        if (_disposed)
        {
            reason = "the beating world is disposed.";
            return false;
        }

        try
        {
            global::S1API.Entities.Player? player = global::S1API.Entities.Player.Local;
            if (player == null)
            {
                reason = "the local player was missing.";
                return false;
            }

            health = player.CurrentHealth;
            maxHealth = player.MaxHealth;
            return true;
        }
        catch (Exception exception)
        {
            FailClosed("read health", exception);
            reason = "reading health threw.";
            return false;
        }
    }

    public bool TrySetHealth(float health, out string reason)
    {
        reason = string.Empty;
        if (_disposed)
        {
            reason = "the beating world is disposed.";
            return false;
        }

        try
        {
            // TryGetSpawnedHealth fills reason on each of its null paths, so that reason is what
            // the caller receives.
            PlayerHealth? playerHealth = TryGetSpawnedHealth(out reason);
            if (playerHealth is null)
            {
                return false;
            }

            // A dead player's health is left unchanged.
            if (playerHealth.IsAlive == false)
            {
                reason = "the player is not up.";
                return false;
            }

            // Clamped to at least 1, so a request of 0 or -20 sets health to 1 and this call never
            // brings the player to zero.
            playerHealth.SetHealth(Math.Max(1f, health));
            return true;
        }
        catch (Exception exception)
        {
            FailClosed("set health", exception);
            reason = "setting health threw.";
            return false;
        }
    }

    public bool TryLock(out string reason)
    {
        reason = string.Empty;
        if (_disposed)
        {
            reason = "the beating world is disposed.";
            return false;
        }

        if (_locked)
        {
            // Returns true with an empty reason, leaving the original snapshot in place.
            return true;
        }

        try
        {
            // Both player objects are needed: the S1API wrapper for invincibility and the game
            // Player for the spawn check.
            global::S1API.Entities.Player? player = global::S1API.Entities.Player.Local;
            if (player == null)
            {
                reason = "the local player was missing.";
                return false;
            }

            Player? localPlayer = Player.Local;
            if (localPlayer is null || localPlayer.IsSpawned == false)
            {
                reason = "the local player is not spawned yet.";
                return false;
            }

            PlayerMovement? movement = TryResolveMovement();
            if (movement is null)
            {
                reason = "the player movement was missing.";
                return false;
            }

            // All four dependencies are checked before any state changes, so a failed check leaves
            // the player untouched and _locked false.
            if (PlayerSingleton<PlayerInventory>.InstanceExists == false
                || PlayerSingleton<PlayerInventory>.Instance is null)
            {
                reason = "the player inventory was missing.";
                return false;
            }

            // The snapshot must come before the three changes below; reading afterwards would
            // record the locked values, and unlocking would then keep the player frozen.
            _priorInvincible = player.IsInvincible;
            _priorCanMove = movement.CanMove;
            _priorEquipping = PlayerSingleton<PlayerInventory>.Instance.EquippingEnabled;

            player.IsInvincible = true;
            movement.CanMove = false;
            // The whole inventory is disabled here, while TryUnlock turns it back on
            // unconditionally and restores only the equipping flag from the snapshot.
            PlayerSingleton<PlayerInventory>.Instance.SetInventoryEnabled(false);

            _locked = true;
            return true;
        }
        catch (Exception exception)
        {
            FailClosed("lock", exception);
            reason = "locking the player threw.";
            return false;
        }
    }

    /// <summary>
    /// The disposed check is absent here, which lets Dispose call this after setting _disposed;
    /// when nothing is locked it returns true at once.
    /// </summary>
    public bool TryUnlock(out string reason)
    {
        reason = string.Empty;
        if (_locked == false)
        {
            return true;
        }

        // Each restore step has its own try, so one failing step does not skip the others; every
        // failure adds a line here.
        List<string> problems = new();
        try
        {
            global::S1API.Entities.Player? player = global::S1API.Entities.Player.Local;
            if (player == null)
            {
                problems.Add("the local player was missing.");
            }
            else
            {
                try
                {
                    PlayerMovement? playerMovement = TryResolveMovement();
                    if (playerMovement is null)
                    {
                        problems.Add("the player movement was missing.");
                    }
                    else
                    {
                        playerMovement.CanMove = _priorCanMove;
                    }
                }
                catch (Exception exception)
                {
                    problems.Add($"movement threw {exception.GetType().Name}.");
                }

                try
                {
                    if (PlayerSingleton<PlayerInventory>.InstanceExists == false
                        || PlayerSingleton<PlayerInventory>.Instance is null)
                    {
                        problems.Add("the player inventory was missing.");
                    }
                    else
                    {
                        PlayerSingleton<PlayerInventory>.Instance.SetInventoryEnabled(true);
                        PlayerSingleton<PlayerInventory>.Instance.SetEquippingEnabled(_priorEquipping);
                    }
                }
                catch (Exception exception)
                {
                    problems.Add($"inventory threw {exception.GetType().Name}.");
                }

                try
                {
                    player.IsInvincible = _priorInvincible;
                }
                catch (Exception exception)
                {
                    problems.Add($"invincibility threw {exception.GetType().Name}.");
                }
            }

            // This sits outside the player branch, so a shown overlay is closed even when the
            // local player is missing.
            try
            {
                if (Singleton<BlackOverlay>.InstanceExists && Singleton<BlackOverlay>.Instance is not null
                    && Singleton<BlackOverlay>.Instance.isShown)
                {
                    // The same close as TryFadeIn, so a screen left black by an unmatched
                    // TryFadeOut is cleared on unlock.
                    Singleton<BlackOverlay>.Instance.Close(0.5f);
                }
            }
            catch (Exception exception)
            {
                problems.Add($"overlay threw {exception.GetType().Name}.");
            }
        }
        catch (Exception exception)
        {
            problems.Add($"unlock threw {exception.GetType().Name}.");
        }

        // Example: the movement singleton is missing while inventory and invincibility restore.
        // The reason is then "the player movement was missing." and _locked stays true, so a retry
        // runs every step again, including those that already succeeded.
        if (problems.Count == 0)
        {
            _locked = false;
            return true;
        }

        // A partial restore stays locked, so a later unlock or Dispose retries instead of
        // abandoning a frozen player.
        reason = string.Join(" ", problems);
        return false;
    }

    public bool TryFadeOut(out string reason)
    {
        reason = string.Empty;
        if (_disposed)
        {
            reason = "the beating world is disposed.";
            return false;
        }

        try
        {
            if (Singleton<BlackOverlay>.InstanceExists == false || Singleton<BlackOverlay>.Instance is null)
            {
                reason = "the black overlay was missing.";
                return false;
            }

            // The same argument is passed to Close in TryFadeIn and TryUnlock.
            Singleton<BlackOverlay>.Instance.Open(0.5f);
            return true;
        }
        catch (Exception exception)
        {
            FailClosed("fade out", exception);
            reason = "fading out threw.";
            return false;
        }
    }

    public bool TryFadeIn(out string reason)
    {
        reason = string.Empty;
        if (_disposed)
        {
            reason = "the beating world is disposed.";
            return false;
        }

        try
        {
            if (Singleton<BlackOverlay>.InstanceExists == false || Singleton<BlackOverlay>.Instance is null)
            {
                reason = "the black overlay was missing.";
                return false;
            }

            Singleton<BlackOverlay>.Instance.Close(0.5f);
            return true;
        }
        catch (Exception exception)
        {
            FailClosed("fade in", exception);
            reason = "fading in threw.";
            return false;
        }
    }

    public bool TryJoltCamera(out string reason)
    {
        reason = string.Empty;
        if (_disposed)
        {
            reason = "the beating world is disposed.";
            return false;
        }

        try
        {
            if (PlayerSingleton<PlayerCamera>.InstanceExists == false
                || PlayerSingleton<PlayerCamera>.Instance is null)
            {
                reason = "the player camera was missing.";
                return false;
            }

            // The camera jolt has no state to restore.
            PlayerSingleton<PlayerCamera>.Instance.JoltCamera();
            return true;
        }
        catch (Exception exception)
        {
            FailClosed("jolt camera", exception);
            reason = "jolting the camera threw.";
            return false;
        }
    }

    /// <summary>
    /// Teleports the player one unit above the exterior spawn position of the last visited property,
    /// or else the first owned one, turns them to the property's default rotation and resets the
    /// camera.
    /// </summary>
    public bool TryMoveToWake(out (float X, float Y, float Z) wokeAt, out string propertyCode, out string reason)
    {
        wokeAt = (0f, 0f, 0f);
        propertyCode = string.Empty;
        reason = string.Empty;
        if (_disposed)
        {
            reason = "the beating world is disposed.";
            return false;
        }

        try
        {
            // The S1API wrapper supplies LastVisitedProperty, which picks the wake property.
            global::S1API.Entities.Player? player = global::S1API.Entities.Player.Local;
            if (player == null)
            {
                reason = "the local player was missing.";
                return false;
            }

            // The last visited property first, with the first owned property as the fallback.
            PropertyWrapper? property = player.LastVisitedProperty ?? FirstProperty();
            if (property == null)
            {
                reason = "no property to wake at.";
                return false;
            }

            // One unit up from the exterior spawn; for example, a spawn at (10, 0, 5) gives (10,
            // 1, 5), which is also reported through wokeAt.
            var wake = property.ExteriorSpawnPosition + UnityEngine.Vector3.up;

            // Used only for the rotation below; a null player just skips that step.
            Player? localPlayer = Player.Local;
            PlayerMovement? movement = TryResolveMovement();
            if (movement is null)
            {
                reason = "the player movement was missing.";
                return false;
            }

            // The teleport is the only step here that can fail the method; the rotation and camera
            // reset that follow are best-effort, logged on failure, and the method still returns
            // true.
            movement.Teleport(wake, false);

            try
            {
                var transform = localPlayer?.gameObject?.transform;
                if (transform is not null)
                {
                    transform.rotation = UnityEngine.Quaternion.Euler(0f, property.DefaultRotation, 0f);
                }
            }
            catch (Exception exception)
            {
                _warn($"Chapter 3 beating wake rotation failed: {exception.GetType().Name}.");
            }

            try
            {
                if (PlayerSingleton<PlayerCamera>.InstanceExists && PlayerSingleton<PlayerCamera>.Instance is not null)
                {
                    PlayerSingleton<PlayerCamera>.Instance.ResetRotation();
                }
            }
            catch (Exception exception)
            {
                _warn($"Chapter 3 beating camera reset failed: {exception.GetType().Name}.");
            }

            wokeAt = (wake.x, wake.y, wake.z);
            // A null property code is reported as "unknown".
            propertyCode = property.PropertyCode ?? "unknown";
            return true;
        }
        catch (Exception exception)
        {
            FailClosed("move to wake", exception);
            reason = "moving to the wake spot threw.";
            return false;
        }
    }

    public bool TryOpenBill(out string reason)
    {
        reason = string.Empty;
        if (_disposed)
        {
            reason = "the beating world is disposed.";
            return false;
        }

        try
        {
            if (Singleton<HospitalBillScreen>.InstanceExists == false
                || Singleton<HospitalBillScreen>.Instance is null)
            {
                reason = "the hospital bill screen was missing.";
                return false;
            }

            // The arrested flag is cleared after Open; if that write throws, the failure is logged
            // and the bill still counts as opened.
            Singleton<HospitalBillScreen>.Instance.Open();
            try
            {
                // This bill is not for an arrest.
                Singleton<HospitalBillScreen>.Instance.arrested = false;
            }
            catch (Exception exception)
            {
                _warn($"Chapter 3 beating bill arrested flag failed: {exception.GetType().Name}.");
            }

            return true;
        }
        catch (Exception exception)
        {
            FailClosed("open bill", exception);
            reason = "opening the bill threw.";
            return false;
        }
    }

    /// <summary>
    /// Marks the world disposed and hands the locked player's prior state back.
    /// </summary>
    public void Dispose()
    {
        // Disposed is set first so every other Try method refuses from now on; the unlock result
        // is discarded, and a failed restore leaves _locked true.
        _disposed = true;
        _ = TryUnlock(out _);
    }

    /// <summary>
    /// Returns the first owned property, or null when the list is null, empty or throws.
    /// </summary>
    private static PropertyWrapper? FirstProperty()
    {
        try
        {
            var owned = PropertyManager.GetOwnedProperties();
            if (owned == null)
            {
                return null;
            }

            foreach (PropertyWrapper property in owned)
            {
                return property;
            }

            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// No try here; exceptions reach the caller's catch in TrySetHealth.
    /// </summary>
    private static PlayerHealth? TryGetSpawnedHealth(out string reason)
    {
        reason = string.Empty;
        Player? player = Player.Local;
        if (player is null)
        {
            reason = "the local player was missing.";
            return null;
        }

        if (player.IsSpawned == false)
        {
            reason = "the local player is not spawned yet.";
            return null;
        }

        PlayerHealth? health = player.Health;
        if (health is null)
        {
            reason = "the player health was missing.";
            return null;
        }

        return health;
    }

    /// <summary>
    /// Null when the movement singleton does not exist or reading it throws.
    /// </summary>
    private static PlayerMovement? TryResolveMovement()
    {
        try
        {
            if (PlayerSingleton<PlayerMovement>.InstanceExists == false)
            {
                return null;
            }

            return PlayerSingleton<PlayerMovement>.Instance;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Logs only the exception type name, not its message or stack.
    /// </summary>
    private void FailClosed(string what, Exception exception)
    {
        _warn($"Chapter 3 beating {what} failed closed: {exception.GetType().Name}.");
    }
}
