namespace OrganizedCrime.Runtime;

/// <summary>The <c>oc_ch3 arthur</c> token group: a thin operator seam over the
/// Chapter 3-specific Arthur runtime. Every state-changing command is host-only, and
/// every line carries the <c>Chapter 3 QA arthur ...</c> prefix. The mutation seams are
/// guarded, so a world call that throws is reported as ambiguous instead of escaping.</summary>
public static class Chapter3ArthurHarness
{
    /// <summary>
    /// Mirrors the world mutation shape so that Guarded can wrap both method groups and the say
    /// lambda. The out reason is always assigned, even when the call throws.
    /// </summary>
    private delegate Chapter3ArthurMutationStatus Mutation(out string reason);

    /// <summary><c>oc_ch3 arthur come</c>: bring Arthur to the base and mark this session's
    /// visit as Coming. Refused unless Arthur is parked or at the HQ.</summary>
    public static Chapter3QaResult TryCome(IChapter3ArthurWorld world, Chapter3ArthurVisitPump visit)
    {
        if (world == null || visit == null)
        {
            return QaRefused("Chapter 3 QA arthur come refused: Arthur is not wired up.");
        }
        if (!world.HasAuthority)
        {
            return QaRefused("Chapter 3 QA arthur come refused: host only.");
        }
        var state = visit.State;
        // AtHq counts as a valid start alongside Parked. Coming, Arrived and Leaving are refused,
        // so a second come cannot stack on a visit that is already under way.
        if (state != Chapter3ArthurVisitState.Parked && state != Chapter3ArthurVisitState.AtHq)
        {
            return QaRefused($"Chapter 3 QA arthur come refused: Arthur is {DescribeState(state)}, not parked.");
        }

        // The visit state changes only after the world reports Succeeded. A rejected, unavailable
        // or throwing come leaves the pump where it was, so the command can be retried.
        var status = Guarded(world.TryComeArthur, out var reason);
        if (status != Chapter3ArthurMutationStatus.Succeeded)
        {
            return new Chapter3QaResult(false, $"Chapter 3 QA arthur come {DescribeStatus(status)}: {reason}");
        }

        // BeginCome runs after the world call. If the order were swapped, a failed come would
        // leave the pump in Coming with no Arthur on the way, and later come calls would be
        // refused.
        visit.BeginCome();
        return new Chapter3QaResult(true, $"Chapter 3 QA arthur come: {reason}");
    }

    /// <summary><c>oc_ch3 arthur say &lt;text&gt;</c>: have Arthur speak one line. Refused
    /// while Arthur is parked. See <see cref="IChapter3ArthurWorld.TrySayArthur"/>.</summary>
    public static Chapter3QaResult TrySay(
        IChapter3ArthurWorld world, Chapter3ArthurVisitPump visit, string text)
    {
        if (world == null || visit == null)
        {
            return QaRefused("Chapter 3 QA arthur say refused: Arthur is not wired up.");
        }
        // The usage check comes before the host check, so a blank line gets usage help even on a
        // client.
        if (string.IsNullOrWhiteSpace(text))
        {
            return QaRefused("Usage: oc_ch3 arthur say <text>");
        }
        if (!world.HasAuthority)
        {
            return QaRefused("Chapter 3 QA arthur say refused: host only.");
        }
        // Coming, Arrived, Leaving and AtHq all allow speech. Only Parked is refused, and it
        // points the operator to come first.
        if (visit.State == Chapter3ArthurVisitState.Parked)
        {
            return QaRefused("Chapter 3 QA arthur say refused: Arthur is parked; come first.");
        }

        // The lambda captures text, so the two-argument TrySayArthur fits the one-argument
        // Mutation shape. The inner sayReason flows out through Guarded as reason.
        var status = Guarded((out string sayReason) => world.TrySayArthur(text, out sayReason), out var reason);
        if (status != Chapter3ArthurMutationStatus.Succeeded)
        {
            return new Chapter3QaResult(false, $"Chapter 3 QA arthur say {DescribeStatus(status)}: {reason}");
        }

        return new Chapter3QaResult(true, $"Chapter 3 QA arthur say: {reason}");
    }

