using System;
using System.Linq;
using OrganizedCrime.Model;
using OrganizedCrime.Runtime.Release1.World;

namespace OrganizedCrime.Runtime.Chapter3;

/// <summary>
/// Turns offers on the job board into taken jobs, and rewrites fresh offers into storage, cash,
/// shutdown or emergency jobs. Every change to state replaces the record and raises Revision by
/// one.
/// </summary>
internal sealed class Chapter3OffersFeature
{
    private readonly Chapter3FeatureContext _ctx;
    private readonly Chapter3DeliveryFeature _delivery;

    public Chapter3OffersFeature(Chapter3FeatureContext ctx, Chapter3DeliveryFeature delivery)
    {
        _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
        _delivery = delivery ?? throw new ArgumentNullException(nameof(delivery));
    }

    /// <summary>
    /// Returns (false, null) on every refusal. A refusal that got past the readiness checks also
    /// stores the offer id in LastRefusedOfferId and raises Revision.
    /// </summary>
    internal Chapter3OfferResult AcceptOfferLocked(Chapter3JobOffer offer, int chapterDay)
    {
        // Storage, cash and shutdown offers count only while they are still the open offer, no job
        // is active and the respond-by day has not passed. A later day than RespondByDay is
        // refused, and the same day is still allowed.
        if ((offer.JobType == Chapter3JobType.TemporaryStorageSafehouse
                || offer.JobType == Chapter3JobType.CashMovement
                || offer.JobType == Chapter3JobType.OperationalShutdown)
            && (_ctx.State.JobBoard.OpenOffer != offer
                || _ctx.State.JobBoard.ActiveJob != null
                || chapterDay > offer.RespondByDay))
        {
            return new Chapter3OfferResult(false, null);
        }

        if (offer.JobType == Chapter3JobType.CashMovement)
        {
            // A cash or shutdown subsystem that is not ready gives a plain false and leaves state
            // unchanged. Only a failed revalidation records the refusal.
            if (!_ctx.Cash.Ready())
                return new Chapter3OfferResult(false, null);
            if (!_ctx.Cash.TryAccept(offer))
            {
                _ctx.State = _ctx.State with
                {
                    JobBoard = _ctx.State.JobBoard with { LastRefusedOfferId = offer.OfferId },
                    Revision = _ctx.State.Revision + 1
                };
                _ctx.Log($"Chapter 3 cash offer {offer.OfferId} could not be revalidated; quoted terms unchanged.");
                return new Chapter3OfferResult(false, null);
            }
        }

        if (offer.JobType == Chapter3JobType.OperationalShutdown)
        {
            if (!_ctx.Shutdown.Ready())
                return new Chapter3OfferResult(false, null);
            if (!_ctx.Shutdown.TryAccept(offer))
            {
                _ctx.State = _ctx.State with
                {
                    JobBoard = _ctx.State.JobBoard with { LastRefusedOfferId = offer.OfferId },
                    Revision = _ctx.State.Revision + 1
                };
                _ctx.Log($"Chapter 3 shutdown offer {offer.OfferId} could not be revalidated; quoted terms unchanged.");
                return new Chapter3OfferResult(false, null);
            }
        }

        Chapter3DeadDropDelivery? delivery = null;
        Chapter3PackageRecovery? recovery = null;
        Chapter3StorageRun? storageRun = null;
        double? emergencyAcceptedMinutes = null;
        // Storage revalidation yields the storage run that gets attached to the new active job
        // further down.
        if (offer.JobType == Chapter3JobType.TemporaryStorageSafehouse &&
            !_ctx.Storage.TryAccept(offer, out storageRun))
        {
            _ctx.State = _ctx.State with
            {
                JobBoard = _ctx.State.JobBoard with { LastRefusedOfferId = offer.OfferId },
                Revision = _ctx.State.Revision + 1
            };
            _ctx.Log($"Chapter 3 storage offer {offer.OfferId} could not be revalidated; quoted terms unchanged.");
            return new Chapter3OfferResult(false, null);
        }

        // With no dead-drop world, delivery, recovery and emergency offers skip freezing and are
        // accepted with no delivery or recovery attached.
        if (_ctx.DeadDropWorld is not null)
        {
            string? refusal = null;
            if (offer.JobType == Chapter3JobType.DeadDrop)
            {
                if (!TryFreezeDeliveryLocked(offer, out delivery, out var refused))
                    refusal = refused;
            }
            else if (offer.JobType == Chapter3JobType.PackageRecovery)
            {
                if (!TryFreezeRecoveryLocked(offer, out recovery, out var refused))
                    refusal = refused;
            }
            else if (offer.JobType == Chapter3JobType.EmergencySupply &&
                !TryFreezeEmergencyLocked(offer, out delivery, out emergencyAcceptedMinutes, out var emergencyRefused))
            {
                refusal = emergencyRefused;
            }
            if (refusal is not null)
            {
                _ctx.State = _ctx.State with
                {
                    JobBoard = _ctx.State.JobBoard with { LastRefusedOfferId = offer.OfferId },
                    Revision = _ctx.State.Revision + 1
                };
                _ctx.Log(refusal);
                return new Chapter3OfferResult(false, null);
            }
        }

        // The scheduler signals a rejection by handing back the same board instance, so the check
        // compares references and not values.
        var transition = Chapter3JobScheduler.Accept(_ctx.State.JobBoard, offer.OfferId, chapterDay);
        if (ReferenceEquals(transition.Board, _ctx.State.JobBoard))
            return new Chapter3OfferResult(false, null);

        var board = transition.Board;
        // Only emergency supply sets emergencyAcceptedMinutes, so a plain dead-drop delivery keeps
        // null accept and expiry times. An emergency job expires 720 game minutes after
        // acceptance, for example 1000 becomes 1720.
        if (delivery is not null)
        {
            board = board with
            {
                ActiveJob = board.ActiveJob! with
                {
                    Delivery = delivery,
                    AcceptedGameMinutes = emergencyAcceptedMinutes,
                    ExpiresGameMinutes = emergencyAcceptedMinutes is null
                        ? null
                        : emergencyAcceptedMinutes.Value + Chapter3JobTuning.EmergencySupplyWindowMinutes
                }
            };
        }
        if (storageRun is not null)
        {
            board = board with { ActiveJob = board.ActiveJob! with { StorageRun = storageRun } };
        }
        if (recovery is not null)
        {
            board = board with { ActiveJob = board.ActiveJob! with { Recovery = recovery } };
        }
        // Logging and the drop-subscription refresh happen after the new state is stored, so the
        // refresh sees the active job.
        _ctx.State = _ctx.State with
        {
            JobBoard = board,
            Revision = _ctx.State.Revision + 1
        };
        foreach (var effect in transition.Effects)
            _ctx.Log(Chapter3FeatureContext.FormatEffect(effect));
        if (delivery is not null)
        {
            var suffix = board.ActiveJob!.JobType == Chapter3JobType.EmergencySupply
                ? $"; {Chapter3JobTuning.EmergencySupplyWindowMinutes} minutes to deliver."
                : ".";
            _ctx.Log($"Chapter 3 job {board.ActiveJob.JobId} frozen: {delivery.BrickCount} bricks of {delivery.ProductName} at {delivery.DropName}" + suffix);
            _delivery.RefreshDropSubscriptionsLocked();
        }
        if (storageRun is not null)
            _delivery.RefreshDropSubscriptionsLocked();
        if (recovery is not null)
        {
            _ctx.Log($"Chapter 3 job {board.ActiveJob!.JobId} frozen: {recovery.BrickCount} bricks of {recovery.ProductName} from {recovery.Pickup.Name} to {recovery.Handoff.Name}.");
            _ctx.Log($"Chapter 3 job {board.ActiveJob.JobId} staged {recovery.BrickCount} bricks of {recovery.ProductName} at {recovery.Pickup.Name}.");
            _delivery.RefreshDropSubscriptionsLocked();
        }
        return new Chapter3OfferResult(true, board.ActiveJob!.JobId);
    }

