// Stand-in for S1API's entity namespace (S1API.Entities): NPC and player wrappers over the game's
// NPC and Player components, the NPC movement and dialogue wrappers, and the prefab builder a mod
// NPC subclass configures itself with.
//
// How S1API makes NPC subclasses: creating a subclass (new Chief(), or S1API itself at load, see
// GameLifecycle.RaiseLoadComplete, which creates one of each subclass in the loaded assemblies
// that has none yet) runs ConfigurePrefab and builds the game body: a GameObject with the game's
// NPC, NPCMovement (with a NavMeshAgent and speed controller), NPCHealth, DialogueHandler and
// NPCResponses components and a FishNet NetworkObject (the game NPC lists itself in
// NPCManager.NPCRegistry as it wakes). A physical NPC's body is spawned on the server when one
// runs; a non-physical one stays inactive. Every wrapper goes into NPC.All.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using S1API.Law;
using S1API.Property;
using UnityEngine;
using UnityEngine.AI;
using GameDialogue = Il2CppScheduleOne.Dialogue.DialogueHandler;
using GameHealth = Il2CppScheduleOne.NPCs.NPCHealth;
using GameMovement = Il2CppScheduleOne.NPCs.NPCMovement;
using GameNpc = Il2CppScheduleOne.NPCs.NPC;
using GamePlayer = Il2CppScheduleOne.PlayerScripts.Player;
using NetworkObject = Il2CppFishNet.Object.NetworkObject;

namespace S1API.Entities;

/// <summary>An NPC: a mod's own (a subclass) or one of the game's, wrapped.</summary>
public abstract class NPC
{
    /// <summary>Every NPC wrapper of the current scene, mod NPCs first by creation.</summary>
    public static readonly List<NPC> All = new();

    /// <summary>The game NPC this wrapper reads and drives.</summary>
    internal readonly GameNpc S1NPC;

    /// <summary>A mod NPC: configures its prefab and builds its game body.</summary>
    protected NPC()
    {
        var builder = new NPCPrefabBuilder();
        ConfigurePrefab(builder);
        Prefab = builder;
        S1NPC = BuildBody(builder, IsPhysical);
        All.Add(this);
    }

    /// <summary>A wrapper of an NPC the game already has.</summary>
    private protected NPC(GameNpc native)
    {
        S1NPC = native;
        All.Add(this);
    }

    /// <summary>A physical NPC has a body in the world; others exist for messages and calls only.</summary>
    public virtual bool IsPhysical => false;

    /// <summary>What the mod NPC configured (identity and appearance defaults); null for game NPCs.</summary>
    internal NPCPrefabBuilder? Prefab { get; }

    public string ID => S1NPC.ID;

    public Vector3 Position
    {
        get => S1NPC.transform.position;
        set => S1NPC.transform.position = value;
    }

    public GameObject gameObject => S1NPC.gameObject;

    public NPCMovement? Movement => S1NPC.Movement == null ? null : new NPCMovement(S1NPC.Movement);

    public NPCDialogue? Dialogue => S1NPC.DialogueHandler == null ? null : new NPCDialogue(S1NPC.DialogueHandler);

    public bool IsVisible => S1NPC.IsVisible;

    /// <summary>Neither knocked out nor dead.</summary>
    public bool IsConscious => S1NPC.Health != null && !S1NPC.Health.IsKnockedOut && !S1NPC.Health.IsDead;

    public float CurrentHealth => S1NPC.Health.Health;

    /// <summary>The NPC of that ID: a wrapper already made, else the game NPC of that ID, wrapped.</summary>
    public static NPC? Get(string id)
    {
        var known = All.FirstOrDefault(npc => npc != null && npc.S1NPC != null && string.Equals(npc.ID, id, StringComparison.Ordinal));
        if (known != null)
        {
            return known;
        }

        var registry = Il2CppScheduleOne.NPCs.NPCManager.NPCRegistry;
        var native = registry?.FirstOrDefault(npc => npc != null && string.Equals(npc.ID, id, StringComparison.Ordinal));
        return native == null ? null : new GameNPC(native);
    }

    /// <summary>Walks to the point.</summary>
    public void Goto(Vector3 position) => S1NPC.Movement.SetDestination(position);

    private readonly List<string> _messages = new();

    /// <summary>Host: the texts this NPC has sent the player, oldest first.</summary>
    public IReadOnlyList<string> Messages => _messages;

    /// <summary>Host: the replies offered with the latest message (none after a plain message).</summary>
    public IReadOnlyList<S1API.Messaging.Response> Responses { get; private set; } = Array.Empty<S1API.Messaging.Response>();

    /// <summary>Sends the player a phone message, with the replies the player can pick.</summary>
    public void SendTextMessage(string message, S1API.Messaging.Response[]? responses = null)
    {
        _messages.Add(message);
        Responses = responses ?? Array.Empty<S1API.Messaging.Response>();
    }

