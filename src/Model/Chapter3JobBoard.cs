/*
 * Holds the chapter 3 job board as an immutable record: an optional open offer, an optional active
 * job, cooldown and day-processing markers, counters, the ids of the last declined, expired,
 * refused and emergency supply offers, and the id sequences for new offers and jobs. Callers start
 * from Empty and derive new boards with `with` and the init setters. Equals and GetHashCode are
 * written by hand so TypesSeen is compared by content, not by list reference. Validate checks each
 * field and the nested offer and job terms, throwing ArgumentException on the first broken rule. A
 * new field must be added to the constructor, Equals, GetHashCode, Deconstruct and, where it has
 * rules, Validate.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OrganizedCrime.Model;

public sealed record Chapter3JobBoard
{
   /// <summary>
   /// Parameters use the property names and the same order as Deconstruct, so construction and
   /// deconstruction line up position for position.
   /// </summary>
   public Chapter3JobBoard(
      Chapter3JobOffer OpenOffer,
      Chapter3ActiveJob ActiveJob,
      int? CooldownUntilDay,
      int LastProcessedDay,
      Chapter3JobType? LastTypeOffered,
      IReadOnlyList<Chapter3JobType> TypesSeen,
      int RefusalStreak,
      bool NellHintIssued,
      bool CooperationVisitIssued,
      int SuccessfulJobs,
      int SuccessfulJobsSinceWarehousePurchase,
      int NextOfferId,
      int NextJobId,
      int? LastDeclinedOfferId = null,
      int? LastExpiredOfferId = null,
      int? LastRefusedOfferId = null,
      Chapter3JobCompletion? LastCompletedJob = null,
      int? LastEmergencySupplyOfferId = null)
   {
      this.OpenOffer = OpenOffer;
      this.ActiveJob = ActiveJob;
      this.CooldownUntilDay = CooldownUntilDay;
      this.LastProcessedDay = LastProcessedDay;
      this.LastTypeOffered = LastTypeOffered;
      this.TypesSeen = TypesSeen;
      this.RefusalStreak = RefusalStreak;
      this.NellHintIssued = NellHintIssued;
      this.CooperationVisitIssued = CooperationVisitIssued;
      this.SuccessfulJobs = SuccessfulJobs;
      this.SuccessfulJobsSinceWarehousePurchase =
         SuccessfulJobsSinceWarehousePurchase;
      this.NextOfferId = NextOfferId;
      this.NextJobId = NextJobId;
      this.LastDeclinedOfferId = LastDeclinedOfferId;
      this.LastExpiredOfferId = LastExpiredOfferId;
      this.LastRefusedOfferId = LastRefusedOfferId;
      this.LastCompletedJob = LastCompletedJob;
      this.LastEmergencySupplyOfferId = LastEmergencySupplyOfferId;
   }

   /// <summary>
   /// Null when no offer is open; otherwise Validate checks its ids, days, reward and the terms
   /// that belong to its job type.
   /// </summary>
   public Chapter3JobOffer? OpenOffer { get; init; }

   public Chapter3ActiveJob? ActiveJob { get; init; }

   /// <summary>
   /// Null means no cooldown is set; when set, Validate rejects a negative day.
   /// </summary>
   public int? CooldownUntilDay { get; init; }

   /// <summary>
   /// -1, the value in Empty, marks that no day has been processed yet; Validate rejects anything
   /// lower.
   /// </summary>
   public int LastProcessedDay { get; init; }

   public Chapter3JobType? LastTypeOffered { get; init; }

   /// <summary>
   /// Compared and hashed element by element in order, so equal content in a different list
   /// instance still gives equal boards.
   /// </summary>
   public IReadOnlyList<Chapter3JobType> TypesSeen { get; init; }

   public int RefusalStreak { get; init; }

   public bool NellHintIssued { get; init; }

   public bool CooperationVisitIssued { get; init; }

   public int SuccessfulJobs { get; init; }

   public int SuccessfulJobsSinceWarehousePurchase { get; init; }

   /// <summary>
   /// Validate requires the next offer id to be positive; Empty starts both sequences at 1, so 0 is
   /// never a valid id.
   /// </summary>
   public int NextOfferId { get; init; }

   public int NextJobId { get; init; }

   /// <summary>
   /// This and the other last-offer ids are null when nothing has been recorded, and must be
   /// positive when set.
   /// </summary>
   public int? LastDeclinedOfferId { get; init; }

   public int? LastExpiredOfferId { get; init; }

   public int? LastRefusedOfferId { get; init; }

   public Chapter3JobCompletion? LastCompletedJob { get; init; }

   public int? LastEmergencySupplyOfferId { get; init; }

   /// <summary>
   /// Expression-bodied, so each access builds a fresh board instead of sharing one instance.
   /// </summary>
   public static Chapter3JobBoard Empty =>
      new(
         OpenOffer: null,
         ActiveJob: null,
         CooldownUntilDay: null,
         LastProcessedDay: -1,
         LastTypeOffered: null,
         TypesSeen: Array.Empty<Chapter3JobType>(),
         RefusalStreak: 0,
         NellHintIssued: false,
         CooperationVisitIssued: false,
         SuccessfulJobs: 0,
         SuccessfulJobsSinceWarehousePurchase: 0,
         NextOfferId: 1,
         NextJobId: 1);

   /// <summary>
   /// Replaces the record's synthesized equality, which would compare TypesSeen by reference;
   /// nested offers, jobs and completions are compared with their own ==, and order in TypesSeen
   /// matters, so [A, B] and [B, A] differ.
   /// </summary>
   public bool Equals(Chapter3JobBoard? other) =>
      other != null &&
         OpenOffer == other.OpenOffer &&
         ActiveJob == other.ActiveJob &&
         CooldownUntilDay == other.CooldownUntilDay &&
         LastProcessedDay == other.LastProcessedDay &&
         LastTypeOffered == other.LastTypeOffered &&
         TypesSeen.SequenceEqual(other.TypesSeen) &&
         RefusalStreak == other.RefusalStreak &&
         NellHintIssued == other.NellHintIssued &&
         CooperationVisitIssued == other.CooperationVisitIssued &&
         SuccessfulJobs == other.SuccessfulJobs &&
         SuccessfulJobsSinceWarehousePurchase ==
            other.SuccessfulJobsSinceWarehousePurchase &&
         NextOfferId == other.NextOfferId &&
         LastDeclinedOfferId == other.LastDeclinedOfferId &&
         LastExpiredOfferId == other.LastExpiredOfferId &&
         LastRefusedOfferId == other.LastRefusedOfferId &&
         LastCompletedJob == other.LastCompletedJob &&
         LastEmergencySupplyOfferId == other.LastEmergencySupplyOfferId &&
         NextJobId == other.NextJobId;

   /// <summary>
   /// Must stay in step with Equals: each TypesSeen element is added in order, so two boards that
   /// Equals accepts produce the same hash.
   /// </summary>
   public override int GetHashCode()
   {
      HashCode hash = new();

      hash.Add(OpenOffer);
      hash.Add(ActiveJob);
      hash.Add(CooldownUntilDay);
      hash.Add(LastProcessedDay);
      hash.Add(LastTypeOffered);
      foreach (Chapter3JobType type in TypesSeen)
         hash.Add(type);
      hash.Add(RefusalStreak);
      hash.Add(NellHintIssued);
      hash.Add(CooperationVisitIssued);
      hash.Add(SuccessfulJobs);
      hash.Add(SuccessfulJobsSinceWarehousePurchase);
      hash.Add(NextOfferId);
      hash.Add(LastDeclinedOfferId);
      hash.Add(LastExpiredOfferId);
      hash.Add(LastRefusedOfferId);
      hash.Add(LastCompletedJob);
      hash.Add(LastEmergencySupplyOfferId);
      hash.Add(NextJobId);
      return hash.ToHashCode();
   }

   /// <summary>
   /// Throws ArgumentException on the first rule broken and returns nothing when the board is
   /// consistent.
   /// </summary>
   public void Validate()
   {
      if (OpenOffer is not null)
      {
         // Ids start at 1, so zero or a negative id means the offer was never numbered.
         if (OpenOffer.OfferId <= 0)
            throw new ArgumentException(
               "Chapter 3 offer id was invalid.",
               nameof(OpenOffer));
         ValidateType(OpenOffer.JobType, nameof(OpenOffer));
         if (OpenOffer.Reward < 0)
            throw new ArgumentException(
               "Chapter 3 offer reward was negative.",
               nameof(OpenOffer));
         if (OpenOffer.OfferedDay < 0)
            throw new ArgumentException(
               "Chapter 3 offer day was negative.",
               nameof(OpenOffer));
         // A same-day response is allowed: offered on day 5 and respond by day 5 passes, respond
         // by day 4 throws.
         if (OpenOffer.RespondByDay < OpenOffer.OfferedDay)
            throw new ArgumentException(
               "Chapter 3 offer response day was before its offer day.",
               nameof(OpenOffer));
         // Storage terms are allowed only on a temporary storage offer; true is passed to their
         // Validate for offer terms, while job progress passes false.
         if (OpenOffer.StorageRun is not null)
         {
            if (OpenOffer.JobType !=
               Chapter3JobType.TemporaryStorageSafehouse)
               throw new ArgumentException(
                  "Storage terms belong to storage offers.");
            OpenOffer.StorageRun.Validate(OpenOffer.Reward, true);
         }
         Chapter3Shutdown? shutdown = OpenOffer.Shutdown;
         if (shutdown is not null)
         {
            // Shutdown terms need a shutdown offer and no cash terms alongside.
            if (OpenOffer.JobType !=
               Chapter3JobType.OperationalShutdown ||
               OpenOffer.CashMovement is not null)
               throw new ArgumentException(
                  "Shutdown terms belong to shutdown offers.");
            shutdown.Validate(OpenOffer.Reward, true);
         }
         if (OpenOffer.CashMovement is not null)
         {
            // Cash terms need a cash offer with no storage or shutdown terms; because each kind of
            // terms requires its own job type, any two kinds on one offer fail here or in the
            // shutdown check.
            if (OpenOffer.JobType != Chapter3JobType.CashMovement ||
               OpenOffer.StorageRun is not null ||
               OpenOffer.Shutdown is not null)
               throw new ArgumentException(
                  "Cash terms belong to cash offers.");
            OpenOffer.CashMovement.Validate(OpenOffer.Reward, true);
         }
         // Product id and name must be set together: id set with name null throws, both null
         // passes.
         if ((OpenOffer.ProductId == null) !=
             (OpenOffer.ProductName == null))
            throw new ArgumentException(
               "Chapter 3 offer product was half frozen.",
               nameof(OpenOffer));
         // Only emergency supply offers may carry a product.
         if (OpenOffer.ProductId != null)
         {
            if (OpenOffer.JobType !=
               Chapter3JobType.EmergencySupply)
               throw new ArgumentException(
                  "Chapter 3 offer product was frozen for a paid job.",
                  nameof(OpenOffer));
            // Both values are already non-null here, so this rejects empty or whitespace-only
            // text.
            if (string.IsNullOrWhiteSpace(OpenOffer.ProductId) ||
               string.IsNullOrWhiteSpace(OpenOffer.ProductName))
               throw new ArgumentException(
                  "Chapter 3 offer product was blank.",
                  nameof(OpenOffer));
         }
      }
      // Checks the active job with the same id, reward and day rules as the offer, plus its own
      // offer id.
      if (ActiveJob is not null)
      {
         if (ActiveJob.JobId <= 0)
            throw new ArgumentException(
               "Chapter 3 job id was invalid.",
               nameof(ActiveJob));
         if (ActiveJob.OfferId <= 0)
            throw new ArgumentException(
               "Chapter 3 job offer id was invalid.",
               nameof(ActiveJob));
         ValidateType(ActiveJob.JobType, nameof(ActiveJob));
         if (ActiveJob.Reward < 0)
            throw new ArgumentException(
               "Chapter 3 job reward was negative.",
               nameof(ActiveJob));
         if (ActiveJob.AcceptedDay < 0)
            throw new ArgumentException(
               "Chapter 3 job accept day was negative.",
               nameof(ActiveJob));
         // As with offers, accepting and being due on the same day is allowed.
         if (ActiveJob.DeadlineDay < ActiveJob.AcceptedDay)
            throw new ArgumentException(
               "Chapter 3 job deadline was before its accept day.",
               nameof(ActiveJob));
         // Delivery and recovery run their own checks before the type-match checks below, so their
         // errors are raised first.
         ActiveJob.Delivery?.Validate();
         ActiveJob.Recovery?.Validate();
         // Storage progress excludes delivery and recovery and requires the storage job type.
         if (ActiveJob.StorageRun is not null)
         {
            if (ActiveJob.JobType !=
               Chapter3JobType.TemporaryStorageSafehouse ||
               ActiveJob.Delivery is not null ||
               ActiveJob.Recovery is not null)
               throw new ArgumentException(
                  "Storage progress belongs to storage jobs.");
            ActiveJob.StorageRun.Validate(ActiveJob.Reward, false);
         }
         Chapter3Shutdown? shutdown = ActiveJob.Shutdown;
         if (shutdown is not null)
         {
            // Shutdown progress excludes cash, delivery and recovery and requires the shutdown job
            // type.
            if (ActiveJob.JobType !=
               Chapter3JobType.OperationalShutdown ||
               ActiveJob.CashMovement is not null ||
               ActiveJob.Delivery is not null ||
               ActiveJob.Recovery is not null)
               throw new ArgumentException(
                  "Shutdown progress belongs to shutdown jobs.");
            shutdown.Validate(ActiveJob.Reward, false);
         }
         if (ActiveJob.CashMovement is not null)
         {
            // Cash progress must be the only progress on a cash job.
            if (ActiveJob.JobType != Chapter3JobType.CashMovement ||
               ActiveJob.Shutdown is not null ||
               ActiveJob.StorageRun is not null ||
               ActiveJob.Delivery is not null ||
               ActiveJob.Recovery is not null)
               throw new ArgumentException(
                  "Cash progress belongs to cash jobs.");
            ActiveJob.CashMovement.Validate(
               ActiveJob.Reward,
               false);
         }
         // The timed window is recorded as a pair: both minute values or neither.
         if (ActiveJob.AcceptedGameMinutes.HasValue !=
            ActiveJob.ExpiresGameMinutes.HasValue)
            throw new ArgumentException(
               "Chapter 3 job window was half recorded.",
               nameof(ActiveJob));
         // Only emergency supply jobs carry a game-minute window, and both values must be finite
         // with a non-negative start.
         if (ActiveJob.AcceptedGameMinutes is { } acceptedMinutes &&
            ActiveJob.ExpiresGameMinutes is { } expiresMinutes)
         {
            if (ActiveJob.JobType !=
               Chapter3JobType.EmergencySupply)
               throw new ArgumentException(
                  "Chapter 3 job window was recorded for a paid job.",
                  nameof(ActiveJob));
            if (!double.IsFinite(acceptedMinutes) ||
               !double.IsFinite(expiresMinutes) ||
               acceptedMinutes < 0)
               throw new ArgumentException(
                  "Chapter 3 job window was invalid.",
                  nameof(ActiveJob));
            // Exact double equality: with a start of 600, expiry must be exactly 600 plus
            // EmergencySupplyWindowMinutes, so any other length throws.
            if (expiresMinutes !=
               acceptedMinutes + Chapter3JobTuning.EmergencySupplyWindowMinutes)
               throw new ArgumentException(
                  "Chapter 3 job window was not twelve hours.",
                  nameof(ActiveJob));
         }
      }
      if (CooldownUntilDay is not null &&
         CooldownUntilDay.Value < 0)
         throw new ArgumentException(
            "Chapter 3 cooldown day was negative.",
            nameof(CooldownUntilDay));
      // -1 is allowed as the not-yet-processed marker used by Empty.
      if (LastProcessedDay < -1)
         throw new ArgumentException(
            "Chapter 3 board last processed day was invalid.",
            nameof(LastProcessedDay));
      if (LastTypeOffered is { } lastType)
         ValidateType(lastType, nameof(LastTypeOffered));
      // Checked before iterating, so a missing list gives ArgumentException rather than a null
      // dereference here.
      if (TypesSeen is null)
         throw new ArgumentException(
            "Chapter 3 seen types were missing.",
            nameof(TypesSeen));
      // Each seen type must be a defined enum member.
      foreach (Chapter3JobType type in TypesSeen)
         ValidateType(type, nameof(TypesSeen));
      if (RefusalStreak < 0)
         throw new ArgumentException(
            "Chapter 3 refusal streak was negative.",
            nameof(RefusalStreak));
      if (SuccessfulJobs < 0)
         throw new ArgumentException(
            "Chapter 3 success counter was negative.",
            nameof(SuccessfulJobs));
      if (SuccessfulJobsSinceWarehousePurchase < 0)
         throw new ArgumentException(
            "Chapter 3 post-warehouse success counter was negative.",
            nameof(SuccessfulJobsSinceWarehousePurchase));
      if (NextOfferId <= 0)
         throw new ArgumentException(
            "Chapter 3 next offer id was invalid.",
            nameof(NextOfferId));
      if (LastDeclinedOfferId is { } declinedOfferId &&
         declinedOfferId <= 0)
         throw new ArgumentException(
            "Chapter 3 declined offer id was invalid.",
            nameof(LastDeclinedOfferId));
      if (LastExpiredOfferId is { } expiredOfferId &&
         expiredOfferId <= 0)
         throw new ArgumentException(
            "Chapter 3 expired offer id was invalid.",
            nameof(LastExpiredOfferId));
      if (LastRefusedOfferId is { } refusedOfferId &&
         refusedOfferId <= 0)
         throw new ArgumentException(
            "Chapter 3 refused offer id was invalid.",
            nameof(LastRefusedOfferId));
      // Delegates to the completion's own checks when a completed job is recorded.
      LastCompletedJob?.Validate();
      if (LastEmergencySupplyOfferId is { } lastEmergencySupplyOfferId &&
         lastEmergencySupplyOfferId <= 0)
         throw new ArgumentException(
            "Chapter 3 last emergency supply offer id was invalid.",
            nameof(LastEmergencySupplyOfferId));
      // The job id sequence follows the same positive-id rule as offers.
      if (NextJobId <= 0)
         throw new ArgumentException(
            "Chapter 3 next job id was invalid.",
            nameof(NextJobId));
   }

   private static void ValidateType(
      Chapter3JobType type,
      string field)
   {
      // Enum.IsDefined catches integers cast to the enum that name no member; for example
      // (Chapter3JobType)99 throws with 99 in the message.
      if (!Enum.IsDefined(typeof(Chapter3JobType), type))
         throw new ArgumentException(
            $"Chapter 3 job type was unknown: {(int)type}.",
            field);
   }

   /// <summary>
   /// Hand-written to match the constructor order, so positional patterns and deconstruction keep
   /// working alongside the explicit constructor.
   /// </summary>
   public void Deconstruct(
      out Chapter3JobOffer? OpenOffer,
      out Chapter3ActiveJob? ActiveJob,
      out int? CooldownUntilDay,
      out int LastProcessedDay,
      out Chapter3JobType? LastTypeOffered,
      out IReadOnlyList<Chapter3JobType> TypesSeen,
      out int RefusalStreak,
      out bool NellHintIssued,
      out bool CooperationVisitIssued,
      out int SuccessfulJobs,
      out int SuccessfulJobsSinceWarehousePurchase,
      out int NextOfferId,
      out int NextJobId,
      out int? LastDeclinedOfferId,
      out int? LastExpiredOfferId,
      out int? LastRefusedOfferId,
      out Chapter3JobCompletion? LastCompletedJob,
      out int? LastEmergencySupplyOfferId)
   {
      OpenOffer = this.OpenOffer;
      ActiveJob = this.ActiveJob;
      CooldownUntilDay = this.CooldownUntilDay;
      LastProcessedDay = this.LastProcessedDay;
      LastTypeOffered = this.LastTypeOffered;
      TypesSeen = this.TypesSeen;
      RefusalStreak = this.RefusalStreak;
      NellHintIssued = this.NellHintIssued;
      CooperationVisitIssued = this.CooperationVisitIssued;
      SuccessfulJobs = this.SuccessfulJobs;
      SuccessfulJobsSinceWarehousePurchase =
         this.SuccessfulJobsSinceWarehousePurchase;
      NextOfferId = this.NextOfferId;
      NextJobId = this.NextJobId;
      LastDeclinedOfferId = this.LastDeclinedOfferId;
      LastExpiredOfferId = this.LastExpiredOfferId;
      LastRefusedOfferId = this.LastRefusedOfferId;
      LastCompletedJob = this.LastCompletedJob;
      LastEmergencySupplyOfferId = this.LastEmergencySupplyOfferId;
   }
}
