// Stand-in for the game's avatar code: Il2CppScheduleOne.AvatarFramework (the character model,
// accessories, layers), .Equipping (held items and weapons), Core.Avatar (attachments) and
// Il2CppScheduleOne.Avatar (the avatar object catalog).
using UnityEngine;

namespace Il2CppScheduleOne.AvatarFramework
{
    /// <summary>A character model and the item it currently holds.</summary>
    public class Avatar : MonoBehaviour
    {
        public AvatarSettings _appearance;
        public Equipping.AvatarEquippable _CurrentEquippable_k__BackingField;
        public Equipping.AvatarEquippable CurrentEquippable => _CurrentEquippable_k__BackingField;
    }

    /// <summary>The look of an avatar; only its presence is read.</summary>
    public class AvatarSettings : UnityEngine.Object
    {
    }

    /// <summary>A wearable accessory prefab part; it may name the avatar object it stands for.</summary>
    public class Accessory : MonoBehaviour
    {
        public UnityEngine.Object AvatarObjectEquivalent;
    }

    /// <summary>A face or body texture layer asset; it may name the avatar object it stands for.</summary>
    public class AvatarLayer : UnityEngine.Object
    {
        public UnityEngine.Object AvatarObjectEquivalent;
    }
}

namespace Il2CppScheduleOne.AvatarFramework.Equipping
{
    /// <summary>An item an avatar can hold. Unequipping drops it from the avatar's hands.</summary>
    public class AvatarEquippable : MonoBehaviour
    {
        public Avatar avatar;

        public virtual void Unequip()
        {
            if (avatar != null && avatar.CurrentEquippable == this)
                avatar._CurrentEquippable_k__BackingField = null;
        }
    }

    /// <summary>A weapon an avatar can hold.</summary>
    public class AvatarWeapon : AvatarEquippable
    {
    }

    /// <summary>A melee weapon (the bare-hands punch is one).</summary>
    public class AvatarMeleeWeapon : AvatarWeapon
    {
    }

    /// <summary>A flashlight; its light is a separate engine object.</summary>
    public class FlashlightAvatarEquippable : AvatarEquippable
    {
        public UnityEngine.Light Light;
    }
}

namespace Il2CppScheduleOne.Core.Avatar
{
    /// <summary>A part attached to an avatar bone; <see cref="Parent"/> is the bone it follows.</summary>
    public class AvatarAttachment : MonoBehaviour
    {
        public Transform Parent;
    }
}

namespace Il2CppScheduleOne.Avatar
{
    /// <summary>The catalog of avatar objects (accessories, layers) by id.</summary>
    public static class AvatarObjectLibrary
    {
        private static readonly System.Collections.Generic.Dictionary<string, UnityEngine.Object> Objects = new(System.StringComparer.OrdinalIgnoreCase);

        public static bool TryGetAvatarObjectById(string id, out UnityEngine.Object avatarObject)
        {
            avatarObject = null;
            return id != null && Objects.TryGetValue(id, out avatarObject) && avatarObject != null;
        }

        /// <summary>World setup: lists an avatar object under its id.</summary>
        internal static void Register(string id, UnityEngine.Object avatarObject) => Objects[id] = avatarObject;
    }
}
