// Stand-in for the game's Il2CppScheduleOne.NPCs: the NPC component and its movement, speed control,
// health and registry, plus the namespaces the mod only imports (Schedules, CharacterClasses).
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.Combat;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.NPCs.Framework;
using Il2CppScheduleOne.NPCs.Responses;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;

namespace Il2CppScheduleOne.NPCs
{
    /// <summary>
    /// A non-player character. The parts are plain references set by the world setup (or copied by
    /// Instantiate); an awake NPC lists itself in <see cref="NPCManager.NPCRegistry"/>.
    /// </summary>
    public class NPC : MonoBehaviour
    {
        public string ID = string.Empty;
        public string FirstName = string.Empty;
        public string LastName = string.Empty;

        /// <summary>The save GUID in "D" format; <see cref="GUID"/> reads it.</summary>
        public string BakedGUID = string.Empty;

        public bool AutoDeactivate = true;
        public bool IsVisible = true;
        public string LastAnimationTrigger = string.Empty;

        public NPCMovement _Movement_k__BackingField;
        public NPCMovement Movement => _Movement_k__BackingField;

        public NPCData _NPCData_k__BackingField;

        public AvatarFramework.Avatar Avatar;
        public NPCHealth Health;
        public NPCBehaviour Behaviour;
        public NPCResponses Responses;
        public NPCAwareness Awareness;
        public Dialogue.DialogueHandler DialogueHandler;
        public VoiceOver.VOEmitter VoiceOverEmitter;
        public AggressionController AggressionController;
        public NPCInventory Inventory;
        public NPCRelationData RelationData;

        public LandVehicle CurrentVehicle;
        public LandVehicle _AssignedVehicle_k__BackingField;
        public LandVehicle AssignedVehicle => _AssignedVehicle_k__BackingField;

        public System.Guid GUID => System.Guid.TryParse(BakedGUID, out var guid) ? guid : System.Guid.Empty;

        protected virtual void Awake()
        {
            if (!NPCManager.NPCRegistry.Contains(this)) NPCManager.NPCRegistry.Add(this);
        }

        protected virtual void OnDestroy()
        {
            NPCManager.NPCRegistry.Remove(this);
        }

        public void SetVisible(bool visible, bool networked)
        {
            IsVisible = visible;
            if (Avatar != null) Avatar.gameObject.SetActive(visible);
        }

        public void SetAnimationTrigger(string trigger) => LastAnimationTrigger = trigger ?? string.Empty;

        /// <summary>Leaves the current vehicle, if any.</summary>
        public void ExitVehicle()
        {
            if (CurrentVehicle != null) CurrentVehicle.RemoveNPCOccupant(this);
            CurrentVehicle = null;
        }

        public void EnterVehicle(LandVehicle vehicle)
        {
            if (vehicle == null) return;
            CurrentVehicle = vehicle;
            vehicle.AddNPCOccupant(this);
        }

        /// <summary>Something hit this NPC: its responses hear of it and its health takes the damage.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void ReceiveImpact(Impact impact)
        {
            if (impact == null) return;
            if (Responses != null) Responses.ImpactReceived(impact);
            if (Health != null) Health.TakeDamage(impact.ImpactDamage, impact.IsLethal);
        }
    }

    /// <summary>The NPC's walking: a nav agent, a speed controller and plain flags.</summary>
    public class NPCMovement : MonoBehaviour
    {
        public UnityEngine.AI.NavMeshAgent _agent;
        public NPC _npc;
        public NPCSpeedController _speedController;
        public NPCSpeedController SpeedController => _speedController;
        public float GravityMultiplier = 1f;

        public void SetAgentEnabled(bool enabled)
        {
            if (_agent != null) _agent.enabled = enabled;
        }

        public void SetGravityMultiplier(float multiplier) => GravityMultiplier = multiplier;

        /// <summary>True while walking; walks here end at once (see SetDestination), so it stays false unless set.</summary>
        public bool IsMoving;

        /// <summary>The last destination set.</summary>
        public Vector3 CurrentDestination;

        /// <summary>
        /// Walks to the point. The stand-in world is all walkable and frames do not animate walks, so an
        /// NPC with an agent on the navmesh is there at once; one without stays put.
        /// </summary>
        public void SetDestination(Vector3 position)
        {
            CurrentDestination = position;
            if (!CanGetTo(position, 0f)) return;
            transform.position = position;
            IsMoving = false;
        }

        public void Stop() => IsMoving = false;

        /// <summary>An NPC whose agent stands on the (all-walkable) navmesh can get anywhere.</summary>
        public bool CanGetTo(Vector3 position, float proximityReq) => _agent != null && _agent.isOnNavMesh;

