// Stand-in for the game's Il2CppScheduleOne.EntityFramework (placed buildable items) and
// Il2CppScheduleOne.ObjectScripts (production stations, beds, storage furniture).
using Il2CppScheduleOne.ItemFramework;
using UnityEngine;

namespace Il2CppScheduleOne.EntityFramework
{
    /// <summary>An item the player placed in a property, known by its GUID.</summary>
    public class BuildableItem : MonoBehaviour
    {
        public System.Guid GUID = System.Guid.NewGuid();
        public bool IsDestroyed;
        public Property.Property ParentProperty;

        /// <summary>The item kind it was built from ("bed", "packagingstation"...).</summary>
        public string ItemID = string.Empty;
    }

    /// <summary>Placing buildable items into a property's build grid.</summary>
    public static class GridPlacement
    {
        /// <summary>A spot is placeable when it lies in the owned property's bounds.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool CanPlace(Property.Property property, Vector3 worldPosition) =>
            property != null && property.IsOwned && property.DoBoundsContainPoint(worldPosition);

        /// <summary>Builds the item at the spot (beds as beds); null where it cannot be placed.</summary>
        public static BuildableItem TryPlace(Property.Property property, string itemId, Vector3 worldPosition)
        {
            if (!CanPlace(property, worldPosition)) return null;
            var holder = new GameObject(itemId);
            holder.transform.SetParent(property.transform, false);
            holder.transform.position = worldPosition;
            BuildableItem item = itemId == "bed" ? holder.AddComponent<ObjectScripts.BedItem>() : holder.AddComponent<BuildableItem>();
            item.ItemID = itemId;
            item.ParentProperty = property;
            property.BuildableItems.Add(item);
            return item;
        }
    }
}

namespace Il2CppScheduleOne.ObjectScripts
{
    /// <summary>A chemistry station; a cook runs as <see cref="CurrentCookOperation"/>.</summary>
    public class ChemistryStation : EntityFramework.BuildableItem
    {
        public ChemistryCookOperation CurrentCookOperation;
        public Il2CppSystem.Collections.Generic.List<ItemSlot> OutputSlots = new();
    }

    /// <summary>A running chemistry cook: the recipe and minutes cooked so far.</summary>
    public class ChemistryCookOperation : Il2CppSystem.Object
    {
        public string RecipeID = string.Empty;
        public int CurrentTime;
        public int CookDuration = 60;

        public bool IsComplete() => CurrentTime >= CookDuration;
    }

    /// <summary>A lab oven; a bake runs as <see cref="CurrentOperation"/>.</summary>
    public class LabOven : EntityFramework.BuildableItem
    {
        public OvenCookOperation CurrentOperation;
        public Il2CppSystem.Collections.Generic.List<ItemSlot> OutputSlots = new();
    }

    /// <summary>A running oven bake: the product and minutes baked so far.</summary>
    public class OvenCookOperation : Il2CppSystem.Object
    {
        public string ProductID = string.Empty;
        public int CookProgress;
        public int CookDuration = 60;

        public bool IsComplete() => CookProgress >= CookDuration;
    }

    /// <summary>A mixing station; a mix runs as <see cref="CurrentMixOperation"/>.</summary>
    public class MixingStation : EntityFramework.BuildableItem
    {
        public MixOperation CurrentMixOperation;
        public int CurrentMixTime;
        public int MixTimeForCurrentOperation = 60;
        public Il2CppSystem.Collections.Generic.List<ItemSlot> OutputSlots = new();

        public bool IsMixingDone => CurrentMixOperation != null && CurrentMixTime >= MixTimeForCurrentOperation;
    }

    /// <summary>A running mix: the product being mixed.</summary>
    public class MixOperation : Il2CppSystem.Object
    {
        public string ProductID = string.Empty;
    }

    /// <summary>A cauldron: whether it cooks, its cook time and the minutes left.</summary>
    public class Cauldron : EntityFramework.BuildableItem
    {
        public bool isCooking;
        public int CookTime = 360;
        public int RemainingCookTime;
        public Il2CppSystem.Collections.Generic.List<ItemSlot> OutputSlots = new();
    }

    /// <summary>A drying rack; each item drying is one operation.</summary>
    public class DryingRack : EntityFramework.BuildableItem
    {
        public Il2CppSystem.Collections.Generic.List<DryingOperation> DryingOperations = new();
        public Il2CppSystem.Collections.Generic.List<ItemSlot> OutputSlots = new();
    }

    /// <summary>One item drying on a rack.</summary>
    public class DryingOperation : Il2CppSystem.Object
    {
        public string ItemID = string.Empty;
        public int Quantity;
        public int Time;
    }

    /// <summary>A bed.</summary>
    public class BedItem : EntityFramework.BuildableItem
    {
    }

    /// <summary>A placed storage item (shelf, safe); its contents are <see cref="StorageEntity"/>.</summary>
    public class PlaceableStorageEntity : EntityFramework.BuildableItem
    {
        public Storage.StorageEntity StorageEntity;
    }

    /// <summary>A storage item placed on a surface; its contents are <see cref="StorageEntity"/>.</summary>
    public class SurfaceStorageEntity : EntityFramework.BuildableItem
    {
        public Storage.StorageEntity StorageEntity;
    }
}