    /// <summary><c>oc_ch3 arthur leave</c>: send Arthur away and mark the visit as leaving.
    /// Only a visit that is coming or has arrived can be left.</summary>
    public static Chapter3QaResult TryLeave(IChapter3ArthurWorld world, Chapter3ArthurVisitPump visit)
    {
        if (world == null || visit == null)
        {
            return QaRefused("Chapter 3 QA arthur leave refused: Arthur is not wired up.");
        }
        if (!world.HasAuthority)
        {
            return QaRefused("Chapter 3 QA arthur leave refused: host only.");
        }
        var state = visit.State;
        // Leave is allowed only mid-visit. Parked, AtHq and Leaving are refused, which keeps
        // BeginLeave from firing twice on one visit.
        if (state != Chapter3ArthurVisitState.Coming
            && state != Chapter3ArthurVisitState.Arrived)
        {
            return QaRefused($"Chapter 3 QA arthur leave refused: Arthur is {DescribeState(state)}.");
        }

        var status = Guarded(world.TryLeaveArthur, out var reason);
        if (status != Chapter3ArthurMutationStatus.Succeeded)
        {
            return new Chapter3QaResult(false, $"Chapter 3 QA arthur leave {DescribeStatus(status)}: {reason}");
        }

        // Like BeginCome, BeginLeave runs only after the world call succeeds, so a failed leave
        // keeps the visit at Coming or Arrived.
        visit.BeginLeave();
        return new Chapter3QaResult(true, $"Chapter 3 QA arthur leave: {reason}");
    }

    /// <summary><c>oc_ch3 arthur status</c>: Arthur's visit state plus the read adapter's
    /// snapshot — presence, position, distance to the player, the registry count.</summary>
    public static IReadOnlyList<string> TryStatus(
        IChapter3ArthurWorld world, Chapter3ArthurVisitPump visit)
    {
        if (world == null || visit == null)
        {
            return new[] { "Chapter 3 QA arthur status: Arthur is not wired up." };
        }

        // The state and location lines come from the pump alone. They are printed before the world
        // read, so they still appear when the read throws or fails.
        var lines = new List<string> { "arthur: " + DescribeState(visit.State) };
        lines.Add("location: " + DescribeLocation(visit.State));
        // The override line appears only when an override is set. Auto is the default and adds no
        // line.
        if (visit.HqForce != Chapter3ArthurHqForce.Auto)
        {
            lines.Add("hq override: " + visit.HqForce.ToString().ToLowerInvariant());
        }

        Chapter3ArthurReadStatus read;
        Chapter3ArthurSnapshot snapshot;
        // Unlike the mutation commands, status has no host check. The read is wrapped here by hand
        // because it returns a read status, not a mutation status, so Guarded does not fit.
        try
        {
            read = world.TryReadArthur(out snapshot);
        }
        catch (Exception e)
        {
            lines.Add($"read threw {e.GetType().Name}: {e.Message}");
            return lines;
        }
        lines.Add($"read {read}");
        // A null snapshot is treated like a failed read, even when the status says Ready.
        if (read != Chapter3ArthurReadStatus.Ready || snapshot == null)
        {
            return lines;
        }

        if (!snapshot.Present)
        {
            lines.Add("present no; the load-constructed Arthur has not resolved yet.");
            return lines;
        }
        lines.Add("spawned " + YesNo(snapshot.Spawned));
        lines.Add(
            $"present yes, visible {YesNo(snapshot.Visible)}, moving {YesNo(snapshot.Moving)}, conscious {YesNo(snapshot.Conscious)}");
        lines.Add(
            $"position ({snapshot.Position.Item1:0.0}, {snapshot.Position.Item2:0.0}, {snapshot.Position.Item3:0.0}), " +
            $"distance to player {(float.IsNaN(snapshot.DistanceToPlayer) ? "unknown" : $"{snapshot.DistanceToPlayer:0.0} m")}");
        lines.Add($"registered NPCs carrying {"oc_chapter3_arthur"}: {snapshot.RegisteredCount}"
            + (snapshot.RegisteredCount == 1 ? string.Empty : " (expected exactly 1)"));
        return lines;
    }

    /// <summary><c>oc_ch3 arthur hq &lt;on|off|auto&gt;</c>: the QA override that turns
    /// Arthur's HQ presence on, off, or back to the automatic presence.</summary>
    public static Chapter3QaResult TryHq(
        IChapter3ArthurWorld world, Chapter3ArthurVisitPump visit, string mode)
    {
        if (world == null || visit == null)
        {
            return QaRefused("Chapter 3 QA arthur hq refused: Arthur is not wired up.");
        }
        if (!world.HasAuthority)
        {
            return QaRefused("Chapter 3 QA arthur hq refused: host only.");
        }
        // Null, surrounding spaces and case are all accepted, so " ON " maps to On. Any other word
        // yields null and the usage line.
        Chapter3ArthurHqForce? force = (mode ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "on" => Chapter3ArthurHqForce.On,
            "off" => Chapter3ArthurHqForce.Off,
            "auto" => Chapter3ArthurHqForce.Auto,
            _ => null,
        };
        if (force == null)
        {
            return QaRefused("Usage: oc_ch3 arthur hq <on | off | auto>");
        }

        // The old value is read before the write so the reply can report both, e.g. "override off
        // (was auto)". Setting the same value again still succeeds.
        var previous = visit.HqForce;
        visit.HqForce = force.Value;
        return new Chapter3QaResult(
            true,
            $"Chapter 3 QA arthur hq: HQ presence override {force.Value.ToString().ToLowerInvariant()} (was {previous.ToString().ToLowerInvariant()}).");
    }

