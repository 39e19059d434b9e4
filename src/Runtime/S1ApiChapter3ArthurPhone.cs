/*
 * Validates a scripted phone call request on the authoritative host, queues it, and then tries to
 * show a payphone cue. TryCall checks disposal, host role, visit kind and stages in that order,
 * and each refusal returns false with a reason. Availability is then probed and the call is queued
 * through delegates that default to the S1API call manager but can be injected. An exception from
 * the probe or the queue is reported through warn and returns false before any cue is shown.
 * Dispose only sets a flag, and every later TryCall refuses because of it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OrganizedCrime.Model;

namespace OrganizedCrime.Runtime {
    /// <summary>
    /// Authoritative-host-only queue around the existing S1API call
    /// definitions. Failures queue nothing.
    /// </summary>
    public sealed class S1ApiChapter3ArthurPhone : IChapter3ArthurPhone {
        private readonly IRelease1PayphoneCue _cue;
        private readonly Func<bool> _isAuthoritativeHost;
        private readonly Func<bool> _isAvailable;
        private readonly Action<string, string[]> _queueCall;
        private readonly Action<string> _warn;
        private bool _disposed;

        /// <summary>
        /// isAuthoritativeHost and warn are required; cue may be null, which skips the cue step,
        /// and a null isAvailable or queueCall falls back to the static native-backed methods
        /// below.
        /// </summary>
        public S1ApiChapter3ArthurPhone(
            IRelease1PayphoneCue cue,
            Func<bool> isAuthoritativeHost,
            Action<string> warn,
            Func<bool> isAvailable = null,
            Action<string, string[]> queueCall = null) {
            _cue = cue;
            _isAuthoritativeHost = isAuthoritativeHost ??
                throw new ArgumentNullException(nameof(isAuthoritativeHost));
            _warn = warn ?? throw new ArgumentNullException(nameof(warn));
            _isAvailable = isAvailable ?? IsNativeManagerAvailable;
            _queueCall = queueCall ?? QueueWithS1Api;
        }

        public bool TryCall(
            Chapter3ArthurVisitKind kind,
            IReadOnlyList<string> stages,
            int chapterDay,
            out string reason) {
            // Default reason, which every return path below overwrites.
            reason = "the Chapter 3 Arthur call was refused.";
            if (_disposed) {
                reason = "the Chapter 3 Arthur phone was disposed.";
                return false;
            }
            if (!_isAuthoritativeHost()) {
                reason = "Chapter 3 Arthur calls are host only.";
                return false;
            }
            if (kind != Chapter3ArthurVisitKind.Warning &&
                kind != Chapter3ArthurVisitKind.Cooperation) {
                reason = "the Chapter 3 Arthur call kind was invalid.";
                return false;
            }
            // Every stage must be non-blank; a single whitespace entry rejects the whole call.
            if (stages == null || stages.Count == 0 || stages.Any(string.IsNullOrWhiteSpace)) {
                reason = "the Chapter 3 Arthur call had no stages.";
                return false;
            }

            try {
                if (!_isAvailable()) {
                    reason = "the native call manager was unavailable.";
                    return false;
                }
                _queueCall("Arthur Selby", stages.ToArray());
            } catch (Exception ex) {
                _warn("Chapter 3 Arthur call failed closed: " + ex.GetType().Name + ".");
                reason = "the Chapter 3 Arthur call threw.";
                return false;
            }

            // For example, Cooperation on chapter day 4 gives
            // "oc11-ch3-arthur-call-cooperation-day-4".
            var signature = "oc11-ch3-arthur-call-" + kind.ToString().ToLowerInvariant() +
                "-day-" + chapterDay;
            // The call is already queued at this point, so a cue exception is only warned and the
            // method still returns true.
            try { _cue?.TryShow(signature); } catch (Exception cueEx) {
                _warn("Chapter 3 Arthur payphone cue failed closed: " + cueEx.GetType().Name + ".");
            }
            reason = "called as " + "Arthur Selby" + " (" + signature + ").";
            return true;
        }

        public void Dispose() => _disposed = true;

        private static void QueueWithS1Api(string callerLabel, string[] stages) {
            S1API.PhoneCalls.CallManager.QueueCall(new OcRelease1PhoneCallDefinition(callerLabel, stages));
        }

        /// <summary>
        /// Any exception while reading the singleton counts as unavailable rather than escaping to
        /// TryCall.
        /// </summary>
        private static bool IsNativeManagerAvailable() {
            try {
                return Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Calling.CallManager>.Instance != null;
            } catch {
                return false;
            }
        }
    }
}