    /// <summary>Sets the prefab up before the body is built; the base does nothing.</summary>
    protected virtual void ConfigurePrefab(NPCPrefabBuilder builder)
    {
    }

    /// <summary>
    /// At load: wrappers whose body went with the old world are dropped, surviving mod NPCs are listed
    /// in the new world's registry again, and each mod NPC subclass without an instance gets one.
    /// </summary>
    internal static void CreateModNpcs()
    {
        All.RemoveAll(npc => npc == null || npc.S1NPC == null);
        var registry = Il2CppScheduleOne.NPCs.NPCManager.NPCRegistry;
        foreach (var npc in All)
        {
            if (npc.Prefab != null && registry != null && !registry.Contains(npc.S1NPC))
            {
                registry.Add(npc.S1NPC);
            }
        }

        var types = AppDomain.CurrentDomain.GetAssemblies()
            .SelectMany(LoadableTypes)
            .Where(type => type.IsClass && !type.IsAbstract && typeof(NPC).IsAssignableFrom(type)
                && type != typeof(GameNPC)
                && type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null);
        foreach (var type in types)
        {
            if (All.Any(npc => npc != null && npc.GetType() == type))
            {
                continue;
            }

            // One NPC that fails to build is reported and skipped, so the load still completes.
            try
            {
                Activator.CreateInstance(type, nonPublic: true);
            }
            catch (TargetInvocationException failure)
            {
                System.Console.Error.WriteLine($"S1API could not create NPC {type.FullName}: {failure.InnerException}");
            }
        }
    }

    /// <summary>On leaving the scene: the mod NPC bodies go and every wrapper is dropped.</summary>
    internal static void ForgetAll()
    {
        foreach (var npc in All.ToArray())
        {
            if (npc?.Prefab != null && npc.S1NPC != null)
            {
                UnityEngine.Object.Destroy(npc.S1NPC.gameObject);
            }
        }

        All.Clear();
    }

    private static IEnumerable<Type> LoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException partial)
        {
            return partial.Types.Where(type => type != null)!;
        }
    }

    private static GameNpc BuildBody(NPCPrefabBuilder builder, bool physical)
    {
        var body = new GameObject(builder.Id ?? "S1API_NPC");
        var npc = body.AddComponent<GameNpc>();
        npc.ID = builder.Id ?? string.Empty;
        npc.FirstName = builder.FirstName ?? string.Empty;
        npc.LastName = builder.LastName ?? string.Empty;

        var movement = body.AddComponent<GameMovement>();
        movement._npc = npc;
        movement._agent = body.AddComponent<NavMeshAgent>();
        var speed = body.AddComponent<Il2CppScheduleOne.NPCs.NPCSpeedController>();
        speed.Movement = movement;
        movement._speedController = speed;
        npc._Movement_k__BackingField = movement;

        var health = body.AddComponent<GameHealth>();
        health._npc = npc;
        npc.Health = health;
        npc.DialogueHandler = body.AddComponent<GameDialogue>();
        var responses = body.AddComponent<Il2CppScheduleOne.NPCs.Responses.NPCResponses>();
        responses.npc = npc;
        npc.Responses = responses;

        var networkObject = body.AddComponent<NetworkObject>();
        if (!physical)
        {
            body.SetActive(false);
            return npc;
        }

        npc.SetVisible(true, true);
        var server = Il2CppFishNet.InstanceFinder.ServerManager;
        if (server != null && server.OneServerStarted())
        {
            server.Spawn(networkObject, null, default);
        }

        return npc;
    }
}

/// <summary>A wrapper of one of the game's own NPCs.</summary>
internal sealed class GameNPC : NPC
{
    internal GameNPC(GameNpc native)
        : base(native)
    {
    }
}

/// <summary>Walking: the game NPC's movement.</summary>
public class NPCMovement
{
    private readonly GameMovement _movement;

    internal NPCMovement(GameMovement movement)
    {
        _movement = movement;
    }

    public bool IsMoving => _movement.IsMoving;

    public void Stop() => _movement.Stop();

    /// <summary>Whether the NPC can walk to within a metre of the point.</summary>
    public bool CanGetTo(Vector3 position) => _movement.CanGetTo(position, 1f);

    /// <summary>Whether the NPC can walk to within the given distance of the point.</summary>
    public bool CanGetTo(Vector3 position, float within) => _movement.CanGetTo(position, within);

    public void FacePoint(Vector3 point) => _movement.FacePoint(point);
}

/// <summary>Talking: the game NPC's dialogue handler.</summary>
public class NPCDialogue
{
    private readonly GameDialogue _dialogue;

    internal NPCDialogue(GameDialogue dialogue)
    {
        _dialogue = dialogue;
    }

