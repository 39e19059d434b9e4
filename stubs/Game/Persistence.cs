// Stand-in for the game's Il2CppScheduleOne.Persistence: the load manager (loads a save folder and
// sets up the world), the save manager, and the saved world storage records and their loader
// (.Datas, .Loaders). A save folder holds Game.json (clock, money, owned properties, cartel),
// WorldStorageEntities/<guid>.json (one per world storage entity with contents) and
// Properties/<code>.json (each owned property's placed objects, placed storage with its contents,
// and employees) and Deliveries.json (the deliveries in play).
using System.Runtime.CompilerServices;
using System.Text.Json;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.Persistence.Loaders;
using UnityEngine;

namespace Il2CppScheduleOne.Persistence
{
    /// <summary>
    /// Loads a save: sets <see cref="LoadedGameFolderPath"/>, sets up the world and reads the saved
    /// state into it. Host entry point: <c>LoadManager.Boot().LoadGame(folder)</c>.
    /// </summary>
    public class LoadManager : Singleton<LoadManager>
    {
        public string LoadedGameFolderPath;
        public bool IsGameLoaded;
        public bool IsLoading;

        /// <summary>The persistent load manager (made on first use, as the game makes it at start).</summary>
        public static LoadManager Boot()
        {
            if (Instance != null) return Instance;
            var holder = new GameObject("@LoadManager");
            Instance = holder.AddComponent<LoadManager>();
            return Instance;
        }

        /// <summary>
        /// Loads the save in <paramref name="folder"/>. The player's code is the name of the folder
        /// holding the save (saves live under Saves/&lt;player code&gt;/SaveGame_N).
        /// </summary>
        public void LoadGame(string folder)
        {
            ExitToMenu();
            IsLoading = true;
            LoadedGameFolderPath = System.IO.Path.GetFullPath(folder);
            var playerCode = System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(LoadedGameFolderPath.TrimEnd('/', '\\')));
            WorldScene.Build(string.IsNullOrEmpty(playerCode) ? "0" : playerCode);
            GameData.Read(LoadedGameFolderPath)?.ApplyToWorld();
            var loader = new WorldStorageEntityLoader();
            foreach (var data in WorldStorageEntityData.ReadAll(LoadedGameFolderPath))
                loader.Load(data);
            var propertyLoader = new PropertyLoader();
            foreach (var path in PropertyData.Paths(LoadedGameFolderPath))
                propertyLoader.Load(path);
            var deliveries = Delivery.DeliveryManager.Instance;
            var deliveryPath = System.IO.Path.Combine(LoadedGameFolderPath, "Deliveries.json");
            if (deliveries != null && System.IO.File.Exists(deliveryPath))
                foreach (var delivery in JsonSerializer.Deserialize<Delivery.DeliveryInstance[]>(System.IO.File.ReadAllText(deliveryPath)) ?? System.Array.Empty<Delivery.DeliveryInstance>())
                    deliveries.RestoreDelivery(delivery);
            IsLoading = false;
            IsGameLoaded = true;
        }

