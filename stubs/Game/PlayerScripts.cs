// Stand-in for the game's Il2CppScheduleOne.PlayerScripts (and .Health): the player (an arrest holds
// him until the next morning), their crime data (a pursuit ends once the police lose the player),
// health, movement, camera and inventory.
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts.Health;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;

namespace Il2CppScheduleOne.PlayerScripts
{
    /// <summary>
    /// A player. The local player is <see cref="Local"/>; every awake player is in <see cref="PlayerList"/>.
    /// </summary>
    public class Player : Il2CppFishNet.Object.NetworkBehaviour
    {
        public static Player Local { get; set; }
        public static Il2CppSystem.Collections.Generic.List<Player> PlayerList { get; set; } = new();

        /// <summary>The player's identity code (the save folder's parent folder is named after it).</summary>
        public string PlayerCode = string.Empty;

        public bool IsLocalPlayer;
        public Il2CppFishNet.Connection.NetworkConnection Connection;
        public PlayerCrimeData CrimeData;
        public PlayerHealth Health;
        public Property.Property CurrentProperty;
        public Property.Property LastVisitedProperty;
        public LandVehicle CurrentVehicle;
        public bool IsArrested;

        private void Awake()
        {
            if (!PlayerList.Contains(this)) PlayerList.Add(this);
        }

        private void OnDestroy()
        {
            PlayerList.Remove(this);
            if (Local == this) Local = null;
        }

        /// <summary>The player is taken into custody until the next morning: arrested, and the pursuit ends.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Arrest()
        {
            IsArrested = true;
            if (CrimeData != null) CrimeData.SetPursuitLevel(PlayerCrimeData.EPursuitLevel.None);
        }

        /// <summary>Each game minute: custody ends at the clock's wake time, so the player is released.</summary>
        internal void OnMinutePass(int time)
        {
            if (time == GameTime.TimeManager.WakeTime) IsArrested = false;
        }

        /// <summary>The player punches an NPC: the NPC receives the impact.</summary>
        public void Punch(NPCs.NPC target, float damage = 20f)
        {
            if (target != null) target.ReceiveImpact(new Combat.Impact(damage));
        }

    }

    /// <summary>The player's standing with the police.</summary>
    public class PlayerCrimeData : MonoBehaviour
    {
        public enum EPursuitLevel
        {
            None,
            Investigating,
            Arresting,
            NonLethal,
            Lethal,
        }

        public EPursuitLevel CurrentPursuitLevel;

        /// <summary>Seconds since the police last saw the player; it grows each frame of a pursuit (nothing on the stand-in sights the player).</summary>
        public float TimeSinceSighted;

        /// <summary>Seconds the police search before giving up.</summary>
        public float SearchTime = 60f;

        /// <summary>
        /// Sets how hard the police are after the player. At None the pursuit is over: the officers
        /// sent after the player stop and go back to their station.
        /// </summary>
        public void SetPursuitLevel(EPursuitLevel level)
        {
            CurrentPursuitLevel = level;
            TimeSinceSighted = 0f;
            if (level == EPursuitLevel.None) RecallOfficers();
        }

        public float GetSearchTime() => SearchTime;

        /// <summary>
        /// Each frame of a pursuit the police go longer without seeing the player; once that passes the
        /// search time they give up and the pursuit ends. Without a pursuit, officers still sent at the
        /// player (a dispatch at a player nobody pursues, or one in custody) have none to join and go back.
        /// </summary>
        private void Update()
        {
            if (CurrentPursuitLevel == EPursuitLevel.None)
            {
                RecallOfficers();
                return;
            }
            TimeSinceSighted += Time.deltaTime;
            if (TimeSinceSighted > GetSearchTime()) SetPursuitLevel(EPursuitLevel.None);
        }

        private void RecallOfficers()
        {
            var player = GetComponent<Player>();
            foreach (var station in Map.PoliceStation.PoliceStations.ToArray())
                if (station != null) station.RecallOfficers(player);
        }
    }

    /// <summary>Moves the local player.</summary>
    public class PlayerMovement : PlayerSingleton<PlayerMovement>
    {
        public bool CanMove = true;

        /// <summary>Puts the player at <paramref name="position"/> (the player object is this component's object).</summary>
        public void Teleport(Vector3 position, bool keepVelocity)
        {
            transform.position = position;
        }
    }

    /// <summary>The local player's view; a jolt shakes it (nothing is drawn), a reset levels it.</summary>
    public class PlayerCamera : PlayerSingleton<PlayerCamera>
    {
        public void JoltCamera()
        {
        }

        public void ResetRotation() => transform.localRotation = Quaternion.identity;
    }

    /// <summary>The local player's inventory: hotbar slots and whether it and equipping are usable.</summary>
    public class PlayerInventory : PlayerSingleton<PlayerInventory>
    {
        public bool InventoryEnabled = true;
        public bool EquippingEnabled = true;
        public Il2CppSystem.Collections.Generic.List<HotbarSlot> hotbarSlots = new();

        public void SetInventoryEnabled(bool enabled) => InventoryEnabled = enabled;

        public void SetEquippingEnabled(bool enabled) => EquippingEnabled = enabled;
    }

    /// <summary>One hotbar slot of the player's inventory.</summary>
    public class HotbarSlot : ItemSlot
    {
    }
}

namespace Il2CppScheduleOne.PlayerScripts.Health
{
    /// <summary>The player's health. It never drops below zero; at zero the player is not alive.</summary>
    public class PlayerHealth : UnityEngine.MonoBehaviour
    {
        public const float MAX_HEALTH = 100f;

        public float CurrentHealth = MAX_HEALTH;
        public float MaxHealth => MAX_HEALTH;
        public bool IsAlive = true;

        /// <summary>While set, the player cannot be hurt.</summary>
        public bool IsInvincible;

        public void SetHealth(float health)
        {
            CurrentHealth = System.Math.Clamp(health, 0f, MAX_HEALTH);
            IsAlive = CurrentHealth > 0f;
        }
    }
}
