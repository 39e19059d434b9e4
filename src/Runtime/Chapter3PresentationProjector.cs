/*
 * Keeps the native Chapter 3 presentation in step with a plan. Each Reconcile pass checks contact,
 * builds the plan, sends unreceipted messages, and brings the open decision and the quest card to
 * the planned state, stopping at the first step that fails. Receipts stored in the runtime
 * service's state record which messages and prompts were sent, so later passes skip them. Save and
 * scene-change hooks pause passes until OnSaveComplete, OnLoadComplete or OnPreLoad resumes them.
 * Clicking a decision button runs its command through the sink and reconciles again at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OrganizedCrime.Core.Diagnostics;
using OrganizedCrime.Model;

namespace OrganizedCrime.Runtime;

/// <summary>
/// Holds the reconciliation loop for Chapter 3's structural presentation: which replies Nell has
/// in her Messages thread, which decision is up, and which quest card is showing.
/// Drives an <see cref="IRelease1NativePresentation"/> and an
/// <see cref="IChapter3PresentationCommandSink"/> handed in at construction.
/// </summary>
public sealed class Chapter3PresentationProjector : IDisposable
{
    private readonly Chapter3RuntimeService _service;
    private readonly Func<Chapter3PresentationPlan> _plan;
    private readonly IRelease1NativePresentation _native;
    private readonly IChapter3PresentationCommandSink _commands;
    private readonly Action<string> _log;
    /// <summary>
    /// Optional; when it returns true the decision step is skipped for that pass, and when null the
    /// decision is reconciled on every pass that reaches it.
    /// </summary>
    private readonly Func<bool>? _decisionOwnedElsewhere;
    /// <summary>
    /// Fault messages reported during passes; cleared after a pass completes every step and again
    /// on OnPreLoad.
    /// </summary>
    private readonly OnceLog _reportedFaults;
    /// <summary>
    /// Set between OnSaveStart and OnSaveComplete; while set, Reconcile does nothing.
    /// </summary>
    private bool _saveSuspended;
    private bool _disposed;
    /// <summary>
    /// True once the quest card has been applied or found matching, so Reconcile knows to end it
    /// after the chapter leaves the active phase; OnPreLoad does not reset it.
    /// </summary>
    private bool _questOutstanding;
    /// <summary>
    /// Entry texts from the last successful apply; desired texts are compared against this cache
    /// rather than the observed quest, and null forces the next pass to apply the quest.
    /// </summary>
    private IReadOnlyList<string>? _lastQuestEntryTexts;

    // A scene change is under way: skip reconciling until OnLoadComplete (or OnPreLoad) clears this.
    private bool _sceneChanging;

    public Chapter3PresentationProjector(
        Chapter3RuntimeService service,
        Func<Chapter3PresentationPlan> plan,
        IRelease1NativePresentation native,
        IChapter3PresentationCommandSink commands,
        Action<string>? log = null,
        Func<bool>? decisionOwnedElsewhere = null)
    {
        // The service, plan, native presentation and command sink are required; the log falls back
        // to a no-op and the ownership check may stay null.
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _plan = plan ?? throw new ArgumentNullException(nameof(plan));
        _native = native ?? throw new ArgumentNullException(nameof(native));
        _commands = commands ?? throw new ArgumentNullException(nameof(commands));
        _log = log ?? (_ => { });
        _decisionOwnedElsewhere = decisionOwnedElsewhere;
        // Faults are reported through the same log sink as ordinary messages.
        _reportedFaults = new OnceLog(_log);
    }

    /// <summary>The plan the most recent reconcile was driven toward, or null if none has run yet.</summary>
    public Chapter3PresentationPlan? LastPlan { get; private set; }

    public void OnLoadComplete()
    {
        // Cleared before the disposed check, so the flag is lowered even after disposal; a pass
        // then runs unless disposed.
        _sceneChanging = false;
        if (_disposed)
        {
            return;
        }
        Reconcile();
    }

    /// <summary>
    /// Resets per-session state: save suspension and scene change are lifted, and LastPlan, fault
    /// records and the quest text cache are dropped. A native exception is logged by type name and
    /// not rethrown.
    /// </summary>
    public void OnPreLoad()
    {
        _saveSuspended = false;
        _sceneChanging = false;
        LastPlan = null;
        _reportedFaults.ClearAll();
        _lastQuestEntryTexts = null;

        try
        {
            _native.OnPreLoad();
        }
        catch (Exception ex)
        {
            _log("Chapter 3 native presentation OnPreLoad faulted: " + ex.GetType().Name);
        }
    }

    public void OnPreSceneChange()
    {
        _sceneChanging = true;
    }

    public void OnSaveStart()
    {
        if (_disposed)
        {
            return;
        }

        try
        {
            _native.OnSaveStart();
        }
        catch (Exception ex)
        {
            _log("Chapter 3 native presentation OnSaveStart faulted: " + ex.GetType().Name);
        }

        // Set even when the native hook throws, so passes stay paused until OnSaveComplete.
        _saveSuspended = true;
    }

    public void OnSaveComplete()
    {
        if (_disposed)
        {
            return;
        }

        // Lifts the suspension and runs a pass at once to pick up changes made during the save.
        _saveSuspended = false;
        Reconcile();
    }

    public void Reconcile()
    {
        // Button clicks also call Reconcile, so the same guards apply to those calls.
        if (_disposed || _saveSuspended || _sceneChanging)
        {
            return;
        }

        // Outside the active phase nothing is planned; the only work is ending a quest card still
        // marked outstanding.
        if (_service.Phase != Chapter3RuntimePhase.Active)
        {
            LastPlan = null;
            if (_questOutstanding)
            {
                EndOutstandingQuest();
            }
            return;
        }

        // Only the first failure in a pass is reported, with the message text used as its own key,
        // so one broken step yields a single report per pass.
        var loggedThisPass = false;
        void LogOnce(string message)
        {
            if (loggedThisPass)
            {
                return;
            }

            loggedThisPass = true;
            _reportedFaults.Report(message, message);
        }

        // Any status other than success ends the pass; only a fault or an exception is logged, and
        // other statuses stop the pass silently.
        if (!TryStatus(() => _native.TryEnsureContact(), LogOnce, "Chapter 3 native presentation contact check", out _))
        {
            return;
        }

        Chapter3PresentationPlan plan;
        try
        {
            // LastPlan is set before any native step, so it holds this plan even when a later step
            // fails.
            plan = _plan();
            LastPlan = plan;
        }
        catch (Exception ex)
        {
            LogOnce("Chapter 3 presentation planning faulted: " + ex.GetType().Name);
            return;
        }

        // A failed send ends the pass, so the decision and quest wait until every planned message
        // is delivered or already receipted.
        if (!ReconcileMessages(plan.Messages, LogOnce))
        {
            return;
        }

        // The decision is read before the ownership check, so a failed read ends the pass even
        // when the decision is owned elsewhere, and the quest is not reconciled either.
        if (!TryRead(
                () =>
                {
                    var status = _native.TryReadDecision(out var observed);
                    return (status, observed);
                },
                LogOnce,
                "Chapter 3 native presentation read decision",
                "reading the decision",
                out var observedDecision))
        {
            return;
        }

        // When the decision is owned elsewhere, it is left alone this pass; the quest still reconciles.
        var decisionOwnedElsewhere = false;
        if (_decisionOwnedElsewhere is not null)
        {
            try
            {
                decisionOwnedElsewhere = _decisionOwnedElsewhere();
            }
            catch (Exception ex)
            {
                // On a fault the flag stays false and the decision is reconciled anyway.
                LogOnce("Chapter 3 decision ownership check faulted: " + ex.GetType().Name);
            }
        }

        if (!decisionOwnedElsewhere && !ReconcileDecision(plan.Decision, observedDecision, LogOnce))
        {
            return;
        }

        if (!ReconcileQuest(plan.Quest, LogOnce))
        {
            return;
        }

        // Reached only when every step succeeded; the fault records are reset here.
        _reportedFaults.ClearAll();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // Runs the OnPreLoad reset, including the native hook, before marking the projector
        // disposed.
        OnPreLoad();
        _disposed = true;
    }

    /// <summary>
    /// Sends planned messages in plan order, skipping any whose correlation id already has a
    /// receipt in the service state. Stops at the first send that does not succeed, leaving later
    /// messages for a later pass. When the state is null nothing counts as receipted and no receipt
    /// is recorded.
    /// </summary>
    private bool ReconcileMessages(IReadOnlyList<Chapter3DesiredMessage> messages, Action<string> logOnce)
    {
        foreach (var message in messages)
        {
            // State is re-read for each message, so receipts recorded earlier in the loop are
            // seen.
            var state = _service.State;
            var receipted = state is not null && state.PresentationReceipts.Any(receipt => receipt.CorrelationId == message.CorrelationId);
            if (receipted)
            {
                continue;
            }

            if (!TryStatus(() => _native.TrySendMessage(message.Text), logOnce, "Chapter 3 native presentation send message", out _))
            {
                return false;
            }

            // A receipt is recorded only when the correlation id parses, so the sent beat can be logged by name.
            if (state is not null
                && Chapter3PresentationReceipt.TryParse(message.CorrelationId, out _, out var beat))
            {
                _service.TryRecordPresentationReceipt(message.CorrelationId);
                _log("Chapter 3 Nell: sent " + beat);
            }
        }

        return true;
    }

    /// <summary>
    /// Four cases: nothing wanted and nothing shown is a no-op; nothing wanted but one shown clears
    /// it; a match only makes sure the prompt was sent, re-posting when the observed decision has
    /// no id; otherwise any shown decision is cleared and the desired one is posted.
    /// </summary>
    private bool ReconcileDecision(Chapter3DesiredDecision? desired, Release1ObservedDecision? observed, Action<string> logOnce)
    {
        if (desired is null)
        {
            if (observed is null)
            {
                return true;
            }

            // ApplyDecisionStatus treats any status except Faulted as done, so a clear that merely
            // does not succeed still returns true.
            if (!ApplyDecisionStatus(() => _native.TryClearDecision(), logOnce, "Chapter 3 native presentation clear decision"))
            {
                return false;
            }
            OrganizedCrimeLog.Diagnostic("Chapter 3 Nell: cleared buttons", _log);
            return true;
        }

        if (observed is not null && DecisionsMatch(desired, observed))
        {
            if (observed.Id is not null)
            {
                // The matching decision is still up: only make sure its prompt reached the player.
                return EnsurePromptDelivered(desired, logOnce);
            }

            // Matched by labels alone: post the decision again with the reprompt wording so its
            // buttons are bound to this projector.
            if (!EnsurePromptDelivered(desired, logOnce))
            {
                return false;
            }
            if (!TryStatus(
                    () => _native.TrySetLabeledDecision(ToLabeled(desired, desired.RepromptText)),
                    logOnce,
                    "Chapter 3 native presentation rebind decision",
                    out _))
            {
                return false;
            }
            _log("Chapter 3 Nell: rebound " + DescribeLabels(desired));
            return true;
        }

        if (observed is not null
            && !ApplyDecisionStatus(() => _native.TryClearDecision(), logOnce, "Chapter 3 native presentation clear decision"))
        {
            return false;
        }

        // IsReceipted treats a null id as sent, so a decision without a prompt id always shows
        // RepromptText. Example: the first post with an unreceipted prompt id shows Prompt and
        // records the receipt, and a later re-post of the same decision shows RepromptText.
        var promptReceipted = IsReceipted(desired.PromptCorrelationId);
        var prompt = promptReceipted
            ? desired.RepromptText
            : desired.Prompt;

        if (!TryStatus(() => _native.TrySetLabeledDecision(ToLabeled(desired, prompt)), logOnce, "Chapter 3 native presentation set decision", out _))
        {
            return false;
        }

        if (promptReceipted)
        {
            _log("Chapter 3 Nell: reprompted " + DescribeLabels(desired));
        }
        else
        {
            // First showing of Prompt: its receipt makes later re-posts use the reprompt wording.
            RecordPromptReceipt(desired);
        }

        return true;
    }

    /// <summary>
    /// Sends the prompt as a thread message when it has an id with no receipt yet; a null id needs
    /// no delivery. Returns false only when the send does not succeed.
    /// </summary>
    private bool EnsurePromptDelivered(Chapter3DesiredDecision desired, Action<string> logOnce)
    {
        if (desired.PromptCorrelationId is null || IsReceipted(desired.PromptCorrelationId))
        {
            return true;
        }
        if (!TryStatus(() => _native.TrySendMessage(desired.Prompt), logOnce, "Chapter 3 native presentation send prompt", out _))
        {
            return false;
        }
        RecordPromptReceipt(desired);
        return true;
    }

    /// <summary>
    /// A null id counts as receipted; otherwise the result is true only when the service state
    /// exists and holds a receipt with that exact id.
    /// </summary>
    private bool IsReceipted(string? correlationId)
    {
        if (correlationId is null)
        {
            return true;
        }
        var state = _service.State;
        return state is not null && state.PresentationReceipts.Any(receipt => receipt.CorrelationId == correlationId);
    }

    /// <summary>
    /// Records nothing when the id is null or does not parse, the same rule ReconcileMessages
    /// applies.
    /// </summary>
    private void RecordPromptReceipt(Chapter3DesiredDecision desired)
    {
        if (desired.PromptCorrelationId is null)
        {
            return;
        }
        if (!Chapter3PresentationReceipt.TryParse(desired.PromptCorrelationId, out _, out var beat))
        {
            return;
        }
        _service.TryRecordPresentationReceipt(desired.PromptCorrelationId);
        _log("Chapter 3 Nell: sent " + beat);
    }

    /// <summary>
    /// Example: options labeled A and B give "A | B".
    /// </summary>
    private static string DescribeLabels(Chapter3DesiredDecision desired)
    {
        return string.Join(" | ", desired.Options.Select(option => option.Label));
    }

    /// <summary>
    /// Builds a labeled decision from the desired plan, with each button's click handed to the
    /// command sink. <paramref name="prompt"/> is the text shown with the buttons.
    /// </summary>
    private Release1LabeledDecision ToLabeled(Chapter3DesiredDecision desired, string prompt)
    {
        // Each click handler captures its own option, so the button runs that option's command.
        var options = desired.Options
            .Select(option => new Release1LabeledDecisionOption(
                option.Label,
                () => OnDecisionChosen(option)))
            .ToArray();

        return new Release1LabeledDecision(desired.Id!, prompt, options);
    }

    /// <summary>
    /// Runs the chosen command, logs the sink's detail, and reconciles straight away so the
    /// presentation follows the command's outcome.
    /// </summary>
    private void OnDecisionChosen(Chapter3DecisionOption option)
    {
        var result = _commands.TryInvoke(option.Command);
        _log("Chapter 3 Nell: " + option.Label + " -> " + result.Detail);
        Reconcile();
    }

    /// <summary>
    /// Whether the open native decision is the one <paramref name="desired"/> wants: the labels
    /// must match in order, and the ids too when the observed decision carries one.
    /// </summary>
    private static bool DecisionsMatch(Chapter3DesiredDecision desired, Release1ObservedDecision observed)
    {
        var desiredLabels = desired.Options.Select(option => option.Label);
        var observedLabels = observed.Labels;
        // Ordinal and order-sensitive: desired A, B against observed B, A does not match, and
        // neither do labels that differ only in case.
        var labelsMatch = desiredLabels.SequenceEqual(observedLabels, StringComparer.Ordinal);

        // An observed decision without an id matches on labels alone, and ReconcileDecision
        // answers that by re-posting it.
        return observed.Id is not null
            ? labelsMatch && string.Equals(desired.Id, observed.Id, StringComparison.Ordinal)
            : labelsMatch;
    }

    /// <summary>
    /// Reads the quest card, ends it when none is wanted, and applies the desired card unless it is
    /// already showing unchanged. A failed read or native call stops the pass.
    /// </summary>
    private bool ReconcileQuest(Release1DesiredQuest? desired, Action<string> logOnce)
    {
        if (!TryRead(
                () =>
                {
                    // Every quest call in this class addresses the card by the fixed id
                    // chapter3.job.
                    var status = _native.TryReadQuest("chapter3.job", out var quest);
                    return (status, quest);
                },
                logOnce,
                "Chapter 3 native presentation read quest",
                "reading the quest",
                out var observed))
        {
            return false;
        }

        if (desired is null)
        {
            if (observed is null)
            {
                _questOutstanding = false;
                return true;
            }

            if (!TryStatus(() => _native.TryEndQuest("chapter3.job"), logOnce, "Chapter 3 native presentation end quest", out _))
            {
                return false;
            }
            _questOutstanding = false;
            OrganizedCrimeLog.Diagnostic("Chapter 3 quest: ended Family Work.", _log);
            return true;
        }

        var desiredEntryStates = desired.Entries.Select(entry => entry.State).ToArray();
        // Null texts become empty strings, so a null text and an empty text compare equal.
        var desiredEntryTexts = desired.Entries.Select(entry => entry.Text ?? string.Empty).ToArray();

        // Skip re-applying the quest when neither its entry states nor the entry texts last
        // applied have changed.
        if (observed is not null
            && observed.EntryStates.SequenceEqual(desiredEntryStates)
            && _lastQuestEntryTexts is not null
            && _lastQuestEntryTexts.SequenceEqual(desiredEntryTexts, StringComparer.Ordinal))
        {
            // A card that already matches still counts as outstanding.
            _questOutstanding = true;
            return true;
        }

        if (!TryStatus(() => _native.TryApplyQuest(desired), logOnce, "Chapter 3 native presentation apply quest", out _))
        {
            return false;
        }
        _questOutstanding = true;
        // Only a successful apply refreshes the text cache.
        _lastQuestEntryTexts = desiredEntryTexts;
        OrganizedCrimeLog.Diagnostic("Chapter 3 quest: applied " + desired.Title + ".", _log);
        return true;
    }

    /// <summary>
    /// A best-effort bare check-and-end for when the chapter is no longer active.
    /// Deliberately silent: it runs on every reconcile outside the active phase while a quest is outstanding.
    /// </summary>
    private void EndOutstandingQuest()
    {
        // Any exception or non-success status leaves the flag set, so the next inactive pass tries
        // again. The flag clears when the read finds no card or the end succeeds.
        Release1ObservedQuest? observed = null;
        try
        {
            if (_native.TryReadQuest("chapter3.job", out observed) != Release1NativePresentationStatus.Succeeded)
            {
                return;
            }
        }
        catch
        {
            return;
        }

        if (observed is null)
        {
            _questOutstanding = false;
            return;
        }

        try
        {
            if (_native.TryEndQuest("chapter3.job") != Release1NativePresentationStatus.Succeeded)
            {
                return;
            }
        }
        catch
        {
            return;
        }

        _questOutstanding = false;
        OrganizedCrimeLog.Diagnostic("Chapter 3 quest: ended Family Work.", _log);
    }

    /// <summary>
    /// Unlike TryStatus, any status other than Faulted counts as success.
    /// </summary>
    private static bool ApplyDecisionStatus(Func<Release1NativePresentationStatus> call, Action<string> logOnce, string description)
    {
        Release1NativePresentationStatus status;
        try
        {
            status = call();
        }
        catch (Exception ex)
        {
            logOnce(description + " faulted: " + ex.GetType().Name);
            return false;
        }

        if (status == Release1NativePresentationStatus.Faulted)
        {
            logOnce(description + " reported a fault.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// True only for Succeeded. Exceptions and Faulted are logged, and both come back as Faulted;
    /// other statuses return false without logging.
    /// </summary>
    private static bool TryStatus(Func<Release1NativePresentationStatus> call, Action<string> logOnce, string description, out Release1NativePresentationStatus status)
    {
        try
        {
            status = call();
        }
        catch (Exception ex)
        {
            logOnce(description + " faulted: " + ex.GetType().Name);
            status = Release1NativePresentationStatus.Faulted;
            return false;
        }

        if (status == Release1NativePresentationStatus.Faulted)
        {
            logOnce(description + " reported a fault.");
            return false;
        }

        return status == Release1NativePresentationStatus.Succeeded;
    }

    /// <summary>
    /// Like TryStatus for a call that also yields a value. The value keeps what the call returned
    /// even when the status is not Succeeded, and is default after an exception.
    /// </summary>
    private static bool TryRead<T>(Func<(Release1NativePresentationStatus Status, T Value)> call, Action<string> logOnce, string exceptionDescription, string faultDescription, out T value)
    {
        value = default!;
        Release1NativePresentationStatus status;
        try
        {
            (status, value) = call();
        }
        catch (Exception ex)
        {
            logOnce(exceptionDescription + " faulted: " + ex.GetType().Name);
            return false;
        }

        if (status == Release1NativePresentationStatus.Faulted)
        {
            // The caller's phrase completes the sentence, as in "reported a fault reading the
            // quest."
            logOnce("Chapter 3 native presentation reported a fault " + faultDescription + ".");
            return false;
        }

        return status == Release1NativePresentationStatus.Succeeded;
    }
}
