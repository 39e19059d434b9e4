/*
 * Models a Chapter 3 job that stores a recovered package in a player-room closet for a
 * reward-dependent hold. Validate checks the run's terms against the reward and checks that its
 * progress fields form one consistent stage. Observe checks a room snapshot against the player
 * closets and the package fingerprint.
 */
using System.Linq;

namespace OrganizedCrime.Model;

internal sealed record Chapter3StorageRun(Chapter3PackageRecovery Route,double HoldMinutes,double? StowedAt=null,string? ClosetGuid=null,double? MissingSince=null,bool Released=false,int? PendingSlot=null,int? PendingPreQuantity=null,double? CreditBefore=null){
 /// <summary>
 /// Ordinal set of closet GUID strings from every storage definition except the one named
 /// HQ_PlayerLocker_J.
 /// </summary>
 internal static readonly System.Collections.Generic.IReadOnlySet<string>PlayerClosetIds=SyndicateHqStorageContract.Definitions.Where(definition=>definition.Name!="HQ_PlayerLocker_J").Select(definition=>definition.Guid.ToString()).ToHashSet(System.StringComparer.Ordinal);
 /// <summary>
 /// True once a pending slot or a credit baseline is recorded, until the route confirms removal.
 /// </summary>
 internal bool Reconciling=>!Route.RemovalConfirmed&&(this.PendingSlot is not null||this.CreditBefore is not null);
 /// <summary>
 /// Small brick counts get a 720-minute hold and all other counts get 1440, so reward and hold stay
 /// linked.
 /// </summary>
 internal static double HoldForReward(int reward)=>Chapter3JobTuning.BricksForReward(reward)==Chapter3JobTuning.SmallBrickCount?720:1440;
 internal void Validate(int reward,bool offered){
  System.ArgumentNullException.ThrowIfNull(Route,nameof(Route));
  Route.Validate();
  // The reward must lie on the step grid within bounds, and the brick count and hold must match
  // what that reward derives.
  if(reward<Chapter3JobTuning.MinReward||reward>Chapter3JobTuning.MaxReward||reward%Chapter3JobTuning.RewardStep!=0||Route.BrickCount!=Chapter3JobTuning.BricksForReward(reward)||HoldMinutes!=HoldForReward(reward))throw new System.ArgumentException("Storage run terms were invalid.");
  foreach(var value in new double?[]{StowedAt,MissingSince,CreditBefore})if(value is not null&&(!double.IsFinite(value.Value)||value.Value<0))throw new System.ArgumentException("Storage run progress was invalid.");
  // Stowed time and closet appear together and need custody. Release needs stowing. Missing time
  // cannot precede stowing and excludes release. A pending slot needs release and a pre-quantity
  // equal to the brick count.
  if(StowedAt.HasValue!=(ClosetGuid is not null)||(StowedAt is not null&&!Route.Custody)||(Released&&StowedAt is null)||(MissingSince is not null&&(StowedAt is null||StowedAt>MissingSince||Released))||(Route.RemovalConfirmed&&(!Released||PendingSlot is not null))||PendingSlot.HasValue!=PendingPreQuantity.HasValue||(PendingSlot is not null&&(!Released||PendingSlot<0||PendingPreQuantity!=Route.BrickCount))||(CreditBefore is not null&&!Route.RemovalConfirmed))throw new System.ArgumentException("Storage run stage was inconsistent.");
  if(ClosetGuid is not null&&!PlayerClosetIds.Contains(ClosetGuid))throw new System.ArgumentException("Storage run closet was outside the player room.");
  // An offered run must carry no progress. An assigned run must already be staged at a
  // non-negative slot.
  if(offered){if(Route.Staged||Route.StagedSlotIndex!=-1||Route.Custody||StowedAt is not null||Released||Reconciling)throw new System.ArgumentException("Storage offer already carried progress.");}
  else if(!Route.Staged||Route.StagedSlotIndex<0)throw new System.ArgumentException("Storage assignment was not staged.");
 }
 /// <summary>
 /// Any unready, invalid or incomplete room yields RoomNotReady with a null closet. Otherwise only
 /// player closets go to the classifier.
 /// </summary>
 internal static Release1HoldObservation Observe(Release1HoldRoomSnapshot? room,Chapter3StorageRun run,out string? closet){
  closet=null;
  if(room is null||room.Readiness!=Release1HoldRoomReadiness.Ready)return Release1HoldObservation.RoomNotReady;
  try{room.Validate();}catch(System.ArgumentException){return Release1HoldObservation.RoomNotReady;}
  var claimed=room.Closets.Where(item=>PlayerClosetIds.Contains(item.ClosetGuid)).ToArray();
  if(claimed.Length!=PlayerClosetIds.Count)return Release1HoldObservation.RoomNotReady;
  return Release1HoldRoomClassifier.Classify(new Release1HoldRoomSnapshot(Release1HoldRoomReadiness.Ready,claimed),new Release1ConsignmentFingerprint(run.Route.ProductId,run.Route.PackagingId,run.Route.BrickCount),PlayerClosetIds.Count,out closet);
 }
}
