// Stand-in for the game's main scene: what the loaded world holds, set up in code with plain default
// values (the game has it in scene files). Managers, the item registry, the local player, police
// stations with officers and cars, road checkpoints, patrol routes and the law schedule, properties
// (the motel room, the Docks Warehouse, the Fish Warehouse, a business), dead drops, a witness and the
// nightclub with its side door.
using Il2CppFishNet.Object;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.AvatarFramework.Equipping;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Law;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.NPCs.Framework;
using Il2CppScheduleOne.NPCs.Responses;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.PlayerScripts.Health;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;
using UnityEngine.AI;

namespace Il2CppScheduleOne.Persistence;

/// <summary>Sets up and tears down the loaded world.</summary>
public static class WorldScene
{
    private static readonly System.Collections.Generic.List<GameObject> Roots = new();

    /// <summary>The property code of the fish warehouse the mod looks up.</summary>
    public const string FishWarehouseCode = "oc_fishwarehouse";

    /// <summary>Sets up the world for a player with this code; any previous world is torn down first.</summary>
    public static void Build(string playerCode)
    {
        TearDown();
        BuildItems();
        LoadAvatarAssets();
        var managers = Root("@Managers");
        BuildManagers(managers);
        var ground = Root("Ground");
        var groundBox = ground.AddComponent<BoxCollider>();
        groundBox.center = new Vector3(0f, -0.5f, 0f);
        groundBox.size = new Vector3(4000f, 1f, 4000f);
        BuildPlayer(Root("Player"), playerCode);
        BuildPoliceStation(Root("Police Station"), "Police Station", new Vector3(60f, 0f, 20f), 6, 2);
        BuildPoliceStation(Root("North Police Station"), "North Police Station", new Vector3(-20f, 0f, 160f), 5, 1);
        BuildCheckpoints(Root("Checkpoints"));
        BuildLaw(Root("Law"));
        BuildProperties(Root("Properties"));
        BuildDeadDrops(Root("Dead Drops"));
        BuildWitness(Root("Witness"));
        BuildNightclub(Root("Nightclub"));
        foreach (var root in Roots.ToArray()) root.SetActive(true);
        SpawnPlayer();
    }

    /// <summary>Destroys the world's objects and empties the game's registries.</summary>
    public static void TearDown()
    {
        foreach (var root in Roots) if (root != null) UnityEngine.Object.DestroyImmediate(root);
        Roots.Clear();
        NPCManager.NPCRegistry.Clear();
        PoliceOfficer.Officers.Clear();
        PoliceStation.PoliceStations.Clear();
        Property.Property.Properties.Clear();
        Property.Property.OwnedProperties.Clear();
        Property.Business.OwnedBusinesses.Clear();
        WorldStorageEntity.All.Clear();
        Property.LoadingDock.All.Clear();
        Economy.DeadDrop.DeadDrops.Clear();
        Player.PlayerList.Clear();
        Player.Local = null;
        ProductManager.DiscoveredProducts.Clear();
        Registry.Clear();
        global::Il2Cpp.GUIDManager.Clear();
        GameInput.IsTyping = false;
        PlayerSingleton<PlayerMovement>.Instance = null;
        PlayerSingleton<PlayerCamera>.Instance = null;
        PlayerSingleton<PlayerInventory>.Instance = null;
    }

    /// <summary>A witness sees the local player commit a crime and calls the police.</summary>
    public static bool WitnessCallsPolice(string crimeName = "Assault")
    {
        foreach (var npc in NPCManager.NPCRegistry)
        {
            var call = npc != null ? npc.GetComponentInChildren<CallPoliceBehaviour>(true) : null;
            if (call == null) continue;
            call.Target = Player.Local;
            call.ReportedCrime = new Crime { CrimeName = crimeName };
            call.Enable();
            return true;
        }
        return false;
    }