    /// <summary><c>oc_ch3 arthur hq here</c>: capture the local HQ coordinate and yaw and,
    /// unless a visit is under way, put Arthur at it right now. A capture taken while
    /// Arthur is coming, arrived or leaving skips the placement.</summary>
    public static Chapter3QaResult TryHqHere(IChapter3ArthurWorld world, Chapter3ArthurVisitPump visit)
    {
        if (world == null || visit == null)
        {
            return QaRefused("Chapter 3 QA arthur hq here refused: Arthur is not wired up.");
        }
        if (!world.HasAuthority)
        {
            return QaRefused("Chapter 3 QA arthur hq here refused: host only.");
        }
        // A failed capture is returned as a refusal and changes nothing. The placement below runs
        // only after a good capture.
        var capture = world.TryCaptureHqSpot(out var local, out var yaw, out var reason);
        if (capture != Chapter3ArthurMutationStatus.Succeeded)
        {
            return QaRefused("Chapter 3 QA arthur hq here refused: " + reason);
        }

        var state = visit.State;
        // A capture taken mid-visit still succeeds and keeps the spot, but Arthur is not moved, so
        // the spot takes effect on a later placement.
        if (state == Chapter3ArthurVisitState.Coming
            || state == Chapter3ArthurVisitState.Arrived
            || state == Chapter3ArthurVisitState.Leaving)
        {
            return new Chapter3QaResult(true,
                $"Chapter 3 QA arthur hq here: Arthur HQ spot: local ({local.Item1:0.00}, {local.Item2:0.00}, {local.Item3:0.00}) yaw {yaw:0} (mid-visit; place skipped).");
        }

        // The placement's outcome is only reported; the command returns true even when placing
        // fails. The place call reuses reason, replacing the capture's text.
        var place = world.TryPlaceAtHq(out reason);
        return new Chapter3QaResult(true,
            $"Chapter 3 QA arthur hq here: Arthur HQ spot: local ({local.Item1:0.00}, {local.Item2:0.00}, {local.Item3:0.00}) yaw {yaw:0} (place {DescribeStatus(place)}: {reason}).");
    }

    private static Chapter3QaResult QaRefused(string message)
    {
        return new Chapter3QaResult(false, message);
    }

    private static string DescribeState(Chapter3ArthurVisitState state)
    {
        return state switch
        {
            Chapter3ArthurVisitState.Parked => "parked",
            Chapter3ArthurVisitState.Coming => "coming",
            Chapter3ArthurVisitState.Arrived => "arrived",
            Chapter3ArthurVisitState.Leaving => "leaving",
            Chapter3ArthurVisitState.AtHq => "at the HQ",
            _ => "unknown",
        };
    }

    private static string DescribeLocation(Chapter3ArthurVisitState state)
    {
        return state switch
        {
            Chapter3ArthurVisitState.AtHq => "hq",
            Chapter3ArthurVisitState.Coming or Chapter3ArthurVisitState.Arrived
                or Chapter3ArthurVisitState.Leaving => "visit",
            _ => "parked",
        };
    }

    private static string DescribeStatus(Chapter3ArthurMutationStatus status)
    {
        return status switch
        {
            Chapter3ArthurMutationStatus.Succeeded => "succeeded",
            Chapter3ArthurMutationStatus.Rejected => "rejected",
            Chapter3ArthurMutationStatus.Unavailable => "unavailable",
            Chapter3ArthurMutationStatus.Ambiguous => "ambiguous",
            _ => "unknown",
        };
    }

    private static string YesNo(bool value)
    {
        return value ? "yes" : "no";
    }

    /// <summary>
    /// Every exception from the mutation becomes Ambiguous, because the world may have changed
    /// partway. Reason starts with a fallback so it is never unassigned when the mutation throws
    /// before setting it.
    /// </summary>
    private static Chapter3ArthurMutationStatus Guarded(Mutation mutation, out string reason)
    {
        reason = "the Arthur mutation did not run.";
        try
        {
            return mutation(out reason);
        }
        catch (Exception e)
        {
            // The exception message replaces whatever partial reason the mutation may have set
            // before throwing.
            reason = $"threw {e.GetType().Name}: {e.Message}";
            return Chapter3ArthurMutationStatus.Ambiguous;
        }
    }
}
