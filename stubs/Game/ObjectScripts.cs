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

        /// <summary>Builds the item at the spot (as the kind its item ID names); null where it cannot be placed.</summary>
        public static BuildableItem TryPlace(Property.Property property, string itemId, Vector3 worldPosition)
        {
            if (!CanPlace(property, worldPosition)) return null;
            var holder = new GameObject(itemId);
            holder.transform.SetParent(property.transform, false);
            holder.transform.position = worldPosition;
            var item = Build(holder, itemId);
            item.ParentProperty = property;
            property.BuildableItems.Add(item);
            return item;
        }

        /// <summary>
        /// The component an item of this ID is: a bed, a production station, a storage rack with its
        /// eight slots, or else a plain buildable. Placing and loading a property build alike.
        /// </summary>
        internal static BuildableItem Build(GameObject holder, string itemId)
        {
            BuildableItem item = itemId switch
            {
                "bed" => holder.AddComponent<ObjectScripts.BedItem>(),
                "cauldron" => holder.AddComponent<ObjectScripts.Cauldron>(),
                "chemistrystation" => holder.AddComponent<ObjectScripts.ChemistryStation>(),
                "laboven" => holder.AddComponent<ObjectScripts.LabOven>(),
                "mixingstation" => holder.AddComponent<ObjectScripts.MixingStation>(),
                "dryingrack" => holder.AddComponent<ObjectScripts.DryingRack>(),
                "storagerack" => holder.AddComponent<ObjectScripts.PlaceableStorageEntity>(),
                _ => holder.AddComponent<BuildableItem>(),
            };
            if (item is ObjectScripts.PlaceableStorageEntity rack)
            {
                rack.StorageEntity = holder.AddComponent<Storage.StorageEntity>();
                rack.StorageEntity.StorageEntityName = "Storage Rack";
                rack.StorageEntity.SetSlotCount(8);
            }
            item.ItemID = itemId;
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
        public Il2CppSystem.Collections.Generic.List<ItemSlot> OutputSlots = new() { new ItemSlot() };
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
        public Il2CppSystem.Collections.Generic.List<ItemSlot> OutputSlots = new() { new ItemSlot() };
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
        public Il2CppSystem.Collections.Generic.List<ItemSlot> OutputSlots = new() { new ItemSlot() };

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
        public Il2CppSystem.Collections.Generic.List<ItemSlot> OutputSlots = new() { new ItemSlot() };
    }

    /// <summary>A drying rack; each item drying is one operation.</summary>
    public class DryingRack : EntityFramework.BuildableItem
    {
        public Il2CppSystem.Collections.Generic.List<DryingOperation> DryingOperations = new();
        public Il2CppSystem.Collections.Generic.List<ItemSlot> OutputSlots = new() { new ItemSlot() };
    }

    /// <summary>One item drying on a rack.</summary>
    public class DryingOperation : Il2CppSystem.Object
    {
        public string ItemID = string.Empty;
        public int Quantity;
        public int Time;
    }

    /// <summary>
    /// Host drive: the cook on a production station as the player starts and ends it and as the
    /// property's save keeps it, named by the product cooked ("" for none).
    /// </summary>
    internal static class StationCook
    {
        public static bool IsStation(EntityFramework.BuildableItem item) =>
            item is ChemistryStation or LabOven or MixingStation or Cauldron or DryingRack;

        /// <summary>The running cook's product id; null while the station is idle.</summary>
        public static string Read(EntityFramework.BuildableItem item) => item switch
        {
            ChemistryStation chemistry => chemistry.CurrentCookOperation?.RecipeID,
            LabOven oven => oven.CurrentOperation?.ProductID,
            MixingStation mixer => mixer.CurrentMixOperation?.ProductID,
            Cauldron cauldron => cauldron.isCooking ? string.Empty : null,
            DryingRack rack => rack.DryingOperations.Count > 0 ? rack.DryingOperations[0].ItemID : null,
            _ => null,
        };

        /// <summary>Starts a cook of that product, or with null ends the one running.</summary>
        public static void Set(EntityFramework.BuildableItem item, string productId)
        {
            switch (item)
            {
                case ChemistryStation chemistry:
                    chemistry.CurrentCookOperation = productId != null ? new ChemistryCookOperation { RecipeID = productId } : null;
                    break;
                case LabOven oven:
                    oven.CurrentOperation = productId != null ? new OvenCookOperation { ProductID = productId } : null;
                    break;
                case MixingStation mixer:
                    mixer.CurrentMixOperation = productId != null ? new MixOperation { ProductID = productId } : null;
                    mixer.CurrentMixTime = 0;
                    break;
                case Cauldron cauldron:
                    cauldron.isCooking = productId != null;
                    cauldron.RemainingCookTime = productId != null ? cauldron.CookTime : 0;
                    break;
                case DryingRack rack:
                    rack.DryingOperations.Clear();
                    if (productId != null) rack.DryingOperations.Add(new DryingOperation { ItemID = productId, Quantity = 1 });
                    break;
            }
        }

        /// <summary>The station's first output slot, where a finished cook's product comes out.</summary>
        public static ItemSlot Output(EntityFramework.BuildableItem item) => (item switch
        {
            ChemistryStation chemistry => chemistry.OutputSlots,
            LabOven oven => oven.OutputSlots,
            MixingStation mixer => mixer.OutputSlots,
            Cauldron cauldron => cauldron.OutputSlots,
            _ => ((DryingRack)item).OutputSlots,
        })[0];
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