        /// <summary>Leaves the loaded game: the world is torn down.</summary>
        public void ExitToMenu()
        {
            WorldScene.TearDown();
            IsGameLoaded = false;
            LoadedGameFolderPath = null;
        }
    }

    /// <summary>Writes the loaded game's state into its save folder.</summary>
    public class SaveManager : Singleton<SaveManager>
    {
        public bool IsSaving;

        public void Save()
        {
            var folder = Singleton<LoadManager>.Instance?.LoadedGameFolderPath;
            if (string.IsNullOrEmpty(folder)) return;
            IsSaving = true;
            try
            {
                System.IO.Directory.CreateDirectory(folder);
                GameData.FromWorld().Write(folder);
                WorldStorageEntityData.WriteAll(folder);
                PropertyData.WriteAll(folder);
                if (Delivery.DeliveryManager.Instance != null)
                    System.IO.File.WriteAllText(System.IO.Path.Combine(folder, "Deliveries.json"),
                        JsonSerializer.Serialize(Delivery.DeliveryManager.Instance.Deliveries.ToArray()));
            }
            finally
            {
                IsSaving = false;
            }
        }
    }

    /// <summary>The saved clock, money, owned properties and cartel status.</summary>
    public sealed class GameData
    {
        public int CurrentTime { get; set; } = GameTime.TimeManager.WakeTime;
        public int ElapsedDays { get; set; }
        public float CashBalance { get; set; }
        public float OnlineBalance { get; set; }
        public string[] OwnedProperties { get; set; } = System.Array.Empty<string>();
        public string CartelStatus { get; set; } = nameof(global::Il2Cpp.ECartelStatus.Unknown);

        internal static GameData Read(string folder)
        {
            var path = System.IO.Path.Combine(folder, "Game.json");
            return System.IO.File.Exists(path) ? JsonSerializer.Deserialize<GameData>(System.IO.File.ReadAllText(path)) : null;
        }

        internal void Write(string folder) =>
            System.IO.File.WriteAllText(System.IO.Path.Combine(folder, "Game.json"), JsonSerializer.Serialize(this));

        internal static GameData FromWorld()
        {
            var data = new GameData();
            var clock = GameTime.TimeManager.Instance;
            if (clock != null)
            {
                data.CurrentTime = clock.CurrentTime;
                data.ElapsedDays = clock.ElapsedDays;
            }
            var money = Money.MoneyManager.Instance;
            if (money != null)
            {
                data.CashBalance = money.cashBalance;
                data.OnlineBalance = money.onlineBalance;
            }
            var owned = new System.Collections.Generic.List<string>();
            foreach (var property in Property.Property.Properties)
                if (property != null && property.IsOwned) owned.Add(property.PropertyCode);
            data.OwnedProperties = owned.ToArray();
            var cartel = Cartel.Cartel.Instance;
            if (cartel != null) data.CartelStatus = cartel.Status.ToString();
            return data;
        }

        internal void ApplyToWorld()
        {
            var clock = GameTime.TimeManager.Instance;
            if (clock != null)
            {
                clock.CurrentTime = CurrentTime;
                clock.ElapsedDays = ElapsedDays;
            }
            var money = Money.MoneyManager.Instance;
            if (money != null)
            {
                money.cashBalance = CashBalance;
                money.onlineBalance = OnlineBalance;
            }
            foreach (var property in Property.Property.Properties.ToArray())
                if (property != null && System.Array.IndexOf(OwnedProperties, property.PropertyCode) >= 0)
                    property.SetOwned();
            var cartel = Cartel.Cartel.Instance;
            if (cartel != null && System.Enum.TryParse(CartelStatus, out global::Il2Cpp.ECartelStatus status))
                cartel.Status = status;
        }
    }
}

namespace Il2CppScheduleOne.Persistence.Datas
{
    /// <summary>An owned property's saved record: its placed objects and its employees.</summary>
    public class PropertyData
    {
        public string PropertyCode { get; set; } = string.Empty;
        public System.Collections.Generic.List<BuildableItemData> Objects { get; set; } = new();
        public System.Collections.Generic.List<EmployeeData> Employees { get; set; } = new();

        internal static System.Collections.Generic.IEnumerable<string> Paths(string folder)
        {
            var directory = System.IO.Path.Combine(folder, "Properties");
            return System.IO.Directory.Exists(directory)
                ? System.IO.Directory.GetFiles(directory, "*.json").OrderBy(f => f, System.StringComparer.Ordinal).ToArray()
                : System.Array.Empty<string>();
        }

        /// <summary>
        /// Writes each owned property's record; a property whose save string comes back empty
        /// writes nothing, so its file keeps what it held.
        /// </summary>
        internal static void WriteAll(string folder)
        {
            var directory = System.IO.Path.Combine(folder, "Properties");
            System.IO.Directory.CreateDirectory(directory);
            foreach (var property in Property.Property.Properties)
            {
                if (property == null || !property.IsOwned) continue;
                var json = property.GetSaveString();
                if (string.IsNullOrEmpty(json)) continue;
                System.IO.File.WriteAllText(System.IO.Path.Combine(directory, property.PropertyCode + ".json"), json);
            }
        }

