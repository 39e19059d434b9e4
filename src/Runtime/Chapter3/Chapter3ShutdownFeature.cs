/*
 * Runs an operational-shutdown job. An offer is bound to a readable owned production property, and
 * the job is accepted only while that property reads Quiet or Working. Each host poll then moves a
 * quiet-window state machine forward from fresh activity readings and the game clock. An elapsed
 * window leads to a receipt-guarded wallet credit and a successful completion, sustained work
 * leads to Fail, and a property that is no longer owned leads to Cancel. Each change to the run
 * replaces _ctx.State with a new record and raises Revision by one, and QA commands are queued
 * apart from Poll and applied at its start.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using OrganizedCrime.Core.Scheduling;
using OrganizedCrime.Model;
using OrganizedCrime.Runtime.Release1.World;

namespace OrganizedCrime.Runtime.Chapter3;

/// <summary>
/// State lives in _ctx.State, not here; the fields only hold the QA queue and the poll gate.
/// </summary>
internal sealed class Chapter3ShutdownFeature
{
    /// <summary>
    /// The same window profile is used for every shutdown: the hold length and grace come from
    /// Chapter3Shutdown and drive Release1ConditionWindow.Decide in Poll.
    /// </summary>
    private static readonly Release1WindowProfile Profile = new(Chapter3Shutdown.HoldMinutes, Chapter3Shutdown.GraceMinutes, Release1WindowHealPolicy.HealBeforeElapse);
    private readonly Chapter3FeatureContext _ctx;
    private readonly Chapter3DeliveryFeature _delivery;
    /// <summary>
    /// Poll evaluates the window only when this gate passes for the current minutes, or null if the
    /// clock is unreadable, and the state revision.
    /// </summary>
    private readonly GameHourGate _convergence = new();
    /// <summary>
    /// Commands are stored as raw text and are checked again when ApplyQa runs inside Poll.
    /// </summary>
    private readonly ConcurrentQueue<string> _qa = new();
    internal Chapter3ShutdownFeature(Chapter3FeatureContext ctx, Chapter3DeliveryFeature delivery){_ctx=ctx;_delivery=delivery;}
    /// <summary>
    /// True only when the runtime and the saved chapter state are both Active and the host context
    /// reads Ready for the same player id; any exception counts as not ready.
    /// </summary>
    internal bool Ready(){if(_ctx.Disposed||_ctx.Phase!=Chapter3RuntimePhase.Active||_ctx.State?.Phase!=Chapter3Phase.Active)return false;try{return _ctx.Context.TryRead(out Release1StoryHostContextSnapshot c)==Release1StoryHostContextReadStatus.Ready&&c.PlayerId==_ctx.State.PlayerId;}catch{return false;}}
    /// <summary>
    /// Returns null on a missing world, a non-Ready read, a null snapshot, or a snapshot that
    /// throws during Validate, so callers see one "unreadable" value.
    /// </summary>
    private Release1ProductionActivitySnapshot? Read(){try{IProductionActivityWorld world=_ctx.ShutdownWorld;Release1ProductionActivitySnapshot s;if(world is null||world.TryReadProductionActivity(out s)!=Release1SmallCourtesyWorldReadStatus.Ready||s is null)return null;s.Validate();return s;}catch{return null;}}
    /// <summary>
    /// Without a selected property or a valid reward, the offer comes back unchanged in frozen and
    /// the result is false. On success the cash, storage and product fields are nulled, so a frozen
    /// offer carries only shutdown terms.
    /// </summary>
    internal bool TryFreezeOffer(Chapter3JobOffer offer,out Chapter3JobOffer frozen){frozen=offer;if(!Ready())return false;Chapter3Shutdown? s=Chapter3Shutdown.Select(Read(),_ctx.State!.PlayerId,offer.OfferId);if(s is null)return false;try{s.Validate(offer.Reward,true);}catch(ArgumentException){return false;}frozen=offer with{JobType=Chapter3JobType.OperationalShutdown,ProductId=null,ProductName=null,CashMovement=null,StorageRun=null,Shutdown=s};return true;}
    /// <summary>
    /// Accepting needs a fresh read to show the target as Quiet or Working; NotOwned and Unreadable
    /// refuse.
    /// </summary>
    internal bool TryAccept(Chapter3JobOffer offer)=>Ready()&&offer.CashMovement is null&&offer.Shutdown is Chapter3Shutdown s&&Chapter3ShutdownClassifier.Classify(Read(),s.PropertyCode,out _) is Chapter3ShutdownObservation.Quiet or Chapter3ShutdownObservation.Working;
    /// <summary>
    /// Always returns false so callers can write "return Hold(...)". The key is prefixed with the
    /// job id so Poll can drop holds that belong to other jobs.
    /// </summary>
    private bool Hold(int jobId,string key,string reason){_ctx.LoggedDeliveryHolds.Report($"{jobId}:shutdown-{key}","Chapter 3 job "+jobId+" shutdown holding: "+reason+".");return false;}
    /// <summary>
    /// Skips the write when the run is equal to the stored one, so repeated identical updates don't
    /// raise Revision.
    /// </summary>
    private void Set(Chapter3Shutdown run){ if(_ctx.State!.JobBoard.ActiveJob!.Shutdown==run)return;_ctx.State=_ctx.State with{JobBoard=_ctx.State.JobBoard with{ActiveJob=_ctx.State.JobBoard.ActiveJob with{Shutdown=run}},Revision=_ctx.State.Revision+1};}
    /// <summary>
    /// Order matters: the ambiguity check, the day adjustment and QA all happen before the active
    /// job is read, because QA may create, cancel or fail it.
    /// </summary>
    internal void Poll(int day){
        if(!Ready())return;
        // Both the cash and shutdown arms are inspected before either can pay: an
        // ambiguous simultaneous contract must never grant a double reward.
        Chapter3ActiveJob? hybrid=_ctx.State!.JobBoard.ActiveJob;
        if(hybrid is not null&&hybrid.Shutdown is not null&&hybrid.CashMovement is not null){Hold(hybrid.JobId,"terms","cash and shutdown terms are ambiguous");return;}
        IChapter3DayClock? clock=_ctx.Clock;
        // The day only moves forward: a caller day of 5 with a clock-derived chapter day of 7
        // becomes 7. An unreadable clock or unmapped day skips the whole poll.
        if(clock is not null){try{if(!clock.TryReadElapsedDays(out int elapsed)||_ctx.State.ChapterDayAt(elapsed)is not int canonicalDay)return;day=Math.Max(day,canonicalDay);}catch{return;}}
        // The gate is reset after each applied command, since QA changes the run without
        // reflecting a new game minute.
        while(_qa.TryDequeue(out string? command)){ApplyQa(command,day);_convergence.Clear();}
        Chapter3ActiveJob? job=_ctx.State.JobBoard.ActiveJob;Chapter3Shutdown? run=job?.Shutdown;if(job is null||run is null)return;
        // Keeps only hold messages keyed for this job, dropping ones left by earlier jobs.
        _ctx.LoggedDeliveryHolds.ClearWhere(key=>!key.StartsWith($"{job!.JobId}:",StringComparison.Ordinal));
        // Once a credit receipt exists, payout resumes before any activity read or gate check, so
        // an unreadable or sold property can't strand a started payment.
        if(run.Reconciling&&run.CreditBefore is not null){Finish(job,run,day);return;}
        bool live=_ctx.TryReadCanonicalMinutesLocked(out double now);if(!_convergence.TryPass(live?now:null,_ctx.State.Revision))return;
        Chapter3ShutdownObservation observed=Chapter3ShutdownClassifier.Classify(Read(),run.PropertyCode,out _);
        if(observed==Chapter3ShutdownObservation.NotOwned){Cancel(job,day);return;}
        if(observed==Chapter3ShutdownObservation.Unreadable){Hold(job.JobId,"unreadable","target activity is unreadable");return;}
        // Reconciling without a receipt still needs ownership and a readable target first. Only
        // window progress needs the clock.
        if(run.Reconciling){Finish(job,run,day);return;}if(!live){Hold(job.JobId,"clock","game clock is unreadable");return;}
        // After the deadline no window step is recorded; Fail is not called here.
        if(day>job.DeadlineDay)return;

        // Quiet maps to Clean; Working is the only other value that reaches here and maps to
        // Breached.
        switch(Release1ConditionWindow.Decide(observed==Chapter3ShutdownObservation.Quiet?Release1WindowObservation.Clean:Release1WindowObservation.Breached,new Release1WindowProgress(run.QuietSince,run.BreachSince,run.QuietComplete),now,Profile)) {
          case Release1WindowDecision.OpenWindow:Set(run with{QuietSince=now});_ctx.Log($"Chapter 3 shutdown job {job.JobId}: {run.PropertyName} quiet window started.");return;
          case Release1WindowDecision.RecordBreach:Set(run with{BreachSince=now,BreachObservations=1});_ctx.Log($"Chapter 3 shutdown job {job.JobId}: work observed at {now:0.##}; readable sustained work after 60 minutes fails.");return;
          case Release1WindowDecision.ClearBreach:Set(run with{BreachSince=null,BreachObservations=0});return;
          case Release1WindowDecision.Fail:Set(run with{BreachObservations=run.BreachObservations+1});Fail(day);return;
          // QuietComplete is saved before payment, so if Pay holds, later polls stay in Finish
          // rather than re-running the window.
          case Release1WindowDecision.Elapsed:run=run with{QuietComplete=true};Set(run);Finish(job,run,day);return;
          // A Working target with no window decision gets a hold telling the player what to stop.
          case Release1WindowDecision.None:if(observed==Chapter3ShutdownObservation.Working)Hold(job.JobId,"batches","stop staff and let all monitored batches finish before the quiet window");return;
        }
    }
    /// <summary>
    /// Completes the job only after Pay confirms. Otherwise Pay has already logged a hold and the
    /// next poll retries.
    /// </summary>
    private void Finish(Chapter3ActiveJob job,Chapter3Shutdown run,int day){
        if(!Pay(job.JobId,job.Reward,ref run))return;
        Chapter3JobTransition transition=Chapter3JobScheduler.Complete(_ctx.State!.JobBoard,job.JobId,true,day);
        // Holds for the job are cleared because it no longer exists.
        _ctx.State=_ctx.State with{JobBoard=_delivery.CountPostWarehouseSuccessLocked(transition.Board),Revision=_ctx.State.Revision+1};_ctx.LoggedDeliveryHolds.ClearAll();
        _ctx.Log($"Chapter 3 shutdown job {job.JobId} paid ${job.Reward:N0} once; {run.PropertyName} can work again.");
    }
    /// <summary>
    /// Keeps the reward to a single credit across retries. CreditBefore is saved before crediting
    /// and compared with later balances. Example: reward 500, balance 1000 gives receipt 1000 and
    /// target 1500. A later read of 1500 marks Paid without crediting, 1000 retries the credit, and
    /// 1200 marks the credit ambiguous and holds.
    /// </summary>
    private bool Pay(int jobId,int reward,ref Chapter3Shutdown run){
        if(run.Paid)return true;
        if(_ctx.DeadDropWorld is not IWalletWorld wallet)return Hold(jobId,"wallet","wallet world is unavailable");
        if(!Read(wallet,out float before))return Hold(jobId,"wallet-read","wallet balance is unreadable");
        // With a receipt and a balance still equal to it and not ambiguous, execution falls
        // through and credits again.
        if(run.CreditBefore is double recorded){
            if(before==(float)(recorded+reward)){run=run with{Paid=true,CreditAmbiguous=false};Set(run);return true;}
            // Once CreditAmbiguous is set it stays set here, so every later poll holds.
            if(before!=(float)recorded){run=run with{CreditAmbiguous=true};Set(run);}if(run.CreditAmbiguous)return Hold(jobId,"credit-ambiguous","wallet diverged from saved payment receipt");
        }
        // Refuses when float precision can't show the increase, for example a balance so large
        // that adding the reward rounds back to the same float.
        float target=(float)((double)before+reward);if(!float.IsFinite(target)||target<=before)return Hold(jobId,"wallet-range","wallet cannot represent the payment");
        // The receipt is written before the credit call so an interrupted credit can be reconciled
        // on the next poll.
        run=run with{CreditBefore=before};Set(run);
        Chapter3WalletCredit result=_ctx.CreditLocked(reward);
        if(result==Chapter3WalletCredit.Credited){run=run with{Paid=true};Set(run);return true;}
        // A non-Credited result is checked by read-back: a balance that reached the target still
        // counts as paid.
        if(!Read(wallet,out float after))return Hold(jobId,"credit-read","payment read-back is unreadable; receipt retained");
        if(after==target){run=run with{Paid=true};Set(run);return true;}
        // A balance that moved but not to the target is marked ambiguous; an unchanged balance
        // keeps the receipt for a retry.
        if(after!=before){run=run with{CreditAmbiguous=true};Set(run);}
        return Hold(jobId,"credit","payment not confirmed; saved receipt retained");
        // A balance counts only if the read is Ready, finite and non-negative; exceptions count as
        // unreadable.
        static bool Read(IWalletWorld wallet,out float balance){balance=0;try{return wallet.TryReadCashBalance(out balance)==Release1SmallCourtesyWorldReadStatus.Ready&&float.IsFinite(balance)&&balance>=0;}catch{return false;}}
    }
    /// <summary>
    /// Acts only on a non-reconciling shutdown job with no cash terms, so it can't fail a payout in
    /// progress. The scheduler's failure effects go to the delivery ledger for the same day.
    /// </summary>
    internal void Fail(int day){if(!Ready()||_ctx.State!.JobBoard.ActiveJob is not Chapter3ActiveJob job||job.Shutdown is not {Reconciling:false}||job.CashMovement is not null)return;Chapter3JobTransition t=Chapter3JobScheduler.Complete(_ctx.State.JobBoard,job.JobId,false,day);_ctx.State=_ctx.State with{JobBoard=t.Board,Revision=_ctx.State.Revision+1};_delivery.ApplyLedgerTickLocked(t.Effects,day);_ctx.LoggedDeliveryHolds.ClearAll();_ctx.Log($"Chapter 3 shutdown job {job.JobId} failed; reward-sized make-good opened.");}
    /// <summary>
    /// Ending on lost ownership sets the cooldown but records no failure effects.
    /// </summary>
    private void Cancel(Chapter3ActiveJob job,int day){Chapter3State s=_ctx.State!;_ctx.State=s with{JobBoard=s.JobBoard with{ActiveJob=null,CooldownUntilDay=day+Chapter3JobTuning.CooldownDays},Revision=s.Revision+1};_ctx.LoggedDeliveryHolds.ClearAll();_ctx.Log($"Chapter 3 shutdown job {job.JobId} cancelled: {job.Shutdown!.PropertyName} is no longer owned; no debt.");}
    /// <summary>
    /// Drops queued commands and resets the gate so nothing queued before a load applies to the
    /// loaded state.
    /// </summary>
    internal void ClearQaForLoad(){while(_qa.TryDequeue(out _)){}_convergence.Clear();}
    /// <summary>
    /// Accepts "offer", "expire", "done" or an invariant-culture number from 0 to HoldMinutes.
    /// Anything else gets the usage text and is not queued.
    /// </summary>
    internal Chapter3QaResult Queue(string command){if(!Ready())return new(false,"shutdown QA refused: canonical host Chapter 3 is not active.");if(command is not ("offer"or"expire"or"done")&&(!double.TryParse(command,NumberStyles.Float,CultureInfo.InvariantCulture,out double requested)||!double.IsFinite(requested)||requested is<0 or>Chapter3Shutdown.HoldMinutes))return new(false,"Usage: oc_ch3 offer shutdown | shutdown hold <0-720|done> | shutdown expire | shutdown status");_qa.Enqueue(command);return new(true,$"shutdown QA queued: {command}; applies on the next host poll.");}
    /// <summary>
    /// A new QA offer's reward steps through 11 levels: NextOfferId 13 gives (12 % 11) = 1, so
    /// MinReward + RewardStep. NextOfferId never goes backwards, and the job type is added to
    /// TypesSeen only once.
    /// </summary>
    private void ApplyQa(string command,int day){if(command=="offer"){Chapter3JobBoard board=_ctx.State!.JobBoard;if(board.ActiveJob is not null){_ctx.Log("Shutdown QA offer refused: a job is active.");return;}var baseOffer=board.OpenOffer??new Chapter3JobOffer(board.NextOfferId,Chapter3JobType.OperationalShutdown,Chapter3JobTuning.MinReward+((board.NextOfferId-1)%11*Chapter3JobTuning.RewardStep),day,day+Chapter3JobTuning.OfferResponseDays,null,null);if(!TryFreezeOffer(baseOffer,out Chapter3JobOffer offer)){_ctx.Log("Shutdown QA offer refused: no readable operating owned property.");return;}_ctx.State=_ctx.State with{JobBoard=board with{OpenOffer=offer,LastTypeOffered=offer.JobType,NextOfferId=Math.Max(board.NextOfferId,offer.OfferId+1),LastRefusedOfferId=null,TypesSeen=board.TypesSeen.Contains(offer.JobType)?board.TypesSeen:[.. board.TypesSeen,offer.JobType]},Revision=_ctx.State.Revision+1};_ctx.Log($"Shutdown QA offer {offer.OfferId}: {Chapter3NellCopy.ShutdownOfferText(offer.Shutdown!,offer.Reward)}");return;}
        Chapter3ActiveJob? job=_ctx.State!.JobBoard.ActiveJob;Chapter3Shutdown? run=job?.Shutdown;if(job is null||run is null){_ctx.Log("Shutdown QA refused: no active shutdown job.");return;}
        // Expiry is suppressed during payout and becomes a cancel when the property is no longer
        // owned.
        if(command=="expire"){if(run.Reconciling){_ctx.Log("Shutdown QA expiry suppressed: payout reconciliation has begun.");return;}Chapter3ShutdownObservation observed=Chapter3ShutdownClassifier.Classify(Read(),run.PropertyCode,out _);if(observed==Chapter3ShutdownObservation.NotOwned){Cancel(job,day);return;}Fail(day);_ctx.Log("Shutdown QA deadline expired.");return;}
        // QA can never bypass proof: the current read-back still has to be readable
        // Quiet. The value is an absolute start 720 minus the requested remainder ago.
        if(run.Reconciling||run.BreachSince is not null||day>job.DeadlineDay||!_ctx.TryReadCanonicalMinutesLocked(out double now)||Chapter3ShutdownClassifier.Classify(Read(),run.PropertyCode,out _)!=Chapter3ShutdownObservation.Quiet){_ctx.Log("Shutdown QA hold refused: readable quiet target, clock and unreconciled job required.");return;}
        // Example: now 1000, HoldMinutes 720, remaining 100 gives start 380, so the window reaches
        // its length 100 minutes later. "done" sets remaining to 0, placing the start a full hold
        // ago.
        double remaining=command=="done"?0:double.Parse(command,CultureInfo.InvariantCulture);double start=now-Chapter3Shutdown.HoldMinutes+remaining;if(start<0){_ctx.Log("Shutdown QA hold refused: adjusted start precedes game time zero.");return;}
        Set(run with{QuietSince=start});_ctx.Log($"Shutdown QA quiet remaining {remaining:0.##} minutes.");
    }
    /// <summary>
    /// Shows the active job's run first, then an open offer's, then the last completed job's.
    /// </summary>
    internal IReadOnlyList<string> Status(){if(!Ready())return["shutdown: canonical host Chapter 3 is not active."];Chapter3JobBoard board=_ctx.State!.JobBoard;Chapter3Shutdown? run=board.ActiveJob?.Shutdown??board.OpenOffer?.Shutdown??board.LastCompletedJob?.Shutdown;if(run is null)return["shutdown: none."];
        // Remaining time is clamped at zero and needs both a start and a readable clock.
        Chapter3ShutdownObservation observed=Chapter3ShutdownClassifier.Classify(Read(),run.PropertyCode,out Release1ProductionPropertySnapshot? production);bool live=_ctx.TryReadCanonicalMinutesLocked(out double now);string remaining=run.QuietComplete?"0":run.QuietSince is double start&&live?Number(Math.Max(0,start+Chapter3Shutdown.HoldMinutes-now)):"unreadable/not started";
        List<string> lines=[$"shutdown: target {run.PropertyName} ({run.PropertyCode}); activity {observed.ToString().ToLowerInvariant()}",$"shutdown: quiet start {Number(run.QuietSince)}; remaining {remaining} minutes; complete {run.QuietComplete}; paid {run.Paid}",$"shutdown: breach since {Number(run.BreachSince)}; breach observations {run.BreachObservations}; deadline {(board.ActiveJob?.Shutdown is null?"two days after accept/closed":$"day {board.ActiveJob!.DeadlineDay}")}",$"shutdown: credit before {Number(run.CreditBefore)}; ambiguous {run.CreditAmbiguous}"];
        // Each station kind in the enum gets a summary line, even with zero stations, followed by
        // one line per station.
        if(production is not null){lines.Add($"shutdown: employees working {production.Employees.Count(e=>e.IsAnyWorkInProgress)}/{production.Employees.Count}");foreach(Release1ProductionStationKind kind in Enum.GetValues<Release1ProductionStationKind>()){var stations=production.Stations.Where(s=>s.Kind==kind).ToArray();lines.Add($"shutdown: {kind}: {(stations.Any(s=>s.Running)?"running":"idle")} ({stations.Count(s=>s.Running)}/{stations.Length})");}lines.AddRange(production.Stations.Select(s=>$"shutdown: {s.Kind} {s.StationGuid}: {(s.Running?"running":"idle")}"));}else lines.Add("shutdown: employees and monitored station kinds unreadable/unavailable");
        return lines;static string Number(double? value)=>value?.ToString("0.##",CultureInfo.InvariantCulture)??"none";}
}
