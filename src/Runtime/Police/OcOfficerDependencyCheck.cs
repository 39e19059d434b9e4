/*
 * Turns the state of a clone and its equipment into short tags naming what is missing, and raises
 * a single host-side warning when a scan reports failures. Read reports avatar and movement gaps,
 * and gives the movement sub-parts only when movement itself is present. It then adds avatar and
 * light checks for each equippable, tagged with the device id. Poll runs a caller-supplied scan at
 * most once per 5000 ms, and only on the host. It warns once, and stays silent until Reset clears
 * the latch and the clock.
 */
namespace OrganizedCrime.Runtime.Police
{
    using System;
    using System.Collections.Generic;

    /// <summary>Pure dependency-failure reader for clone initialization and verification.</summary>
    internal static class OcOfficerDependencyIssues
    {
        internal static List<string> Read(
            OcOfficerDependencyState state,
            IEnumerable<OcEquippableDependency> equipment,
            bool awaitingCombatStart = false)
        {
            var issues = new List<string>();
            if (!state.Avatar)
            {
                issues.Add("avatar");
            }

            if (!state.Movement)
            {
                issues.Add("movement");
            }
            else
            {
                // Sub-parts are checked only when movement exists, so a clone with no movement
                // yields the single tag "movement" rather than five.
                if (!state.Agent)
                {
                    issues.Add("movement.agent");
                }

                if (!state.MovementOwner)
                {
                    issues.Add("movement.npc");
                }

                if (!state.SpeedController)
                {
                    issues.Add("movement.speedController");
                }

                if (!state.OffMeshLink)
                {
                    issues.Add("movement.offMeshLink");
                }
            }

            foreach (var device in equipment)
            {
                // While combat has not started, a required combat weapon may lack its avatar
                // without a report; its light is still checked. A device with Id 7 and no avatar
                // gives "equippable.avatar@7".
                if (!device.Avatar && !(awaitingCombatStart && device.RequiredCombatWeapon))
                {
                    issues.Add("equippable.avatar@" + device.Id);
                }
                if (!device.Light)
                {
                    issues.Add("equippable.Light@" + device.Id);
                }
            }

            return issues;
        }
    }

    /// <summary>Clock-gated one-time host warning for operational dependency failures.</summary>
    internal sealed class OcOfficerDependencyCheck
    {
        private const long IntervalMilliseconds = 5000;

        private long? _last;
        private bool _warned;

        internal void Reset()
        {
            _last = null;
            _warned = false;
        }

        internal void Poll(
            bool host,
            long now,
            Func<IReadOnlyList<string>> failures,
            Action<string> warn)
        {
            // Skips when not host or when the last scan was under 5000 ms ago. With _last = 1000,
            // now = 5999 returns and now = 6000 scans. A now earlier than _last also scans.
            if (!host ||
                _last.HasValue &&
                now >= _last.GetValueOrDefault() &&
                now - _last.GetValueOrDefault() < IntervalMilliseconds)
            {
                return;
            }

            // The time is recorded before scanning, so a throwing scan still counts toward the
            // throttle.
            _last = now;
            IReadOnlyList<string> read;
            try
            {
                read = failures();
            }
            catch (Exception error)
            {
                // A failed scan becomes one failure entry, so it can still produce the warning.
                read = new[] { "dependency scan unreadable (" + error.GetType().Name + ")" };
            }
            // After the first warning, scans keep running on schedule but their results are
            // discarded until Reset.
            if (_warned || read.Count == 0)
            {
                return;
            }

            // The flag is latched before calling warn, so a throwing warn is not retried.
            _warned = true;
            try
            {
                warn(
                    "OC clone dependency failure: " +
                    string.Join("; ", read) +
                    ". Warning once per load; use oc_ch3 officers status.");
            }
            catch
            {
                // Observational only.
            }
        }
    }
}