        internal static PropertyData From(Property.Property property)
        {
            var data = new PropertyData { PropertyCode = property.PropertyCode };
            var order = 0;
            foreach (var item in property.BuildableItems)
            {
                if (item == null) continue;
                data.Objects.Add(new BuildableItemData
                {
                    GUID = item.GUID.ToString("D"), ItemID = item.ItemID, GridGUID = property.PropertyCode, LoadOrder = order++,
                    Cook = ObjectScripts.StationCook.Read(item),
                    Contents = BuildableItemData.StorageOf(item)?.GetContents(),
                });
            }
            foreach (var npc in property.Employees)
            {
                if (npc is not Employees.Employee employee) continue;
                var record = new EmployeeData
                {
                    GUID = employee.BakedGUID, DataType = employee.DataType, FirstName = employee.FirstName,
                    PaidForToday = employee.PaidForToday, BedGUID = employee.Bed != null ? employee.Bed.GUID.ToString("D") : string.Empty,
                };
                foreach (var station in employee.Stations)
                    if (station != null) record.StationGUIDs.Add(station.GUID.ToString("D"));
                data.Employees.Add(record);
            }
            return data;
        }
    }

    /// <summary>One placed object of a property.</summary>
    public class BuildableItemData
    {
        public string GUID { get; set; } = string.Empty;
        public string ItemID { get; set; } = string.Empty;
        public string GridGUID { get; set; } = string.Empty;
        public int LoadOrder { get; set; }

        /// <summary>A production station's running cook (its product id); null while idle.</summary>
        public string Cook { get; set; }

        /// <summary>A placed storage's contents; null for other objects.</summary>
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public System.Collections.Generic.List<SlotItemData> Contents { get; set; }

        /// <summary>The storage of a placed storage item (shelf, safe); null for other objects.</summary>
        internal static Storage.StorageEntity StorageOf(EntityFramework.BuildableItem item) => item switch
        {
            ObjectScripts.PlaceableStorageEntity placeable => placeable.StorageEntity,
            ObjectScripts.SurfaceStorageEntity surface => surface.StorageEntity,
            _ => null,
        };
    }

    /// <summary>One employee of a property; <see cref="DataType"/> names the employee kind.</summary>
    public class EmployeeData
    {
        public string GUID { get; set; } = string.Empty;
        public string DataType { get; set; } = string.Empty;
        public string FirstName { get; set; } = string.Empty;
        public bool PaidForToday { get; set; }
        public string BedGUID { get; set; } = string.Empty;
        public System.Collections.Generic.List<string> StationGUIDs { get; set; } = new();
    }

    /// <summary>The saved contents of one world storage entity.</summary>
    public class WorldStorageEntityData
    {
        public string GUID { get; set; } = string.Empty;
        public System.Collections.Generic.List<SlotItemData> Contents { get; set; } = new();

        internal static System.Collections.Generic.IEnumerable<WorldStorageEntityData> ReadAll(string folder)
        {
            var directory = System.IO.Path.Combine(folder, "WorldStorageEntities");
            if (!System.IO.Directory.Exists(directory)) yield break;
            foreach (var file in System.IO.Directory.GetFiles(directory, "*.json").OrderBy(f => f, System.StringComparer.Ordinal))
            {
                var data = JsonSerializer.Deserialize<WorldStorageEntityData>(System.IO.File.ReadAllText(file));
                if (data != null) yield return data;
            }
        }

        internal static void WriteAll(string folder)
        {
            var directory = System.IO.Path.Combine(folder, "WorldStorageEntities");
            if (System.IO.Directory.Exists(directory))
                foreach (var file in System.IO.Directory.GetFiles(directory, "*.json")) System.IO.File.Delete(file);
            System.IO.Directory.CreateDirectory(directory);
            foreach (var entity in Storage.WorldStorageEntity.All)
            {
                if (entity == null) continue;
                var data = entity.GetSaveData();
                if (data.Contents.Count == 0) continue;
                System.IO.File.WriteAllText(System.IO.Path.Combine(directory, data.GUID + ".json"), JsonSerializer.Serialize(data));
            }
        }
    }

    /// <summary>One saved slot: the item, its count and, for products and cash, their details.</summary>
    public class SlotItemData
    {
        public int SlotIndex { get; set; }
        public string ID { get; set; } = string.Empty;
        public int Quantity { get; set; }
        public string PackagingID { get; set; } = string.Empty;
        public string Quality { get; set; } = string.Empty;
        public float Balance { get; set; }

