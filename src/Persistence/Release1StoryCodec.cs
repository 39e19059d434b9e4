/*
 * Turns a story envelope into JSON and reads it back, with the schema version and the story state
 * at the root. TrySerialize checks the envelope and the state's own validation, then serializes
 * through a private wrapper record. Decode checks the root by hand with JsonDocument, lets
 * System.Text.Json bind the story object with strict options, and then checks receipt ids, the
 * mission list against the catalog and the state's validation. Both directions share one options
 * object, so the shape written is the shape read.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using OrganizedCrime.Model;

namespace OrganizedCrime.Persistence;

/// <summary>
/// Reads and writes the story sidecar's JSON. Decoding is strict: a field the story does not know,
/// a missing field, a wrong type, another schema, a repeated receipt or a state that fails its own
/// validation all refuse the file with their reason, so a damaged file is quarantined and never
/// half-read.
/// </summary>
public static class Release1StoryCodec
{
    /// <summary>
    /// Properties use camelCase names, unmapped members and missing required constructor parameters
    /// throw, and nullable annotations are enforced. Enums are written and read by name only, so a
    /// number in an enum field is refused.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true,
        RespectNullableAnnotations = true,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter(allowIntegerValues: false) }
    };

    /// <summary>
    /// Under camelCase this record gives the file its root fields, schemaVersion and story, which
    /// Decode checks by hand.
    /// </summary>
    private sealed record StoryFile(int SchemaVersion, Release1StoryState Story);

    public static bool TrySerialize(Release1StoryEnvelope envelope, out string json, out Release1StoryCodecResult result)
    {
        json = string.Empty;
        // Covers both a null envelope and an envelope with no state.
        if (envelope?.State is null)
        {
            result = Release1StoryCodecResult.Failure(Release1StoryCodecFailureReason.SerializationFailed, "Story envelope had no state to write.");
            return false;
        }

        if (envelope.SchemaVersion != Release1StoryEnvelope.CurrentSchemaVersion)
        {
            result = Release1StoryCodecResult.Failure(Release1StoryCodecFailureReason.UnsupportedSchema, $"Story schema {envelope.SchemaVersion} cannot be written.");
            return false;
        }

        try
        {
            // A state that fails its own validation is never written. Only ArgumentException is
            // turned into a result; any other exception thrown here reaches the caller.
            envelope.State.Validate();
        }
        catch (ArgumentException exception)
        {
            result = Release1StoryCodecResult.Failure(Release1StoryCodecFailureReason.InvalidStory, exception.Message);
            return false;
        }

        try
        {
            // Only JSON, not-supported and invalid-operation exceptions are turned into
            // SerializationFailed.
            json = JsonSerializer.Serialize(new StoryFile(envelope.SchemaVersion, envelope.State), Options);
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException or InvalidOperationException)
        {
            result = Release1StoryCodecResult.Failure(Release1StoryCodecFailureReason.SerializationFailed, exception.Message);
            return false;
        }

        result = Release1StoryCodecResult.Success();
        return true;
    }

    public static bool TryDeserialize(string json, out Release1StoryEnvelope? envelope, out Release1StoryCodecResult result)
    {
        result = Decode(json, out envelope);
        return result.Succeeded;
    }

    private static Release1StoryCodecResult Decode(string json, out Release1StoryEnvelope? envelope)
    {
        envelope = null;
        if (string.IsNullOrWhiteSpace(json)) return Fail(Release1StoryCodecFailureReason.EmptyJson, "Story sidecar was empty.");
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(json);
        }
        catch (JsonException exception)
        {
            return Fail(Release1StoryCodecFailureReason.MalformedJson, exception.Message);
        }

        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return Fail(Release1StoryCodecFailureReason.InvalidRoot, "Story sidecar root was not an object.");
            // Only the two known root names are allowed, and the first unknown name is reported.
            foreach (var property in root.EnumerateObject())
            {
                if (property.Name is not ("schemaVersion" or "story"))
                    return Fail(Release1StoryCodecFailureReason.UnknownField, $"Story sidecar had an unknown field {property.Name}.");
            }

            if (!root.TryGetProperty("schemaVersion", out var version) || !root.TryGetProperty("story", out var story))
                return Fail(Release1StoryCodecFailureReason.MissingRequiredField, "Story sidecar lacked its schema version or story.");
            if (version.ValueKind != JsonValueKind.Number || !version.TryGetInt32(out var schemaVersion))
                return Fail(Release1StoryCodecFailureReason.InvalidJsonType, "Story schema version was not a whole number.");
            // A version of zero or below is InvalidSchemaVersion. Any other version that is not
            // the current one is UnsupportedSchema.
            if (schemaVersion < 1) return Fail(Release1StoryCodecFailureReason.InvalidSchemaVersion, $"Story schema version {schemaVersion} is invalid.");
            if (schemaVersion != Release1StoryEnvelope.CurrentSchemaVersion)
                return Fail(Release1StoryCodecFailureReason.UnsupportedSchema, $"Story schema version {schemaVersion} is not supported.");
            if (story.ValueKind != JsonValueKind.Object) return Fail(Release1StoryCodecFailureReason.InvalidJsonType, "Story was not an object.");

            Release1StoryState? state;
            try
            {
                state = story.Deserialize<Release1StoryState>(Options);
            }
            catch (JsonException exception)
            {
                // The reason is chosen by searching the serializer's message text. A message
                // matching neither phrase is reported as InvalidJsonType.
                var reason = exception.Message.Contains("could not be mapped", StringComparison.Ordinal)
                    ? Release1StoryCodecFailureReason.UnknownField
                    : exception.Message.Contains("missing required", StringComparison.Ordinal)
                        ? Release1StoryCodecFailureReason.MissingRequiredField
                        : Release1StoryCodecFailureReason.InvalidJsonType;
                return Fail(reason, exception.Message);
            }

            if (state is null) return Fail(Release1StoryCodecFailureReason.InvalidStory, "Story was null.");
            // Null receipts are skipped, and ids are grouped by ordinal comparison.
            if (state.Receipts is not null
                && state.Receipts.Where(receipt => receipt is not null).GroupBy(receipt => receipt.ReceiptId, StringComparer.Ordinal).Any(group => group.Count() > 1))
                return Fail(Release1StoryCodecFailureReason.DuplicateId, "Story receipt ids were repeated.");
            // The missions must be exactly the catalog keys in catalog order, because the
            // transitions find a mission by its catalog index.
            if (state.Missions is null
                || state.Missions.Count != Release1MissionCatalog.Keys.Count
                || state.Missions.Where((mission, index) => mission is null || mission.MissionKey != Release1MissionCatalog.Keys[index]).Any())
                return Fail(Release1StoryCodecFailureReason.InvalidMission, "Story missions did not match the mission catalog.");
            try
            {
                // The state's own validation runs last, after the structural checks have passed.
                state.Validate();
            }
            catch (ArgumentException exception)
            {
                return Fail(Release1StoryCodecFailureReason.InvalidStory, exception.Message);
            }

            envelope = new Release1StoryEnvelope(schemaVersion, state);
            return Release1StoryCodecResult.Success();
        }
    }

    private static Release1StoryCodecResult Fail(Release1StoryCodecFailureReason reason, string message) =>
        Release1StoryCodecResult.Failure(reason, message);
}
