/*
 * Adds a one-off message line to the game's sleep sequence. Like the day clock adapter, it binds
 * its TimeManager.OnSleepStart handler only after load completion and drops it on pre-load, scene
 * change and Dispose. On each sleep start it first tells Chapter3RuntimeService that a sleep
 * began, then asks for that sleep's line. Only a non-null line reaches the game's SleepController
 * as a SleepMessage.
 */
using System;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.UI.SleepMessage;
using Il2CppInterop.Runtime;
using TimeManager = S1API.GameTime.TimeManager;
using S1API.Lifecycle;
using UnityEngine;

namespace OrganizedCrime.Runtime;

/// <summary>
/// Chapter 3's optional overnight line: when a sleep begins, the service's line for that sleep is
/// added as a vanilla sleep message. Fail-closed - a missing line, a missing sleep controller, a failed
/// cast, or an event failure skips the line; the sleep itself is untouched.
/// </summary>
public sealed class Chapter3OvernightLineAdapter : IDisposable
{
    private readonly Chapter3RuntimeService _service;
    private readonly Action<string> _log;
    /// <summary>
    /// The delegate currently added to OnSleepStart, or null when unbound.
    /// </summary>
    private Action? _sleepHandler;
    private bool _lifecycleSubscribed;
    private bool _disposed;

    public Chapter3OvernightLineAdapter(Chapter3RuntimeService service, Action<string>? log = null)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _log = log ?? OrganizedCrimeLog.Warning;
        SubscribeLifecycleEvents();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        UnsubscribeSleep();
        if (_lifecycleSubscribed)
        {
            try { GameLifecycle.OnPreLoad -= HandlePreLoad; } catch { }
            try { GameLifecycle.OnLoadComplete -= HandleLoadComplete; } catch { }
            try { GameLifecycle.OnPreSceneChange -= HandlePreSceneChange; } catch { }
            _lifecycleSubscribed = false;
        }
    }

    private void SubscribeLifecycleEvents()
    {
        GameLifecycle.OnPreLoad += HandlePreLoad;
        GameLifecycle.OnLoadComplete += HandleLoadComplete;
        GameLifecycle.OnPreSceneChange += HandlePreSceneChange;
        _lifecycleSubscribed = true;
    }

    private void HandlePreLoad() => UnsubscribeSleep();
    private void HandleLoadComplete() => SubscribeSleep();
    private void HandlePreSceneChange() => UnsubscribeSleep();

    private void HandleSleepStart()
    {
        if (_disposed)
        {
            return;
        }

        try
        {
            // The service is notified before the line is fetched, and even when no line follows,
            // so its sleep tracking runs on every sleep start.
            _service.NotifySleepStarted();
            string? line = _service.GetOvernightLineForSleep();
            if (line is null)
            {
                return;
            }

            SleepController? controller = NetworkSingleton<SleepController>.Instance;
            // The second comparison uses Unity's overloaded equality, which also treats an object
            // whose native side has been destroyed as null.
            if (controller is null || controller == null)
            {
                _log("Chapter 3 overnight line skipped: no sleep controller.");
                return;
            }

            // Il2CppInterop's TryCast yields null rather than throwing when the message object
            // does not implement the interop ISleepEvent interface.
            ISleepEvent? sleepEvent = new SleepMessage(line, 4f, 100).TryCast<ISleepEvent>();
            if (sleepEvent is null)
            {
                _log("Chapter 3 overnight line skipped: the sleep message did not cast.");
                return;
            }

            controller.AddSleepEvent(sleepEvent);
            _log("Chapter 3 overnight line: \"" + line + "\"");
        }
        catch (Exception exception)
        {
            _log("Chapter 3 overnight line skipped: " + exception.GetType().Name + ".");
        }
    }

    private void SubscribeSleep()
    {
        if (_disposed)
        {
            return;
        }

        try
        {
            _sleepHandler = HandleSleepStart;
            // Removing any earlier copy first keeps the handler attached once; the no-op fallback
            // keeps OnSleepStart non-null when the list empties.
            TimeManager.OnSleepStart = (Action?)Delegate.Remove(TimeManager.OnSleepStart, _sleepHandler) ?? (() => { });
            TimeManager.OnSleepStart += _sleepHandler;
        }
        catch (Exception exception)
        {
            UnsubscribeSleep();
            _log("Chapter 3 overnight line binding failed: " + exception.GetType().Name + ": " + exception.Message);
        }
    }

    private void UnsubscribeSleep()
    {
        try
        {
            // With _sleepHandler already null, Delegate.Remove returns the list unchanged, so an
            // unbound call only swaps a null list for the no-op.
            TimeManager.OnSleepStart = (Action?)Delegate.Remove(TimeManager.OnSleepStart, _sleepHandler) ?? (() => { });
        }
        catch (Exception exception)
        {
            _log("Chapter 3 overnight line unbinding failed: " + exception.GetType().Name + ": " + exception.Message);
        }
        finally
        {
            // Cleared in finally so a failed removal still lets the next binding start fresh.
            _sleepHandler = null;
        }
    }
}