        internal static SlotItemData From(int slotIndex, ItemFramework.ItemInstance instance)
        {
            var data = new SlotItemData { SlotIndex = slotIndex, ID = instance.ID, Quantity = instance.Quantity };
            if (instance is Product.ProductItemInstance product)
            {
                data.PackagingID = product.PackagingID ?? string.Empty;
                data.Quality = product.Quality.ToString();
            }
            if (instance is ItemFramework.CashInstance cash) data.Balance = cash.Balance;
            return data;
        }

        /// <summary>A new instance of the saved item; null when its definition is unknown.</summary>
        internal ItemFramework.ItemInstance ToInstance()
        {
            var definition = Registry.GetItem(ID);
            if (definition == null) return null;
            switch (definition)
            {
                case ItemFramework.CashDefinition:
                    return new ItemFramework.CashInstance(definition, Balance);
                case Product.ProductDefinition:
                    System.Enum.TryParse(Quality, out ItemFramework.EQuality quality);
                    return new Product.ProductItemInstance(definition, Quantity, quality,
                        Registry.GetItem(PackagingID) as Product.Packaging.PackagingDefinition);
                default:
                    return definition.GetDefaultInstance(Quantity);
            }
        }
    }
}

namespace Il2CppScheduleOne.Persistence.Loaders
{
    /// <summary>Reads one saved property record and puts its objects and employees back into the property.</summary>
    public class PropertyLoader : Il2CppSystem.Object
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Load(string mainPath)
        {
            var data = JsonSerializer.Deserialize<PropertyData>(System.IO.File.ReadAllText(mainPath));
            if (data == null) return;
            Property.Property property = null;
            foreach (var candidate in Property.Property.Properties)
                if (candidate != null && candidate.PropertyCode == data.PropertyCode) property = candidate;
            if (property == null) return;
            Apply(property, data);
        }

        /// <summary>
        /// Builds the record's objects (each as the kind its item ID names) and employees into the
        /// property; ones the scene already holds (same GUID) are kept as they are.
        /// </summary>
        public static void Apply(Property.Property property, PropertyData data)
        {
            foreach (var item in data.Objects.OrderBy(o => o.LoadOrder))
            {
                if (property.BuildableItems.ToArray().Any(b => b != null && b.GUID.ToString("D") == item.GUID)) continue;
                var holder = new GameObject(item.ItemID);
                holder.transform.SetParent(property.transform, false);
                var built = EntityFramework.GridPlacement.Build(holder, item.ItemID);
                built.GUID = System.Guid.TryParse(item.GUID, out var guid) ? guid : System.Guid.NewGuid();
                built.ParentProperty = property;
                if (item.Cook != null) ObjectScripts.StationCook.Set(built, item.Cook);
                property.BuildableItems.Add(built);
            }
            foreach (var record in data.Employees)
            {
                if (property.Employees.ToArray().Any(e => e != null && e.BakedGUID == record.GUID)) continue;
                var employee = Employees.Employee.Spawn(property, record.DataType, record.GUID, record.FirstName);
                if (employee == null) continue;
                employee.PaidForToday = record.PaidForToday;
                foreach (var item in property.BuildableItems)
                {
                    if (item == null) continue;
                    var id = item.GUID.ToString("D");
                    if (id == record.BedGUID && item is ObjectScripts.BedItem bed) employee.Bed = bed;
                    else if (record.StationGUIDs.Contains(id)) employee.Stations.Add(item);
                }
            }
            // Placed storage, built here or already in the scene, holds what it held when saved.
            foreach (var item in data.Objects)
            {
                if (item.Contents == null) continue;
                var placed = property.BuildableItems.ToArray().FirstOrDefault(b => b != null && b.GUID.ToString("D") == item.GUID);
                var storage = placed != null ? BuildableItemData.StorageOf(placed) : null;
                if (storage != null) storage.LoadContents(item.Contents);
            }
        }
    }

    /// <summary>Puts saved contents back into the world storage entity with the saved GUID; records for unknown GUIDs are dropped.</summary>
    public class WorldStorageEntityLoader : Il2CppSystem.Object
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Load(WorldStorageEntityData data)
        {
            if (data == null || !System.Guid.TryParse(data.GUID, out var guid)) return;
            foreach (var entity in Storage.WorldStorageEntity.All)
            {
                if (entity == null || entity.GUID != guid) continue;
                entity.Load(data);
                return;
            }
        }
    }
}
