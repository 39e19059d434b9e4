// Stand-in for S1API's item namespace (S1API.Items): item instances and the slots that hold them,
// as wrappers over the game's ItemInstance and ItemSlot (Il2CppScheduleOne.ItemFramework).
using S1API.Products;
using GameItem = Il2CppScheduleOne.ItemFramework.ItemInstance;
using GameProductItem = Il2CppScheduleOne.Product.ProductItemInstance;
using GameSlot = Il2CppScheduleOne.ItemFramework.ItemSlot;

namespace S1API.Items;

/// <summary>An item: the game's item instance, wrapped. Products wrap as ProductInstance.</summary>
public class ItemInstance
{
    internal ItemInstance(GameItem item)
    {
        S1ItemInstance = item;
    }

    internal GameItem S1ItemInstance { get; }

    /// <summary>The right wrapper for the game item: ProductInstance for a product; null for none.</summary>
    internal static ItemInstance? Wrap(GameItem? item)
    {
        if (item == null)
        {
            return null;
        }

        var product = item.TryCast<GameProductItem>();
        return product != null ? new ProductInstance(product) : new ItemInstance(item);
    }
}

/// <summary>A slot of a storage or inventory: the game's item slot, wrapped.</summary>
public class ItemSlotInstance
{
    private readonly GameSlot _slot;

    internal ItemSlotInstance(GameSlot slot)
    {
        _slot = slot;
    }

    public int Quantity => _slot.Quantity;

    /// <summary>What the slot holds, or null when empty.</summary>
    public ItemInstance? ItemInstance => Items.ItemInstance.Wrap(_slot.ItemInstance);
}