    /// <summary>
    /// Picks a product for the offer from the products that have been read. The choice is seeded by
    /// player and offer id through SelectEmergencyProduct. On any failure or exception it returns
    /// false and leaves frozen equal to the offer it was given.
    /// </summary>
    internal bool TryFreezeOfferProductLocked(Chapter3JobOffer offer, out Chapter3JobOffer frozen)
    {
        frozen = offer;
        var world = _ctx.DeadDropWorld;
        if (world is null) return false;
        try
        {
            if (world.TryReadProducts(out var products) != Release1SmallCourtesyWorldReadStatus.Ready || products is null)
                return false;
            var candidate = Chapter3JobScheduler.SelectEmergencyProduct(products, _ctx.State.PlayerId, offer.OfferId);
            if (candidate is null) return false;
            frozen = offer with { ProductId = candidate.ProductId, ProductName = candidate.ProductName };
            return true;
        }
        catch
        {
            frozen = offer;
            return false;
        }
    }

    /// <summary>
    /// Only AcceptOfferLocked calls this, and only when DeadDropWorld is not null, which makes the
    /// null-forgiving read sound. A product already named on the offer is kept, and otherwise one
    /// is picked now.
    /// </summary>
    private bool TryFreezeEmergencyLocked(Chapter3JobOffer offer, out Chapter3DeadDropDelivery? delivery, out double? acceptedMinutes, out string? refusal)
    {
        string Refuse(string reason) =>
            $"Chapter 3 offer {offer.OfferId} refused: {reason}.";
        delivery = null;
        acceptedMinutes = null;
        refusal = string.Empty;
        try
        {
            var world = _ctx.DeadDropWorld!;
            var productId = offer.ProductId;
            var productName = offer.ProductName;
            if (productId is null || productName is null)
            {
                if (!TryFreezeOfferProductLocked(offer, out var frozen) || frozen.ProductId is null || frozen.ProductName is null)
                {
                    refusal = Refuse("there is no discovered product to name");
                    return false;
                }
                productId = frozen.ProductId;
                productName = frozen.ProductName;
            }
            if (world.TryReadDeadDrops(out var drops) != Release1SmallCourtesyWorldReadStatus.Ready || drops is null)
            {
                refusal = Refuse("the dead drops were unreadable");
                return false;
            }
            if (world.TryReadPackaging(Release1SmallCourtesyPackageKind.Brick, out var packaging) != Release1SmallCourtesyWorldReadStatus.Ready || packaging is null)
            {
                refusal = Refuse("the brick packaging was unreadable");
                return false;
            }
            // The clock is read last among the inputs, so the accept time is the moment of
            // freezing.
            if (!_ctx.TryReadCanonicalMinutesLocked(out var acceptedGameMinutes))
            {
                refusal = Refuse("the game clock was unreadable");
                return false;
            }
            var bricks = Chapter3JobTuning.BricksForReward(offer.Reward);
            // The seed string holds the player and offer ids, so the same offer tends toward the
            // same drop choice on each attempt.
            if (!Chapter3DeadDropFreeze.TryFreezeNamed(
                    productId,
                    productName,
                    drops, packaging,
                    $"chapter3-emergency-supply|{_ctx.State.PlayerId}|{offer.OfferId}",
                    bricks,
                    out delivery,
                    out var status))
            {
                var why = status == Chapter3DeadDropFreezeStatus.NoEmptyDeadDrop
                    ? "there is no empty dead drop"
                    : "the freeze input was invalid";
                refusal = Refuse(why);
                return false;
            }
            // acceptedMinutes is set only on success. Any failure leaves it null, so no expiry
            // gets stamped.
            acceptedMinutes = acceptedGameMinutes;
            return true;
        }
        catch (Exception ex)
        {
            delivery = null;
            acceptedMinutes = null;
            refusal = Refuse("the world faulted (" + ex.GetType().Name + ")");
            return false;
        }
    }

