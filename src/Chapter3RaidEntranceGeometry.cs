/*
 * Finds the entrance point of a raid property and judges how close a position is to it. Boxes come
 * from corner points through FromCorners. Usable decides whether a point sits near enough to any
 * box to count. Bind picks one entrance, and Rebind keeps a live point only while it stays close
 * to that entrance. PropertyPresence and Presence then rate a position as inside, near, clear or
 * unknown.
 */
using System; using System.Collections.Generic; using System.Linq; namespace OrganizedCrime.Model { internal static class Chapter3RaidEntranceGeometry {
 internal const double BoundsAllowance=15;
 /// <summary>
 /// Needs exactly eight valid corners and builds the axis-aligned box from their per-axis minimum
 /// and maximum; otherwise it returns null.
 /// </summary>
 internal static Chapter3RaidBounds? FromCorners(IReadOnlyList<Chapter3RaidPoint> corners){if(corners.Count!=8||corners.Any(p=>!p.Valid))return null;var b=new Chapter3RaidBounds(new Chapter3RaidPoint(corners.Min(p=>p.X),corners.Min(p=>p.Y),corners.Min(p=>p.Z)),new Chapter3RaidPoint(corners.Max(p=>p.X),corners.Max(p=>p.Y),corners.Max(p=>p.Z)));return b.Valid?b:null;}
 /// <summary>
 /// A point counts when it is within 15 units horizontally of some valid box and no more than 5
 /// units below or above that box.
 /// </summary>
 internal static bool Usable(Chapter3RaidPoint point,IReadOnlyList<Chapter3RaidBounds> bounds){return point.Valid&&bounds.Any(b=>b.Valid&&b.HorizontalDistance(point)<=BoundsAllowance&&point.Y>=b.Min.Y-5&&point.Y<=b.Max.Y+5);}
 /// <summary>
 /// A door is chosen only when it is alone or clearly nearest to a valid spawn; for example, doors
 /// at 3.0 and 3.05 are within 0.1 of each other, so the spawn wins. Without a spawn, doors
 /// strictly inside a box's X/Z interior are dropped, and several doors fall through to the ground
 /// centre of the widest box.
 /// </summary>
 internal static Chapter3RaidEntrance? Bind(IReadOnlyList<Chapter3RaidPoint> doors,Chapter3RaidPoint? spawn,IReadOnlyList<Chapter3RaidBounds> bounds){bool spawnValid=spawn is{} s&&Usable(s,bounds);var candidates=doors.Where(p=>Usable(p,bounds)&&(spawnValid||!bounds.Any(b=>b.Valid&&p.X>b.Min.X&&p.X<b.Max.X&&p.Z>b.Min.Z&&p.Z<b.Max.Z))).Distinct().OrderBy(p=>spawnValid?p.Distance(spawn!.Value):0).ThenBy(p=>p.X).ThenBy(p=>p.Y).ThenBy(p=>p.Z).ToArray();if(candidates.Length>0&&(candidates.Length==1||(spawnValid&&candidates[1].Distance(spawn!.Value)-candidates[0].Distance(spawn!.Value)>=.1)))return new(candidates[0],Chapter3RaidEntranceSource.Door);if(spawnValid)return new(spawn!.Value,Chapter3RaidEntranceSource.Spawn);var b=bounds.Where(b=>b.Valid).OrderByDescending(b=>(b.Max.X-b.Min.X)*(b.Max.Z-b.Min.Z)).ThenBy(b=>b.Min.X).ThenBy(b=>b.Min.Y).ThenBy(b=>b.Min.Z).ToArray();return b.Length==0?null:new(b[0].GroundCenter,Chapter3RaidEntranceSource.Bounds);}
 /// <summary>
 /// The live point is kept only while it stays usable and within 2 units of the fallback.
 /// </summary>
 internal static Chapter3RaidPoint? Rebind(Chapter3RaidPoint? live,Chapter3RaidPoint fallback,IReadOnlyList<Chapter3RaidBounds> bounds){return live is{} point&&Usable(point,bounds)&&point.Distance(fallback)<=2?point:Usable(fallback,bounds)?fallback:null;}
 /// <summary>
 /// Any invalid box makes the answer Unknown rather than a guess from partial bounds.
 /// </summary>
 internal static Chapter3RaidPresence PropertyPresence(Chapter3RaidPoint position,bool currentPropertyMatches,bool insideBounds,Chapter3RaidPoint? entrance,IReadOnlyList<Chapter3RaidBounds> bounds,Chapter3RaidEntranceSource? source){if(!position.Valid)return Chapter3RaidPresence.Unknown;
// A door entrance gives Near within 15 units of the bounds; beyond that, Presence decides from the
// distance to the door. Other entrance sources use a 65-unit Near radius.
if(currentPropertyMatches||insideBounds)return Chapter3RaidPresence.Inside;if(bounds.Count==0||bounds.Any(b=>!b.Valid))return Chapter3RaidPresence.Unknown;if(bounds.Any(b=>b.Contains(position)))return Chapter3RaidPresence.Inside;var distance=bounds.Min(b=>b.HorizontalDistance(position));if(source==Chapter3RaidEntranceSource.Door&&entrance is{} e&&Usable(e,bounds))return distance<=BoundsAllowance?Chapter3RaidPresence.Near:Presence(position,false,false,e,bounds);return distance<=65?Chapter3RaidPresence.Near:Chapter3RaidPresence.Clear;}
 /// <summary>
 /// The distance comes from the stored entrance unless boundsFallback is set, and otherwise from
 /// the nearest valid box; with no valid box it is NaN, and Chapter3RaidOccupancy.Classify does the
 /// rating.
 /// </summary>
 internal static Chapter3RaidPresence Presence(Chapter3RaidPoint position,bool currentPropertyMatches,bool insideBounds,Chapter3RaidPoint? entrance,IReadOnlyList<Chapter3RaidBounds> bounds,bool boundsFallback=false)
 {if(!position.Valid)return Chapter3RaidPresence.Unknown;if(currentPropertyMatches||insideBounds||bounds.Any(b=>b.Contains(position)))return Chapter3RaidPresence.Inside;double distance;if(!boundsFallback&&entrance is{} stored&&Usable(stored,bounds))distance=position.Distance(stored);
else distance=bounds.Any(b=>b.Valid)?bounds.Where(b=>b.Valid).Min(b=>b.HorizontalDistance(position)):double.NaN;return Chapter3RaidOccupancy.Classify(true,new[]{new Chapter3RaidPlayer(true,false,false,distance)},false,false);}
 }}
