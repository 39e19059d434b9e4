/*
 * Immutable preflight result that bundles the anchor transform, the opening projection, the
 * renderers and colliders to target, and the transition prism.
 */
using System.Collections.Generic;
using OrganizedCrime.Model;
using OrganizedCrime.Runtime.Platform;
using UnityEngine;

namespace OrganizedCrime.Runtime
{
    public sealed record FishWarehouseGarageOpeningPreflightResult(
        Transform Anchor,
        FishWarehouseGarageOpeningProjection Projection,
        IReadOnlyList<Renderer> TargetFaces,
        IReadOnlyList<Collider> TargetColliders,
        FishWarehouseTransitionPrism TransitionPrism);
}
