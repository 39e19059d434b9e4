/*
 * Two interfaces: one returns the hits of a box overlap for a request, the other reads and sets a
 * target component's enabled flag through Try methods that return a bool.
 */
using System.Collections.Generic;

namespace OrganizedCrime.Model;

public interface IFishWarehouseGarageOverlapBoxQuery
{
    IReadOnlyList<FishWarehouseGarageOverlapBoxHit> OverlapBox(
        FishWarehouseGarageOverlapBoxRequest request);
}

public interface IFishWarehouseGarageTargetState
{
    bool TryGetEnabled(FishWarehouseGarageTargetComponent component, out bool enabled);
    bool TrySetEnabled(FishWarehouseGarageTargetComponent component, bool enabled);
}
