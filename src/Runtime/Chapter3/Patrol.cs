/*
 * Chooses a Chapter 3 patrol profile, a named pair of foot and vehicle counts, from the clock, the
 * local pressure tier, protection and lockdown. Select builds an ordinary profile from the
 * constants below, then lets a valid surge profile override it.
 */
using OrganizedCrime.Model;

namespace OrganizedCrime.Runtime.Chapter3
{
    /// <summary>
    /// Pure policy for the capped Chapter 3 Ordinary patrol.
    /// </summary>
    internal sealed record Chapter3PatrolInput(
        bool IsHost,
        bool Ready,
        double? Minutes,
        LocalPressureTier? Tier,
        bool Protected,
        bool Lockdown,
        OcOfficerPosition? Target,
        int CheckpointDesired,
        Chapter3PatrolProfile Surge = null);

    internal static class Chapter3PatrolRules
    {
        internal const int OrdinaryCap = 8;
        internal const int LockdownCap = 10;
        internal const int WatchedFoot = 1;
        internal const int CriticalFoot = 1;
        internal const int CriticalVehicle = 1;
        internal const int LockdownFoot = 3;
        internal const int LockdownVehicle = 1;
        internal const int WatchedCheckpoints = 2;
        internal const int CriticalCheckpoints = 6;
        internal const double WindowStartMinutes = 18d * 60d;
        internal const double WindowEndMinutes = 23d * 60d;
        internal const double DayMinutes = 24d * 60d;
        internal const int RetryPolls = 5;

        internal static Chapter3PatrolProfile Select(LocalPressureTier? tier,bool isProtected,bool lockdown,double? minutes,Chapter3PatrolProfile surge=null)
        {
            // Missing, NaN, infinite or negative minutes return None at once, so no surge can
            // apply either.
            if(minutes is null || !double.IsFinite(minutes.Value) || minutes.Value<0)return None;
            Chapter3PatrolProfile ordinary=None;
            if(!isProtected)
            {
                // Lockdown outranks the evening window; otherwise minutes wrap by day, so 2520
                // becomes 1080, which falls in [1080, 1380), while exactly 1380 does not.
                if(lockdown)ordinary=new("lockdown",LockdownFoot,LockdownVehicle);
                else if(minutes.Value%DayMinutes>=WindowStartMinutes && minutes.Value%DayMinutes<WindowEndMinutes)ordinary=tier switch{LocalPressureTier.Watched=>new("watched",WatchedFoot,0),LocalPressureTier.Critical=>new("critical",CriticalFoot,CriticalVehicle),_=>None};
            }
            // A surge with no negative counts wins when its Total beats the ordinary profile, or
            // when it replaces ordinary and no unprotected lockdown is active.
            if(surge is not null && surge.Foot>=0 && surge.Vehicle>=0 && (surge.Total>ordinary.Total || (surge.ReplacesOrdinary && (!lockdown||isProtected))))return surge;
            return ordinary;
        }
        internal static readonly Chapter3PatrolProfile None=new("none",0,0);
    }
}
