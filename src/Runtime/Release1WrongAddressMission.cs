using System;
using System.Collections.Generic;
using System.Linq;
using OrganizedCrime.Model;
using OrganizedCrime.Runtime.Release1.Missions;
using OrganizedCrime.Runtime.Release1.World;

namespace OrganizedCrime.Runtime;

/// <summary>
/// Wrong Address: a package of the family's went to the wrong dead drop. Once the mission is
/// active the package is staged in the wrong drop and the player is told the route by phone; the
/// mission is satisfied when exactly the package lies in the right drop, and the family takes it.
/// The package is staged once an attempt: the attempt's progress keeps that it was, so neither a
/// package the player carries nor a load stages it again.
/// </summary>
public sealed class Release1WrongAddressMissionService : IDisposable
{
    public const string MissionKey = "release1.wrong-address";
    private readonly Release1StoryRuntimeService _story;
    private readonly IDeliveryMissionWorld _world;
    private readonly Release1PhoneCallService _phone;
    private readonly Action<string> _log;
    private bool _disposed;

    public Release1WrongAddressMissionService(
        Release1StoryRuntimeService story,
        IDeliveryMissionWorld world,
        Release1PhoneCallService phone,
        Action<string>? log)
    {
        _story = story ?? throw new ArgumentNullException(nameof(story));
        _world = world ?? throw new ArgumentNullException(nameof(world));
        _phone = phone ?? throw new ArgumentNullException(nameof(phone));
        _log = log ?? (_ => { });
    }

    /// <summary>A line for the player about the package, raised when it is staged or delivered.</summary>
    public event Action<string>? Feedback;

    /// <summary>
    /// Draws the package and its route for an acceptance: the priciest discovered product in a
    /// brick, from one empty drop to another, both picked by the acceptance's correlation.
    /// </summary>
    public Release1WrongAddressSelectionStatus TrySelect(
        Release1WrongAddressAssignmentMode mode,
        int attempt,
        string correlationId,
        out Release1WrongAddressAssignment? assignment)
    {
        assignment = null;
        if (!Release1MissionSteps.ReadCatalog(_world, out var products, out var drops, out var packaging))
        {
            return Release1WrongAddressSelectionStatus.InvalidInput;
        }

        var product = Release1MissionSteps.Priciest(products);
        if (product is null) return Release1WrongAddressSelectionStatus.NoDiscoveredProduct;
        try
        {
            if (!Release1DeadDropSelection.TryChoosePair(drops, correlationId, out var wrong, out var right))
                return Release1WrongAddressSelectionStatus.InsufficientEmptyDeadDrops;
            assignment = new Release1WrongAddressAssignment(
                MissionKey, attempt, mode, correlationId, product.ProductId, packaging.PackagingId,
                wrong!.Guid, wrong.Name, right!.Guid, right.Name);
            return Release1WrongAddressSelectionStatus.Selected;
        }
        catch (ArgumentException)
        {
            return Release1WrongAddressSelectionStatus.InvalidInput;
        }
    }

    public void OnPreLoad()
    {
    }

    public void OnLoadComplete()
    {
    }

    public void OnSaveStart()
    {
    }

    public void OnSaveComplete()
    {
    }

    public void Update()
    {
        var state = _story.State;
        var mission = Release1MissionSteps.Running(state, MissionKey);
        var assignment = mission is null ? null : state!.WrongAddressAssignments.FirstOrDefault(candidate => candidate.Attempt == mission.Attempt);
        if (_disposed || mission is null || assignment is null) return;

        var package = new Release1ConsignmentFingerprint(assignment.ProductId, assignment.PackagingId, 1);
        if (!TryFind(assignment.RightDropGuid, package, out var rightSlot) || !TryFind(assignment.WrongDropGuid, package, out var wrongSlot))
        {
            return;
        }

        if (rightSlot >= 0)
        {
            if (_world.TryChangeSlotQuantity(assignment.RightDropGuid, rightSlot, -1) != Release1SmallCourtesyWorldMutationStatus.Applied) return;
            var result = Release1MissionSteps.Finish(_story, mission, completed: true);
            Feedback?.Invoke($"The package reached {assignment.RightDropName}.");
            _log($"Wrong Address delivered: {result.Status}.");
            return;
        }

        if (state!.WrongAddressProgress.Any(progress => progress.Attempt == mission.Attempt && progress.Staged)) return;
        if (wrongSlot < 0)
        {
            var staged = _world.TryInsertPackagedProduct(assignment.WrongDropGuid, 0, assignment.ProductId, assignment.PackagingId, 1, out var message);
            if (staged != Release1SmallCourtesyWorldMutationStatus.Applied)
            {
                _log($"Wrong Address could not stage the package: {staged}: {message}");
                return;
            }

            _phone.TryCall(
                $"{MissionKey}-route-{mission.Attempt}",
                new Release1PhoneCallRequest("Unknown Number", [$"It went to {assignment.WrongDropName}.", $"It belongs at {assignment.RightDropName}. Move it."]),
                out _);
            Feedback?.Invoke($"The package is at {assignment.WrongDropName}; it belongs at {assignment.RightDropName}.");
        }

        _story.TrySetProgress(Release1MissionDescriptors.WrongAddressProgress, new Release1WrongAddressProgress(mission.Attempt, true));
    }

    public void Dispose() => _disposed = true;

    /// <summary>False when the drop is unreadable or unclear; otherwise the package's slot, or -1.</summary>
    private bool TryFind(string dropGuid, Release1ConsignmentFingerprint package, out int slot)
    {
        slot = -1;
        if (_world.TryReadDeadDropSlots(dropGuid, out var slots) != Release1SmallCourtesyWorldMutationStatus.Applied) return false;
        var observation = Release1ConsignmentClassifier.Classify(slots, package, out slot);
        if (observation == Release1ContainerObservation.ExactlyOne) return true;
        slot = -1;
        return observation is Release1ContainerObservation.Empty or Release1ContainerObservation.ZeroLength
            || Release1ConsignmentClassifier.CountIdentityMatches(slots, package, out _) == 0;
    }
}

/// <summary>Shows the Wrong Address service's feedback lines to the player until the next load clears them.</summary>
public sealed class Release1WrongAddressPresenter : IDisposable
{
    private readonly Release1WrongAddressMissionService _service;
    private readonly Action<string> _log;
    private readonly List<string> _lines = new();

    public Release1WrongAddressPresenter(Release1WrongAddressMissionService service, Release1StoryRuntimeService story, Action<string>? log)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        ArgumentNullException.ThrowIfNull(story);
        _log = log ?? (_ => { });
        _service.Feedback += OnFeedback;
    }

    public IReadOnlyList<string> Lines => _lines;

    public void ClearFeedback() => _lines.Clear();

    public void Dispose() => _service.Feedback -= OnFeedback;

    private void OnFeedback(string line)
    {
        _lines.Add(Release1PlayerCopy.Normalize(line));
        _log("Wrong Address: " + line);
    }
}
