using OrganizedCrime.Chief;
using OrganizedCrime.Runtime.Release1.World;

namespace OrganizedCrime.Runtime;

/// <summary>
/// Everything the Release 1 missions touch in the world: dead drops and their slots, the HQ hold
/// room, the wallet, production and the clock, and the lockdown switch.
/// </summary>
public interface IRelease1ProductionWorld
    : IDeliveryMissionWorld, IHoldRoomWorld, IWalletWorld, IDeadDropCashSlotWorld, IProductionActivityMissionWorld, ILockdownWorld
{
}

/// <summary>
/// The one world object of a composition. It serves the Release 1 missions, the Chief and
/// Chapter 3 through their own ports, so all of them read and change the world the same way.
/// Chapter 3 gets it as its IChapter3World (the wallet and the delivery world).
/// </summary>
public interface IRelease1SmallCourtesyWorld : IRelease1ProductionWorld, IChiefWorld, IChapter3World
{
}
