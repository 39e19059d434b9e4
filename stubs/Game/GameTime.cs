// Stand-in for the game's Il2CppScheduleOne.GameTime (the clock and the sleep controller) and
// Il2CppScheduleOne.UI.SleepMessage (a line shown while the player sleeps).
using Il2CppScheduleOne.DevUtilities;

namespace Il2CppScheduleOne.GameTime
{
    /// <summary>
    /// The game clock: the time of day as hhmm and the days elapsed. Moving it on fires the minute,
    /// day (at midnight) and week (every seventh day) callbacks.
    /// </summary>
    public class TimeManager : NetworkSingleton<TimeManager>
    {
        public const int WakeTime = 700;

        public int CurrentTime = WakeTime;
        public int ElapsedDays;
        public System.Action onMinutePass;
        public System.Action onDayPass;
        public System.Action onWeekPass;
        public System.Action onSleepStart;

        /// <summary>Moves the clock on by whole minutes, one minute at a time.</summary>
        public void AddMinutes(int minutes)
        {
            for (var i = 0; i < minutes; i++)
            {
                var hour = CurrentTime / 100;
                var minute = CurrentTime % 100 + 1;
                if (minute == 60)
                {
                    minute = 0;
                    hour++;
                }
                if (hour == 24)
                {
                    hour = 0;
                    CurrentTime = 0;
                    ElapsedDays++;
                    onDayPass?.Invoke();
                    if (ElapsedDays % 7 == 0) onWeekPass?.Invoke();
                }
                CurrentTime = hour * 100 + minute;
                onMinutePass?.Invoke();
            }
        }

        /// <summary>Moves the clock on to the next wake time (07:00 the next morning, or today if before it).</summary>
        public void FastForwardToWakeTime()
        {
            do AddMinutes(1);
            while (CurrentTime != WakeTime);
        }
    }

    /// <summary>Something shown while the player sleeps.</summary>
    public class ISleepEvent : Il2CppSystem.Object
    {
    }

    /// <summary>
    /// The player's sleep: it starts (the clock's sleep callback fires), passes through the build
    /// phase, and ends at the next wake time.
    /// </summary>
    public class SleepController : NetworkSingleton<SleepController>
    {
        public enum EPhase
        {
            None,
            FadeOut,
            Build,
            FadeIn,
        }

        public EPhase CurrentPhase;
        public System.Collections.Generic.List<ISleepEvent> SleepEvents = new();

        public void AddSleepEvent(ISleepEvent sleepEvent)
        {
            if (sleepEvent != null) SleepEvents.Add(sleepEvent);
        }

        public void StartSleep()
        {
            SleepEvents.Clear();
            CurrentPhase = EPhase.FadeOut;
            TimeManager.Instance?.onSleepStart?.Invoke();
        }

        public void BeginBuildPhase() => CurrentPhase = EPhase.Build;

        public void EndSleep()
        {
            CurrentPhase = EPhase.FadeIn;
            TimeManager.Instance?.FastForwardToWakeTime();
            CurrentPhase = EPhase.None;
        }
    }
}

namespace Il2CppScheduleOne.UI.SleepMessage
{
    /// <summary>A line of text shown for some seconds while the player sleeps.</summary>
    public class SleepMessage : GameTime.ISleepEvent
    {
        public string Text;
        public float Duration;
        public int Priority;

        public SleepMessage(string text, float duration, int priority)
        {
            Text = text;
            Duration = duration;
            Priority = priority;
        }
    }
}
