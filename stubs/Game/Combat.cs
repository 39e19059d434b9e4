// Stand-in for the game's Il2CppScheduleOne.Combat: an impact (a hit) delivered to an NPC.
namespace Il2CppScheduleOne.Combat;

/// <summary>One hit: its damage and whether it can kill.</summary>
public class Impact : Il2CppSystem.Object
{
    public float ImpactDamage;
    public bool IsLethal;

    public Impact(float damage, bool isLethal = false)
    {
        ImpactDamage = damage;
        IsLethal = isLethal;
    }
}
