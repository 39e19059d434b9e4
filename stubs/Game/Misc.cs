// Stand-in for the smaller game namespaces the mod touches: Il2CppScheduleOne.Calling (phone calls),
// .Cartel, .Interaction, .Misc (lights), .Dialogue, .VoiceOver, .Messaging, .Money, .Networking,
// .Economy (dead drops), .Building.Doors, and the namespaces the mod only imports (IntroCinematic,
// MapTools, Tools).
using Il2CppScheduleOne.DevUtilities;
using UnityEngine;

namespace Il2CppScheduleOne.Calling
{
    /// <summary>One phone call: the caller's name and the lines of the call.</summary>
    public class PhoneCallData : Il2CppSystem.Object
    {
        public string CallerName;
        public string[] Stages;

        public PhoneCallData(string callerName, string[] stages)
        {
            CallerName = callerName;
            Stages = stages ?? System.Array.Empty<string>();
        }
    }

    /// <summary>Queues phone calls to the player.</summary>
    public class CallManager : Singleton<CallManager>
    {
        public System.Collections.Generic.List<PhoneCallData> QueuedCalls = new();

        public void QueueCall(PhoneCallData call)
        {
            if (call != null) QueuedCalls.Add(call);
        }
    }
}

namespace Il2CppScheduleOne.Cartel
{
    /// <summary>The rival cartel and where it stands with the player.</summary>
    public class Cartel : NetworkSingleton<Cartel>
    {
        public global::Il2Cpp.ECartelStatus Status = global::Il2Cpp.ECartelStatus.Unknown;
    }
}

namespace Il2CppScheduleOne.Interaction
{
    /// <summary>Something the player can interact with (a door, a button); interacting fires <see cref="onInteractStart"/>.</summary>
    public class InteractableObject : MonoBehaviour
    {
        public string message = "Interact";
        public UnityEngine.Events.UnityEvent onInteractStart = new();

        public void StartInteract() => onInteractStart.Invoke();
    }
}

namespace Il2CppScheduleOne.Misc
{
    /// <summary>A light fixture that can be switched; <see cref="lightOnMat"/> is its lit material.</summary>
    public class ToggleableLight : MonoBehaviour
    {
        public bool isOn;
        public Material lightOnMat;
    }
}

namespace Il2CppScheduleOne.Dialogue
{
    /// <summary>Runs an NPC's conversations; keeps the line shown above the NPC's head and until when.</summary>
    public class DialogueHandler : MonoBehaviour
    {
        public string WorldspaceText = string.Empty;
        public float WorldspaceTextUntil;

        public void ShowWorldspaceDialogue(string text, float duration)
        {
            WorldspaceText = text ?? string.Empty;
            WorldspaceTextUntil = Time.realtimeSinceStartup + duration;
        }
    }
}

namespace Il2CppScheduleOne.VoiceOver
{
    /// <summary>Plays an NPC's voice lines; no state is read.</summary>
    public class VOEmitter : MonoBehaviour
    {
    }
}

namespace Il2CppScheduleOne.Messaging
{
    /// <summary>A text conversation with an NPC.</summary>
    public class Conversation : Il2CppSystem.Object
    {
    }

    /// <summary>Who wrote a message.</summary>
    public enum EMessageType
    {
        Outgoing,
        Incoming,
    }

    /// <summary>Something that can send messages.</summary>
    public class IMessageSender : Il2CppSystem.Object
    {
    }
}

namespace Il2CppScheduleOne.Money
{
    /// <summary>The player's money: cash in hand and the online (bank) balance.</summary>
    public class MoneyManager : NetworkSingleton<MoneyManager>
    {
        public float cashBalance;
        public float onlineBalance;

        public void ChangeCashBalance(float change) => cashBalance += change;

        /// <summary>A bank transaction of <paramref name="quantity"/> times <paramref name="unitAmount"/> (negative pays out).</summary>
        public void CreateOnlineTransaction(string name, float unitAmount, float quantity, string note) =>
            onlineBalance += unitAmount * quantity;
    }
}

namespace Il2CppScheduleOne.Networking
{
    /// <summary>The multiplayer lobby; the stand-in game is played alone.</summary>
    public class Lobby : Singleton<Lobby>
    {
        public int PlayerCount = 1;
    }
}

namespace Il2CppScheduleOne.Economy
{
    /// <summary>A dead drop: a named world storage box. Every awake one is in <see cref="DeadDrops"/>.</summary>
    public class DeadDrop : MonoBehaviour
    {
        public static Il2CppSystem.Collections.Generic.List<DeadDrop> DeadDrops { get; set; } = new();

        public string DeadDropName = string.Empty;
        public System.Guid GUID = System.Guid.NewGuid();
        public Storage.WorldStorageEntity Storage;

        private void Awake()
        {
            if (!DeadDrops.Contains(this)) DeadDrops.Add(this);
        }

        private void OnDestroy()
        {
            DeadDrops.Remove(this);
        }
    }
}

namespace Il2CppScheduleOne.Building.Doors
{
    /// <summary>The door of a property; its player blocker keeps non-owners out.</summary>
    public class PropertyDoorController : MonoBehaviour
    {
        public Property.Property Property;
        public BoxCollider PlayerBlocker;
    }
}

namespace Il2CppScheduleOne.IntroCinematic
{
    /// <summary>The opening cutscene; present because the mod imports this namespace.</summary>
    public class IntroManager : MonoBehaviour
    {
    }
}

namespace Il2CppScheduleOne.MapTools
{
    /// <summary>A map marker; present because the mod imports this namespace.</summary>
    public class MapPositionUtility : MonoBehaviour
    {
    }
}

namespace Il2CppScheduleOne.Tools
{
    /// <summary>A developer tool; present because the mod imports this namespace.</summary>
    public class DebugTools : MonoBehaviour
    {
    }
}

namespace Il2Cpp
{
    /// <summary>Where the rival cartel stands with the player.</summary>
    public enum ECartelStatus
    {
        Unknown,
        Hostile,
        Truced,
        Defeated,
    }

    /// <summary>The game's registry of objects by GUID.</summary>
    public static class GUIDManager
    {
        public static Il2CppSystem.Collections.Generic.Dictionary<Il2CppSystem.Guid, Il2CppSystem.Object> guidToObject { get; set; } = new();
        public static Il2CppSystem.Collections.Generic.List<Il2CppSystem.Guid> registeredGUIDs { get; set; } = new();

        public static void RegisterObject(Il2CppSystem.Guid guid, Il2CppSystem.Object obj)
        {
            guidToObject[guid] = obj;
            registeredGUIDs.Add(guid);
        }

        public static void Clear()
        {
            guidToObject = new Il2CppSystem.Collections.Generic.Dictionary<Il2CppSystem.Guid, Il2CppSystem.Object>();
            registeredGUIDs = new Il2CppSystem.Collections.Generic.List<Il2CppSystem.Guid>();
        }
    }
}