    private bool TryFreezeDeliveryLocked(Chapter3JobOffer offer, out Chapter3DeadDropDelivery? delivery, out string? refusal)
    {
        string Refuse(string reason) =>
            $"Chapter 3 offer {offer.OfferId} refused: {reason}.";
        delivery = null;
        refusal = string.Empty;
        try
        {
            var world = _ctx.DeadDropWorld!;
            if (world.TryReadProducts(out var products) != Release1SmallCourtesyWorldReadStatus.Ready || products is null)
            {
                refusal = Refuse("the product list was unreadable");
                return false;
            }
            if (world.TryReadDeadDrops(out var drops) != Release1SmallCourtesyWorldReadStatus.Ready || drops is null)
            {
                refusal = Refuse("the dead drops were unreadable");
                return false;
            }
            if (world.TryReadPackaging(Release1SmallCourtesyPackageKind.Brick, out var packaging) != Release1SmallCourtesyWorldReadStatus.Ready || packaging is null)
            {
                refusal = Refuse("the brick packaging was unreadable");
                return false;
            }
            var bricks = Chapter3JobTuning.BricksForReward(offer.Reward);
            if (!Chapter3DeadDropFreeze.TryFreeze(
                    products, drops, packaging,
                    $"chapter3-dead-drop|{_ctx.State.PlayerId}|{offer.OfferId}",
                    bricks,
                    out delivery,
                    out var status))
            {
                var why = status switch
                {
                    Chapter3DeadDropFreezeStatus.NoDiscoveredProduct => "there is no discovered product to move",
                    Chapter3DeadDropFreezeStatus.NoEmptyDeadDrop => "there is no empty dead drop",
                    _ => "the freeze input was invalid"
                };
                refusal = Refuse(why);
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            delivery = null;
            refusal = Refuse("the world faulted (" + ex.GetType().Name + ")");
            return false;
        }
    }

    /// <summary>
    /// Freezes a pickup and handoff pair and then stages the bricks at the pickup. If staging
    /// fails, the offer is refused with the reason from TryStageRecoveryLocked.
    /// </summary>
    private bool TryFreezeRecoveryLocked(Chapter3JobOffer offer, out Chapter3PackageRecovery? recovery, out string? refusal)
    {
        string Refuse(string reason) =>
            $"Chapter 3 offer {offer.OfferId} refused: {reason}.";
        recovery = null;
        refusal = string.Empty;
        try
        {
            var world = _ctx.DeadDropWorld!;
            if (world.TryReadProducts(out var products) != Release1SmallCourtesyWorldReadStatus.Ready || products is null)
            {
                refusal = Refuse("the product list was unreadable");
                return false;
            }
            if (world.TryReadDeadDrops(out var drops) != Release1SmallCourtesyWorldReadStatus.Ready || drops is null)
            {
                refusal = Refuse("the dead drops were unreadable");
                return false;
            }
            if (world.TryReadPackaging(Release1SmallCourtesyPackageKind.Brick, out var packaging) != Release1SmallCourtesyWorldReadStatus.Ready || packaging is null)
            {
                refusal = Refuse("the brick packaging was unreadable");
                return false;
            }
            var bricks = Chapter3JobTuning.BricksForReward(offer.Reward);
            if (!Chapter3PackageRecoveryFreeze.TryFreeze(
                    products, drops, packaging,
                    $"chapter3-recovery|{_ctx.State.PlayerId}|{offer.OfferId}",
                    bricks,
                    out var frozen,
                    out var status))
            {
                var why = status switch
                {
                    Chapter3PackageRecoveryFreezeStatus.NoDiscoveredProduct => "there is no discovered product to move",
                    Chapter3PackageRecoveryFreezeStatus.NoEmptyDeadDropPair => "there is no empty dead drop pair",
                    _ => "the freeze input was invalid"
                };
                refusal = Refuse(why);
                return false;
            }
            if (!_delivery.TryStageRecoveryLocked(frozen!, out var staged, out var stageExclusion))
            {
                refusal = Refuse(stageExclusion!);
                return false;
            }
            recovery = staged;
            return true;
        }
        catch (Exception ex)
        {
            recovery = null;
            refusal = Refuse("the world faulted (" + ex.GetType().Name + ")");
            return false;
        }
    }

    /// <summary>
    /// Works only on the offer that this tick just opened, meaning its id equals the board's
    /// NextOfferId from before the tick. Any other board comes back unchanged.
    /// </summary>
    internal Chapter3JobBoard FreezeFreshStorageOfferLocked(Chapter3JobBoard before, Chapter3JobBoard board)
    {
        var candidate = board.OpenOffer;
        if (candidate is null || candidate.OfferId != before.NextOfferId)
            return board;
        // Storage takes offer ids above 5 that are multiples of 3, for example 6, 9 and 12, never
        // an emergency offer, and never two storage offers in a row. Cash takes ids with remainder
        // 1 and shutdown takes ids with remainder 2, so the three slots never collide.
        if (candidate.JobType == Chapter3JobType.EmergencySupply
            || candidate.OfferId <= 5
            || before.LastTypeOffered == Chapter3JobType.TemporaryStorageSafehouse
            || candidate.OfferId % 3 != 0)
        {
            return board;
        }
        if (!_ctx.Storage.TryFreezeOffer(candidate, out var frozen))
            return board;
        // LastTypeOffered and TypesSeen are built from the frozen type so the no-repeat rule sees
        // the storage offer. LastEmergencySupplyOfferId is restored from the board before the
        // tick.
        return board with
        {
            OpenOffer = frozen,
            LastTypeOffered = frozen.JobType,
            TypesSeen = before.TypesSeen.Contains(frozen.JobType)
                ? before.TypesSeen
                : before.TypesSeen.Append(frozen.JobType).ToArray(),
            LastEmergencySupplyOfferId = before.LastEmergencySupplyOfferId
        };
    }

    /// <summary>
    /// Declines the current open offer. It does nothing when presentation commands are not ready,
    /// when no offer is open, or when the scheduler leaves the board unchanged.
    /// </summary>
    internal Chapter3DeclineResult TryDeclineOfferLocked()
    {
        if (!_ctx.PresentationCommandReady(out var chapterDay))
            return new Chapter3DeclineResult(false, null);
        var offer = _ctx.State.JobBoard.OpenOffer;
        if (offer is null)
            return new Chapter3DeclineResult(false, null);
        var transition = Chapter3JobScheduler.Refuse(_ctx.State.JobBoard, offer.OfferId, chapterDay);
        if (ReferenceEquals(transition.Board, _ctx.State.JobBoard))
            return new Chapter3DeclineResult(false, null);
        _ctx.State = _ctx.State with
        {
            JobBoard = transition.Board,
            Revision = _ctx.State.Revision + 1
        };
        foreach (var effect in transition.Effects)
            _ctx.Log(Chapter3FeatureContext.FormatEffect(effect));
        return new Chapter3DeclineResult(true, offer.OfferId);
    }

    internal Chapter3JobBoard FreezeFreshCashOfferLocked(
        Chapter3JobBoard before,
        Chapter3JobBoard board)
    {
        var candidate = board.OpenOffer;
        // With the || chain, frozen is definitely assigned only once every earlier test has
        // failed. Reordering these tests would break that.
        if (candidate is null
            || candidate.OfferId != before.NextOfferId
            || candidate.OfferId <= 5
            || candidate.OfferId % 3 != 1
            || candidate.JobType is (Chapter3JobType.EmergencySupply or Chapter3JobType.PackageRecovery)
            || before.LastTypeOffered == Chapter3JobType.CashMovement
            || _ctx.Cash.TryFreezeOffer(candidate, out var frozen) == false)
        {
            return board;
        }
        return board with
        {
            OpenOffer = frozen,
            LastTypeOffered = frozen.JobType,
            TypesSeen = before.TypesSeen.Contains(frozen.JobType)
                ? before.TypesSeen
                : before.TypesSeen.Append(frozen.JobType).ToArray(),
            LastEmergencySupplyOfferId = before.LastEmergencySupplyOfferId
        };
    }

    /// <summary>
    /// A pending forced emergency converts whatever fresh offer opened this tick. The flag is
    /// cleared even when the offer was already an emergency, so one forced request applies once.
    /// </summary>
    internal Chapter3JobBoard FreezeFreshEmergencyOfferLocked(
        Chapter3JobBoard boardBeforeTick,
        Chapter3JobBoard board)
    {
        var opened = board.OpenOffer;
        if (opened is null || opened.OfferId != boardBeforeTick.NextOfferId)
            return board;
        if (_ctx.ForceNextEmergencyOffer &&
            opened.JobType != Chapter3JobType.EmergencySupply)
        {
            _ctx.ForceNextEmergencyOffer = false;
            board = Chapter3JobScheduler.ForceEmergencyOffer(board);
            opened = board.OpenOffer;
        }
        else if (opened.JobType == Chapter3JobType.EmergencySupply)
        {
            _ctx.ForceNextEmergencyOffer = false;
        }
        else
        {
            return board;
        }
        // An emergency offer needs a named product. If none can be read, the scheduler swaps it
        // for a paid type instead.
        if (TryFreezeOfferProductLocked(opened, out var named))
        {
            _ctx.Log($"Chapter 3 offer {opened.OfferId} names {Chapter3JobTuning.BricksForReward(opened.Reward)} bricks of {named.ProductName}.");
            return board with { OpenOffer = named };
        }
        _ctx.Log($"Chapter 3 offer {opened.OfferId} fell back to a paid type: no discovered product could be read.");
        return Chapter3JobScheduler.FallbackEmergencyOffer(board, boardBeforeTick, _ctx.State.PlayerId);
    }

    internal Chapter3JobBoard FreezeFreshShutdownOfferLocked(
        Chapter3JobBoard before,
        Chapter3JobBoard board)
    {
        var candidate = board.OpenOffer;
        if (candidate is null
            || candidate.OfferId != before.NextOfferId
            || candidate.OfferId <= 5
            || candidate.OfferId % 3 != 2
            || candidate.JobType is (Chapter3JobType.EmergencySupply
                or Chapter3JobType.PackageRecovery or Chapter3JobType.CashMovement)
            || before.LastTypeOffered == Chapter3JobType.OperationalShutdown
            || _ctx.Shutdown.TryFreezeOffer(candidate, out var frozen) == false)
        {
            return board;
        }
        return board with
        {
            OpenOffer = frozen,
            LastTypeOffered = frozen.JobType,
            TypesSeen = before.TypesSeen.Contains(frozen.JobType)
                ? before.TypesSeen
                : before.TypesSeen.Append(frozen.JobType).ToArray(),
            LastEmergencySupplyOfferId = before.LastEmergencySupplyOfferId
        };
    }
}