    /// <summary>The player interacts with the active interactable object of that name (a door, a button).</summary>
    public static bool Interact(string objectName)
    {
        foreach (var interactable in UnityEngine.Object.FindObjectsOfType<Interaction.InteractableObject>(false))
        {
            if (interactable.gameObject.name != objectName) continue;
            interactable.StartInteract();
            return true;
        }
        return false;
    }

    /// <summary>The same GUID every load for the same scene object, as the game's baked GUIDs are.</summary>
    private static System.Guid StableGuid(string key) =>
        new(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(key)));

    private static GameObject Root(string name)
    {
        var root = new GameObject(name);
        root.SetActive(false);
        Roots.Add(root);
        return root;
    }

    private static GameObject Child(GameObject parent, string name, Vector3 localPosition)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        child.transform.localPosition = localPosition;
        return child;
    }

    private static void BuildItems()
    {
        foreach (var (id, name, type, price) in new[]
                 {
                     ("ogkush", "OG Kush", EDrugType.Marijuana, 38f),
                     ("meth", "Meth", EDrugType.Methamphetamine, 70f),
                     ("cocaine", "Cocaine", EDrugType.Cocaine, 150f),
                 })
        {
            var product = new ProductDefinition { ID = id, Name = name, DrugType = type, Price = price, name = name };
            Registry.Register(product);
            ProductManager.DiscoveredProducts.Add(product);
        }
        foreach (var (id, name, quantity) in new[] { ("baggie", "Baggie", 1), ("jar", "Jar", 5), ("brick", "Brick", 20) })
            Registry.Register(new PackagingDefinition { ID = id, Name = name, Quantity = quantity, name = name });
        Registry.Register(new CashDefinition { ID = "cash", Name = "Cash", name = "Cash" });
    }

    /// <summary>
    /// The avatar assets of the game's resources: hair and accessory prefabs and face/body layers,
    /// each known by its resource path and listed in the avatar object catalog.
    /// </summary>
    private static void LoadAvatarAssets()
    {
        foreach (var path in new[]
                 {
                     "Avatar/Hair/bowlcut/BowlCut",
                     "Avatar/Accessories/FacialHair/Chevron/Chevron",
                     "Avatar/Accessories/Head/FlatCap/FlatCap",
                     "Avatar/Accessories/Chest/Blazer/Blazer",
                     "Avatar/Accessories/Feet/DressShoes/DressShoes",
                     "Avatar/Accessories/Waist/Belt/Belt",
                     "Avatar/Accessories/Neck/GoldChain/GoldChain",
                 })
        {
            if (Resources.Load<GameObject>(path) != null) continue;
            var prefab = new GameObject(path.Substring(path.LastIndexOf('/') + 1));
            prefab.SetActive(false);
            prefab.AddComponent<AvatarFramework.Accessory>().AvatarObjectEquivalent = prefab;
            // Unity's own Resources class has no Add method and only loads assets that the build
            // packed into Resources folders; here the prefab is made in code and added under its
            // path instead.
            Resources.Add(path, prefab);
            Avatar.AvatarObjectLibrary.Register(path, prefab);
        }
        foreach (var path in new[]
                 {
                     "Avatar/Layers/Face/Face_Agitated",
                     "Avatar/Layers/Face/OldPersonWrinkles",
                     "Avatar/Layers/Top/ButtonUp",
                     "Avatar/Layers/Bottom/Jeans",
                 })
        {
            if (Resources.Load<AvatarFramework.AvatarLayer>(path) != null) continue;
            var layer = new AvatarFramework.AvatarLayer { name = path.Substring(path.LastIndexOf('/') + 1) };
            layer.AvatarObjectEquivalent = layer;
            Resources.Add(path, layer);
            Avatar.AvatarObjectLibrary.Register(path, layer);
        }
    }

    private static void BuildManagers(GameObject managers)
    {
        var clock = managers.AddComponent<TimeManager>();
        TimeManager.Instance = clock;
        var money = managers.AddComponent<Money.MoneyManager>();
        money.cashBalance = 500f;
        money.onlineBalance = 2000f;
        Money.MoneyManager.Instance = money;
        var law = managers.AddComponent<LawManager>();
        LawManager.Instance = law;
        clock.onMinutePass += () => law.OnMinutePass(clock.CurrentTime);
        CheckpointManager.Instance = managers.AddComponent<CheckpointManager>();
        CurfewManager.Instance = managers.AddComponent<CurfewManager>();
        SleepController.Instance = managers.AddComponent<SleepController>();
        Networking.Lobby.Instance = managers.AddComponent<Networking.Lobby>();
        Calling.CallManager.Instance = managers.AddComponent<Calling.CallManager>();
        Cartel.Cartel.Instance = managers.AddComponent<Cartel.Cartel>();
        UI.BlackOverlay.Instance = managers.AddComponent<UI.BlackOverlay>();
        UI.HospitalBillScreen.Instance = managers.AddComponent<UI.HospitalBillScreen>();
        SaveManager.Instance = managers.AddComponent<SaveManager>();
        UI.HUD.Instance = managers.AddComponent<UI.HUD>();
        Delivery.DeliveryManager.Instance = managers.AddComponent<Delivery.DeliveryManager>();
        Management.ManagementClipboard.Instance = managers.AddComponent<Management.ManagementClipboard>();
        clock.onMinutePass += Property.LoadingDock.RefreshAll;
    }

    private static void BuildPlayer(GameObject root, string playerCode)
    {
        root.transform.position = new Vector3(0f, 1f, 0f);
        root.AddComponent<NetworkObject>();
        var player = root.AddComponent<Player>();
        player.PlayerCode = playerCode;
        player.IsLocalPlayer = true;
        player.CrimeData = root.AddComponent<PlayerCrimeData>();
        player.Health = root.AddComponent<PlayerHealth>();
        PlayerSingleton<PlayerMovement>.Instance = root.AddComponent<PlayerMovement>();
        var inventory = root.AddComponent<PlayerInventory>();
        for (var i = 0; i < 8; i++) inventory.hotbarSlots.Add(new HotbarSlot());
        PlayerSingleton<PlayerInventory>.Instance = inventory;
        var camera = Child(root, "Camera", new Vector3(0f, 0.6f, 0f));
        PlayerSingleton<PlayerCamera>.Instance = camera.AddComponent<PlayerCamera>();
        Player.Local = player;
        var clock = TimeManager.Instance;
        clock.onMinutePass += () => player.OnMinutePass(clock.CurrentTime);
    }

    private static void SpawnPlayer()
    {
        var player = Player.Local;
        var server = Il2CppFishNet.InstanceFinder.ServerManager;
        if (player == null || server == null) return;
        server.Clients.TryGetValue(0, out var connection);
        player.Connection = connection;
        server.Spawn(player.GetComponent<NetworkObject>(), connection, default);
    }

    private static void BuildPoliceStation(GameObject root, string name, Vector3 position, int officers, int cars)
    {
        root.transform.position = position;
        var station = root.AddComponent<PoliceStation>();
        station.SpawnPoint = Child(root, "SpawnPoint", new Vector3(0f, 0f, 6f)).transform;
        for (var i = 0; i < officers; i++)
        {
            var officer = BuildOfficer(root, $"{name.Replace(" ", string.Empty).ToLowerInvariant()}_officer_{i + 1}", new Vector3(i * 1.5f, 0f, 3f));
            station.OfficerPool.Add(officer);
        }
        for (var i = 0; i < cars; i++)
        {
            var car = Child(root, $"Police Car {i + 1}", new Vector3(-6f - i * 4f, 0f, 6f));
            var vehicle = car.AddComponent<LandVehicle>();
            vehicle.Agent = car.AddComponent<VehicleAgent>();
            car.AddComponent<NetworkObject>();
            station.Vehicles.Add(vehicle);
        }
    }

    /// <summary>A police officer with the parts the game gives one: movement, health, avatar with equippables, behaviours.</summary>
    private static PoliceOfficer BuildOfficer(GameObject parent, string id, Vector3 localPosition)
    {
        var root = Child(parent, "PoliceOfficer (" + id + ")", localPosition);
        root.AddComponent<NetworkObject>();
        var officer = root.AddComponent<PoliceOfficer>();
        officer.ID = id;
        officer.FirstName = "Officer";
        officer.LastName = id;
        officer.BakedGUID = StableGuid("npc:" + id).ToString("D");
        officer._NPCData_k__BackingField = new NPCData();
        global::Il2Cpp.GUIDManager.RegisterObject(new Il2CppSystem.Guid(officer.BakedGUID), officer);

        AddMovementAndHealth(root, officer);
        officer.Inventory = root.AddComponent<NPCInventory>();
        officer.AggressionController = root.AddComponent<AggressionController>();
        officer.RelationData = new NPCRelationData();
        officer.DialogueHandler = root.AddComponent<Dialogue.DialogueHandler>();
        officer.VoiceOverEmitter = root.AddComponent<VoiceOver.VOEmitter>();
        officer.Awareness = Child(root, "Awareness", Vector3.zero).AddComponent<NPCAwareness>();
        var responses = Child(root, "Responses", Vector3.zero).AddComponent<NPCResponses>();
        responses.npc = officer;
        officer.Responses = responses;
        Child(root, "Actions", Vector3.zero).AddComponent<NPCs.Actions.NPCActions>();
        officer.PoliceBelt = Child(root, "PoliceBelt", new Vector3(0f, 1f, 0f));

        var avatarObject = Child(root, "Avatar", Vector3.zero);
        var avatar = avatarObject.AddComponent<AvatarFramework.Avatar>();
        avatar._appearance = new AvatarFramework.AvatarSettings { name = "OfficerAppearance" };
        officer.Avatar = avatar;
        var hand = Child(avatarObject, "RightHand", new Vector3(0.3f, 1f, 0f));
        Child(avatarObject, "Hat", new Vector3(0f, 1.8f, 0f)).AddComponent<Core.Avatar.AvatarAttachment>().Parent = hand.transform;
        var punch = Equippable<AvatarMeleeWeapon>(hand, "VirtualPunch", avatar);
        var baton = Equippable<AvatarMeleeWeapon>(hand, "Baton", avatar);
        var taser = Equippable<AvatarWeapon>(hand, "Taser", avatar);
        var gun = Equippable<AvatarWeapon>(hand, "Gun", avatar);
        var flashlight = Equippable<FlashlightAvatarEquippable>(hand, "Flashlight", avatar);
        flashlight.Light = Child(flashlight.gameObject, "Light", Vector3.zero).AddComponent<Light>();

        var behaviourObject = Child(root, "Behaviour", Vector3.zero);
        var stack = behaviourObject.AddComponent<NPCBehaviour>();
        stack.npc = officer;
        officer.Behaviour = stack;
        var pursuit = Behaviour<PursuitBehaviour>(behaviourObject, officer, "Pursuit", 80);
        pursuit.officer = officer;
        pursuit.VirtualPunchWeapon = punch;
        pursuit.Weapon_Baton = baton;
        pursuit.Weapon_Taser = taser;
        pursuit.Weapon_Gun = gun;
        stack.CombatBehaviour = pursuit;
        officer.PursuitBehaviour = pursuit;
        officer.CheckpointBehaviour = Behaviour<CheckpointBehaviour>(behaviourObject, officer, "Checkpoint", 40);
        officer.BodySearchBehaviour = Behaviour<BodySearchBehaviour>(behaviourObject, officer, "Body search", 60);
        officer.SentryBehaviour = Behaviour<SentryBehaviour>(behaviourObject, officer, "Sentry", 30);
        officer.FootPatrolBehaviour = Behaviour<FootPatrolBehaviour>(behaviourObject, officer, "Foot patrol", 30);
        officer.VehiclePatrolBehaviour = Behaviour<VehiclePatrolBehaviour>(behaviourObject, officer, "Vehicle patrol", 30);
        var schedule = Behaviour<ScheduleBehaviour>(behaviourObject, officer, "Schedule", 10);
        schedule.EnabledOnAwake = true;
        return officer;
    }

    /// <summary>An NPC's movement (nav agent and speed controller) and health, joined both ways as the game joins them.</summary>
    private static void AddMovementAndHealth(GameObject root, NPC npc)
    {
        var movement = root.AddComponent<NPCMovement>();
        movement._agent = root.AddComponent<NavMeshAgent>();
        movement._npc = npc;
        var speed = root.AddComponent<NPCSpeedController>();
        speed.Movement = movement;
        movement._speedController = speed;
        npc._Movement_k__BackingField = movement;
        var health = root.AddComponent<NPCHealth>();
        health._npc = npc;
        npc.Health = health;
    }

    private static T Equippable<T>(GameObject hand, string name, AvatarFramework.Avatar avatar) where T : AvatarEquippable, new()
    {
        var item = Child(hand, name, Vector3.zero).AddComponent<T>();
        item.avatar = avatar;
        return item;
    }

    private static T Behaviour<T>(GameObject holder, NPC npc, string name, int priority) where T : NPCs.Behaviour.Behaviour, new()
    {
        var behaviour = holder.AddComponent<T>();
        behaviour.Name = name;
        behaviour.Priority = priority;
        behaviour.Npc = npc;
        return behaviour;
    }

    private static void BuildCheckpoints(GameObject root)
    {
        var manager = CheckpointManager.Instance;
        var positions = new[]
        {
            new Vector3(-300f, 0f, 0f), new Vector3(-120f, 0f, 80f), new Vector3(0f, 0f, 260f), new Vector3(220f, 0f, 120f),
            new Vector3(400f, 0f, -40f), new Vector3(-260f, 0f, 320f), new Vector3(60f, 0f, 380f), new Vector3(180f, 0f, -220f),
        };
        foreach (CheckpointManager.ECheckpointLocation location in System.Enum.GetValues(typeof(CheckpointManager.ECheckpointLocation)))
        {
            var site = Child(root, location + " Checkpoint Site", positions[(int)location]);
            manager.SetCheckpoint(location, BuildCheckpoint(site, location.ToString()));
        }
    }

    /// <summary>A road checkpoint under its own site: barriers, detectors, cones and two stand points.</summary>
    private static RoadCheckpoint BuildCheckpoint(GameObject site, string label)
    {
        var checkpointObject = Child(site, "RoadCheckpoint (" + label + ")", Vector3.zero);
        checkpointObject.AddComponent<NetworkObject>();
        var checkpoint = checkpointObject.AddComponent<RoadCheckpoint>();
        var container = Child(checkpointObject, "Container", Vector3.zero);
        checkpoint.container = container;
        checkpoint.Stopper1 = Stopper(container, "Stopper1", new Vector3(-3f, 0f, 0f));
        checkpoint.Stopper2 = Stopper(container, "Stopper2", new Vector3(3f, 0f, 0f));
        checkpoint.SearchArea1 = Area(container, "SearchArea1", new Vector3(0f, 1f, -5f), new Vector3(6f, 2f, 4f));
        checkpoint.SearchArea2 = Area(container, "SearchArea2", new Vector3(0f, 1f, 5f), new Vector3(6f, 2f, 4f));
        checkpoint.NPCVehicleDetectionArea1 = Child(container, "NPCVehicleDetectionArea1", new Vector3(0f, 1f, -12f)).AddComponent<VehicleDetector>();
        checkpoint.NPCVehicleDetectionArea2 = Child(container, "NPCVehicleDetectionArea2", new Vector3(0f, 1f, 12f)).AddComponent<VehicleDetector>();
        checkpoint.VehicleObstacle1 = Area(container, "VehicleObstacle1", new Vector3(-2f, 0.5f, 0f), new Vector3(4f, 1f, 0.5f));
        checkpoint.VehicleObstacle2 = Area(container, "VehicleObstacle2", new Vector3(2f, 0.5f, 0f), new Vector3(4f, 1f, 0.5f));
        checkpoint.ImmediateVehicleDetector = Child(container, "ImmediateVehicleDetector", new Vector3(0f, 1f, 0f)).AddComponent<VehicleDetector>();
        checkpoint.StandPoints = new Il2CppReferenceArray<Transform>(new[]
        {
            Child(checkpointObject, "StandPoint1", new Vector3(-4f, 0f, 2f)).transform,
            Child(checkpointObject, "StandPoint2", new Vector3(4f, 0f, -2f)).transform,
        });
        checkpoint.TrafficCones = new Il2CppReferenceArray<Transform>(new[]
        {
            Child(container, "Cone1", new Vector3(-5f, 0f, -3f)).transform,
            Child(container, "Cone2", new Vector3(5f, 0f, 3f)).transform,
        });
        checkpoint.ApplyState();
        return checkpoint;
    }

    private static CheckpointStopper Stopper(GameObject container, string name, Vector3 position)
    {
        var post = Child(container, name, position);
        var stopper = post.AddComponent<CheckpointStopper>();
        var blocker = Child(post, "Blocker", new Vector3(0f, 0.5f, 0f));
        var box = blocker.AddComponent<BoxCollider>();
        box.size = new Vector3(3f, 1f, 0.3f);
        stopper.blocker = blocker.transform;
        return stopper;
    }

    private static BoxCollider Area(GameObject container, string name, Vector3 position, Vector3 size)
    {
        var box = Child(container, name, position).AddComponent<BoxCollider>();
        box.size = size;
        box.isTrigger = true;
        return box;
    }

    /// <summary>
    /// Patrol routes and the day's law schedule (patrols, a sentry and checkpoint shifts, each with
    /// its hours): the Docks checkpoint at night, and by day one officer at each of the Highway,
    /// Raven Creek, Northtown and Fishbridge checkpoints, so those are manned at some hour too.
    /// </summary>
    private static void BuildLaw(GameObject root)
    {
        var law = LawManager.Instance;
        var foot = Route<FootPatrolRoute>(root, "Downtown Beat", new Vector3(40f, 0f, 40f), new Vector3(80f, 0f, 40f), new Vector3(80f, 0f, 80f));
        var northFoot = Route<FootPatrolRoute>(root, "North Beat", new Vector3(-30f, 0f, 150f), new Vector3(-60f, 0f, 180f));
        var car = Route<VehiclePatrolRoute>(root, "Docks Loop", new Vector3(-60f, 0f, 40f), new Vector3(-120f, 0f, 60f), new Vector3(-100f, 0f, 0f));
        law.Schedule.Add(new PatrolInstance { Route = foot, Members = 2, StartTime = 1900, EndTime = 2100 });
        law.Schedule.Add(new PatrolInstance { Route = northFoot, Members = 1, StartTime = 2000, EndTime = 2200 });
        law.Schedule.Add(new VehiclePatrolInstance { Route = car, StartTime = 2100, EndTime = 2300 });
        law.Schedule.Add(new SentryInstance { Position = new Vector3(30f, 0f, 30f), Members = 1, StartTime = 2200, EndTime = 200 });
        law.Schedule.Add(new CheckpointInstance { Location = CheckpointManager.ECheckpointLocation.Docks, Members = 2, StartTime = 2300, EndTime = 500 });
        foreach (var location in new[]
                 {
                     CheckpointManager.ECheckpointLocation.HighwayCheckpoint, CheckpointManager.ECheckpointLocation.RavenCreekCheckpoint,
                     CheckpointManager.ECheckpointLocation.NorthtownCheckpoint, CheckpointManager.ECheckpointLocation.Fishbridge,
                 })
            law.Schedule.Add(new CheckpointInstance { Location = location, Members = 1, StartTime = 800, EndTime = 1800 });
    }

    private static T Route<T>(GameObject parent, string name, params Vector3[] points) where T : MonoBehaviour, new()
    {
        var holder = Child(parent, name, points[0]);
        var route = holder.AddComponent<T>();
        var waypoints = new Transform[points.Length];
        for (var i = 0; i < points.Length; i++)
        {
            var point = Child(holder, "Waypoint" + (i + 1), Vector3.zero);
            point.transform.position = points[i];
            waypoints[i] = point.transform;
        }
        switch (route)
        {
            case FootPatrolRoute foot:
                foot.RouteName = name;
                foot.Waypoints = new Il2CppReferenceArray<Transform>(waypoints);
                break;
            case VehiclePatrolRoute vehicle:
                vehicle.RouteName = name;
                vehicle.Waypoints = new Il2CppReferenceArray<Transform>(waypoints);
                break;
        }
        return route;
    }

    private static void BuildProperties(GameObject root)
    {
        var motel = BuildProperty<Property.Property>(root, "motelroom", "Motel Room", new Vector3(-20f, 0f, -30f), new Vector3(8f, 4f, 6f), 75f);
        var shelf = Placeable(motel, "Storage Rack", new Vector3(2f, 0f, 1f), 8);
        shelf.StorageEntity.InsertItem(new ProductItemInstance(Registry.GetItem("ogkush"), 10, EQuality.Standard, Registry.GetItem("baggie") as PackagingDefinition));
        Buildable<BedItem>(motel, "Bed", new Vector3(-2f, 0f, 1f));
        motel.SetOwned();
        if (Player.Local != null) Player.Local.LastVisitedProperty = motel;

        var docks = BuildProperty<Property.Property>(root, "dockswarehouse", "Docks Warehouse", new Vector3(-140f, 0f, 40f), new Vector3(30f, 8f, 20f), 50000f);
        var fixture = Child(docks.gameObject, "Segmented Light Bar", new Vector3(0f, 6f, 0f));
        var lamp = fixture.AddComponent<Misc.ToggleableLight>();
        var body = Child(fixture, "Body", Vector3.zero);
        body.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "LightBarBody" };
        lamp.lightOnMat = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "LightBarOn" };
        lamp.isOn = true;

        var fish = BuildProperty<Property.Property>(root, FishWarehouseCode, "Fish Warehouse", new Vector3(-200f, 0f, 80f), new Vector3(22f, 8f, 14f), 80000f);
        fish.EmployeeCapacity = 0;

        var laundromat = BuildProperty<Property.Business>(root, "laundromat", "Laundromat", new Vector3(30f, 0f, -60f), new Vector3(12f, 4f, 10f), 4000f);
        laundromat.EmployeeCapacity = 0;
    }

    /// <summary>A property with bounds, a door, spawn points and room for employees.</summary>
    private static T BuildProperty<T>(GameObject parent, string code, string name, Vector3 position, Vector3 size, float price) where T : Property.Property, new()
    {
        var holder = Child(parent, name, position);
        var property = holder.AddComponent<T>();
        property.PropertyCode = code;
        property.PropertyName = name;
        property.Price = price;
        property.EmployeeCapacity = 2;
        var bounds = Child(holder, "BoundingBox", new Vector3(0f, size.y / 2f, 0f));
        var box = bounds.AddComponent<BoxCollider>();
        box.size = size;
        box.isTrigger = true;
        property.BoundingBox = bounds;
        property.propertyBoundsColliders = new Il2CppReferenceArray<BoxCollider>(new[] { box });
        property.SpawnPoint = Child(holder, "SpawnPoint", new Vector3(0f, 0f, size.z / 2f + 2f)).transform;
        property.InteriorSpawnPoint = Child(holder, "InteriorSpawnPoint", new Vector3(0f, 0f, 0f)).transform;
        property.NPCSpawnPoint = Child(holder, "NPCSpawnPoint", new Vector3(1f, 0f, size.z / 2f - 1f)).transform;
        property.EmployeeIdlePoints = new Il2CppReferenceArray<Transform>(new[]
        {
            Child(holder, "IdlePoint1", new Vector3(-2f, 0f, 0f)).transform,
            Child(holder, "IdlePoint2", new Vector3(2f, 0f, 0f)).transform,
        });
        var door = Child(holder, "Door", new Vector3(0f, 1f, size.z / 2f)).AddComponent<Building.Doors.PropertyDoorController>();
        door.Property = property;
        door.PlayerBlocker = Child(door.gameObject, "PlayerBlocker", Vector3.zero).AddComponent<BoxCollider>();
        door.PlayerBlocker.size = new Vector3(1.5f, 2f, 0.3f);
        return property;
    }

    private static T Buildable<T>(Property.Property property, string name, Vector3 localPosition) where T : BuildableItem, new()
    {
        var item = Child(property.gameObject, name, localPosition).AddComponent<T>();
        item.GUID = StableGuid("buildable:" + property.PropertyCode + "/" + name);
        item.ParentProperty = property;
        property.BuildableItems.Add(item);
        return item;
    }

    private static PlaceableStorageEntity Placeable(Property.Property property, string name, Vector3 localPosition, int slots)
    {
        var item = Buildable<PlaceableStorageEntity>(property, name, localPosition);
        var storage = item.gameObject.AddComponent<StorageEntity>();
        storage.StorageEntityName = name;
        storage.SetSlotCount(slots);
        item.StorageEntity = storage;
        return item;
    }

    private static void BuildDeadDrops(GameObject root)
    {
        foreach (var (name, position) in new[]
                 {
                     ("Behind the Laundromat", new Vector3(34f, 0f, -70f)),
                     ("Under the Docks Bridge", new Vector3(-110f, 0f, 20f)),
                     ("Park Bin", new Vector3(10f, 0f, 90f)),
                 })
        {
            var holder = Child(root, "DeadDrop (" + name + ")", position);
            var drop = holder.AddComponent<Economy.DeadDrop>();
            drop.DeadDropName = name;
            drop.GUID = StableGuid("deaddrop:" + name);
            var storage = Child(holder, "Storage", Vector3.zero).AddComponent<WorldStorageEntity>();
            storage.Initialize(drop.GUID, 8, name);
            drop.Storage = storage;
        }
    }

    /// <summary>The nightclub building shell and its side door (the door the mod's HQ entrance binds to).</summary>
    private static void BuildNightclub(GameObject root)
    {
        root.transform.position = new Vector3(90f, 0f, -40f);
        var walls = root.AddComponent<BoxCollider>();
        walls.center = new Vector3(0f, 4f, 0f);
        walls.size = new Vector3(20f, 8f, 16f);
        var door = Child(root, "OC_SyndicateHQ_Door", new Vector3(0f, 1f, 8.2f));
        door.AddComponent<Interaction.InteractableObject>().message = "Enter";
        door.AddComponent<BoxCollider>().size = new Vector3(1.2f, 2.2f, 0.2f);
    }

    /// <summary>A townsperson who calls the police when they see the player commit a crime.</summary>
    private static void BuildWitness(GameObject root)
    {
        root.transform.position = new Vector3(12f, 0f, 8f);
        var npc = root.AddComponent<NPC>();
        npc.ID = "civilian_witness";
        npc.FirstName = "Jessi";
        npc.LastName = "Waters";
        npc.BakedGUID = StableGuid("npc:" + npc.ID).ToString("D");
        AddMovementAndHealth(root, npc);
        var responses = root.AddComponent<NPCResponses>();
        responses.npc = npc;
        npc.Responses = responses;
        var behaviourObject = Child(root, "Behaviour", Vector3.zero);
        var stack = behaviourObject.AddComponent<NPCBehaviour>();
        stack.npc = npc;
        npc.Behaviour = stack;
        Behaviour<CallPoliceBehaviour>(behaviourObject, npc, "Call police", 90);
    }
}
