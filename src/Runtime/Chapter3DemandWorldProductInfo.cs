/*
 * Carries one product's ids, display names and integer unit value.
 */
namespace OrganizedCrime.Runtime;

public sealed record Chapter3DemandWorldProductInfo(string ProductId, string ProductName, string DrugTypeName, int UnitValue);