        /// <summary>Turns the NPC about the vertical to face the point.</summary>
        public void FacePoint(Vector3 point)
        {
            var delta = point - transform.position;
            if (delta.x * delta.x + delta.z * delta.z < 1e-6f) return;
            transform.rotation = Quaternion.Euler(0f, System.MathF.Atan2(delta.x, delta.z) * Mathf.Rad2Deg, 0f);
        }
    }

    /// <summary>A named speed request on an NPC; the highest priority request sets the move speed.</summary>
    public class SpeedControl : Il2CppSystem.Object
    {
        public enum EType
        {
            WALK_RUN,
            WALK,
            RUN,
        }

        public string id = string.Empty;
        public float speed;
        public int priority;
        public EType type;

        public SpeedControl(string id, float speed, int priority, EType type)
        {
            this.id = id;
            this.speed = speed;
            this.priority = priority;
            this.type = type;
        }
    }

    /// <summary>
    /// Keeps the NPC's speed requests; <see cref="MoveSpeed"/> is the top request's speed (or the
    /// default) and is pushed to the nav agent.
    /// </summary>
    public class NPCSpeedController : MonoBehaviour
    {
        public float DefaultWalkSpeed = 1.2f;
        public NPCMovement Movement;
        public System.Collections.Generic.List<SpeedControl> speedControls = new();

        public float MoveSpeed
        {
            get
            {
                SpeedControl top = null;
                foreach (var control in speedControls)
                    if (top == null || control.priority > top.priority) top = control;
                return top?.speed ?? DefaultWalkSpeed;
            }
        }

        public void AddSpeedControl(string key, float speed, int priority, SpeedControl.EType type)
        {
            RemoveSpeedControl(key);
            speedControls.Add(new SpeedControl(key, speed, priority, type));
            Apply();
        }

        public void RemoveSpeedControl(string key)
        {
            speedControls.RemoveAll(control => control.id == key);
            Apply();
        }

        private void Apply()
        {
            var agent = Movement != null ? Movement._agent : null;
            if (agent != null) agent.speed = MoveSpeed;
        }
    }

    /// <summary>An NPC's health: damage lowers it; at zero the NPC is knocked out or dies.</summary>
    public class NPCHealth : MonoBehaviour
    {
        public float MaxHealth = 100f;
        public float Health = 100f;
        public bool IsDead;
        public bool IsKnockedOut;
        public NPC _npc;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamage(float damage, bool isLethal = true)
        {
            if (IsDead) return;
            Health = System.Math.Max(0f, Health - damage);
            if (Health > 0f) return;
            if (isLethal) Die();
            else KnockOut();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KnockOut()
        {
            IsKnockedOut = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Die()
        {
            IsDead = true;
            IsKnockedOut = false;
        }
    }

    /// <summary>The registry of awake NPCs.</summary>
    public static class NPCManager
    {
        public static Il2CppSystem.Collections.Generic.List<NPC> NPCRegistry { get; set; } = new();
    }

    /// <summary>What the NPC notices; no state is read.</summary>
    public class NPCAwareness : MonoBehaviour
    {
    }

    /// <summary>How readily the NPC fights; only its presence is read.</summary>
    public class AggressionController : MonoBehaviour
    {
    }

    /// <summary>What the NPC carries; only its presence is read.</summary>
    public class NPCInventory : MonoBehaviour
    {
    }

    /// <summary>The NPC's relationship with the player; only its presence is read.</summary>
    public class NPCRelationData : Il2CppSystem.Object
    {
    }
}

namespace Il2CppScheduleOne.NPCs.Framework
{
    /// <summary>The NPC's saveable data blocks; only their presence is read.</summary>
    public class NPCData : Il2CppSystem.Object
    {
        public Il2CppSystem.Object Appearance = new();
        public Il2CppSystem.Object Health = new();
        public Il2CppSystem.Object Inventory = new();
        public Il2CppSystem.Object Movement = new();
        public Il2CppSystem.Object Messaging = new();
        public Il2CppSystem.Object WeatherBehaviour = new();
    }
}

namespace Il2CppScheduleOne.NPCs.Responses
{
    /// <summary>How the NPC reacts to events; its reaction to a hit is its own (no state is kept).</summary>
    public class NPCResponses : MonoBehaviour
    {
        public NPC npc;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void ImpactReceived(Impact impact)
        {
        }
    }
}

namespace Il2CppScheduleOne.NPCs.Actions
{
    /// <summary>The NPC's scripted actions; no state is read.</summary>
    public class NPCActions : MonoBehaviour
    {
    }
}

namespace Il2CppScheduleOne.NPCs.Schedules
{
    /// <summary>One entry of an NPC's daily schedule; present because the mod imports this namespace.</summary>
    public class NPCEvent : UnityEngine.MonoBehaviour
    {
    }
}

namespace Il2CppScheduleOne.NPCs.CharacterClasses
{
    /// <summary>Present because the mod imports this namespace and uses no type of it; this one keeps it present.</summary>
    public class CharacterClass : UnityEngine.MonoBehaviour
    {
    }
}
