/*
 * Reads and writes the heat sidecar, whose root object holds a schema version and an array of
 * player entries. TryDeserialize walks a JsonDocument, checks the root and then each player
 * through TryReadPlayer, and stops at the first failure with its own reason. TrySerialize writes
 * the same shape with Utf8JsonWriter. It then reads its own output back through TryDeserialize and
 * reports success only if that read succeeds.
 */
using System.Text;
using System.Text.Json;
using OrganizedCrime.Model;

namespace OrganizedCrime.Persistence;

/// <summary>
/// Reads and writes the heat sidecar by hand, so every malformed field gets its own failure
/// reason instead of a generic serializer exception.
/// </summary>
public static class LocalPressureSaveCodec
{
    /// <summary>
    /// These are allow-lists. Any other property name is refused as UnknownField, and names are
    /// matched case-sensitively.
    /// </summary>
    private static readonly HashSet<string> RootFields = new() { "schemaVersion", "players" };
    private static readonly HashSet<string> PlayerFields = new()
    {
        "playerId", "heat", "lastEvidenceAtMinutes", "decayAnchorMinutes", "revision", "correlations", "lastRaidCoolingId",
    };

    public static bool TryDeserialize(
        string json, out LocalPressureSaveEnvelope? envelope, out LocalPressureCodecFailureReason reason, out string message)
    {
        envelope = null;
        if (string.IsNullOrWhiteSpace(json))
            return Fail(LocalPressureCodecFailureReason.EmptyJson, "Heat sidecar was empty.", out reason, out message);
        JsonDocument document;
        try { document = JsonDocument.Parse(json); }
        catch (JsonException error) { return Fail(LocalPressureCodecFailureReason.MalformedJson, error.Message, out reason, out message); }

        // The document is disposed on every return path, including the early failures.
        using (document)
        {
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return Fail(LocalPressureCodecFailureReason.InvalidRoot, "Heat sidecar root was not an object.", out reason, out message);
            // The unknown-field check runs before the required-field checks, so a root with both
            // faults is reported as UnknownField.
            if (Unknown(root, RootFields) is string extra)
                return Fail(LocalPressureCodecFailureReason.UnknownField, $"Unknown field '{extra}'.", out reason, out message);
            if (!root.TryGetProperty("schemaVersion", out var schema))
                return Fail(LocalPressureCodecFailureReason.MissingRequiredField, "schemaVersion was missing.", out reason, out message);
            // TryGetInt32 refuses values outside the int range and numbers that are not whole.
            if (schema.ValueKind != JsonValueKind.Number || !schema.TryGetInt32(out int version))
                return Fail(LocalPressureCodecFailureReason.InvalidSchemaVersion, "schemaVersion was not an integer.", out reason, out message);
            if (version != LocalPressureSaveEnvelope.CurrentSchema)
                return Fail(LocalPressureCodecFailureReason.UnsupportedSchema, $"Schema {version} is not supported.", out reason, out message);
            if (!root.TryGetProperty("players", out var players))
                return Fail(LocalPressureCodecFailureReason.MissingPlayers, "players was missing.", out reason, out message);
            if (players.ValueKind != JsonValueKind.Array)
                return Fail(LocalPressureCodecFailureReason.InvalidJsonType, "players was not an array.", out reason, out message);

            var states = new List<LocalPressureState>();
            // The first bad player ends the read, and its reason and message are passed on
            // unchanged.
            foreach (JsonElement player in players.EnumerateArray())
            {
                if (!TryReadPlayer(player, out var state, out reason, out message))
                    return false;
                // Ids are compared after TryReadPlayer trims them, with ordinal equality, so " a"
                // and "a" count as the same player.
                if (states.Any(s => s.PlayerId == state!.PlayerId))
                    return Fail(LocalPressureCodecFailureReason.DuplicatePlayerId, $"Player '{state!.PlayerId}' appeared twice.", out reason, out message);
                states.Add(state!);
            }

            envelope = new LocalPressureSaveEnvelope(version, states);
            reason = LocalPressureCodecFailureReason.None;
            message = string.Empty;
            return true;
        }
    }

