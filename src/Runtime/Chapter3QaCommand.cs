/*
 * Parses the words typed after the "oc_ch3" QA console command and routes each subcommand to a
 * method on an IChapter3QaTarget, returning the text lines to print. Execute rejects null input,
 * refuses everything while QA is off, then matches the first word case-insensitively and either
 * calls the base target or hands off to a helper for nested subcommands. Several features (raid,
 * shutdown, cash, storage, sweep, patrol, heat, pressure) are reached only by testing whether the
 * target also implements an optional interface, and report "not supported" when it does not. The
 * status helpers read the target's Chapter3State and format it into one line per item, ending with
 * a preview of what Nell would say. The class keeps no state of its own between calls.
 */
using System.Globalization;
using OrganizedCrime.Model;
using OrganizedCrime.Runtime.Chapter3;
using OrganizedCrime.Runtime.Police;

namespace OrganizedCrime.Runtime;

/// <summary>
/// Every path returns text rather than throwing, apart from the two null checks in Execute, so bad
/// input always ends as a usage or "unknown" line for the console.
/// </summary>
public static class Chapter3QaCommand
{
    /// <summary>
    /// The args passed to Execute start after this word, so args[0] is the subcommand, e.g. "raid"
    /// in "oc_ch3 raid now A1", and args[1] onward are its arguments.
    /// </summary>
    public const string CommandWord = "oc_ch3";

