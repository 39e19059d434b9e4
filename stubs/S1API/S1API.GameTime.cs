// Stand-in for S1API's game-time namespace (S1API.GameTime): reads the game clock
// (Il2CppScheduleOne.GameTime.TimeManager) and forwards its day, week and sleep callbacks.
//
// Host drive: none of its own. GameLifecycle.RaiseLoadComplete joins the loaded game clock, so
// when the host moves that clock and invokes its onDayPass/onWeekPass/onSleepStart callbacks,
// OnDayPass/OnWeekPass/OnSleepStart fire here. The three are public static fields, as the mod
// assigns them with '=' as well as '+='.
using System;
using GameClock = Il2CppScheduleOne.GameTime.TimeManager;

namespace S1API.GameTime;

/// <summary>The game clock as S1API shows it.</summary>
public static class TimeManager
{
    public static Action OnDayPass = delegate { };
    public static Action OnWeekPass = delegate { };
    public static Action OnSleepStart = delegate { };

    private static GameClock? _joined;

    /// <summary>Days since the save began.</summary>
    public static int ElapsedDays => Clock.ElapsedDays;

    /// <summary>The time of day as hhmm (e.g. 1830).</summary>
    public static int CurrentTime => Clock.CurrentTime;

    /// <summary>Minutes since midnight of an hhmm time: 1830 gives 1110.</summary>
    public static int GetMinutesFrom24HourTime(int time) => (time / 100 * 60) + (time % 100);

    /// <summary>The current time as a 12-hour clock, e.g. "6:30 PM".</summary>
    public static string GetFormatted12HourTime()
    {
        int time = CurrentTime;
        int hour = time / 100 % 24;
        int minute = time % 100;
        int shown = hour % 12 == 0 ? 12 : hour % 12;
        return $"{shown}:{minute:00} {(hour < 12 ? "AM" : "PM")}";
    }

    private static GameClock Clock =>
        GameClock.Instance ?? throw new InvalidOperationException("The game clock is not loaded.");

    /// <summary>Forwards the loaded game clock's callbacks to the S1API fields, once per clock.</summary>
    internal static void JoinGameClock()
    {
        var clock = GameClock.Instance;
        if (clock is null || ReferenceEquals(clock, _joined))
        {
            return;
        }

        _joined = clock;
        clock.onDayPass += () => OnDayPass?.Invoke();
        clock.onWeekPass += () => OnWeekPass?.Invoke();
        clock.onSleepStart += () => OnSleepStart?.Invoke();
    }
}
