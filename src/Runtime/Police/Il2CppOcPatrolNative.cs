/*
 * Connects patrol logic to the game's native police stations, officers, routes and cars, acting
 * only on clones whose native pointers the shared OcOfficerWorldContext marks as owned. Routes are
 * read through the S1API law wrappers and turned into position lists. A foot patrol runs on a
 * PatrolGroup from CreateFootGroup. A vehicle patrol runs on a CarLease from LeaseVehicle. Start
 * methods suppress copied duties before enabling the patrol behaviour, and Stop plus ReturnVehicle
 * undo the assignments and hand the car back. PollOfficerPools separately strips owned clones out
 * of station officer pools and reports each released pointer through PoolRelease.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.Vehicles;
using OrganizedCrime.Runtime.Platform;
using S1API.Law;
using UnityEngine;
using FootPatrolRoute = Il2CppScheduleOne.NPCs.Behaviour.FootPatrolRoute;
using VehiclePatrolRoute = Il2CppScheduleOne.NPCs.Behaviour.VehiclePatrolRoute;

namespace OrganizedCrime.Runtime.Police;

/// <summary>
/// Every operation reads ownership sets, the host flag and the warning sink from the one context
/// passed in.
/// </summary>
internal sealed class Il2CppOcPatrolNative(OcOfficerWorldContext context) : IOcPatrolNative
{
	private readonly OcOfficerWorldContext _context=context;
	/// <summary>
	/// Limits the failed-deployment warning to the first occurrence for the lifetime of this
	/// instance.
	/// </summary>
	private bool _deploymentWarned;
	private readonly OcOfficerPoolSweep _poolSweep=new(context._warn);
	/// <summary>
	/// Called once per distinct pointer removed by PollOfficerPools, only after every station has
	/// been swept.
	/// </summary>
	internal Action<long> PoolRelease{get;set;}
	internal void ResetOfficerPoolWarnings(){_poolSweep.ResetWarnings();}
	/// <summary>
	/// Runs only on the host. A failure in one station is caught inside the loop, so the remaining
	/// stations are still swept. The HashSet means a clone found in several pools is released once.
	/// </summary>
	internal void PollOfficerPools(){if(!IsHost)return;var released=new HashSet<long>();
		try{var stations=PoliceStation.PoliceStations;if(stations is null)return;
			foreach(var station in stations){try{var owner=station?.TryCast<PoliceStation>();if(!UnityLife.IsAlive(owner))continue;
				var pool=owner.OfficerPool;if(pool is null)continue;var entries=new List<PoliceOfficer>();
				// A slot that fails to read is stored as null rather than skipped, so list indices
				// stay aligned with pool indices for pool.RemoveAt.
				for(var i=0;i<pool.Count;i++){try{entries.Add(pool[i]?.TryCast<PoliceOfficer>());}catch{entries.Add(null);}}
				// Ownership is decided by pointer membership. The label falls back to a 16-digit
				// hex pointer when no clone id is recorded.
				_poolSweep.RemoveOwned(IsHost,owner.name,entries,officer=>officer!=null&&_context._ownPointers.Contains(officer.Pointer.ToInt64()),
					officer=>_context._ownCloneIds.TryGetValue(officer.Pointer.ToInt64(),out var id)?id:$"pointer:{officer.Pointer.ToInt64():x16}",
					pool.RemoveAt,officer=>released.Add(officer.Pointer.ToInt64()));}catch{}}}catch{}
		// Callbacks run outside the pool loops, so a handler cannot disturb a pool being edited.
		// Each handler's exception is swallowed on its own.
		foreach(var pointer in released){try{PoolRelease?.Invoke(pointer);}catch{}}}
	public bool IsHost=>_context.IsHost;
	/// <summary>
	/// Checks are ordered NotHost, Rejected (not owned), InvalidHandle, NotReady, then Ok. Any
	/// exception yields Failed. A knocked-out or dead officer returns Ok with the first flag set
	/// and free false.
	/// </summary>
	internal OcOfficerWorldStatus TryReadState(OcOfficerCloneRef clone,out OcPatrolCloneState state)
	{
		state=new(false,false);if(!IsHost)return OcOfficerWorldStatus.NotHost;
		if(!_context._ownPointers.Contains(clone.Pointer))return OcOfficerWorldStatus.Rejected;
		try{if(!OcOfficerSpawner.TryGetOfficer(clone,out var officer)||!UnityLife.IsAlive(officer))return OcOfficerWorldStatus.InvalidHandle;
			var health=officer.Health;if(!UnityLife.IsAlive(health))return OcOfficerWorldStatus.NotReady;
			if(health.IsKnockedOut||health.IsDead){state=new(true,false);return OcOfficerWorldStatus.Ok;}
			var behaviour=officer.Behaviour;if(!UnityLife.IsAlive(behaviour))return OcOfficerWorldStatus.NotReady;
			// Free means some live, active behaviour has taken over that is not foot patrol,
			// vehicle patrol, sentry or a ScheduleBehaviour. An officer with no active behaviour
			// is not free.
			var active=behaviour.activeBehaviour;var free=UnityLife.IsAlive(active)&&active.Active&&
				!Same(active,officer.FootPatrolBehaviour)&&!Same(active,officer.VehiclePatrolBehaviour)&&!Same(active,officer.SentryBehaviour)&&
				!UnityLife.IsAlive(active.TryCast<ScheduleBehaviour>());
			state=new(false,free);return OcOfficerWorldStatus.Ok;
		}catch{return OcOfficerWorldStatus.Failed;}
	}
	/// <summary>
	/// Compares native pointers. Two dead objects are never reported as the same.
	/// </summary>
	private static bool Same(UnityEngine.Object left,UnityEngine.Object right)=>UnityLife.IsAlive(left)&&UnityLife.IsAlive(right)&&
		left.Pointer==right.Pointer;
	/// <summary>
	/// Returns one diagnostic line per live station. A station that throws gets its own "unknown"
	/// line with the exception type. A null station list throws inside the outer try and yields a
	/// single "unknown" line.
	/// </summary>
	internal IReadOnlyList<string> ReadPoolStatus()
	{
		var lines=new List<string>();
		if(!IsHost){return["station pools: not host."];}
		try{foreach(var entry in PoliceStation.PoliceStations)try{var station=entry?.TryCast<PoliceStation>();if(!UnityLife.IsAlive(station))continue;
			var pool=station.OfficerPool;
			if(pool is null){lines.Add("station "+station.name+": pool unknown.");continue;}
			var owned=OcOfficerPoolSweep.CountOwned(pool.Count,i=>pool[i]?.TryCast<PoliceOfficer>(),
				officer=>officer!=null&&_context._ownPointers.Contains(officer.Pointer.ToInt64()));
			lines.Add($"station {station.name}: pool={pool.Count}, OC clones in pool={owned}, free cars={station.AvailableVehicleCount}, deployed cars={station.deployedVehicleCount}, deployed list={station.deployedVehicles?.Count.ToString()??"unknown"}, patrol reserve=1.");
		}catch(Exception exception){lines.Add("station pool: unknown ("+exception.GetType().Name+").");}}catch(Exception exception){lines.Add("station pools: unknown ("+exception.GetType().Name+").");}
		// No live stations at all produces the single "unavailable" line instead of an empty list.
		return lines.Count==0?["station pools: unavailable."]:lines;
	}
	/// <summary>
	/// The native route sits in a private S1Route field of each wrapper and is read by reflection.
	/// Any duty other than Foot is treated as vehicle. Wrappers whose native route is missing or
	/// dead are skipped.
	/// </summary>
	public IReadOnlyList<OcPatrolRoute> ReadRoutes(OcPatrolDuty duty)
	{
		var routes=new List<OcPatrolRoute>();
		if(duty==OcPatrolDuty.Foot)foreach(var wrapper in LawManager.GetAllFootPatrolRoutes()){var native=wrapper?.GetType().GetField("S1Route",BindingFlags.Instance|BindingFlags.NonPublic)?.GetValue(wrapper) as FootPatrolRoute;
			if(wrapper is not null&&UnityLife.IsAlive(native))AddRoute(routes,wrapper.RouteName,native,native.Waypoints,wrapper.WaypointCount,wrapper.GetWaypointPosition);}
		else foreach(var wrapper in LawManager.GetAllVehiclePatrolRoutes()){var native=wrapper?.GetType().GetField("S1Route",BindingFlags.Instance|BindingFlags.NonPublic)?.GetValue(wrapper) as VehiclePatrolRoute;
			if(wrapper is not null&&UnityLife.IsAlive(native))AddRoute(routes,wrapper.RouteName,native,native.Waypoints,wrapper.WaypointCount,wrapper.GetWaypointPosition);}
		return routes;
	}
	/// <summary>
	/// Any defect drops the whole route rather than a waypoint: count at most zero, a transform
	/// array whose length differs from count, a dead waypoint transform, or a non-finite position.
	/// </summary>
	private static void AddRoute(List<OcPatrolRoute> routes,string name,Component native,Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Transform> transforms,int count,Func<int,Vector3> read)
	{
		if(count<=0||transforms is null||transforms.Length!=count)return;var positions=new List<OcOfficerPosition>(count);
		for(var i=0;i<count;i++){if(!UnityLife.IsAlive(transforms[i]))return;var p=read(i);var position=new OcOfficerPosition(p.x,p.y,p.z);if(!position.IsFinite)return;positions.Add(position);}
		// The pointer suffix separates routes sharing a name. For example, name "A" at pointer
		// 0x1f gives "A [000000000000001f]".
		routes.Add(new($"{name} [{native.Pointer.ToInt64():x16}]",native,positions));
	}
	/// <summary>
	/// Each call creates a new group. The cast throws if the route's native object is not a foot
	/// route.
	/// </summary>
	public object CreateFootGroup(OcPatrolRoute route)=>new PatrolGroup((FootPatrolRoute)route.Native);
	/// <summary>
	/// Leases from the station closest to the target. Live deployed car pointers and the deployed
	/// count are snapshotted before DeployVehicle. The finally runs recovery whenever no live car
	/// came back, including when DeployVehicle throws, and that exception still propagates.
	/// </summary>
	public object LeaseVehicle(OcOfficerPosition target)
	{
		var station=PoliceStation.GetClosestPoliceStation(new(target.X,target.Y,target.Z));
		if(!UnityLife.IsAlive(station)||!OcPatrolCarReservation.CanLease(station.AvailableVehicleCount))return null;
		var before=station.deployedVehicleCount;var existing=new HashSet<long>();
		if(station.deployedVehicles is null)return null;
		foreach(var vehicle in station.deployedVehicles)if(UnityLife.IsAlive(vehicle))existing.Add(vehicle.Pointer.ToInt64());
		LandVehicle car=null;
		try{car=station.DeployVehicle();return UnityLife.IsAlive(car)?new CarLease(station,car):null;}
		finally{if(!UnityLife.IsAlive(car))RecoverFailedDeployment(station,existing,before);}
	}
	/// <summary>
	/// Hands ReturnNew the cars live now, the pointer snapshot from before the deploy, and an
	/// action that returns a still-live car to this station. The warning is in finally, so it fires
	/// even on early return or exception. Counts not reached remain "unknown".
	/// </summary>
	private void RecoverFailedDeployment(PoliceStation station,HashSet<long> deployedBefore,int countBefore)
	{
		var after="unknown";var recovered="unknown";
		try{if(!UnityLife.IsAlive(station))return;after=station.deployedVehicleCount.ToString();
			var currentDeployed=new List<LandVehicle>();if(station.deployedVehicles is null)return;
			foreach(var vehicle in station.deployedVehicles)if(UnityLife.IsAlive(vehicle))currentDeployed.Add(vehicle);
			OcPatrolDeploymentRecovery.ReturnNew(currentDeployed,deployedBefore,
				vehicle=>vehicle.Pointer.ToInt64(),
				vehicle=>{if(UnityLife.IsAlive(vehicle))station.ReturnVehicle(vehicle);});
			recovered=station.deployedVehicleCount.ToString();return;}
		catch{return;}
		finally{if(!_deploymentWarned){_deploymentWarned=true;try{_context._warn($"OC patrol DeployVehicle returned no live car or threw: deployed before={countBefore}, after={after}, after recovery={recovered}; return is unproven, check patrol status.");}catch{}}}
	}
	/// <summary>
	/// Copied duties are switched off first, so only the patrol runs; the clone then joins the
	/// group and its foot patrol is enabled. Throws when the patrol does not end up enabled.
	/// </summary>
	public void StartFoot(OcOfficerCloneRef clone,object group)
	{
		var officer=OwnedOfficer(clone);var patrolGroup=(PatrolGroup)group;
		OcOfficerDutyBinder.SuppressForPatrol(officer);
		var behaviour=officer.FootPatrolBehaviour;if(!UnityLife.IsAlive(behaviour))throw new InvalidOperationException("Clone has no FootPatrolBehaviour.");
		// The membership check keeps a repeated start from adding the officer to the group twice.
		if(!patrolGroup.Members.Contains(officer))patrolGroup.Members.Add(officer);
		// The group is set through the backing field and must be in place before Enable.
		behaviour._Group_k__BackingField=patrolGroup;behaviour.Enable();
		if(!behaviour.Enabled)throw new InvalidOperationException("Foot patrol did not enable.");
	}
	/// <summary>
	/// The clone is given the leased car and the route, gets in, and its vehicle patrol is enabled;
	/// Stop undoes each of these.
	/// </summary>
	public void StartVehicle(OcOfficerCloneRef clone,OcPatrolRoute route,object car)
	{
		var officer=OwnedOfficer(clone);var lease=(CarLease)car;
		// The lease is checked before duties are suppressed, so a dead car fails without altering
		// the officer.
		if(!UnityLife.IsAlive(lease.Car))throw new InvalidOperationException("Leased car is unavailable.");
		OcOfficerDutyBinder.SuppressForPatrol(officer);
		var behaviour=officer.VehiclePatrolBehaviour;if(!UnityLife.IsAlive(behaviour))throw new InvalidOperationException("Clone has no VehiclePatrolBehaviour.");
		officer._AssignedVehicle_k__BackingField=lease.Car;behaviour.Vehicle=lease.Car;behaviour.Route=(VehiclePatrolRoute)route.Native;
		// The officer boards before the patrol is enabled.
		officer.EnterVehicle(lease.Car);behaviour.Enable();
		if(!behaviour.Enabled)throw new InvalidOperationException("Vehicle patrol did not enable.");
	}
	/// <summary>
	/// OwnedOfficer throws, instead of returning a status, when the clone is not a live, owned host
	/// clone.
	/// </summary>
	public OcOfficerWorldStatus PrepareForPatrol(OcOfficerCloneRef clone,out string detail)=>OcOfficerDutyBinder.PrepareForPatrol(OwnedOfficer(clone),out detail);
	/// <summary>
	/// Requires ownership but not host status. If the officer is gone, the group is still cleared
	/// and the car still stops navigating.
	/// </summary>
	public void Stop(OcOfficerCloneRef clone,OcPatrolDuty duty,object group,object car)
	{
		if(!_context._ownPointers.Contains(clone.Pointer))throw new InvalidOperationException("Patrol cleanup requires an OC-owned clone.");
		if(OcOfficerSpawner.TryGetOfficer(clone,out var officer)&&UnityLife.IsAlive(officer)){OcOfficerDutyBinder.StopPatrolDuty(officer,duty);
			if(duty==OcPatrolDuty.Foot){var behaviour=officer.FootPatrolBehaviour;if(UnityLife.IsAlive(behaviour))behaviour._Group_k__BackingField=null;}
			else if(car is CarLease lease&&UnityLife.IsAlive(lease.Car))
			{
				var current=officer.CurrentVehicle;
				if(UnityLife.IsAlive(current)&&current.Pointer==lease.Car.Pointer)
				{officer.ExitVehicle();current=officer.CurrentVehicle;if(UnityLife.IsAlive(current)&&current.Pointer==lease.Car.Pointer)throw new InvalidOperationException("Clone has not exited its leased car.");}
				// The assignment is cleared only when it is this lease's car, so a different car
				// assignment is left as is.
				var assigned=officer.AssignedVehicle;if(UnityLife.IsAlive(assigned)&&assigned.Pointer==lease.Car.Pointer)officer._AssignedVehicle_k__BackingField=null;
				var behaviour=officer.VehiclePatrolBehaviour;if(UnityLife.IsAlive(behaviour))behaviour.Vehicle=null;
				if(UnityLife.IsAlive(lease.Car))lease.Car.RemoveNPCOccupant(officer);
			}
		}
		// Clears every member of the group, not only this officer, and only while the group's
		// route is alive.
		if(group is PatrolGroup patrolGroup&&UnityLife.IsAlive(patrolGroup.Route))patrolGroup.Members.Clear();
		if(car is CarLease leased&&UnityLife.IsAlive(leased.Car)&&UnityLife.IsAlive(leased.Car.Agent))leased.Car.Agent.StopNavigating();
	}
	/// <summary>
	/// Quiet variant: does nothing for a non-lease or a dead station or car, where ReturnVehicle
	/// would throw.
	/// </summary>
	public void ReturnVehicleOnClear(object car) { if (car is CarLease lease && UnityLife.IsAlive(lease.Station) && UnityLife.IsAlive(lease.Car)) ReturnVehicle(car); }
	public void ReturnVehicle(object car){var lease=(CarLease)car;if(!UnityLife.IsAlive(lease.Station)||!UnityLife.IsAlive(lease.Car))throw new InvalidOperationException("Leased station/car is unavailable; return is unproven.");
		// The car is returned only if still listed as deployed, and the list is checked again to
		// prove the return.
		if(lease.Station.deployedVehicles.Contains(lease.Car))lease.Station.ReturnVehicle(lease.Car);if(lease.Station.deployedVehicles.Contains(lease.Car))throw new InvalidOperationException("Leased car is still deployed after return.");}
	/// <summary>
	/// Requires host, pointer ownership, a resolvable clone and a live officer, and throws if any
	/// is missing.
	/// </summary>
	private PoliceOfficer OwnedOfficer(OcOfficerCloneRef clone){if(!IsHost||!_context._ownPointers.Contains(clone.Pointer)||!OcOfficerSpawner.TryGetOfficer(clone,out var officer)||!UnityLife.IsAlive(officer))throw new InvalidOperationException("Patrol starter requires a live OC-owned host clone.");return officer;}
	/// <summary>
	/// Keeps the leasing station with its car, so the car goes back to the station that deployed
	/// it.
	/// </summary>
	private sealed record CarLease(PoliceStation Station,LandVehicle Car);
}