    /// <summary>Shows the text above the NPC's head for that many seconds.</summary>
    public void ShowWorldText(string text, float seconds) => _dialogue.ShowWorldspaceDialogue(text, seconds);
}

/// <summary>What a mod NPC's prefab is made of: its identity and its avatar's defaults.</summary>
public class NPCPrefabBuilder
{
    internal string? Id { get; private set; }
    internal string? FirstName { get; private set; }
    internal string? LastName { get; private set; }
    internal AvatarDefaultsBuilder? Appearance { get; private set; }

    public NPCPrefabBuilder WithIdentity(string id, string firstName, string lastName)
    {
        Id = id;
        FirstName = firstName;
        LastName = lastName;
        return this;
    }

    /// <summary>Lets the mod fill the avatar's defaults; later calls add to the same defaults.</summary>
    public NPCPrefabBuilder WithAppearanceDefaults(Action<AvatarDefaultsBuilder> configure)
    {
        Appearance ??= new AvatarDefaultsBuilder();
        configure?.Invoke(Appearance);
        return this;
    }

    /// <summary>An avatar's default look: body values, colours, hair, and layers by asset path.</summary>
    public sealed class AvatarDefaultsBuilder
    {
        private readonly List<(string Kind, string Path, Color Color)> _layers = new();

        public float Gender { get; set; }
        public float Height { get; set; }
        public float Weight { get; set; }
        public Color32 SkinColor { get; set; }
        public Color LeftEyeLidColor { get; set; }
        public Color RightEyeLidColor { get; set; }
        public Color EyeBallTint { get; set; }
        public string EyeballMaterialIdentifier { get; set; } = string.Empty;
        public float PupilDilation { get; set; }
        public float EyebrowScale { get; set; }
        public float EyebrowThickness { get; set; }
        public float EyebrowRestingHeight { get; set; }
        public float EyebrowRestingAngle { get; set; }
        public (float, float) LeftEye { get; set; }
        public (float, float) RightEye { get; set; }
        public string HairPath { get; set; } = string.Empty;
        public Color HairColor { get; set; }

        /// <summary>The layers in the order added: kind ("face", "body" or the slot type's name), path, colour.</summary>
        internal IReadOnlyList<(string Kind, string Path, Color Color)> Layers => _layers;

        public AvatarDefaultsBuilder WithFaceLayer(string path, Color color) => Add("face", path, color);

        public AvatarDefaultsBuilder WithFaceLayer<T>(string path, Color color)
            where T : Appearances.Base.BaseFaceAppearance => Add(typeof(T).Name, path, color);

        public AvatarDefaultsBuilder WithBodyLayer(string path, Color color) => Add("body", path, color);

        public AvatarDefaultsBuilder WithAccessoryLayer<T>(string path, Color color)
            where T : Appearances.Base.BaseAccessoryAppearance => Add(typeof(T).Name, path, color);

        private AvatarDefaultsBuilder Add(string kind, string path, Color color)
        {
            _layers.Add((kind, path, color));
            return this;
        }
    }
}

/// <summary>A player: the game's Player component, wrapped.</summary>
public class Player
{
    private static Player? _local;
    private readonly GamePlayer _player;

    private Player(GamePlayer player)
    {
        _player = player;
    }

    /// <summary>The local player, or null before one exists.</summary>
    public static Player? Local
    {
        get
        {
            var native = GamePlayer.Local;
            if (native == null)
            {
                return null;
            }

            if (_local == null || !ReferenceEquals(_local._player, native))
            {
                _local = new Player(native);
            }

            return _local;
        }
    }

    public Vector3 Position => _player.transform.position;

    public Transform Transform => _player.transform;

    public float CurrentHealth => _player.Health.CurrentHealth;

    public float MaxHealth => _player.Health.MaxHealth;

    /// <summary>While on, the game's player health ignores damage.</summary>
    public bool IsInvincible
    {
        get => _player.Health.IsInvincible;
        set => _player.Health.IsInvincible = value;
    }

    public bool IsDead => !_player.Health.IsAlive;

    public bool IsArrested => _player.IsArrested;

    public bool IsInVehicle => _player.CurrentVehicle != null;

    /// <summary>The property the player is inside, or null outdoors.</summary>
    public PropertyWrapper? CurrentProperty => PropertyWrapper.Wrap(_player.CurrentProperty);

    public PropertyWrapper? LastVisitedProperty => PropertyWrapper.Wrap(_player.LastVisitedProperty);

    public PlayerCrimeData? CrimeData => _player.CrimeData == null ? null : new PlayerCrimeData(_player.CrimeData);

    /// <summary>The game player behind this wrapper (for S1API's own calls into the game).</summary>
    internal GamePlayer S1Player => _player;
}
