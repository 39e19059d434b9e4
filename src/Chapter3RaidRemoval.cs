/*
 * Records one planned removal of packages from a raid take, for storage as JSON.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Text; using System.Text.Json; using System.Text.Json.Serialization; namespace OrganizedCrime.Model {
/// <summary>
/// PostQuantity is the take's PreQuantity minus its Packages and is never serialized.
/// </summary>
internal sealed record Chapter3RaidRemoval(Chapter3RaidTake Take,Chapter3RaidRemovalState State=Chapter3RaidRemovalState.Planned){[JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]public long? PreFingerprintTotal{get;init;}[JsonIgnore]public int PostQuantity=>Take.PreQuantity-Take.Packages;}
}
