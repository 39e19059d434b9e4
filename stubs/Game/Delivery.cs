// Stand-in for the game's Il2CppScheduleOne.Delivery: supply deliveries on their way to a property's
// loading dock, saved with the game and restored into play when a save loads.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;

namespace Il2CppScheduleOne.Delivery;

/// <summary>One delivery: its id and the code of the property it goes to.</summary>
public class DeliveryInstance
{
    public string DeliveryID { get; set; } = string.Empty;
    public string DestinationCode { get; set; } = string.Empty;
}

/// <summary>The deliveries in play.</summary>
public class DeliveryManager : NetworkSingleton<DeliveryManager>
{
    public Il2CppSystem.Collections.Generic.List<DeliveryInstance> Deliveries = new();

    /// <summary>
    /// Puts a saved delivery back into play; one whose destination is not an owned property has
    /// nowhere to go and is dropped.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RestoreDelivery(DeliveryInstance delivery)
    {
        if (delivery == null) return;
        foreach (var property in Property.Property.OwnedProperties)
        {
            if (property == null || property.PropertyCode != delivery.DestinationCode) continue;
            Deliveries.Add(delivery);
            return;
        }
    }
}