    /// <summary>
    /// qaEnabled gates every subcommand, including the read-only status ones, so a disabled build
    /// can't even inspect state through this path.
    /// </summary>
    public static IReadOnlyList<string> Execute(IChapter3QaTarget target, IReadOnlyList<string> args, bool qaEnabled)
    {
        if (target == null)
            throw new ArgumentNullException(nameof(target));
        if (args == null)
            throw new ArgumentNullException(nameof(args));
        if (!qaEnabled)
            return new[] { "Chapter 3 QA commands are disabled: OwnerQaKeys is off." };
        // A bare "oc_ch3" returns the plain usage list, without the "Unknown subcommand" line that
        // the default case puts in front of it.
        if (args.Count == 0)
            return Usage();

        // ToLowerInvariant makes the match independent of case and culture, so "Raid" and "RAID"
        // both reach the raid branch; the later arguments are compared case-insensitively one by
        // one.
        switch (args[0].ToLowerInvariant())
        {
            case "raid":
                // The raid checks run in order: status, skipcap, now, and finally preview as the
                // fallback whose failure prints the full raid usage line.
                if (args.Count == 2 && args[1].Equals("status", StringComparison.OrdinalIgnoreCase))
                {
                    // Status, skipcap and now need IChapter3RaidSeizureQaTarget, while preview
                    // needs the separate IChapter3RaidQaTarget, so a target can support preview
                    // without supporting the rest.
                    return target is IChapter3RaidSeizureQaTarget seizureStatus
                        ? seizureStatus.RaidStatus()
                        : new[] { "raid status: not supported." };
                }

                if (args.Count == 2 && args[1].Equals("skipcap", StringComparison.OrdinalIgnoreCase))
                    return new[] { target is IChapter3RaidSeizureQaTarget seizure ? seizure.RaidSkipCap().Message : "raid: not supported." };
                // "now" takes two to four words: an optional site code and an optional trailing
                // "force-away".
                if ((args.Count >= 2 && args.Count <= 4) && args[1].Equals("now", StringComparison.OrdinalIgnoreCase))
                {
                    // force-away is recognised only as the last word, so "raid now force-away A1"
                    // gives forceAway false and is rejected as a usage error by the four-word
                    // check below.
                    var forceAway = args.Count >= 3 && args[args.Count - 1].Equals("force-away", StringComparison.OrdinalIgnoreCase);
                    if (args.Count == 4 && !forceAway)
                        return new[] { "Usage: oc_ch3 raid now [siteCode] [force-away]" };
                    // Traces: "raid now" gives code null; "raid now A1" gives "A1"; "raid now
                    // force-away" gives null, because a lone third word that is force-away is not
                    // a site code; "raid now A1 force-away" gives "A1" with forceAway true.
                    string code = args.Count >= 3 && !(args.Count == 3 && forceAway) ? args[2] : null;
                    return new[] { target is IChapter3RaidSeizureQaTarget seizure ? seizure.RaidNow(code, forceAway).Message : "raid: not supported." };
                }
                // Anything left after status, skipcap and now, including an unknown second word or
                // too many words, lands on the combined raid usage line.
                if (args.Count is < 2 or > 3 || !args[1].Equals("preview", StringComparison.OrdinalIgnoreCase))
                    return new[] { "Usage: oc_ch3 raid preview [siteCode] | now [siteCode] [force-away] | skipcap | status" };
                return target is IChapter3RaidQaTarget raidTarget
                    ? raidTarget.RaidPreview(args.Count == 3 ? args[2] : null)
                    : new[] { "raid preview: not supported." };
            // The interface check comes before any argument parsing, so on an unsupporting target
            // even malformed shutdown input answers "not supported" rather than usage.
            case "shutdown":
                if (!(target is IChapter3ShutdownQaTarget shutdownTarget))
                    return new[] { "shutdown: not supported." };
                if (args.Count == 2 && args[1].Equals("status", StringComparison.OrdinalIgnoreCase))
                    return shutdownTarget.ShutdownStatus();
                if (args.Count == 2 && args[1].Equals("expire", StringComparison.OrdinalIgnoreCase))
                    return new[] { shutdownTarget.ShutdownCommand("expire").Message };
                // The hold argument is only lowercased and passed through as a command string;
                // whether it is a number of minutes or "done" is judged by ShutdownCommand, which
                // also receives "expire" here and "offer" from the offer branch.
                if (args.Count == 3 && args[1].Equals("hold", StringComparison.OrdinalIgnoreCase))
                    return new[] { shutdownTarget.ShutdownCommand(args[2].ToLowerInvariant()).Message };
                return new[] { "Usage: oc_ch3 shutdown hold <minutes|done> | expire | status" };
            // Cash has no hold form here; a cash offer is started through "oc_ch3 offer cash".
            case "cash":
                if (!(target is IChapter3CashQaTarget cashTarget))
                    return new[] { "cash: not supported." };
                if (args.Count == 2 && args[1].Equals("status", StringComparison.OrdinalIgnoreCase))
                    return cashTarget.CashStatus();
                if (args.Count == 2 && args[1].Equals("expire", StringComparison.OrdinalIgnoreCase))
                    return new[] { cashTarget.CashCommand("expire").Message };
                return new[] { "Usage: oc_ch3 cash status | expire" };
            // Storage follows the same shape as shutdown: the interface is checked first, then
            // status, expire, and a hold argument passed through lowercased.
            case "storage":
                if (!(target is IChapter3StorageQaTarget storageTarget))
                    return new[] { "storage: not supported." };
                if (args.Count == 2 && args[1].Equals("status", StringComparison.OrdinalIgnoreCase))
                    return storageTarget.StorageStatus();
                if (args.Count == 2 && args[1].Equals("expire", StringComparison.OrdinalIgnoreCase))
                    return new[] { storageTarget.StorageCommand("expire").Message };
                if (args.Count == 3 && args[1].Equals("hold", StringComparison.OrdinalIgnoreCase))
                    return new[] { storageTarget.StorageCommand(args[2].ToLowerInvariant()).Message };
                return new[] { "Usage: oc_ch3 storage hold <minutes|done> | expire | status" };
            // The base status lines always come first; pressure lines are appended only when the
            // target also implements the pressure interface.
            case "status":
                return target is IChapter3PressureQaTarget pressureTarget
                    ? Status(target).Concat(pressureTarget.PressureStatus()).ToArray()
                    : Status(target);
            // accept, fail and deliver take no arguments and ignore any extra words.
            case "accept":
                return new[] { target.QaAcceptOpenOffer().Message };
            case "fail":
                return new[] { target.QaFailActiveJob().Message };
            case "deliver":
                return new[] { target.QaDeliverActiveJob().Message };
            // Each typed offer needs exactly two words and the matching interface; if the
            // interface is missing the word falls through to the emergency test and then to a
            // usage line that names only "offer emergency".
            case "offer":
                if (args.Count == 2 && args[1].Equals("shutdown", StringComparison.OrdinalIgnoreCase)
                    && target is IChapter3ShutdownQaTarget shutdownOfferTarget)
                    return new[] { shutdownOfferTarget.ShutdownCommand("offer").Message };
                if (args.Count == 2 && args[1].Equals("cash", StringComparison.OrdinalIgnoreCase)
                    && target is IChapter3CashQaTarget cashOfferTarget)
                    return new[] { cashOfferTarget.CashCommand("offer").Message };
                if (args.Count == 2 && args[1].Equals("storage", StringComparison.OrdinalIgnoreCase)
                    && target is IChapter3StorageQaTarget storageOfferTarget)
                    return new[] { storageOfferTarget.StorageCommand("offer").Message };
                // Unlike the typed offers, emergency accepts extra words after it, since only
                // Count >= 2 is checked.
                return args.Count >= 2 && string.Equals(args[1], "emergency", StringComparison.OrdinalIgnoreCase)
                    ? new[] { target.QaOfferEmergency().Message }
                    : new[] { "Usage: oc_ch3 offer emergency" };
            case "warehouse":
                return Warehouse(target, args);
            case "pay":
                // pay, paycut and warn share TryParseId, so "12" and "#12" both yield 12; words
                // after the id are ignored.
                return args.Count >= 2 && TryParseId(args[1], out var paymentId)
                    ? new[] { target.QaPayMakeGood(paymentId).Message }
                    : new[] { "Usage: oc_ch3 pay <id>" };
            case "paycut":
                return args.Count >= 2 && TryParseId(args[1], out var cutWeek)
                    ? new[] { target.QaPayCut(cutWeek).Message }
                    : new[] { "Usage: oc_ch3 paycut <week>" };
            case "warn":
                return args.Count >= 2 && TryParseId(args[1], out var warnId)
                    ? new[] { target.QaRecordWarning(warnId).Message }
                    : new[] { "Usage: oc_ch3 warn <id>" };
            // weekpass takes no arguments and returns the target's single result message.
            case "weekpass":
                return new[] { target.QaSimulateWeekPass().Message };
            case "arthur":
                return Arthur(target, args);
            case "beat":
                return Beat(target, args);
            case "demand":
                return Demand(target, args);
            case "capacity":
                return Capacity(target, args);
            case "notice":
                return Notice(target, args);
            case "protection":
                return Protection(target, args);
            case "lockdown":
                return Lockdown(target, args);
            case "wanted":
                return Wanted(target, args);
            case "officers":
                return Officers(target, args);
            case "checkpoint":
                return Checkpoint(target, args);
            case "heat":
                return Heat(target, args);
            case "sweep":
                // Any second word other than "status" is lowercased and passed to SweepCommand,
                // which decides whether it is known; only status returns more than one line.
                if (!(target is IChapter3SweepQaTarget sweepTarget))
                    return new[] { "sweep: not supported." };
                // Sweep requires exactly two words, so both "sweep" alone and "sweep start now"
                // print the usage line.
                if (args.Count != 2)
                    return new[] { "Usage: oc_ch3 sweep start | end | skipcap | status" };
                var sweepSubcommand = args[1].ToLowerInvariant();
                return sweepSubcommand == "status"
                    ? sweepTarget.SweepStatus()
                    : new[] { sweepTarget.SweepCommand(sweepSubcommand).Message };
            case "patrol":
                return Patrol(target, args);
            default:
                // The unknown word is echoed as typed, not lowercased, and is followed by the full
                // usage list.
                return new[] { "Unknown oc_ch3 subcommand: '" + args[0] + "'." }.Concat(Usage()).ToArray();
        }
    }

