// Stand-in for the game's items: Il2CppScheduleOne.ItemFramework (definitions, instances, slots,
// cash), Il2CppScheduleOne.Product (products, the discovered-product list) and
// Il2CppScheduleOne.Product.Packaging, plus the item Registry in Il2CppScheduleOne.
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;

namespace Il2CppScheduleOne.ItemFramework
{
    /// <summary>The definition (asset) of an item kind, known by its ID.</summary>
    public class ItemDefinition : UnityEngine.Object
    {
        public string ID = string.Empty;
        public string Name = string.Empty;
        public int StackLimit = 10;

        /// <summary>A new instance of this item kind with <paramref name="quantity"/> units.</summary>
        public virtual ItemInstance GetDefaultInstance(int quantity = 1) => new ItemInstance(this, quantity);
    }

    /// <summary>A stack of one item kind.</summary>
    public class ItemInstance : Il2CppSystem.Object
    {
        public ItemDefinition Definition;
        public int Quantity;

        /// <summary>The slot holding this instance, if any (it empties the slot when the instance runs out).</summary>
        internal ItemSlot Slot;

        public ItemInstance(ItemDefinition definition, int quantity)
        {
            Definition = definition;
            Quantity = quantity;
        }

        public string ID => Definition != null ? Definition.ID : string.Empty;

        public ItemData GetItemData() => new(ID, Quantity);
    }

    /// <summary>The saveable data of an item instance.</summary>
    public class ItemData : Il2CppSystem.Object
    {
        public string ID;
        public int Quantity;

        public ItemData(string id, int quantity)
        {
            ID = id;
            Quantity = quantity;
        }
    }

    /// <summary>Quality of a product.</summary>
    public enum EQuality
    {
        Trash,
        Poor,
        Standard,
        Premium,
        Heavenly,
    }

    /// <summary>Cash as an item: a balance instead of a count of units.</summary>
    public class CashInstance : ItemInstance
    {
        public float Balance;

        public CashInstance(ItemDefinition definition, float balance)
            : base(definition, 1)
        {
            Balance = balance;
        }

        public void ChangeBalance(float amount) => SetBalance(Balance + amount);

        /// <summary>Sets the balance; cash taken down to $0 is gone, so its slot is left empty.</summary>
        public void SetBalance(float balance)
        {
            Balance = balance;
            if (balance <= 0f && Slot != null && Slot.ItemInstance == this) Slot.ClearStoredInstance();
        }
    }

    /// <summary>The definition of cash.</summary>
    public class CashDefinition : ItemDefinition
    {
        public override ItemInstance GetDefaultInstance(int quantity = 1) => new CashInstance(this, quantity);
    }

    /// <summary>
    /// One slot of a storage or inventory. Its quantity is the stored instance's; a removal-locked
    /// slot keeps its contents from being taken.
    /// </summary>
    public class ItemSlot : Il2CppSystem.Object
    {
        public ItemInstance ItemInstance;
        public bool IsRemovalLocked;

        public int Quantity => ItemInstance?.Quantity ?? 0;

        public void SetIsRemovalLocked(bool locked) => IsRemovalLocked = locked;

        public void SetStoredItem(ItemInstance instance)
        {
            ItemInstance = instance;
            if (instance != null) instance.Slot = this;
        }

        public void ClearStoredInstance()
        {
            if (ItemInstance != null && ItemInstance.Slot == this) ItemInstance.Slot = null;
            ItemInstance = null;
        }

        /// <summary>Adds (or, negative, removes) units; an emptied slot holds nothing.</summary>
        public void ChangeQuantity(int change, bool _internal = false)
        {
            if (ItemInstance == null) return;
            SetQuantity(ItemInstance.Quantity + change, _internal);
        }

        /// <summary>Sets the stored count; zero or less empties the slot.</summary>
        public void SetQuantity(int quantity, bool _internal = false)
        {
            if (ItemInstance == null) return;
            ItemInstance.Quantity = quantity;
            if (quantity <= 0) ClearStoredInstance();
        }
    }
}

namespace Il2CppScheduleOne.Product
{
    /// <summary>The kind of drug a product is.</summary>
    public enum EDrugType
    {
        Marijuana,
        Methamphetamine,
        Cocaine,
        MDMA,
        Shrooms,
        Heroin,
    }

    /// <summary>A product the player can make and sell.</summary>
    public class ProductDefinition : ItemFramework.ItemDefinition
    {
        public float Price;
        public EDrugType DrugType;

        public override ItemFramework.ItemInstance GetDefaultInstance(int quantity = 1) =>
            new ProductItemInstance(this, quantity, ItemFramework.EQuality.Standard, null);
    }

    /// <summary>A stack of a product, maybe packaged, of one quality.</summary>
    public class ProductItemInstance : ItemFramework.ItemInstance
    {
        public PackagingDefinition AppliedPackaging;
        public string PackagingID = string.Empty;
        public ItemFramework.EQuality Quality;

        public ProductItemInstance(ItemFramework.ItemDefinition definition, int quantity, ItemFramework.EQuality quality, PackagingDefinition packaging)
            : base(definition, quantity)
        {
            Quality = quality;
            SetPackaging(packaging);
        }

        public void SetPackaging(PackagingDefinition packaging)
        {
            AppliedPackaging = packaging;
            PackagingID = packaging != null ? packaging.ID : string.Empty;
        }
    }

    /// <summary>The products the player has discovered.</summary>
    public static class ProductManager
    {
        public static Il2CppSystem.Collections.Generic.List<ProductDefinition> DiscoveredProducts { get; set; } = new();
    }
}

namespace Il2CppScheduleOne.Product.Packaging
{
    /// <summary>A packaging (baggie, jar, brick) holding <see cref="Quantity"/> units of product.</summary>
    public class PackagingDefinition : ItemFramework.ItemDefinition
    {
        public int Quantity = 1;
    }
}

namespace Il2CppScheduleOne
{
    /// <summary>Every item definition by ID.</summary>
    public static class Registry
    {
        private static readonly System.Collections.Generic.Dictionary<string, ItemFramework.ItemDefinition> Items =
            new(System.StringComparer.OrdinalIgnoreCase);

        public static ItemFramework.ItemDefinition GetItem(string id)
        {
            if (id == null) return null;
            return Items.TryGetValue(id, out var item) && item != null ? item : null;
        }

        /// <summary>World setup: lists a definition under its ID.</summary>
        public static void Register(ItemFramework.ItemDefinition item) => Items[item.ID] = item;

        /// <summary>World teardown: forgets every definition.</summary>
        public static void Clear() => Items.Clear();
    }

    /// <summary>The game's input state: whether the player is typing into a text field.</summary>
    public static class GameInput
    {
        public static bool IsTyping { get; set; }
    }
}
