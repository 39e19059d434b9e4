using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace OrganizedCrime.Runtime
{
    /// <summary>A scripted call: who the phone says is calling, and what is said, one stage each.</summary>
    public sealed record Release1PhoneCallRequest(string CallerLabel, IReadOnlyList<string> StageTexts)
    {
        /// <summary>Throws ArgumentException for a call the phone could not show.</summary>
        public void Validate()
        {
            if (string.IsNullOrWhiteSpace(CallerLabel)) throw new ArgumentException("A call needs a caller.");
            if (StageTexts is null || StageTexts.Count == 0 || StageTexts.Any(string.IsNullOrWhiteSpace))
                throw new ArgumentException("A call needs at least one stage, none of them blank.");
        }
    }

    /// <summary>
    /// Places the Release 1 calls: each call goes once per correlation id, and once it is queued the
    /// payphone cue shows so the player knows a call is waiting.
    /// </summary>
    public sealed class Release1PhoneCallService
    {
        private readonly IRelease1PhoneCallQueue _queue;
        private readonly IRelease1PayphoneCue? _cue;
        private readonly Action<string> _log;
        private readonly HashSet<string> _placed = new(StringComparer.Ordinal);

        public Release1PhoneCallService(IRelease1PhoneCallQueue queue, IRelease1PayphoneCue? cue, Action<string>? log = null)
        {
            _queue = queue ?? throw new ArgumentNullException(nameof(queue));
            _cue = cue;
            _log = log ?? (_ => { });
        }

        /// <summary>The last call placed, as the player sees it.</summary>
        public Release1PhoneCallProjection? LastCall { get; private set; }

        /// <summary>
        /// False with a reason when the call is invalid, the phone is not ready or the queue threw;
        /// a call already placed under the same id is not placed again and reports true.
        /// </summary>
        public bool TryCall(string correlationId, Release1PhoneCallRequest request, out string reason)
        {
            if (string.IsNullOrWhiteSpace(correlationId))
            {
                reason = "the call had no correlation id.";
                return false;
            }

            if (_placed.Contains(correlationId))
            {
                reason = "the call was already placed.";
                return true;
            }

            Release1PhoneCallProjection projection;
            try
            {
                projection = Release1PhoneCallProjection.Create(request);
                if (!_queue.IsAvailable(request))
                {
                    reason = "the phone was not available.";
                    return false;
                }

                _queue.Invoke(request);
            }
            catch (Exception exception)
            {
                reason = "the call failed: " + exception.Message;
                _log("Release 1 call " + correlationId + " failed closed: " + exception.GetType().Name + ".");
                return false;
            }

            _placed.Add(correlationId);
            LastCall = projection;
            try
            {
                _cue?.TryShow(correlationId);
            }
            catch (Exception exception)
            {
                _log("Release 1 payphone cue failed closed: " + exception.GetType().Name + ".");
            }

            reason = "called as " + projection.CallerName + ".";
            return true;
        }

        /// <summary>Forgets placed calls and the cue when a save is left, so the next load calls afresh.</summary>
        public void Reset()
        {
            foreach (var id in _placed)
            {
                _cue?.End(id);
            }

            _placed.Clear();
            LastCall = null;
        }
    }

    /// <summary>
    /// The payphone cue as an on-screen banner: while a queued call waits, a short line tells the
    /// player to pick up. It shows one call at a time, the latest one.
    /// </summary>
    public sealed class Release1PayphoneBanner : IRelease1PayphoneCue
    {
        public const string Text = "Payphone: someone from the family is calling. Pick up your phone.";
        private string? _shown;
        private bool _disposed;

        public bool TryShow(string correlationId)
        {
            if (_disposed || string.IsNullOrWhiteSpace(correlationId) || correlationId == _shown)
            {
                return false;
            }

            _shown = correlationId;
            return true;
        }

        public void End(string correlationId)
        {
            if (string.Equals(_shown, correlationId, StringComparison.Ordinal))
            {
                _shown = null;
            }
        }

        /// <summary>A cue for a call that is no longer the waiting one is dropped.</summary>
        public void Reconcile(string correlationId)
        {
            if (_shown is not null && !string.Equals(_shown, correlationId, StringComparison.Ordinal))
            {
                _shown = null;
            }
        }

        public void OnGUI()
        {
            if (_disposed || _shown is null)
            {
                return;
            }

            GUI.Box(new Rect((Screen.width - 460f) / 2f, 24f, 460f, 40f), new GUIContent { text = Text });
        }

        public void Dispose()
        {
            _disposed = true;
            _shown = null;
        }
    }
}

namespace OrganizedCrime.Runtime.Release1.Phone
{
    /// <summary>The Release 1 call queue over S1API's phone calls.</summary>
    public sealed class S1ApiRelease1PhoneCallQueue : IRelease1PhoneCallQueue
    {
        public bool IsAvailable(Release1PhoneCallRequest request)
        {
            try
            {
                request.Validate();
                return Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Calling.CallManager>.Instance != null;
            }
            catch
            {
                return false;
            }
        }

        public void Invoke(Release1PhoneCallRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);
            request.Validate();
            S1API.PhoneCalls.CallManager.QueueCall(new OcRelease1PhoneCallDefinition(
                Release1PlayerCopy.Normalize(request.CallerLabel),
                request.StageTexts.Select(Release1PlayerCopy.Normalize).ToArray()));
        }
    }
}
