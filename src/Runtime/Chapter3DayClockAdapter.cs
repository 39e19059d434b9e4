/*
 * Bridges the game clock to Chapter 3 listeners. The constructor hooks game-lifecycle events at
 * once, but the day-pass and week-pass hooks on TimeManager exist only between load completion and
 * the next pre-load or scene change. While bound, each day or week rollover reaches
 * HandleDayPassed or HandleWeekPassed. Those handlers re-raise DayPassed or WeekPassed, catching
 * and logging any subscriber exception. The handler fields record what is currently bound, so
 * unbinding removes exactly that delegate, and _disposed stops any rebinding or forwarding after
 * Dispose.
 */
using System;
using S1API.GameTime;
using S1API.Lifecycle;

namespace OrganizedCrime.Runtime;

public sealed class Chapter3DayClockAdapter : IChapter3DayClock, IDisposable
{
    private readonly Action<string> _log;
    /// <summary>
    /// Holds the delegate currently added to TimeManager.OnDayPass, or null when unbound; the week
    /// field plays the same role for OnWeekPass.
    /// </summary>
    private Action? _dayPassHandler;
    private Action? _weekPassHandler;
    private bool _lifecycleSubscribed;
    private bool _disposed;

    public Chapter3DayClockAdapter(Action<string>? log = null)
    {
        // Warning sink for read, binding and forwarding failures; a null argument falls back to
        // OrganizedCrimeLog.Warning.
        _log = log ?? OrganizedCrimeLog.Warning;
        SubscribeLifecycleEvents();
    }

    public event Action? DayPassed;
    public event Action? WeekPassed;

    public bool TryReadElapsedDays(out int elapsedDays)
    {
        // Set before the read so a failed read hands back 0 alongside false.
        elapsedDays = 0;

        try
        {
            elapsedDays = TimeManager.ElapsedDays;
            return true;
        }
        catch (Exception exception)
        {
            _log("Chapter 3 clock read failed: " + exception.GetType().Name + ": " + exception.Message);
            return false;
        }
    }

    public void Dispose()
    {
        // Repeated calls return here, so teardown and event clearing run once.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        UnsubscribeDayPass();
        UnsubscribeWeekPass();

        if (_lifecycleSubscribed)
        {
            // Each removal sits in its own try so a failure on one lifecycle event does not leave
            // the other two attached.
            try { GameLifecycle.OnPreLoad -= HandlePreLoad; } catch { }
            try { GameLifecycle.OnLoadComplete -= HandleLoadComplete; } catch { }
            try { GameLifecycle.OnPreSceneChange -= HandlePreSceneChange; } catch { }
            _lifecycleSubscribed = false;
        }

        // Drops every listener reference so a disposed adapter no longer keeps its subscribers
        // reachable.
        DayPassed = null;
        WeekPassed = null;
    }

    private void SubscribeLifecycleEvents()
    {
        GameLifecycle.OnPreLoad += HandlePreLoad;
        GameLifecycle.OnLoadComplete += HandleLoadComplete;
        GameLifecycle.OnPreSceneChange += HandlePreSceneChange;
        _lifecycleSubscribed = true;
    }

    private void HandlePreLoad()
    {
        UnsubscribeDayPass();
        UnsubscribeWeekPass();
    }

    private void HandleLoadComplete()
    {
        SubscribeDayPass();
        SubscribeWeekPass();
    }

    private void HandlePreSceneChange()
    {
        UnsubscribeDayPass();
        UnsubscribeWeekPass();
    }

    private void HandleDayPassed()
    {
        if (_disposed)
        {
            return;
        }

        // A throwing subscriber is caught here rather than escaping into the game's day-pass
        // callback; as with any multicast invoke, subscribers after it in the list miss that day.
        try
        {
            DayPassed?.Invoke();
        }
        catch (Exception exception)
        {
            _log("Chapter 3 day-pass forwarding failed: " + exception.GetType().Name + ": " + exception.Message);
        }
    }

    private void HandleWeekPassed()
    {
        if (_disposed)
        {
            return;
        }

        try
        {
            WeekPassed?.Invoke();
        }
        catch (Exception exception)
        {
            _log("Chapter 3 week-pass forwarding failed: " + exception.GetType().Name + ": " + exception.Message);
        }
    }

    private void SubscribeDayPass()
    {
        if (_disposed)
        {
            return;
        }

        try
        {
            _dayPassHandler = HandleDayPassed;
            // Delegates compare by target and method, so removing an earlier copy before adding
            // keeps the handler bound once even if load completion fires twice; the ?? leaves a
            // no-op instead of null when the list empties.
            TimeManager.OnDayPass = (Action?)Delegate.Remove(TimeManager.OnDayPass, _dayPassHandler) ?? (() => { });
            TimeManager.OnDayPass += _dayPassHandler;
        }
        catch (Exception exception)
        {
            // Undoes a half-done binding so the field never claims a handler that may not be
            // attached.
            UnsubscribeDayPass();
            _log("Chapter 3 day-pass binding failed: " + exception.GetType().Name + ": " + exception.Message);
        }
    }

    private void UnsubscribeDayPass()
    {
        try
        {
            if (_dayPassHandler is not null)
            {
                TimeManager.OnDayPass = (Action?)Delegate.Remove(TimeManager.OnDayPass, _dayPassHandler) ?? (() => { });
            }
        }
        catch (Exception exception)
        {
            _log("Chapter 3 day-pass unsubscription failed: " + exception.GetType().Name + ": " + exception.Message);
        }
        finally
        {
            // Cleared even when removal throws, so the next SubscribeDayPass starts from an
            // unbound state.
            _dayPassHandler = null;
        }
    }

    private void SubscribeWeekPass()
    {
        if (_disposed)
        {
            return;
        }

        try
        {
            _weekPassHandler = HandleWeekPassed;
            // Same single-binding step as the day-pass hook, applied to OnWeekPass.
            TimeManager.OnWeekPass = (Action?)Delegate.Remove(TimeManager.OnWeekPass, _weekPassHandler) ?? (() => { });
            TimeManager.OnWeekPass += _weekPassHandler;
        }
        catch (Exception exception)
        {
            UnsubscribeWeekPass();
            _log("Chapter 3 week-pass binding failed: " + exception.GetType().Name + ": " + exception.Message);
        }
    }

    private void UnsubscribeWeekPass()
    {
        try
        {
            if (_weekPassHandler is not null)
            {
                TimeManager.OnWeekPass = (Action?)Delegate.Remove(TimeManager.OnWeekPass, _weekPassHandler) ?? (() => { });
            }
        }
        catch (Exception exception)
        {
            _log("Chapter 3 week-pass unsubscription failed: " + exception.GetType().Name + ": " + exception.Message);
        }
        finally
        {
            _weekPassHandler = null;
        }
    }
}