    /// <summary>
    /// TrimStart removes every leading '#', so "##5" also parses as 5; int.TryParse here uses the
    /// current culture and accepts a sign, so "-3" gives -3.
    /// </summary>
    private static bool TryParseId(string text, out int id) =>
        int.TryParse(text.TrimStart('#'), out id);

    /// <summary>
    /// The list omits raid, shutdown, cash, storage, sweep, patrol, heat and the lockdown on/off
    /// form; those branches print their own usage line when given bad input.
    /// </summary>
    private static string[] Usage() =>
    [
        "oc_ch3 status",
        "oc_ch3 accept",
        "oc_ch3 fail",
        "oc_ch3 deliver",
        "oc_ch3 offer emergency",
        "oc_ch3 warehouse",
        "oc_ch3 warehouse spawns | spawn here <exterior | interior>",
        "oc_ch3 pay <id>",
        "oc_ch3 paycut <week>",
        "oc_ch3 warn <id>",
        "oc_ch3 weekpass",
        "oc_ch3 arthur come | say <text> | leave | status | hq <on | off | auto | here> | visit <warn | coop | beat | call> | beat",
        "oc_ch3 beat probe snapshot | invincible <on | off> | anim [trigger]",
        "oc_ch3 demand now | eligible [productId] | fresh [units] | expire",
        "oc_ch3 capacity [unlock | set <1 | 2 | 3> | here]",
        "oc_ch3 notice show | hide",
        "oc_ch3 protection offer | status | lapse",
        "oc_ch3 lockdown age <hours>",
        "oc_ch3 wanted status",
        "oc_ch3 officers status | spawn <1-8> | clear",
        "oc_ch3 checkpoint status | spot here <label> | test <label> | clear | pick"
    ];

    /// <summary>
    /// Parsing is strict to the enum's names. Enum.TryParse alone would also accept numeric text
    /// and comma-separated combinations; IsDefined drops values that aren't declared members, and
    /// the final GetNames check requires the text to equal a member name ignoring case. So
    /// "watched" passes, while a number such as "2" fails the last check even if it maps to a
    /// member.
    /// </summary>
    private static IReadOnlyList<string> Heat(IChapter3QaTarget target, IReadOnlyList<string> args)
    {
        if (args.Count != 2
            || !Enum.TryParse<LocalPressureTier>(args[1], true, out var tier)
            || !Enum.IsDefined(typeof(LocalPressureTier), tier)
            || !Enum.GetNames<LocalPressureTier>().Any(n => string.Equals(n, args[1], StringComparison.OrdinalIgnoreCase)))
            return new[] { "Usage: oc_ch3 heat Quiet|Noticed|Watched|Critical" };

        // The interface test runs only after a valid tier is parsed, so on an unsupporting target
        // bad input still gets the usage line.
        return new[] { target is IChapter3PatrolQaTarget patrol ? patrol.PatrolHeat(tier).Message : "heat: not supported." };
    }