    private static bool TryReadPlayer(
        JsonElement player, out LocalPressureState? state, out LocalPressureCodecFailureReason reason, out string message)
    {
        state = null;
        if (player.ValueKind != JsonValueKind.Object)
            return Fail(LocalPressureCodecFailureReason.InvalidJsonType, "A player entry was not an object.", out reason, out message);
        if (Unknown(player, PlayerFields) is string extra)
            return Fail(LocalPressureCodecFailureReason.UnknownField, $"Unknown player field '{extra}'.", out reason, out message);
        // Only playerId, heat and revision are required. The game times, correlations and cooling
        // id may be absent.
        if (!player.TryGetProperty("playerId", out var id) || !player.TryGetProperty("heat", out var heat) ||
            !player.TryGetProperty("revision", out var revision))
            return Fail(LocalPressureCodecFailureReason.MissingRequiredField, "A player entry lacked playerId, heat or revision.", out reason, out message);
        if (id.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(id.GetString()))
            return Fail(LocalPressureCodecFailureReason.InvalidPlayerId, "A player id was blank.", out reason, out message);
        // Heat must be a whole number from 0 through LocalPressureRules.MaxHeat, both ends
        // included.
        if (heat.ValueKind != JsonValueKind.Number || !heat.TryGetInt32(out int points) || points < 0 || points > LocalPressureRules.MaxHeat)
            return Fail(LocalPressureCodecFailureReason.InvalidHeat, "Heat was outside 0-100.", out reason, out message);
        // The revision is read as a 64-bit value, and 0 is allowed.
        if (revision.ValueKind != JsonValueKind.Number || !revision.TryGetInt64(out long rev) || rev < 0)
            return Fail(LocalPressureCodecFailureReason.InvalidRevision, "Revision was not a non-negative integer.", out reason, out message);
        // An absent or null time reads as null. A time that is present must be finite and not
        // negative.
        if (!TryReadMinutes(player, "lastEvidenceAtMinutes", out double? lastEvidence) ||
            !TryReadMinutes(player, "decayAnchorMinutes", out double? anchor))
            return Fail(LocalPressureCodecFailureReason.InvalidGameTime, "A game time was not a finite, non-negative number.", out reason, out message);

        var correlations = new List<string>();
        // An absent list becomes an empty list, but a null list is refused because null is not an
        // array. Every element is type-checked before any is copied.
        if (player.TryGetProperty("correlations", out var list))
        {
            if (list.ValueKind != JsonValueKind.Array || list.EnumerateArray().Any(e => e.ValueKind != JsonValueKind.String))
                return Fail(LocalPressureCodecFailureReason.InvalidJsonType, "correlations was not a list of strings.", out reason, out message);
            correlations.AddRange(list.EnumerateArray().Select(e => e.GetString()!));
        }

        string? cooling = null;
        // An absent or null cooling id reads as null. Any string, including an empty one, is kept
        // as written.
        if (player.TryGetProperty("lastRaidCoolingId", out var coolingId) && coolingId.ValueKind != JsonValueKind.Null)
        {
            if (coolingId.ValueKind != JsonValueKind.String)
                return Fail(LocalPressureCodecFailureReason.InvalidJsonType, "lastRaidCoolingId was not a string.", out reason, out message);
            cooling = coolingId.GetString();
        }

        // Only the player id is trimmed; correlations and the cooling id are stored exactly as
        // read.
        state = new LocalPressureState(id.GetString()!.Trim(), points, lastEvidence, anchor, rev, correlations, cooling);
        reason = LocalPressureCodecFailureReason.None;
        message = string.Empty;
        return true;
    }

    public static bool TrySerialize(LocalPressureSaveEnvelope envelope, out string json, out string message)
    {
        json = string.Empty;
        try
        {
            using var buffer = new MemoryStream();
            // The inner using disposes the writer, which flushes it before the buffer is read.
            // Without this the buffer could be missing the last bytes written.
            using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { Indented = true }))
            {
                writer.WriteStartObject();
                writer.WriteNumber("schemaVersion", envelope.SchemaVersion);
                writer.WriteStartArray("players");
                foreach (LocalPressureState state in envelope.Players)
                {
                    writer.WriteStartObject();
                    writer.WriteString("playerId", state.PlayerId);
                    writer.WriteNumber("heat", state.Heat);
                    WriteMinutes(writer, "lastEvidenceAtMinutes", state.LastEvidenceAtMinutes);
                    WriteMinutes(writer, "decayAnchorMinutes", state.DecayAnchorMinutes);
                    writer.WriteNumber("revision", state.Revision);
                    writer.WriteStartArray("correlations");
                    foreach (string correlation in state.CommittedCorrelations)
                        writer.WriteStringValue(correlation);
                    writer.WriteEndArray();
                    // Null is written out instead of leaving the field out. The reader treats both
                    // the same way.
                    if (state.LastAppliedRaidCoolingId is null) writer.WriteNull("lastRaidCoolingId");
                    else writer.WriteString("lastRaidCoolingId", state.LastAppliedRaidCoolingId);
                    writer.WriteEndObject();
                }

                writer.WriteEndArray();
                writer.WriteEndObject();
            }

            json = Encoding.UTF8.GetString(buffer.ToArray());
            // What is written must read back, so a state the reader would refuse is never saved.
            if (!TryDeserialize(json, out _, out _, out message))
                return false;
            return true;
        }
        catch (Exception error)
        {
            // Any exception, including one from a null envelope or a null player list, becomes a
            // false result with the exception's message.
            message = error.Message;
            return false;
        }
    }

    private static void WriteMinutes(Utf8JsonWriter writer, string name, double? minutes)
    {
        // A negative value is written as it is, and the read-back check in TrySerialize then
        // refuses it.
        if (minutes is double value) writer.WriteNumber(name, value);
        else writer.WriteNull(name);
    }

    /// <summary>
    /// Returns false only for a value that is present and invalid. A missing or null value returns
    /// true with null.
    /// </summary>
    private static bool TryReadMinutes(JsonElement player, string name, out double? minutes)
    {
        minutes = null;
        if (!player.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null)
            return true;
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out double read) || !double.IsFinite(read) || read < 0)
            return false;
        minutes = read;
        return true;
    }

    /// <summary>
    /// Returns the first property name not in the allow-list, or null when every name is known.
    /// </summary>
    private static string? Unknown(JsonElement element, HashSet<string> known) =>
        element.EnumerateObject().Select(p => p.Name).FirstOrDefault(n => !known.Contains(n));

    /// <summary>
    /// Always returns false, so a caller can return its result directly after the out values are
    /// set.
    /// </summary>
    private static bool Fail(
        LocalPressureCodecFailureReason failure, string text, out LocalPressureCodecFailureReason reason, out string message)
    {
        reason = failure;
        message = text;
        return false;
    }
}
