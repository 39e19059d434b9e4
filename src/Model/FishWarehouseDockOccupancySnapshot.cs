/*
 * Immutable record with value equality that holds three separate flags about vehicles and
 * delivery.
 */
namespace OrganizedCrime.Model;

public sealed record FishWarehouseDockOccupancySnapshot(
    bool HasDynamicVehicle,
    bool HasStaticVehicle,
    bool HasActiveDelivery);