    /// <summary>
    /// Returns true only for "on" or "off", ignoring case; enabled is true only for "on", and is
    /// false whenever the method returns false, so callers must check the return value first.
    /// </summary>
    private static bool TrySwitch(string value, out bool enabled)
    {
        enabled = string.Equals(value, "on", StringComparison.OrdinalIgnoreCase);
        return enabled || string.Equals(value, "off", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Checks run in order: auto, status, stop, then "&lt;foot|vehicle&gt; here". A bare "patrol"
    /// prints usage before the interface is checked.
    /// </summary>
    private static IReadOnlyList<string> Patrol(IChapter3QaTarget target, IReadOnlyList<string> args)
    {
        if (args.Count < 2)
            return new[] { "Usage: oc_ch3 patrol foot here | vehicle here | stop | status | auto on|off" };
        var patrol = target as IChapter3PatrolQaTarget;
        if (patrol == null)
            return new[] { "patrol: not supported." };
        // A bad switch such as "patrol auto maybe" fails TrySwitch here, then fails the "here"
        // check below and gets the usage line.
        if (args.Count == 3 && string.Equals(args[1], "auto", StringComparison.OrdinalIgnoreCase) && TrySwitch(args[2], out var auto))
            return new[] { patrol.PatrolAuto(auto).Message };
        if (args.Count == 2 && string.Equals(args[1], "status", StringComparison.OrdinalIgnoreCase))
            return patrol.PatrolStatus();
        if (args.Count == 2 && string.Equals(args[1], "stop", StringComparison.OrdinalIgnoreCase))
            return new[] { patrol.PatrolStop().Message };
        // Only three-word forms ending in "here" get past this point, so "patrol foot there" and
        // "patrol foot" both print usage.
        if (args.Count != 3 || !string.Equals(args[2], "here", StringComparison.OrdinalIgnoreCase))
            return new[] { "Usage: oc_ch3 patrol foot here | vehicle here | stop | status | auto on|off" };
        if (string.Equals(args[1], "foot", StringComparison.OrdinalIgnoreCase))
            return new[] { patrol.PatrolHere(OcPatrolDuty.Foot).Message };
        if (string.Equals(args[1], "vehicle", StringComparison.OrdinalIgnoreCase))
            return new[] { patrol.PatrolHere(OcPatrolDuty.Vehicle).Message };
        return new[] { "Usage: oc_ch3 patrol foot here | vehicle here | stop | status | auto on|off" };
    }

    /// <summary>
    /// Every Arthur subcommand calls the base target, so none of them can answer "not supported".
    /// </summary>
    private static IReadOnlyList<string> Arthur(IChapter3QaTarget target, IReadOnlyList<string> args)
    {
        if (args.Count < 2)
        {
            return new[]
            {
                "Usage: oc_ch3 arthur come | say <text> | leave | status | hq <on | off | auto | here> | visit <warn | coop | beat | call> | beat"
            };
        }

        switch (args[1].ToLowerInvariant())
        {
            case "come":
                return new[] { target.QaArthurCome().Message };
            case "say":
                // The text is every word from the third on, joined with single spaces; e.g.
                // "arthur say see you" sends "see you".
                return args.Count >= 3
                    ? new[] { target.QaArthurSay(string.Join(" ", args.Skip(2))).Message }
                    : new[] { "Usage: oc_ch3 arthur say <text>" };
            case "leave":
                return new[] { target.QaArthurLeave().Message };
            case "status":
                return target.QaArthurStatus();
            case "hq":
                if (args.Count < 3)
                    return new[] { "Usage: oc_ch3 arthur hq <on | off | auto | here>" };
                // Only "here" is matched here; any other hq value is passed as typed, without
                // lowercasing, and QaArthurHq judges on, off, auto or anything else.
                return string.Equals(args[2], "here", StringComparison.OrdinalIgnoreCase)
                    ? new[] { target.QaArthurHqHere().Message }
                    : new[] { target.QaArthurHq(args[2]).Message };
            case "visit":
                // The visit kind is also passed as typed; words after it are ignored.
                return args.Count >= 3
                    ? new[] { target.QaArthurVisit(args[2]).Message }
                    : new[] { "Usage: oc_ch3 arthur visit <warn | coop | beat | call>" };
            case "beat":
                return new[] { target.QaArthurBeat().Message };
            default:
                return new[] { "Unknown oc_ch3 arthur subcommand: '" + args[1] + "'." };
        }
    }

    private static IReadOnlyList<string> Beat(IChapter3QaTarget target, IReadOnlyList<string> args)
    {
        // Every beat form needs the literal "probe" and a third word, so "beat snapshot" prints
        // usage.
        if (args.Count < 3 || !string.Equals(args[1], "probe", StringComparison.OrdinalIgnoreCase))
            return new[] { "Usage: oc_ch3 beat probe snapshot | invincible <on | off> | anim [trigger]" };
        switch (args[2].ToLowerInvariant())
        {
            case "snapshot":
                return target.QaBeatSnapshot();
            case "invincible":
                if (args.Count < 4)
                    return new[] { "Usage: oc_ch3 beat probe invincible <on | off>" };
                // Anything other than on or off, ignoring case, prints the invincible usage line
                // instead of calling the target.
                return string.Equals(args[3], "on", StringComparison.OrdinalIgnoreCase)
                    ? target.QaBeatInvincible(true)
                    : string.Equals(args[3], "off", StringComparison.OrdinalIgnoreCase)
                        ? target.QaBeatInvincible(false)
                        : new[] { "Usage: oc_ch3 beat probe invincible <on | off>" };
            case "anim":
                // The optional trigger is all words from the fourth on, joined with spaces; with
                // none the target receives null.
                return target.QaBeatAnim(args.Count >= 4 ? string.Join(" ", args.Skip(3)) : null);
            default:
                return new[] { "Unknown oc_ch3 beat probe subcommand: '" + args[2] + "'." };
        }
    }

    private static IReadOnlyList<string> Demand(IChapter3QaTarget target, IReadOnlyList<string> args)
    {
        if (args.Count < 2)
            return new[] { "Usage: oc_ch3 demand now | eligible [productId] | fresh [units] | expire" };
        switch (args[1].ToLowerInvariant())
        {
            case "now":
                return new[] { target.QaDemandNow().Message };
            // With a product id this adds it as a raw string; without one it lists the eligible
            // set, so one word both reads and writes.
            case "eligible":
                return args.Count >= 3
                    ? new[] { target.QaDemandEligibleAdd(args[2]).Message }
                    : target.QaDemandEligible();
            case "fresh":
                // fresh follows the same read-or-add split; the units go through int.TryParse with
                // no range check here, so a negative number reaches the target.
                if (args.Count < 3)
                    return target.QaDemandFresh();
                return int.TryParse(args[2], out var units)
                    ? new[] { target.QaDemandFreshAdd(units).Message }
                    : new[] { "Usage: oc_ch3 demand fresh [units]" };
            case "expire":
                return new[] { target.QaDemandExpire().Message };
            default:
                return new[] { "Unknown oc_ch3 demand subcommand: '" + args[1] + "'." };
        }
    }

    private static IReadOnlyList<string> Warehouse(IChapter3QaTarget target, IReadOnlyList<string> args)
    {
        // A bare "warehouse" performs an action, opening a warehouse offer, rather than showing
        // status.
        if (args.Count < 2)
            return new[] { target.QaOfferWarehouse().Message };
        if (args.Count == 2 && string.Equals(args[1], "spawns", StringComparison.OrdinalIgnoreCase))
            return target.QaWarehouseSpawns();
        if (args.Count == 4 && string.Equals(args[1], "spawn", StringComparison.OrdinalIgnoreCase) && string.Equals(args[2], "here", StringComparison.OrdinalIgnoreCase))
        {
            // exterior maps to true and interior to false; any other fourth word, or a wrong word
            // count, falls through to the usage line.
            if (string.Equals(args[3], "exterior", StringComparison.OrdinalIgnoreCase))
                return new[] { target.QaWarehouseSpawnHere(true).Message };
            if (string.Equals(args[3], "interior", StringComparison.OrdinalIgnoreCase))
                return new[] { target.QaWarehouseSpawnHere(false).Message };
        }
        return new[] { "Usage: oc_ch3 warehouse [spawns | spawn here <exterior | interior>]" };
    }

    private static IReadOnlyList<string> Capacity(IChapter3QaTarget target, IReadOnlyList<string> args)
    {
        // A bare "capacity" reads status; the other forms change state.
        if (args.Count < 2)
            return target.QaCapacityStatus();
        switch (args[1].ToLowerInvariant())
        {
            case "unlock":
                return new[] { target.QaCapacityUnlock().Message };
            case "set":
                // Any integer is passed on; the 1 to 3 range in the usage text is not enforced
                // here.
                return args.Count >= 3 && int.TryParse(args[2], out var level)
                    ? new[] { target.QaCapacitySet(level).Message }
                    : new[] { "Usage: oc_ch3 capacity set <1 | 2 | 3>" };
            case "here":
                return new[] { target.QaCapacityHere().Message };
            default:
                return new[] { "Unknown oc_ch3 capacity subcommand: '" + args[1] + "'." };
        }
    }

    /// <summary>
    /// An unknown protection subcommand prints the usage line rather than an "Unknown" line as the
    /// other helpers do.
    /// </summary>
    private static IReadOnlyList<string> Protection(IChapter3QaTarget target, IReadOnlyList<string> args)
    {
        if (args.Count < 2)
            return new[] { "Usage: oc_ch3 protection offer | status | lapse" };
        switch (args[1].ToLowerInvariant())
        {
            case "offer":
                return new[] { target.QaProtectionOffer().Message };
            case "lapse":
                return new[] { target.QaProtectionLapse().Message };
            case "status":
                return ProtectionStatus(target);
            default:
                return new[] { "Usage: oc_ch3 protection offer | status | lapse" };
        }
    }

    /// <summary>
    /// Always returns at least two lines: a Chief line, or a "not wired" line when the snapshot is
    /// null, followed by the gate counters.
    /// </summary>
    private static IReadOnlyList<string> ProtectionStatus(IChapter3QaTarget target)
    {
        var lines = new List<string>();
        var chief = target.QaProtectionSnapshot();
        if (chief == null)
        {
            lines.Add("protection: the Chief service is not wired.");
        }
        else
        {
            var until = "none";
            // E.g. ProtectedUntilDay 12 prints "day 12"; if the state maps that day to chapter day
            // 3 it becomes "day 12 (chapter 3)". With no loaded State the null-conditional yields
            // null and the suffix is dropped.
            if (chief.ProtectedUntilDay.HasValue)
            {
                var day = chief.ProtectedUntilDay.GetValueOrDefault();
                until = $"day {day}";
                var chapterDay = target.State?.ChapterDayAt(day);
                if (chapterDay.HasValue)
                    until += $" (chapter {chapterDay.GetValueOrDefault()})";
            }
            lines.Add($"protection: offered {(chief.Offered ? "yes" : "no")}, until {until}, covered now {(chief.CoveredNow ? "yes" : "no")}");
        }

        // The gate figures come from a static snapshot on Release1ProtectionGateState, not from
        // the target, and are printed even when the Chief snapshot is missing.
        var gates = Release1ProtectionGateState.Snapshot();
        lines.Add(
            $"gates: calls dropped {gates.CallsDropped}, foot {gates.FootPatrolsSkipped} skipped / {gates.FootPatrolsRun} run, " +
            $"vehicle {gates.VehiclePatrolsSkipped} skipped / {gates.VehiclePatrolsRun} run, sentries skipped {gates.SentriesSkipped}, " +
            $"checkpoints blocked {gates.CheckpointsBlocked}");
        return lines;
    }

    private static IReadOnlyList<string> Lockdown(IChapter3QaTarget target, IReadOnlyList<string> args)
    {
        // Two forms share this word: "lockdown on|off" goes through the patrol interface, and
        // "lockdown age <hours>" goes through the base target.
        if (args.Count == 2 && TrySwitch(args[1], out var engaged))
            return new[] { target is IChapter3PatrolQaTarget patrol ? patrol.PatrolLockdown(engaged).Message : "lockdown: not supported." };
        // Hours are parsed with the invariant culture, so "1.5" works in every locale and "1,5"
        // does not; NumberStyles.Float also allows a sign, an exponent and surrounding spaces.
        // Words after the hours are ignored, and "lockdown age" alone prints usage.
        if (args.Count < 3 || !string.Equals(args[1], "age", StringComparison.OrdinalIgnoreCase)
            || !double.TryParse(
                args[2],
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var hours))
        {
            return new[] { "Usage: oc_ch3 lockdown age <hours>" };
        }

        return new[] { target.QaLockdownAge(hours).Message };
    }

    private static IReadOnlyList<string> Wanted(IChapter3QaTarget target, IReadOnlyList<string> args)
    {
        // Any words after "status" are ignored.
        if (args.Count < 2 || !string.Equals(args[1], "status", StringComparison.OrdinalIgnoreCase))
            return new[] { "Usage: oc_ch3 wanted status" };

        return WantedStatus(target);
    }

    private static IReadOnlyList<string> Officers(IChapter3QaTarget target, IReadOnlyList<string> args)
    {
        if (args.Count < 2)
            return new[] { "Usage: oc_ch3 officers status | spawn <1-8> | clear" };
        switch (args[1].ToLowerInvariant())
        {
            case "status":
                return target.QaOfficersStatus();
            case "spawn":
                // Unlike capacity set, the count is range-checked here: "spawn 0" and "spawn 9"
                // print usage without calling the target.
                return args.Count >= 3 && int.TryParse(args[2], out var count) && count is >= 1 and <= 8
                    ? new[] { target.QaOfficersSpawn(count).Message }
                    : new[] { "Usage: oc_ch3 officers spawn <1-8>" };
            case "clear":
                return new[] { target.QaOfficersClear().Message };
            default:
                return new[] { "Unknown oc_ch3 officers subcommand: '" + args[1] + "'." };
        }
    }

    private static IReadOnlyList<string> Checkpoint(IChapter3QaTarget target, IReadOnlyList<string> args)
    {
        if (args.Count < 2)
            return new[] { "Usage: oc_ch3 checkpoint status | spot here <label> | test <label> | clear | pick" };
        switch (args[1].ToLowerInvariant())
        {
            case "status":
                return target.QaCheckpointStatus();
            case "spot":
                // The label is the single fourth word; later words are ignored, and a blank label
                // prints usage.
                return args.Count >= 4 && string.Equals(args[2], "here", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(args[3])
                    ? new[] { target.QaCheckpointSpotHere(args[3]).Message }
                    : new[] { "Usage: oc_ch3 checkpoint spot here <label>" };
            case "test":
                // test takes its label from the third word, since it has no "here" keyword.
                return args.Count >= 3 && !string.IsNullOrWhiteSpace(args[2])
                    ? new[] { target.QaCheckpointTest(args[2]).Message }
                    : new[] { "Usage: oc_ch3 checkpoint test <label>" };
            case "clear":
                return new[] { target.QaCheckpointClear().Message };
            case "pick":
                return new[] { target.QaCheckpointPick().Message };
            default:
                return new[] { "Unknown oc_ch3 checkpoint subcommand: '" + args[1] + "'." };
        }
    }

    private static IReadOnlyList<string> WantedStatus(IChapter3QaTarget target)
    {
        // A null snapshot means the Chief service is not wired; a snapshot without a record is
        // reported separately, and neither case prints the four detail lines.
        var snapshot = target.QaForcedWantedSnapshot();
        if (snapshot == null)
            return new[] { "wanted: the Chief service is not wired." };
        if (!snapshot.HasRecord)
            return new[] { "wanted: no Chief record." };

        // E.g. LockdownAgeHours 2.0 prints "2.0 h"; no value prints "unknown".
        var lockdownAge = snapshot.LockdownAgeHours is double age
            ? age.ToString("F1", CultureInfo.InvariantCulture) + " h"
            : "unknown";
        return new[]
        {
            $"wanted: lockdown {(snapshot.LockdownEngaged ? "engaged" : "off")} (age {lockdownAge}), warned {(snapshot.Warned ? "yes" : "no")}",
            $"wanted: curfew {YesNo(snapshot.CurfewActive)}, outdoors {YesNo(snapshot.Outdoors)}, protected {(snapshot.Protected ? "yes" : "no")}, pursuit {PursuitName(snapshot.PursuitLevel)}",
            $"wanted: armed {(snapshot.Armed ? "yes" : "no")}, held {(snapshot.Held ? "yes" : "no")}, sighted {Sighted(snapshot.TimeSinceSighted, snapshot.SearchTime)}, arrested {YesNo(snapshot.Arrested)}",
            $"wanted: last night fired (info) {(snapshot.LastNightFired is int night ? $"night {night}" : "never")}, fires {snapshot.Fires}, dispatched {snapshot.Dispatches}, refused {snapshot.Refusals}"
        };
    }

    /// <summary>
    /// Both values must be present; e.g. since 4 and search 10 print "4.0/10.0 s", and a missing
    /// value on either side prints "unknown".
    /// </summary>
    private static string Sighted(float? since, float? search)
        => since is not float value || search is not float window
            ? "unknown"
            : value.ToString("F1", CultureInfo.InvariantCulture) + "/" + window.ToString("F1", CultureInfo.InvariantCulture) + " s";

    /// <summary>
    /// Maps a nullable flag to three states, so a missing value reads "unknown" rather than "no".
    /// </summary>
    private static string YesNo(bool? value)
        => value.HasValue ? value.Value ? "yes" : "no" : "unknown";

    /// <summary>
    /// Levels 0 to 4 get names; any other number, e.g. 7, prints "level 7", and null prints
    /// "unknown". The not-null arm must precede the discard, which then catches only null.
    /// </summary>
    private static string PursuitName(int? level)
        => level switch
        {
            0 => "None",
            1 => "Investigating",
            2 => "Arresting",
            3 => "NonLethal",
            4 => "Lethal",
            not null => $"level {level}",
            _ => "unknown"
        };

    private static IReadOnlyList<string> Notice(IChapter3QaTarget target, IReadOnlyList<string> args)
    {
        // Like protection, an unknown notice word prints the usage line.
        if (args.Count < 2)
            return new[] { "Usage: oc_ch3 notice show | hide" };
        switch (args[1].ToLowerInvariant())
        {
            case "show":
                return new[] { target.QaNoticeShow().Message };
            case "hide":
                return new[] { target.QaNoticeHide().Message };
            default:
                return new[] { "Usage: oc_ch3 notice show | hide" };
        }
    }

    /// <summary>
    /// Builds the status report in a fixed order: day, offer, job, the optional cash, storage and
    /// shutdown sections, warehouse, make-goods, cuts, demand, counters, Arthur, Nell preview and
    /// overnight line. Status before Chapter 3 is Active stops after one line.
    /// </summary>
    private static IReadOnlyList<string> Status(IChapter3QaTarget target)
    {
        var state = target.State;
        if (state == null)
            return new[] { "Chapter 3 QA status: no loaded state." };
        if (state.Phase != Chapter3Phase.Active)
            return new[] { "Chapter 3 QA status: not started." };

        // ChapterDayAt can return null; the header then prints nothing after "day", and the
        // overnight line further down is skipped.
        var elapsedDay = state.ChapterDayAt(state.LastProcessedElapsedDay);
        var lines = new List<string>
        {
            $"Chapter 3 QA status: day {elapsedDay}"
        };

        var offer = state.JobBoard.OpenOffer;
        lines.Add(offer != null
            ? $"offer: #{offer.OfferId} {offer.JobType}, ${offer.Reward:N0}, respond by day {offer.RespondByDay}"
            : "offer: none");

        var job = state.JobBoard.ActiveJob;
        // The target is asked for minutes left only for an emergency supply job with an expiry,
        // the same condition under which DescribeJob prints that part.
        var minutesLeft = job != null
            && job.JobType == Chapter3JobType.EmergencySupply
            && job.ExpiresGameMinutes.HasValue
            ? target.QaEmergencyMinutesLeft()
            : null;
        lines.Add(job == null
            ? "job: none"
            : DescribeJob(job, minutesLeft));
        // The cash section also appears for the last completed job, so its result stays visible
        // after the job ends; the storage check below looks only at the current job and the open
        // offer.
        if (target is IChapter3CashQaTarget cashStatusTarget
            && (job?.CashMovement != null || offer?.CashMovement != null || state.JobBoard.LastCompletedJob?.CashMovement != null))
        {
            lines.AddRange(cashStatusTarget.CashStatus());
        }

        if (target is IChapter3StorageQaTarget storageStatusTarget
            && (job?.StorageRun != null || offer?.StorageRun != null))
            lines.AddRange(storageStatusTarget.StorageStatus());

        if (target is IChapter3ShutdownQaTarget shutdownStatusTarget
            && (job?.Shutdown != null || offer?.Shutdown != null || state.JobBoard.LastCompletedJob?.Shutdown != null))
            lines.AddRange(shutdownStatusTarget.ShutdownStatus());

        lines.Add(DescribeWarehouseOffer(state, target));

        // One line per make-good entry, in ledger order.
        if (state.Ledger.Entries.Count == 0)
        {
            lines.Add("make-goods: none");
        }
        else
        {
            foreach (var entry in state.Ledger.Entries)
                lines.Add(DescribeMakeGood(entry));
        }

        if (state.Cuts.Entries.Count == 0)
        {
            lines.Add("cuts: none");
        }
        else
        {
            foreach (var entry in state.Cuts.Entries)
                lines.Add(DescribeCut(entry));
        }

        lines.Add(DescribeDemand(state));
        lines.Add(DescribeDemandEligible(state));
        lines.Add(DescribeLastDemand(state));
        lines.Add($"streak {state.JobBoard.RefusalStreak}, successes {state.JobBoard.SuccessfulJobs}, " +
                  $"warehouse eligible: {(state.IsWarehouseOfferEligible() ? "yes" : "no")}");
        lines.Add(DescribeArthurVisit(state));
        // Built as a preview with fixed arguments: no Release 1 decision holding Nell's buttons.
        // The lines show what Nell would say, not what the live game is showing right now.
        var presentation = Chapter3PresentationPlanner.Build(
            state,
            release1HasNellDecision: false,
            warehouseOwned: target.QaWarehouseOwned());
        // Each message is printed in quotes and indented two spaces under a header carrying the
        // count.
        if (presentation.Messages.Count == 0)
        {
            lines.Add("nell messages: none");
        }
        else
        {
            lines.Add($"nell messages ({presentation.Messages.Count}):");
            foreach (var message in presentation.Messages)
                lines.Add("  \"" + message.Text + "\"");
        }

        // Button labels from the preview decision are joined with " | ", in option order.
        lines.Add(presentation.Decision == null
            ? "nell buttons: none"
            : "nell buttons: " + string.Join(" | ", presentation.Decision.Options.Select(option => option.Label)));

        // The overnight line is chosen for the same chapter day as the header.
        var line = elapsedDay.HasValue
            ? Chapter3OvernightLine.Select(state, elapsedDay.GetValueOrDefault())
            : null;
        lines.Add(line == null ? "overnight: none" : "overnight: \"" + line + "\"");

        return lines;
    }

    /// <summary>
    /// The warning count is derived from ledger entries that carry a delivered warning day, not
    /// from a separate counter.
    /// </summary>
    private static string DescribeArthurVisit(Chapter3State state)
    {
        var warnings = state.Ledger.Entries.Count(entry => entry.WarningDeliveredDay.HasValue);
        // When a visit is pending, its kind is lowercased and followed by the missed evenings
        // count and the last attempt day.
        var pending = state.ArthurVisitPending == Chapter3ArthurVisitKind.None
            ? "none pending"
            : $"{state.ArthurVisitPending.ToString().ToLowerInvariant()} pending, " +
              $"missed {state.ArthurVisitMissedEvenings}, last attempt day {state.ArthurVisitLastAttemptedDay}";
        return $"arthur visit: {pending}; delivered: cooperation {(state.ArthurCooperationDelivered ? "yes" : "no")}, warnings {warnings}";
    }

    /// <summary>
    /// Three cases in priority order: purchased, where a target reporting no owned warehouse adds
    /// "build pending"; an open offer; and no offer, which reports eligibility. The property
    /// pattern also covers a null offer.
    /// </summary>
    private static string DescribeWarehouseOffer(Chapter3State state, IChapter3QaTarget target)
    {
        var offer = state.WarehouseOffer;
        if (offer is { Purchased: true })
        {
            return target.QaWarehouseOwned()
                ? $"warehouse: purchased day {offer.PurchasedDay}"
                : $"warehouse: purchased day {offer.PurchasedDay}, build pending";
        }
        if (offer != null)
            return $"warehouse: open since day {offer.OpenedDay}, reminder week {offer.LastReminderWeek}";
        return state.IsWarehouseOfferEligible() ? "warehouse: eligible" : "warehouse: not eligible";
    }

    /// <summary>
    /// Delivery and recovery parts are appended independently, so a job carrying both gets both;
    /// blank product or place names fall back to "your best product" and "the drop".
    /// </summary>
    private static string DescribeJob(Chapter3ActiveJob job, int? minutesLeft)
    {
        var line = $"job: #{job.JobId} {job.JobType}, accepted day {job.AcceptedDay}, deadline day {job.DeadlineDay}";
        if (job.Delivery != null)
        {
            var product = string.IsNullOrWhiteSpace(job.Delivery.ProductName) ? "your best product" : job.Delivery.ProductName;
            var drop = string.IsNullOrWhiteSpace(job.Delivery.DropName) ? "the drop" : job.Delivery.DropName;
            line += $", deliver {job.Delivery.BrickCount} bricks of {product} at {drop}";
            if (job.Delivery.RemovalConfirmed)
                line += ", removal confirmed";
        }
        if (job.Recovery != null)
        {
            var recovery = job.Recovery;
            var product = string.IsNullOrWhiteSpace(recovery.ProductName) ? "your best product" : recovery.ProductName;
            var pickup = string.IsNullOrWhiteSpace(recovery.Pickup.Name) ? "the drop" : recovery.Pickup.Name;
            var handoff = string.IsNullOrWhiteSpace(recovery.Handoff.Name) ? "the drop" : recovery.Handoff.Name;
            line += $", recover {recovery.BrickCount} bricks of {product} from {pickup} to {handoff}";
            // Custody takes precedence over staged, so a recovery that is both prints only "in
            // custody".
            line += recovery.Custody ? ", in custody" : recovery.Staged ? ", staged" : ", not staged";
            if (recovery.RemovalConfirmed)
                line += ", removal confirmed";
        }
        // minutesLeft comes from the caller; when it is null for a timed emergency job the line
        // says "unknown" instead of leaving the part out.
        if (job.JobType == Chapter3JobType.EmergencySupply && job.ExpiresGameMinutes.HasValue)
            line += minutesLeft.HasValue
                ? $", {minutesLeft.Value} minutes left"
                : ", minutes left unknown";

        return line;
    }

    private static string DescribeDemand(Chapter3State state)
    {
        // One line per active demand, with a locker slot appended only while a removal is pending.
        var demand = state.ActiveDemand;
        if (demand == null)
            return "demand: none";
        var line =
            $"demand: {demand.DemandId} {demand.Quantity} {demand.ProductName} ({demand.ProductType.ToString().ToLowerInvariant()}), " +
            $"due day {demand.DueDay}, made {demand.FreshCount}, handed {demand.Delivered}, paid ${demand.PaidTotal:N0}";
        if (demand.PendingRemoval != null)
            line += $", removal pending locker slot {demand.PendingRemoval.SlotIndex}";
        return line;
    }

    /// <summary>
    /// Lists every made product id, comma-separated, with the last demand week and the next demand
    /// id.
    /// </summary>
    private static string DescribeDemandEligible(Chapter3State state)
        => state.MadeProductIds.Count == 0
            ? "demand eligible: none"
            : $"demand eligible: {string.Join(", ", state.MadeProductIds)} (last week {state.LastDemandWeek}, next id {state.NextDemandId})";

    /// <summary>
    /// A completed demand prints only its id; a missed one adds the units short and the make-good
    /// amount.
    /// </summary>
    private static string DescribeLastDemand(Chapter3State state)
    {
        var outcome = state.LastDemandOutcome;
        if (outcome == null)
            return "last demand: none";
        return outcome.Completed
            ? $"last demand: {outcome.DemandId} completed"
            : $"last demand: {outcome.DemandId} missed, {outcome.LeftUnits} short, ${outcome.Amount:N0} make-good";
    }

    /// <summary>
    /// Amounts use "N0", so 1500 prints as "$1,500" under an English culture; the separator follows
    /// the current culture.
    /// </summary>
    private static string DescribeCut(Chapter3WeeklyCut entry)
        => $"cut #{entry.WeekIndex}: ${entry.Amount:N0}, due day {entry.DueDay}, grace until day {entry.GraceUntilDay}, {entry.Status}";

    /// <summary>
    /// Only WarningDue and BeatingDue add a stage suffix; every other stage adds nothing, and
    /// delivered warning and beating days are appended only when set.
    /// </summary>
    private static string DescribeMakeGood(Chapter3MakeGood entry)
    {
        var stage = entry.Stage switch
        {
            Chapter3MakeGoodStage.WarningDue => ", warning due",
            Chapter3MakeGoodStage.BeatingDue => ", beating due",
            _ => string.Empty
        };
        var warning = entry.WarningDeliveredDay.HasValue ? $", warning delivered day {entry.WarningDeliveredDay.Value}" : string.Empty;
        var beating = entry.BeatingDeliveredDay.HasValue ? $", beating delivered day {entry.BeatingDeliveredDay.Value}" : string.Empty;
        return $"make-good #{entry.Id}: {Chapter3MakeGoods.DescribeSource(entry.Source)}, ${entry.Amount:N0}, " +
               $"due day {entry.DueDay}, {entry.Status}{stage}{warning}{beating}";
    }
}
