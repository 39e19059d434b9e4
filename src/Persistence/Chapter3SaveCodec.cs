/*
 * Converts a chapter-three game state to and from a versioned JSON sidecar, an object with
 * schemaVersion and state. Saving always stamps CurrentSchemaVersion, maps the model into the
 * private DTO classes and serializes them with the shared options. Loading accepts any version in
 * SupportedReadSchemaVersions in a fixed order. It parses the text into a JsonDocument, checks the
 * envelope and deserializes the DTOs. It then walks the raw state with per-version key sets that
 * reject unknown or duplicate keys and demand required ones, rebuilds and validates the model, and
 * returns it stamped with the current version. Both directions report the failures they catch
 * through Chapter3CodecResult instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using OrganizedCrime.Model;

namespace OrganizedCrime.Persistence;

/// <summary>
/// Every field is a constant, the shared serializer options or a key set that no method here
/// changes after type initialization. The key sets are the whitelist the read path checks raw JSON
/// against. The DTO classes at the end are the shape the serializer actually reads and writes.
/// </summary>
public static class Chapter3SaveCodec
{
    /// <summary>
    /// TrySerialize accepts only this version, and every loaded envelope is restamped with it, so
    /// loading an old file and saving it again writes the newest shape. ValidateJobBoard compares
    /// against this constant to pick the newest offer, job, completion and shutdown key sets. If it
    /// were raised without new sets, files of the present version would fall into the older arms
    /// and their shutdown keys would be rejected as unknown.
    /// </summary>
    public const int CurrentSchemaVersion = 20;
    /// <summary>
    /// Versions accepted on read. A number outside this set, such as 0 or 21, fails with
    /// UnsupportedSchema before the state is looked at.
    /// </summary>
    private static readonly HashSet<int> SupportedReadSchemaVersions = new() { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20 };
    /// <summary>
    /// Shared by every serialize and deserialize call here, including the raid journal round trip.
    /// Property names are camel-cased and matched case-sensitively, which is why every key set
    /// below lists camelCase names compared ordinally. Enums are written as names, and the false
    /// argument refuses integer enum values, so a phase stored as a number fails deserialization
    /// and surfaces as MalformedJson.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter(null, false) },
    };

    /// <summary>
    /// Root keys of the sidecar; both must be present, though state may hold null.
    /// </summary>
    private static readonly HashSet<string> EnvelopeFields = Set(
        "schemaVersion",
        "state");

    /// <summary>
    /// Allowed and required state keys for version 1 files. Each StateFieldsVn set is the exact key
    /// list for the versions TryDeserialize maps to it. Each newer list repeats the older one plus
    /// the keys its version introduced, so a key found in a file older than the version that added
    /// it is reported as UnknownField.
    /// </summary>
    private static readonly HashSet<string> StateFieldsV1 = Set(
        "playerId",
        "phase",
        "startElapsedDay",
        "lastProcessedElapsedDay",
        "revision");

    /// <summary>
    /// Version 2 adds jobBoard, whose contents ValidateJobBoard checks from this version on.
    /// </summary>
    private static readonly HashSet<string> StateFieldsV2 = Set(
        "playerId",
        "phase",
        "startElapsedDay",
        "lastProcessedElapsedDay",
        "revision",
        "jobBoard");

    /// <summary>
    /// Version 3 adds ledger, checked by ValidateLedger.
    /// </summary>
    private static readonly HashSet<string> StateFieldsV3 = Set(
        "playerId",
        "phase",
        "startElapsedDay",
        "lastProcessedElapsedDay",
        "revision",
        "jobBoard",
        "ledger");

    /// <summary>
    /// Version 4 adds cuts, checked by ValidateCuts; versions 5 to 8 use StateFieldsV8 instead.
    /// </summary>
    private static readonly HashSet<string> StateFieldsV4 = Set(
        "playerId",
        "phase",
        "startElapsedDay",
        "lastProcessedElapsedDay",
        "revision",
        "jobBoard",
        "ledger",
        "cuts");

    /// <summary>
    /// Key list for version 14 files, adding warehouseCapacityTier and demandsCompleted over
    /// version 13; FromDto supplies fallbacks when either value is null.
    /// </summary>
    private static readonly HashSet<string> StateFieldsV14 = Set(
        "playerId",
        "phase",
        "startElapsedDay",
        "lastProcessedElapsedDay",
        "revision",
        "jobBoard",
        "ledger",
        "cuts",
        "presentationReceipts",
        "paymentShortfallCount",
        "warehouseOffer",
        "arthurVisitPending",
        "arthurVisitMissedEvenings",
        "arthurVisitLastAttemptedDay",
        "arthurCooperationDelivered",
        "arthurWarningFollowups",
        "arthurRanOffs",
        "arthurBeatings",
        "activeDemand",
        "madeProductIds",
        "lastDemandWeek",
        "nextDemandId",
        "lastDemandOutcome",
        "warehouseCapacityTier",
        "demandsCompleted");

    /// <summary>
    /// Used for version 15 files. It is also the required set for every version from 16 on, so the
    /// keys added after it (sweep, raid and their timestamps) may be absent in those files.
    /// </summary>
    private static readonly HashSet<string> StateFieldsV15 = Set(
        "playerId",
        "phase",
        "startElapsedDay",
        "lastProcessedElapsedDay",
        "revision",
        "jobBoard",
        "ledger",
        "cuts",
        "presentationReceipts",
        "paymentShortfallCount",
        "warehouseOffer",
        "arthurVisitPending",
        "arthurVisitMissedEvenings",
        "arthurVisitLastAttemptedDay",
        "arthurCooperationDelivered",
        "arthurWarningFollowups",
        "arthurRanOffs",
        "arthurBeatings",
        "activeDemand",
        "madeProductIds",
        "lastDemandWeek",
        "nextDemandId",
        "lastDemandOutcome",
        "warehouseCapacityTier",
        "demandsCompleted",
        "checkpointTargetCode",
        "checkpointTargetDay");

    /// <summary>
    /// Allowed set for versions 16 to 18. The sweep keys are accepted here but not required,
    /// because RequireFields is given StateFieldsV15 for these versions; raid keys are still
    /// unknown.
    /// </summary>
    private static readonly HashSet<string> StateFieldsV18 = new(StateFieldsV15, System.StringComparer.Ordinal)
    {
        "sweep",
        "lastSweepStartMinutes",
    };
    /// <summary>
    /// Allowed set for versions 19 and 20, adding the raid keys; like the sweep keys they are
    /// optional.
    /// </summary>
    private static readonly HashSet<string> StateFields = new(StateFieldsV18, System.StringComparer.Ordinal)
    {
        "raid",
        "lastRaidSuccessMinutes",
    };
    /// <summary>
    /// Once a raid object is present, every one of these keys must be there. ValidateRaid checks
    /// them and the nested slots, takes and identities, but nothing below the take's own keys and
    /// the identity object.
    /// </summary>
    private static readonly HashSet<string> RaidFields = Set("id", "siteCode", "siteName", "startMinutes", "deadlineMinutes", "totalUnits", "budget", "slots", "completed", "coolingApplied", "noticeReceipt");
    private static readonly HashSet<string> RaidSlotRequiredFields = Set("take", "state");
    /// <summary>
    /// Slots may also carry preFingerprintTotal. ValidateRaid passes this wider set to
    /// ValidateFields and only take and state to RequireFields.
    /// </summary>
    private static readonly HashSet<string> RaidSlotFields = new(RaidSlotRequiredFields, System.StringComparer.Ordinal) { "preFingerprintTotal" };
    private static readonly HashSet<string> RaidTakeFields = Set("identity", "fingerprint", "preQuantity", "packages", "units");
    private static readonly HashSet<string> RaidIdentityFields = Set("storageGuid", "slotIndex");

    /// <summary>
    /// Keys of a non-null sweep object from version 16 on, all required. The value is a
    /// Chapter3Sweep serialized as it is, so this list has to follow that type's members as
    /// camelCase names.
    /// </summary>
    private static readonly HashSet<string> SweepFields = Set(
        "id",
        "targetCode",
        "plannedStartMinutes",
        "small",
        "warningReceipt",
        "warningMinutes",
        "activeStartMinutes",
        "activeEndMinutes");

    /// <summary>
    /// Version 13 adds the demand keys, which ValidateDemand checks from this version on.
    /// </summary>
    private static readonly HashSet<string> StateFieldsV13 = Set(
        "playerId",
        "phase",
        "startElapsedDay",
        "lastProcessedElapsedDay",
        "revision",
        "jobBoard",
        "ledger",
        "cuts",
        "presentationReceipts",
        "paymentShortfallCount",
        "warehouseOffer",
        "arthurVisitPending",
        "arthurVisitMissedEvenings",
        "arthurVisitLastAttemptedDay",
        "arthurCooperationDelivered",
        "arthurWarningFollowups",
        "arthurRanOffs",
        "arthurBeatings",
        "activeDemand",
        "madeProductIds",
        "lastDemandWeek",
        "nextDemandId",
        "lastDemandOutcome");

    /// <summary>
    /// Version 12 adds one counter key over the version 11 list.
    /// </summary>
    private static readonly HashSet<string> StateFieldsV12 = Set(
        "playerId",
        "phase",
        "startElapsedDay",
        "lastProcessedElapsedDay",
        "revision",
        "jobBoard",
        "ledger",
        "cuts",
        "presentationReceipts",
        "paymentShortfallCount",
        "warehouseOffer",
        "arthurVisitPending",
        "arthurVisitMissedEvenings",
        "arthurVisitLastAttemptedDay",
        "arthurCooperationDelivered",
        "arthurWarningFollowups",
        "arthurRanOffs",
        "arthurBeatings");

    /// <summary>
    /// Version 11 adds six visit-related keys over the version 10 list. Files older than 11 lack
    /// them; their DTO properties keep type defaults, and the last attempted day falls back to -1
    /// in FromDto.
    /// </summary>
    private static readonly HashSet<string> StateFieldsV11 = Set(
        "playerId",
        "phase",
        "startElapsedDay",
        "lastProcessedElapsedDay",
        "revision",
        "jobBoard",
        "ledger",
        "cuts",
        "presentationReceipts",
        "paymentShortfallCount",
        "warehouseOffer",
        "arthurVisitPending",
        "arthurVisitMissedEvenings",
        "arthurVisitLastAttemptedDay",
        "arthurCooperationDelivered",
        "arthurWarningFollowups",
        "arthurRanOffs");

    /// <summary>
    /// Used for versions 9 and 10, adding warehouseOffer; version 9 files check that object with
    /// WarehouseOfferFieldsV9.
    /// </summary>
    private static readonly HashSet<string> StateFieldsV10 = Set(
        "playerId",
        "phase",
        "startElapsedDay",
        "lastProcessedElapsedDay",
        "revision",
        "jobBoard",
        "ledger",
        "cuts",
        "presentationReceipts",
        "paymentShortfallCount",
        "warehouseOffer");

    /// <summary>
    /// Used for versions 5 to 8, adding presentationReceipts and paymentShortfallCount over version
    /// 4.
    /// </summary>
    private static readonly HashSet<string> StateFieldsV8 = Set(
        "playerId",
        "phase",
        "startElapsedDay",
        "lastProcessedElapsedDay",
        "revision",
        "jobBoard",
        "ledger",
        "cuts",
        "presentationReceipts",
        "paymentShortfallCount");

    /// <summary>
    /// Warehouse offer keys from version 10, which added fellThroughCount.
    /// </summary>
    private static readonly HashSet<string> WarehouseOfferFields = Set(
        "openedDay",
        "lastReminderWeek",
        "purchased",
        "purchasedDay",
        "notReadyCount",
        "fellThroughCount");

    /// <summary>
    /// Warehouse offer keys for version 9 files; fellThroughCount is absent there and deserializes
    /// to 0.
    /// </summary>
    private static readonly HashSet<string> WarehouseOfferFieldsV9 = Set(
        "openedDay",
        "lastReminderWeek",
        "purchased",
        "purchasedDay",
        "notReadyCount");

    /// <summary>
    /// Job board keys for versions 2 to 4.
    /// </summary>
    private static readonly HashSet<string> JobBoardFieldsV2 = Set(
        "openOffer",
        "activeJob",
        "cooldownUntilDay",
        "lastProcessedDay",
        "lastTypeOffered",
        "typesSeen",
        "refusalStreak",
        "nellHintIssued",
        "cooperationVisitIssued",
        "successfulJobs",
        "successfulJobsSinceWarehousePurchase",
        "nextOfferId",
        "nextJobId");

    /// <summary>
    /// Board keys for version 5, adding the last declined and expired offer ids.
    /// </summary>
    private static readonly HashSet<string> JobBoardFieldsV5 = Set(
        "openOffer",
        "activeJob",
        "cooldownUntilDay",
        "lastProcessedDay",
        "lastTypeOffered",
        "typesSeen",
        "refusalStreak",
        "nellHintIssued",
        "cooperationVisitIssued",
        "successfulJobs",
        "successfulJobsSinceWarehousePurchase",
        "nextOfferId",
        "nextJobId",
        "lastDeclinedOfferId",
        "lastExpiredOfferId");

    /// <summary>
    /// Board keys from version 8 on, adding lastEmergencySupplyOfferId over JobBoardFieldsV7.
    /// </summary>
    private static readonly HashSet<string> JobBoardFields = Set(
        "openOffer",
        "activeJob",
        "cooldownUntilDay",
        "lastProcessedDay",
        "lastTypeOffered",
        "typesSeen",
        "refusalStreak",
        "nellHintIssued",
        "cooperationVisitIssued",
        "successfulJobs",
        "successfulJobsSinceWarehousePurchase",
        "nextOfferId",
        "nextJobId",
        "lastDeclinedOfferId",
        "lastExpiredOfferId",
        "lastRefusedOfferId",
        "lastCompletedJob",
        "lastEmergencySupplyOfferId");

    /// <summary>
    /// Board keys for versions 6 and 7, adding lastRefusedOfferId and lastCompletedJob.
    /// </summary>
    private static readonly HashSet<string> JobBoardFieldsV7 = Set(
        "openOffer",
        "activeJob",
        "cooldownUntilDay",
        "lastProcessedDay",
        "lastTypeOffered",
        "typesSeen",
        "refusalStreak",
        "nellHintIssued",
        "cooperationVisitIssued",
        "successfulJobs",
        "successfulJobsSinceWarehousePurchase",
        "nextOfferId",
        "nextJobId",
        "lastDeclinedOfferId",
        "lastExpiredOfferId",
        "lastRefusedOfferId",
        "lastCompletedJob");

    /// <summary>
    /// Offer keys for versions 8 to 16, adding product id and name.
    /// </summary>
    private static readonly HashSet<string> OfferFieldsV16 = Set(
        "offerId",
        "jobType",
        "reward",
        "offeredDay",
        "respondByDay",
        "productId",
        "productName");

    /// <summary>
    /// Offer keys for versions 2 to 7.
    /// </summary>
    private static readonly HashSet<string> OfferFieldsV7 = Set(
        "offerId",
        "jobType",
        "reward",
        "offeredDay",
        "respondByDay");

    /// <summary>
    /// Active job keys for versions 2 to 5. Delivery and recovery are not allowed yet, so a file of
    /// these versions carrying them fails as UnknownField before the nested checks look for them.
    /// </summary>
    private static readonly HashSet<string> JobFieldsV5 = Set(
        "jobId",
        "offerId",
        "jobType",
        "reward",
        "acceptedDay",
        "deadlineDay",
        "extensionUsed");

    /// <summary>
    /// Version 6 job keys, adding delivery.
    /// </summary>
    private static readonly HashSet<string> JobFieldsV6 = Set(
        "jobId",
        "offerId",
        "jobType",
        "reward",
        "acceptedDay",
        "deadlineDay",
        "extensionUsed",
        "delivery");

    /// <summary>
    /// Version 7 job keys, adding recovery.
    /// </summary>
    private static readonly HashSet<string> JobFieldsV7 = Set(
        "jobId",
        "offerId",
        "jobType",
        "reward",
        "acceptedDay",
        "deadlineDay",
        "extensionUsed",
        "delivery",
        "recovery");

    /// <summary>
    /// Job keys for versions 8 to 16, adding the game-minute timestamps.
    /// </summary>
    private static readonly HashSet<string> JobFieldsV16 = Set(
        "jobId",
        "offerId",
        "jobType",
        "reward",
        "acceptedDay",
        "deadlineDay",
        "extensionUsed",
        "delivery",
        "recovery",
        "acceptedGameMinutes",
        "expiresGameMinutes");

    /// <summary>
    /// Each newer offer and job set is built from the previous one. Version 17 adds storageRun,
    /// versions 18 and 19 share the sets named V19 that add cashMovement, and version 20 adds
    /// shutdown in OfferFields and JobFields.
    /// </summary>
    private static readonly HashSet<string> OfferFieldsV17 = new(OfferFieldsV16, System.StringComparer.Ordinal) { "storageRun" };
    private static readonly HashSet<string> JobFieldsV17 = new(JobFieldsV16, System.StringComparer.Ordinal) { "storageRun" };
    private static readonly HashSet<string> OfferFieldsV19 = new(OfferFieldsV17, System.StringComparer.Ordinal) { "cashMovement" };
    private static readonly HashSet<string> OfferFields = new(OfferFieldsV19, System.StringComparer.Ordinal) { "shutdown" };
    private static readonly HashSet<string> JobFieldsV19 = new(JobFieldsV17, System.StringComparer.Ordinal)
    {
        "cashMovement",
    };
    private static readonly HashSet<string> JobFields = new(JobFieldsV19, System.StringComparer.Ordinal)
    {
        "shutdown",
    };
    /// <summary>
    /// Keys of a shutdown object on an offer, job or completion, checked only for files at
    /// CurrentSchemaVersion.
    /// </summary>
    private static readonly HashSet<string> ShutdownFields = Set(
        "propertyCode",
        "propertyName",
        "quietSince",
        "breachSince",
        "breachObservations",
        "quietComplete",
        "creditBefore",
        "creditAmbiguous",
        "paid");
    /// <summary>
    /// Keys of a cashMovement object, checked from version 18 on for the open offer, the active job
    /// and the last completion.
    /// </summary>
    private static readonly HashSet<string> CashFields = Set(
        "advance",
        "plan",
        "confirmedSlots",
        "pendingDecrement",
        "ambiguous",
        "creditBefore",
        "paid");
    /// <summary>
    /// Keys of a storageRun object from version 17 on. Because route is required here,
    /// ValidateStorage can then insist that the route is a non-null object.
    /// </summary>
    private static readonly HashSet<string> StorageFields = Set(
        "route",
        "holdMinutes",
        "stowedAt",
        "closetGuid",
        "missingSince",
        "released",
        "pendingSlot",
        "pendingPreQuantity",
        "creditBefore");
    /// <summary>
    /// Route keys. Unlike RecoveryFields, pickup and handoff are nested objects checked with
    /// StorageDropFields rather than flattened coordinates.
    /// </summary>
    private static readonly HashSet<string> StorageRouteFields = Set(
        "pickup",
        "handoff",
        "productId",
        "productName",
        "packagingId",
        "packagingName",
        "brickCount",
        "stagedSlotIndex",
        "staged",
        "custody",
        "removalConfirmed");
    private static readonly HashSet<string> StorageDropFields = Set("guid", "name", "x", "y", "z");
    /// <summary>
    /// Delivery keys, one for each DeliveryDto property.
    /// </summary>
    private static readonly HashSet<string> DeliveryFields = Set(
        "dropGuid",
        "dropName",
        "dropX",
        "dropY",
        "dropZ",
        "productId",
        "productName",
        "packagingId",
        "packagingName",
        "brickCount",
        "removalConfirmed");

    /// <summary>
    /// Recovery keys in flattened form: ToBoardDto spreads the two Chapter3RecoveryDrop values into
    /// pickup- and handoff-prefixed keys, and FromBoardDto rebuilds the drops from them.
    /// </summary>
    private static readonly HashSet<string> RecoveryFields = Set(
        "pickupGuid",
        "pickupName",
        "pickupX",
        "pickupY",
        "pickupZ",
        "handoffGuid",
        "handoffName",
        "handoffX",
        "handoffY",
        "handoffZ",
        "productId",
        "productName",
        "packagingId",
        "packagingName",
        "brickCount",
        "stagedSlotIndex",
        "staged",
        "custody",
        "removalConfirmed");

    /// <summary>
    /// Completion keys for versions 6 to 17; CompletionFieldsV19 covers 18 and 19, and
    /// CompletionFields covers the current version.
    /// </summary>
    private static readonly HashSet<string> CompletionFieldsV17 = Set(
        "jobId",
        "jobType",
        "reward");

    private static readonly HashSet<string> CompletionFieldsV19 = new(CompletionFieldsV17, System.StringComparer.Ordinal)
    {
        "cashMovement",
    };
    private static readonly HashSet<string> CompletionFields = new(CompletionFieldsV19, System.StringComparer.Ordinal)
    {
        "shutdown",
    };

    /// <summary>
    /// Ledger keys; ValidateLedger requires the ledger to be a non-null object holding all three.
    /// </summary>
    private static readonly HashSet<string> LedgerFields = Set("entries", "lastProcessedDay", "nextId");

    /// <summary>
    /// Every make-good entry needs all of these keys; the source value is then checked by
    /// ValidateSource.
    /// </summary>
    private static readonly HashSet<string> MakeGoodFields = Set(
        "id",
        "source",
        "amount",
        "openedDay",
        "dueDay",
        "status",
        "stage",
        "warningDeliveredDay",
        "beatingDeliveredDay");

    /// <summary>
    /// These three source sets mirror what ToSourceDto writes. SourceDto drops its null members on
    /// write, so a failed-job source is written as exactly kind, jobId and jobType, and
    /// ValidateSource demands exactly that set back.
    /// </summary>
    private static readonly HashSet<string> FailedJobSourceFields = Set(
        "kind",
        "jobId",
        "jobType");

    private static readonly HashSet<string> MissedCutSourceFields = Set(
        "kind",
        "weekIndex");

    private static readonly HashSet<string> MissedDemandSourceFields = Set(
        "kind",
        "demandId");

    /// <summary>
    /// Cut, receipt and demand sets: each present nested object must carry all of its keys, with
    /// null values accepted wherever the DTO type can hold null.
    /// </summary>
    private static readonly HashSet<string> CutsFields = Set("entries", "lastProcessedDay");
    private static readonly HashSet<string> CutFields = Set("weekIndex", "amount", "dueDay", "graceUntilDay", "status");
    private static readonly HashSet<string> ReceiptFields = Set("correlationId", "revision");
    private static readonly HashSet<string> DemandFields = Set(
        "demandId", "productId", "productName", "productType", "quantity", "unitValue", "issueDay", "dueDay",
        "freshCount", "delivered", "paidTotal", "lastTakeUnits", "handOverCount",
        "hqDoorX", "hqDoorY", "hqDoorZ", "pendingRemoval");
    /// <summary>
    /// Checked only when activeDemand is an object and its pendingRemoval is not null.
    /// </summary>
    private static readonly HashSet<string> DemandPendingRemovalFields = Set(
        "slotIndex", "preQuantity", "packageCount", "units");
    /// <summary>
    /// Keys of lastDemandOutcome; its completed flag also feeds the DemandsCompleted fallback in
    /// FromDto.
    /// </summary>
    private static readonly HashSet<string> DemandOutcomeFields = Set(
        "demandId", "productName", "leftUnits", "amount", "completed");

    /// <summary>
    /// Writes an envelope as indented JSON. Only an envelope at CurrentSchemaVersion is accepted,
    /// so an envelope returned by TryDeserialize can be saved directly. The state, when present, is
    /// validated before mapping, so a state that fails Validate never reaches the text. A null
    /// state is written as state: null, which TryDeserialize reads back as the empty envelope. On
    /// any failure json is the empty string and result gives the reason.
    /// </summary>
    public static bool TrySerialize(Chapter3SaveEnvelope envelope, out string json, out Chapter3CodecResult result)
    {
        // Set first so every failure path, including both catches, leaves json empty.
        json = string.Empty;
        // A null envelope and any version other than the current one are both reported as
        // UnsupportedSchema.
        if (envelope is null || envelope.SchemaVersion != CurrentSchemaVersion)
        {
            result = Chapter3CodecResult.Failure(
                Chapter3CodecFailureReason.UnsupportedSchema,
                "Chapter 3 envelope schema was unsupported.");
            return false;
        }

        try
        {
            // An ArgumentException thrown here, or by ToSourceDto for an unknown source subtype
            // during mapping, ends as InvalidState.
            envelope.State?.Validate();
            // The version comes from the constant, not the envelope; the check above has already
            // made them equal.
            var dto = new EnvelopeDto
            {
                SchemaVersion = CurrentSchemaVersion,
                State = envelope.State is null ? null : ToDto(envelope.State),
            };
            json = JsonSerializer.Serialize(dto, Options);
            result = Chapter3CodecResult.Success();
            return true;
        }
        catch (System.ArgumentException ex)
        {
            result = Chapter3CodecResult.Failure(Chapter3CodecFailureReason.InvalidState, ex.Message);
            return false;
        }
        catch (Exception ex) when (ex is JsonException || ex is NotSupportedException || ex is InvalidOperationException)
        {
            result = Chapter3CodecResult.Failure(Chapter3CodecFailureReason.SerializationFailed, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Wraps a bare state in a current-version envelope, so this overload never fails on schema; a
    /// null state is allowed and written as state: null.
    /// </summary>
    public static bool TrySerialize(Chapter3State state, out string json, out Chapter3CodecResult result)
    {
        return TrySerialize(new Chapter3SaveEnvelope(CurrentSchemaVersion, state), out json, out result);
    }

    /// <summary>
    /// Reads a sidecar in a fixed order: empty check, syntax, root kind, envelope keys,
    /// schemaVersion, the typed deserialize of the whole text, per-version key checks of the state,
    /// model construction and Validate. The first failing step sets result and returns false with
    /// envelope null. On success the envelope carries CurrentSchemaVersion whatever version was
    /// read.
    /// </summary>
    public static bool TryDeserialize(string? json, out Chapter3SaveEnvelope? envelope, out Chapter3CodecResult result)
    {
        envelope = null;
        // Null, empty and whitespace-only text fail here as EmptyJson without reaching the parser.
        if (string.IsNullOrWhiteSpace(json))
        {
            result = Chapter3CodecResult.Failure(
                Chapter3CodecFailureReason.EmptyJson,
                "Chapter 3 sidecar JSON was empty.");
            return false;
        }

        try
        {
            // The raw tree is kept for the key checks and disposed when the method leaves; invalid
            // syntax throws JsonException and ends as MalformedJson.
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                return Fail(out result, Chapter3CodecFailureReason.InvalidRoot, "Chapter 3 sidecar root was not an object.");
            // Unknown root keys are reported before missing ones, so a root that has an extra key
            // and lacks state fails as UnknownField.
            if (!ValidateFields(document.RootElement, EnvelopeFields, out result))
                return false;
            if (!RequireFields(document.RootElement, EnvelopeFields, out result))
                return false;
            // The version must be a JSON number that fits in an int: a quoted "20" or a value
            // beyond Int32 range fails as InvalidSchemaVersion.
            if (!document.RootElement.TryGetProperty("schemaVersion", out var schemaElement)
                || schemaElement.ValueKind != JsonValueKind.Number
                || !schemaElement.TryGetInt32(out var schemaVersion))
                return Fail(out result, Chapter3CodecFailureReason.InvalidSchemaVersion, "schemaVersion was invalid.");
            if (!SupportedReadSchemaVersions.Contains(schemaVersion))
                return Fail(out result, Chapter3CodecFailureReason.UnsupportedSchema, "Chapter 3 sidecar schema was unsupported.");

            // The text is deserialized into DTOs before any state-level key checks. A wrongly
            // typed value anywhere in the state, such as an enum written as a number, fails here
            // as MalformedJson even when the state also has unknown keys. The serializer skips
            // unknown keys rather than rejecting them, which is why the key walks below follow.
            var dto = JsonSerializer.Deserialize<EnvelopeDto>(json, Options);
            // Cross-checks the typed result against the version already read from the raw tree.
            if (dto is null || dto.SchemaVersion != schemaVersion)
                return Fail(out result, Chapter3CodecFailureReason.InvalidState, "Chapter 3 envelope was invalid.");
            // A state holding JSON null yields the envelope from CreateEmpty and success, without
            // any state checks.
            if (dto.State is null)
            {
                envelope = Chapter3SaveEnvelope.CreateEmpty();
                result = Chapter3CodecResult.Success();
                return true;
            }
            // Only an object state goes on to the key walk; any other kind is reported as
            // InvalidJsonType.
            var stateElement = document.RootElement.GetProperty("state");
            if (stateElement.ValueKind != JsonValueKind.Object)
                return Fail(out result, Chapter3CodecFailureReason.InvalidJsonType, "Chapter 3 state was not an object.");
            // Picks the allowed state keys. Version 7 misses the arms for 1 to 4 and matches < 9,
            // giving StateFieldsV8. Version 17 falls to the default arm, giving StateFieldsV18.
            // Versions 19 and 20 skip the switch and get StateFields.
            var fields = schemaVersion < 19
                ? schemaVersion switch
                {
                    1 => StateFieldsV1,
                    2 => StateFieldsV2,
                    3 => StateFieldsV3,
                    4 => StateFieldsV4,
                    < 9 => StateFieldsV8,
                    < 11 => StateFieldsV10,
                    < 12 => StateFieldsV11,
                    < 13 => StateFieldsV12,
                    < 14 => StateFieldsV13,
                    < 15 => StateFieldsV14,
                    < 16 => StateFieldsV15,
                    _ => StateFieldsV18
                }
                : StateFields;
            if (!ValidateFields(stateElement, fields, out result))
                return false;
            // Files from version 16 on only need the version 15 keys, so the sweep and raid keys
            // may be left out; older versions must have every allowed key. Only presence counts,
            // so a key holding null passes.
            if (!RequireFields(stateElement, schemaVersion >= 16 ? StateFieldsV15 : fields, out result)) return false;
            // Each nested check runs only for versions whose state has its key. The helpers call
            // GetProperty on that key, which would fail for a file lacking it, such as a version 2
            // file with no ledger.
            if (schemaVersion >= 2 && !ValidateJobBoard(stateElement, schemaVersion, out result)) return false;
            if (schemaVersion >= 3 && !ValidateLedger(stateElement, out result)) return false;
            if (schemaVersion >= 4 && !ValidateCuts(stateElement, out result)) return false;
            if (schemaVersion >= 5 && !ValidateReceipts(stateElement, out result)) return false;
            if (schemaVersion >= 9 && !ValidateNested(stateElement, "warehouseOffer", schemaVersion >= 10 ? WarehouseOfferFields : WarehouseOfferFieldsV9, out result)) return false;
            if (schemaVersion >= 13 && !ValidateDemand(stateElement, out result)) return false;
            if (schemaVersion >= 16 && !ValidateNested(stateElement, "sweep", SweepFields, out result)) return false;
            if (schemaVersion >= 19 && !ValidateRaid(stateElement, out result)) return false;
            // FromDto fills in values older versions lack, then Validate applies the state's own
            // rules; an ArgumentException from either ends as InvalidState.
            var state = FromDto(dto.State);
            state.Validate();
            // Restamped with the current version, so a later TrySerialize accepts it and writes
            // the full current shape.
            envelope = new Chapter3SaveEnvelope(
                CurrentSchemaVersion,
                state);
            result = Chapter3CodecResult.Success();
            return true;
        }
        catch (JsonException ex)
        {
            result = Chapter3CodecResult.Failure(Chapter3CodecFailureReason.MalformedJson, ex.Message);
            return false;
        }
        catch (System.ArgumentException ex)
        {
            result = Chapter3CodecResult.Failure(Chapter3CodecFailureReason.InvalidState, ex.Message);
            return false;
        }
        catch (InvalidOperationException ex)
        {
            result = Chapter3CodecResult.Failure(Chapter3CodecFailureReason.InvalidJsonType, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Checks the raid object of version 19 and later files; a missing or null raid passes.
    /// Otherwise the raid needs every RaidFields key, and slots must be an array. Each slot must be
    /// an object with take and state, each take an object with all five take keys, and each
    /// identity an object with storageGuid and slotIndex. An empty slots array passes.
    /// </summary>
    private static bool ValidateRaid(System.Text.Json.JsonElement state, out Chapter3CodecResult result)
    {
        result = Chapter3CodecResult.Success();
        // Result starts as success so the early returns of true report success.
        if (!state.TryGetProperty("raid", out var raid) || raid.ValueKind == System.Text.Json.JsonValueKind.Null) return true;
        if (raid.ValueKind != System.Text.Json.JsonValueKind.Object) return Fail(out result, Chapter3CodecFailureReason.InvalidJsonType, "Raid must be an object.");
        if (!ValidateFields(raid, RaidFields, out result) || !RequireFields(raid, RaidFields, out result)) return false;
        // slots is required by the check above, so GetProperty finds it; only its kind still needs
        // testing.
        var slots = raid.GetProperty("slots");
        if (slots.ValueKind != System.Text.Json.JsonValueKind.Array) return Fail(out result, Chapter3CodecFailureReason.InvalidJsonType, "Raid slots must be an array.");
        foreach (var slot in slots.EnumerateArray())
        {
            if (slot.ValueKind != System.Text.Json.JsonValueKind.Object) return Fail(out result, Chapter3CodecFailureReason.InvalidJsonType, "Raid slot must be an object.");
            // The wider set bounds the allowed keys and the narrower set the required ones, so
            // preFingerprintTotal may be absent.
            if (!ValidateFields(slot, RaidSlotFields, out result) || !RequireFields(slot, RaidSlotRequiredFields, out result)) return false;
            var take = slot.GetProperty("take");
            if (take.ValueKind != System.Text.Json.JsonValueKind.Object) return Fail(out result, Chapter3CodecFailureReason.InvalidJsonType, "Raid take must be an object.");
            if (!ValidateFields(take, RaidTakeFields, out result) || !RequireFields(take, RaidTakeFields, out result)) return false;
            var id = take.GetProperty("identity");
            if (id.ValueKind != System.Text.Json.JsonValueKind.Object) return Fail(out result, Chapter3CodecFailureReason.InvalidJsonType, "Raid identity must be an object.");
            if (!ValidateFields(id, RaidIdentityFields, out result) || !RequireFields(id, RaidIdentityFields, out result)) return false;
        }
        return true;
    }

    /// <summary>
    /// Checks the board and the records hanging from it with key sets picked by file version. The
    /// board must be a non-null object with every board key. openOffer, activeJob and
    /// lastCompletedJob may be null, and each non-null one must match its set exactly. Deeper
    /// records are checked only when their owner is an object and the version allows them.
    /// </summary>
    private static bool ValidateJobBoard(JsonElement stateElement, int version, out Chapter3CodecResult result)
    {
        var board = stateElement.GetProperty("jobBoard");
        if (board.ValueKind != JsonValueKind.Object)
            return Fail(out result, Chapter3CodecFailureReason.InvalidJsonType, "Chapter 3 job board was not an object.");
        // Version 7 gives JobBoardFieldsV7, version 5 gives JobBoardFieldsV5, and versions 2 to 4
        // give JobBoardFieldsV2.
        var boardFields = version >= 8 ? JobBoardFields
            : version >= 6 ? JobBoardFieldsV7
            : version >= 5 ? JobBoardFieldsV5
            : JobBoardFieldsV2;
        if (!ValidateFields(board, boardFields, out result))
            return false;
        if (!RequireFields(board, boardFields, out result))
            return false;
        // A version 18 file is below CurrentSchemaVersion, so it gets OfferFieldsV19, which allows
        // cashMovement but not shutdown; version 12 gets OfferFieldsV16.
        var offerFields = version >= CurrentSchemaVersion ? OfferFields : version >= 18 ? OfferFieldsV19 : version >= 17 ? OfferFieldsV17 : version >= 8 ? OfferFieldsV16 : OfferFieldsV7;
        if (!ValidateNested(board, "openOffer", offerFields, out result))
            return false;
        // Same ladder for the active job, with separate steps for 5, 6 and 7 because delivery
        // arrives in 6 and recovery in 7.
        var jobFields = version >= CurrentSchemaVersion ? JobFields : version >= 18 ? JobFieldsV19 : version >= 17 ? JobFieldsV17 : version >= 8 ? JobFieldsV16 : version >= 7 ? JobFieldsV7 : version >= 6 ? JobFieldsV6 : JobFieldsV5;
        if (!ValidateNested(board, "activeJob", jobFields, out result))
            return false;
        // activeJob is required by every board set, so GetProperty finds it, though it may hold
        // null.
        var activeJob = board.GetProperty("activeJob");
        if (activeJob.ValueKind == JsonValueKind.Object
            && !ValidateNested(activeJob, "delivery", DeliveryFields, out result))
            return false;
        if (activeJob.ValueKind == JsonValueKind.Object
            && !ValidateNested(activeJob, "recovery", RecoveryFields, out result))
            return false;
        // Storage runs exist from version 17; ValidateStorage returns success for a null offer or
        // job.
        if (version >= 17)
        {
            if (!ValidateStorage(board.GetProperty("openOffer"), out result) || !ValidateStorage(activeJob, out result)) return false;
        }
        // Before version 6, lastCompletedJob is not an allowed board key, so it is absent by this
        // point and ValidateNested passes it.
        var completionFields = version >= CurrentSchemaVersion ? CompletionFields : version >= 18 ? CompletionFieldsV19 : CompletionFieldsV17;
        if (!ValidateNested(board, "lastCompletedJob", completionFields, out result))
            return false;
        // From version 18, each non-null owner may carry a cashMovement object, and at the current
        // version also a shutdown object; each present one needs all of its keys.
        if (version >= 18)
            foreach (var owner in new[] { "openOffer", "activeJob", "lastCompletedJob" })
            {
                var record = board.GetProperty(owner);
                if (record.ValueKind == JsonValueKind.Object && !ValidateNested(record, "cashMovement", CashFields, out result)) return false;
                if (version >= CurrentSchemaVersion && record.ValueKind == JsonValueKind.Object
                    && !ValidateNested(record, "shutdown", ShutdownFields, out result)) return false;
            }
        // typesSeen must be an array, empty allowed; a null value fails here even though
        // RequireFields only checked that the key is present.
        if (!board.TryGetProperty("typesSeen", out var typesSeen) || typesSeen.ValueKind != JsonValueKind.Array)
            return Fail(out result, Chapter3CodecFailureReason.InvalidJsonType, "Chapter 3 seen types were not an array.");
        result = Chapter3CodecResult.Success();
        return true;
    }

    /// <summary>
    /// Checks one owner's storageRun. A null owner, or a missing or null run, passes. A present run
    /// needs all StorageFields keys, route included. The route must then be a non-null object whose
    /// pickup and handoff are each null or an object with all five drop keys.
    /// </summary>
    private static bool ValidateStorage(System.Text.Json.JsonElement owner, out Chapter3CodecResult result)
    {
        result = Chapter3CodecResult.Success();
        if (owner.ValueKind != System.Text.Json.JsonValueKind.Object) return true;
        if (!ValidateNested(owner, "storageRun", StorageFields, out result)) return false;
        if (!owner.TryGetProperty("storageRun", out var run) || run.ValueKind == System.Text.Json.JsonValueKind.Null) return true;
        if (!ValidateNested(run, "route", StorageRouteFields, out result)) return false;
        var route = run.GetProperty("route");
        // ValidateNested above lets a null route through and fails any other non-object kind, so
        // this catches a null route and reports it as InvalidState.
        if (route.ValueKind != System.Text.Json.JsonValueKind.Object)
            return Fail(out result, Chapter3CodecFailureReason.InvalidState, "Storage route was missing.");
        return ValidateNested(route, "pickup", StorageDropFields, out result)
            && ValidateNested(route, "handoff", StorageDropFields, out result);
    }

    /// <summary>
    /// Requires a non-null ledger object with entries, lastProcessedDay and nextId. Entries must be
    /// an array of objects, each with every make-good key and a valid source; an empty array
    /// passes.
    /// </summary>
    private static bool ValidateLedger(JsonElement stateElement, out Chapter3CodecResult result)
    {
        var ledger = stateElement.GetProperty("ledger");
        if (ledger.ValueKind != JsonValueKind.Object)
            return Fail(out result, Chapter3CodecFailureReason.InvalidJsonType, "Chapter 3 ledger was not an object.");
        if (!ValidateFields(ledger, LedgerFields, out result))
            return false;
        if (!RequireFields(ledger, LedgerFields, out result))
            return false;
        if (!ledger.TryGetProperty("entries", out var entries) || entries.ValueKind != JsonValueKind.Array)
            return Fail(out result, Chapter3CodecFailureReason.InvalidJsonType, "Chapter 3 make-good entries were not an array.");
        foreach (var entry in entries.EnumerateArray())
        {
            if (entry.ValueKind != JsonValueKind.Object)
                return Fail(out result, Chapter3CodecFailureReason.InvalidJsonType, "Chapter 3 make-good entry was not an object.");
            if (!ValidateFields(entry, MakeGoodFields, out result))
                return false;
            if (!RequireFields(entry, MakeGoodFields, out result))
                return false;
            if (!ValidateSource(entry, out result))
                return false;
        }

        result = Chapter3CodecResult.Success();
        return true;
    }

    /// <summary>
    /// Same shape as the ledger check: a non-null cuts object with both keys, and an entries array,
    /// empty allowed, of objects carrying every cut key.
    /// </summary>
    private static bool ValidateCuts(JsonElement stateElement, out Chapter3CodecResult result)
    {
        var cuts = stateElement.GetProperty("cuts");
        if (cuts.ValueKind != JsonValueKind.Object)
            return Fail(out result, Chapter3CodecFailureReason.InvalidJsonType, "Chapter 3 cuts were not an object.");
        if (!ValidateFields(cuts, CutsFields, out result))
            return false;
        if (!RequireFields(cuts, CutsFields, out result))
            return false;
        if (!cuts.TryGetProperty("entries", out var entries) || entries.ValueKind != JsonValueKind.Array)
            return Fail(out result, Chapter3CodecFailureReason.InvalidJsonType, "Chapter 3 cut entries were not an array.");
        foreach (var entry in entries.EnumerateArray())
        {
            if (entry.ValueKind != JsonValueKind.Object)
                return Fail(out result, Chapter3CodecFailureReason.InvalidJsonType, "Chapter 3 cut entry was not an object.");
            if (!ValidateFields(entry, CutFields, out result))
                return false;
            if (!RequireFields(entry, CutFields, out result))
                return false;
        }

        result = Chapter3CodecResult.Success();
        return true;
    }

    /// <summary>
    /// presentationReceipts must be an array, never null but possibly empty, and each receipt an
    /// object with exactly correlationId and revision.
    /// </summary>
    private static bool ValidateReceipts(JsonElement stateElement, out Chapter3CodecResult result)
    {
        if (!stateElement.TryGetProperty("presentationReceipts", out var receipts)
            || receipts.ValueKind != JsonValueKind.Array)
            return Fail(out result, Chapter3CodecFailureReason.InvalidJsonType, "Chapter 3 presentation receipts were not an array.");
        foreach (var receipt in receipts.EnumerateArray())
        {
            if (receipt.ValueKind != JsonValueKind.Object)
                return Fail(out result, Chapter3CodecFailureReason.InvalidJsonType, "Chapter 3 presentation receipt was not an object.");
            if (!ValidateFields(receipt, ReceiptFields, out result))
                return false;
            if (!RequireFields(receipt, ReceiptFields, out result))
                return false;
        }
        result = Chapter3CodecResult.Success();
        return true;
    }

    /// <summary>
    /// Checks the demand keys of version 13 and later files. activeDemand must be null or complete,
    /// and likewise its pendingRemoval. madeProductIds must be a non-null array holding only
    /// strings, so a null id inside it fails. lastDemandOutcome must be null or complete.
    /// </summary>
    private static bool ValidateDemand(JsonElement stateElement, out Chapter3CodecResult result)
    {
        if (!ValidateNested(stateElement, "activeDemand", DemandFields, out result)) return false;
        if (stateElement.TryGetProperty("activeDemand", out var demandElement)
            && demandElement.ValueKind == JsonValueKind.Object
            && !ValidateNested(demandElement, "pendingRemoval", DemandPendingRemovalFields, out result))
            return false;
        if (!stateElement.TryGetProperty("madeProductIds", out var made) || made.ValueKind != JsonValueKind.Array)
            return Fail(out result, Chapter3CodecFailureReason.InvalidJsonType, "Chapter 3 made products were not an array.");
        foreach (var id in made.EnumerateArray())
            if (id.ValueKind != JsonValueKind.String)
                return Fail(out result, Chapter3CodecFailureReason.InvalidJsonType, "Chapter 3 made product id was not a string.");
        if (!ValidateNested(stateElement, "lastDemandOutcome", DemandOutcomeFields, out result)) return false;
        result = Chapter3CodecResult.Success();
        return true;
    }

    /// <summary>
    /// Picks the key set for a make-good source by its kind string, compared exactly, so
    /// "failedJob" in lower case is an unknown kind and fails as InvalidState. The chosen set is
    /// both allowed and required, so a MissedCut source that also carries jobId fails as
    /// UnknownField.
    /// </summary>
    private static bool ValidateSource(JsonElement entry, out Chapter3CodecResult result)
    {
        if (!entry.TryGetProperty("source", out var source) || source.ValueKind != JsonValueKind.Object)
            return Fail(out result, Chapter3CodecFailureReason.InvalidJsonType, "Chapter 3 make-good source was not an object.");
        if (!source.TryGetProperty("kind", out var kind) || kind.ValueKind != JsonValueKind.String)
            return Fail(out result, Chapter3CodecFailureReason.InvalidJsonType, "Chapter 3 make-good source kind was invalid.");
        var fields = kind.GetString() switch
        {
            "FailedJob" => FailedJobSourceFields,
            "MissedCut" => MissedCutSourceFields,
            "MissedDemand" => MissedDemandSourceFields,
            _ => null,
        };
        if (fields is null)
            return Fail(out result, Chapter3CodecFailureReason.InvalidState, $"Chapter 3 make-good source kind was unknown: {kind}.");
        if (!ValidateFields(source, fields, out result))
            return false;
        if (!RequireFields(source, fields, out result))
            return false;
        result = Chapter3CodecResult.Success();
        return true;
    }

    /// <summary>
    /// Shared check for an optional nested object. A missing key or JSON null passes, any other
    /// non-object kind fails as InvalidJsonType, and an object must have exactly the keys in
    /// fields, with values left unchecked. Callers that need the key itself make it required on the
    /// parent.
    /// </summary>
    private static bool ValidateNested(
        JsonElement parent,
        string property,
        HashSet<string> fields,
        out Chapter3CodecResult result)
    {
        if (!parent.TryGetProperty(property, out var element))
        {
            result = Chapter3CodecResult.Success();
            return true;
        }
        if (element.ValueKind == JsonValueKind.Null)
        {
            result = Chapter3CodecResult.Success();
            return true;
        }
        if (element.ValueKind != JsonValueKind.Object)
            return Fail(out result, Chapter3CodecFailureReason.InvalidJsonType, $"Chapter 3 {property} was not an object.");
        if (!ValidateFields(element, fields, out result))
            return false;
        if (!RequireFields(element, fields, out result))
            return false;
        result = Chapter3CodecResult.Success();
        return true;
    }

    /// <summary>
    /// Rejects the first key not in the set and any key seen a second time; JsonDocument keeps
    /// repeated keys, so the seen set is what catches them. Example:
    /// {"schemaVersion":20,"schemaVersion":20,"state":null} fails on the second schemaVersion.
    /// Comparison is ordinal, so "SchemaVersion" counts as unknown.
    /// </summary>
    private static bool ValidateFields(JsonElement element, HashSet<string> fields, out Chapter3CodecResult result)
    {
        var seen = new HashSet<string>(System.StringComparer.Ordinal);
        foreach (var property in element.EnumerateObject())
        {
            if (!fields.Contains(property.Name) || !seen.Add(property.Name))
                return Fail(out result, Chapter3CodecFailureReason.UnknownField, $"Unknown or duplicate field: {property.Name}.");
        }
        result = Chapter3CodecResult.Success();
        return true;
    }

    /// <summary>
    /// Fails on a key that is absent, while a key holding null counts as present. When several keys
    /// are missing, the one named depends on the set's enumeration order.
    /// </summary>
    private static bool RequireFields(JsonElement element, HashSet<string> fields, out Chapter3CodecResult result)
    {
        foreach (var field in fields)
            if (!element.TryGetProperty(field, out _))
                return Fail(out result, Chapter3CodecFailureReason.MissingRequiredField, $"Required field was missing: {field}.");
        result = Chapter3CodecResult.Success();
        return true;
    }

    /// <summary>
    /// Lets a check set result and return false in one statement.
    /// </summary>
    private static bool Fail(out Chapter3CodecResult result, Chapter3CodecFailureReason reason, string message)
    {
        result = Chapter3CodecResult.Failure(reason, message);
        return false;
    }

    /// <summary>
    /// Builds an ordinal, case-sensitive set; every key set here uses this comparer, and the sets
    /// built from another set pass it explicitly.
    /// </summary>
    private static HashSet<string> Set(params string[] values) => new(values, System.StringComparer.Ordinal);

    /// <summary>
    /// Copies the model into DTOs field by field. Null nested values stay null and are written as
    /// JSON null, since the shared options do not skip nulls, so a saved file has every state key
    /// the current version allows. The raid journal is turned into a JsonElement with the same
    /// options, and FromDto turns it back into a Chapter3RaidJournal.
    /// </summary>
    private static StateDto ToDto(Chapter3State state) => new()
    {
        PlayerId = state.PlayerId,
        Phase = state.Phase,
        StartElapsedDay = state.StartElapsedDay,
        LastProcessedElapsedDay = state.LastProcessedElapsedDay,
        Revision = state.Revision,
        JobBoard = ToBoardDto(state.JobBoard),
        Ledger = ToLedgerDto(state.Ledger),
        Cuts = ToCutsDto(state.Cuts),
        PresentationReceipts = state.PresentationReceipts.Select(receipt => new ReceiptDto
        {
            CorrelationId = receipt.CorrelationId,
            Revision = receipt.Revision,
        }).ToList(),
        PaymentShortfallCount = state.PaymentShortfallCount,
        WarehouseOffer = state.WarehouseOffer is null ? null : new WarehouseOfferDto
        {
            OpenedDay = state.WarehouseOffer.OpenedDay,
            LastReminderWeek = state.WarehouseOffer.LastReminderWeek,
            Purchased = state.WarehouseOffer.Purchased,
            PurchasedDay = state.WarehouseOffer.PurchasedDay,
            NotReadyCount = state.WarehouseOffer.NotReadyCount,
            FellThroughCount = state.WarehouseOffer.FellThroughCount,
        },
        ArthurVisitPending = state.ArthurVisitPending,
        ArthurVisitMissedEvenings = state.ArthurVisitMissedEvenings,
        ArthurVisitLastAttemptedDay = state.ArthurVisitLastAttemptedDay,
        ArthurCooperationDelivered = state.ArthurCooperationDelivered,
        ArthurWarningFollowups = state.ArthurWarningFollowups,
        ArthurRanOffs = state.ArthurRanOffs,
        ArthurBeatings = state.ArthurBeatings,
        ActiveDemand = state.ActiveDemand is null ? null : ToDemandDto(state.ActiveDemand),
        MadeProductIds = state.MadeProductIds.ToList(),
        LastDemandWeek = state.LastDemandWeek,
        NextDemandId = state.NextDemandId,
        LastDemandOutcome = state.LastDemandOutcome is null ? null : new DemandOutcomeDto
        {
            DemandId = state.LastDemandOutcome.DemandId,
            ProductName = state.LastDemandOutcome.ProductName,
            LeftUnits = state.LastDemandOutcome.LeftUnits,
            Amount = state.LastDemandOutcome.Amount,
            Completed = state.LastDemandOutcome.Completed,
        },
        WarehouseCapacityTier = state.WarehouseCapacityTier,
        DemandsCompleted = state.DemandsCompleted,
        CheckpointTargetCode = state.CheckpointTargetCode,
        CheckpointTargetDay = state.CheckpointTargetDay,
        Sweep = state.Sweep,
        LastSweepStartMinutes = state.LastSweepStartMinutes,
        Raid = state.Raid is null ? null : System.Text.Json.JsonSerializer.SerializeToElement(state.Raid, Options),
        LastRaidSuccessMinutes = state.LastRaidSuccessMinutes,
    };

    /// <summary>
    /// Builds the model from DTOs, supplying defaults for keys that older versions lack or hold as
    /// null. The last attempted visit day and the last demand week become -1, and the next demand
    /// id and capacity tier become 1. A missing board, ledger or cuts, as in a version 1 file,
    /// becomes its Empty value. DemandsCompleted falls back to 1 when the last outcome is completed
    /// and to 0 otherwise, so a version 13 file with a completed outcome loads as 1.
    /// </summary>
    private static Chapter3State FromDto(StateDto dto)
    {
        // Arguments are positional, so their order must follow the Chapter3State constructor.
        var state = new Chapter3State(
            dto.PlayerId,
            dto.Phase,
            dto.StartElapsedDay,
            dto.LastProcessedElapsedDay,
            dto.Revision,
            dto.JobBoard is null ? Chapter3JobBoard.Empty : FromBoardDto(dto.JobBoard),
            dto.Ledger is null ? Chapter3MakeGoodLedger.Empty : FromLedgerDto(dto.Ledger),
            dto.Cuts is null ? Chapter3WeeklyCuts.Empty : FromCutsDto(dto.Cuts),
            dto.PresentationReceipts is null ? new List<Chapter3PresentationReceipt>() : dto.PresentationReceipts.Select(receipt => new Chapter3PresentationReceipt(receipt.CorrelationId, receipt.Revision)).ToList(),
            dto.PaymentShortfallCount,
            dto.WarehouseOffer is null ? null : new Chapter3WarehouseOffer(dto.WarehouseOffer.OpenedDay, dto.WarehouseOffer.LastReminderWeek, dto.WarehouseOffer.Purchased, dto.WarehouseOffer.PurchasedDay, dto.WarehouseOffer.NotReadyCount, dto.WarehouseOffer.FellThroughCount),
            dto.ArthurVisitPending,
            dto.ArthurVisitMissedEvenings,
            dto.ArthurVisitLastAttemptedDay ?? -1,
            dto.ArthurCooperationDelivered,
            dto.ArthurWarningFollowups,
            dto.ArthurRanOffs,
            dto.ArthurBeatings,
            dto.ActiveDemand is null ? null : FromDemandDto(dto.ActiveDemand),
            dto.MadeProductIds ?? new List<string>(),
            dto.LastDemandWeek ?? -1,
            dto.NextDemandId ?? 1,
            dto.LastDemandOutcome is null ? null : new Chapter3DemandOutcome(dto.LastDemandOutcome.DemandId, dto.LastDemandOutcome.ProductName, dto.LastDemandOutcome.LeftUnits, dto.LastDemandOutcome.Amount, dto.LastDemandOutcome.Completed),
            dto.WarehouseCapacityTier ?? 1,
            dto.DemandsCompleted ?? (dto.LastDemandOutcome?.Completed == true ? 1 : 0),
            dto.CheckpointTargetCode,
            dto.CheckpointTargetDay,
            dto.Sweep,
            dto.LastSweepStartMinutes);
        // The raid journal and its timestamp are set after construction through a with expression;
        // a missing or null raid gives a null journal.
        return state with
        {
            Raid = dto.Raid is { ValueKind: not System.Text.Json.JsonValueKind.Null }
                ? System.Text.Json.JsonSerializer.Deserialize<Chapter3RaidJournal>(dto.Raid.Value, Options)
                : null,
            LastRaidSuccessMinutes = dto.LastRaidSuccessMinutes
        };
    }

    /// <summary>
    /// Copies a production demand, including its pending removal when present. FromDemandDto
    /// reverses it in constructor order, so a new demand member needs changes in both methods and
    /// in DemandFields.
    /// </summary>
    private static DemandDto ToDemandDto(Chapter3ProductionDemand demand) => new()
    {
        DemandId = demand.DemandId, ProductId = demand.ProductId, ProductName = demand.ProductName,
        ProductType = demand.ProductType, Quantity = demand.Quantity, UnitValue = demand.UnitValue,
        IssueDay = demand.IssueDay, DueDay = demand.DueDay, FreshCount = demand.FreshCount,
        Delivered = demand.Delivered, PaidTotal = demand.PaidTotal, LastTakeUnits = demand.LastTakeUnits,
        HandOverCount = demand.HandOverCount,
        HqDoorX = demand.HqDoorX, HqDoorY = demand.HqDoorY, HqDoorZ = demand.HqDoorZ,
        PendingRemoval = demand.PendingRemoval is null ? null : new DemandPendingRemovalDto
        {
            SlotIndex = demand.PendingRemoval.SlotIndex,
            PreQuantity = demand.PendingRemoval.PreQuantity,
            PackageCount = demand.PendingRemoval.PackageCount,
            Units = demand.PendingRemoval.Units,
        }
    };

    /// <summary>
    /// Positional arguments in the Chapter3ProductionDemand constructor order; null door
    /// coordinates are passed on unchanged.
    /// </summary>
    private static Chapter3ProductionDemand FromDemandDto(DemandDto dto) => new(
        dto.DemandId, dto.ProductId, dto.ProductName, dto.ProductType, dto.Quantity, dto.UnitValue,
        dto.IssueDay, dto.DueDay, dto.FreshCount, dto.Delivered, dto.PaidTotal, dto.LastTakeUnits,
        dto.HandOverCount,
        dto.HqDoorX, dto.HqDoorY, dto.HqDoorZ,
        dto.PendingRemoval is null ? null : new Chapter3DemandPendingRemoval(
            dto.PendingRemoval.SlotIndex, dto.PendingRemoval.PreQuantity,
            dto.PendingRemoval.PackageCount, dto.PendingRemoval.Units));

    /// <summary>
    /// Maps the board to its DTO. Storage, shutdown and cash records are model types handed to the
    /// serializer as they are. Delivery and recovery are copied into their own DTOs, with the
    /// recovery's two drop points flattened into prefixed fields.
    /// </summary>
    private static JobBoardDto ToBoardDto(Chapter3JobBoard board) => new()
    {
        OpenOffer = board.OpenOffer is null
            ? null
            : new OfferDto
            {
                OfferId = board.OpenOffer.OfferId,
                JobType = board.OpenOffer.JobType,
                Reward = board.OpenOffer.Reward,
                OfferedDay = board.OpenOffer.OfferedDay,
                RespondByDay = board.OpenOffer.RespondByDay,
                ProductId = board.OpenOffer.ProductId,
                ProductName = board.OpenOffer.ProductName,
                StorageRun = board.OpenOffer.StorageRun,
                Shutdown = board.OpenOffer.Shutdown,
                CashMovement = board.OpenOffer.CashMovement,
            },
        ActiveJob = board.ActiveJob is null
            ? null
            : new JobDto
            {
                JobId = board.ActiveJob.JobId,
                OfferId = board.ActiveJob.OfferId,
                JobType = board.ActiveJob.JobType,
                Reward = board.ActiveJob.Reward,
                AcceptedDay = board.ActiveJob.AcceptedDay,
                DeadlineDay = board.ActiveJob.DeadlineDay,
                ExtensionUsed = board.ActiveJob.ExtensionUsed,
                AcceptedGameMinutes = board.ActiveJob.AcceptedGameMinutes,
                ExpiresGameMinutes = board.ActiveJob.ExpiresGameMinutes,
                StorageRun = board.ActiveJob.StorageRun,
                Shutdown = board.ActiveJob.Shutdown,
                CashMovement = board.ActiveJob.CashMovement,
                Delivery = board.ActiveJob.Delivery is null
                    ? null
                    : new DeliveryDto
                    {
                        DropGuid = board.ActiveJob.Delivery.DropGuid,
                        DropName = board.ActiveJob.Delivery.DropName,
                        DropX = board.ActiveJob.Delivery.DropX,
                        DropY = board.ActiveJob.Delivery.DropY,
                        DropZ = board.ActiveJob.Delivery.DropZ,
                        ProductId = board.ActiveJob.Delivery.ProductId,
                        ProductName = board.ActiveJob.Delivery.ProductName,
                        PackagingId = board.ActiveJob.Delivery.PackagingId,
                        PackagingName = board.ActiveJob.Delivery.PackagingName,
                        BrickCount = board.ActiveJob.Delivery.BrickCount,
                        RemovalConfirmed = board.ActiveJob.Delivery.RemovalConfirmed,
                    },
                Recovery = board.ActiveJob.Recovery is null
                    ? null
                    : new RecoveryDto
                    {
                        PickupGuid = board.ActiveJob.Recovery.Pickup.Guid,
                        PickupName = board.ActiveJob.Recovery.Pickup.Name,
                        PickupX = board.ActiveJob.Recovery.Pickup.X,
                        PickupY = board.ActiveJob.Recovery.Pickup.Y,
                        PickupZ = board.ActiveJob.Recovery.Pickup.Z,
                        HandoffGuid = board.ActiveJob.Recovery.Handoff.Guid,
                        HandoffName = board.ActiveJob.Recovery.Handoff.Name,
                        HandoffX = board.ActiveJob.Recovery.Handoff.X,
                        HandoffY = board.ActiveJob.Recovery.Handoff.Y,
                        HandoffZ = board.ActiveJob.Recovery.Handoff.Z,
                        ProductId = board.ActiveJob.Recovery.ProductId,
                        ProductName = board.ActiveJob.Recovery.ProductName,
                        PackagingId = board.ActiveJob.Recovery.PackagingId,
                        PackagingName = board.ActiveJob.Recovery.PackagingName,
                        BrickCount = board.ActiveJob.Recovery.BrickCount,
                        StagedSlotIndex = board.ActiveJob.Recovery.StagedSlotIndex,
                        Staged = board.ActiveJob.Recovery.Staged,
                        Custody = board.ActiveJob.Recovery.Custody,
                        RemovalConfirmed = board.ActiveJob.Recovery.RemovalConfirmed,
                    },
            },
        CooldownUntilDay = board.CooldownUntilDay,
        LastProcessedDay = board.LastProcessedDay,
        LastTypeOffered = board.LastTypeOffered,
        TypesSeen = board.TypesSeen.ToList(),
        RefusalStreak = board.RefusalStreak,
        NellHintIssued = board.NellHintIssued,
        CooperationVisitIssued = board.CooperationVisitIssued,
        SuccessfulJobs = board.SuccessfulJobs,
        SuccessfulJobsSinceWarehousePurchase = board.SuccessfulJobsSinceWarehousePurchase,
        NextOfferId = board.NextOfferId,
        LastDeclinedOfferId = board.LastDeclinedOfferId,
        LastExpiredOfferId = board.LastExpiredOfferId,
        LastRefusedOfferId = board.LastRefusedOfferId,
        LastCompletedJob = board.LastCompletedJob is null
            ? null
            : new CompletionDto
            {
                JobId = board.LastCompletedJob.JobId,
                JobType = board.LastCompletedJob.JobType,
                Reward = board.LastCompletedJob.Reward,
                CashMovement = board.LastCompletedJob.CashMovement,
                Shutdown = board.LastCompletedJob.Shutdown,
            },
        LastEmergencySupplyOfferId = board.LastEmergencySupplyOfferId,
        NextJobId = board.NextJobId,
    };

    /// <summary>
    /// Rebuilds the offer, the active job and then the board. The storage, cash and shutdown
    /// records go through object initializers rather than constructor arguments, and they are null
    /// when read from files older than the versions that added them.
    /// </summary>
    private static Chapter3JobBoard FromBoardDto(JobBoardDto dto)
    {
        var offer = dto.OpenOffer is null
            ? null
            : new Chapter3JobOffer(
                dto.OpenOffer.OfferId,
                dto.OpenOffer.JobType,
                dto.OpenOffer.Reward,
                dto.OpenOffer.OfferedDay,
                dto.OpenOffer.RespondByDay,
                dto.OpenOffer.ProductId,
                dto.OpenOffer.ProductName)
            {
                StorageRun = dto.OpenOffer.StorageRun,
                CashMovement = dto.OpenOffer.CashMovement,
                Shutdown = dto.OpenOffer.Shutdown,
            };
        var activeJob = dto.ActiveJob is null
            ? null
            : new Chapter3ActiveJob(
                dto.ActiveJob.JobId,
                dto.ActiveJob.OfferId,
                dto.ActiveJob.JobType,
                dto.ActiveJob.Reward,
                dto.ActiveJob.AcceptedDay,
                dto.ActiveJob.DeadlineDay,
                dto.ActiveJob.ExtensionUsed,
                dto.ActiveJob.Delivery is null
                    ? null
                    : new Chapter3DeadDropDelivery(
                        dto.ActiveJob.Delivery.DropGuid,
                        dto.ActiveJob.Delivery.DropName,
                        dto.ActiveJob.Delivery.DropX,
                        dto.ActiveJob.Delivery.DropY,
                        dto.ActiveJob.Delivery.DropZ,
                        dto.ActiveJob.Delivery.ProductId,
                        dto.ActiveJob.Delivery.ProductName,
                        dto.ActiveJob.Delivery.PackagingId,
                        dto.ActiveJob.Delivery.PackagingName,
                        dto.ActiveJob.Delivery.BrickCount,
                        dto.ActiveJob.Delivery.RemovalConfirmed),
                dto.ActiveJob.Recovery is null
                    ? null
                    : new Chapter3PackageRecovery(
                        new Chapter3RecoveryDrop(
                            dto.ActiveJob.Recovery.PickupGuid,
                            dto.ActiveJob.Recovery.PickupName,
                            dto.ActiveJob.Recovery.PickupX,
                            dto.ActiveJob.Recovery.PickupY,
                            dto.ActiveJob.Recovery.PickupZ),
                        new Chapter3RecoveryDrop(
                            dto.ActiveJob.Recovery.HandoffGuid,
                            dto.ActiveJob.Recovery.HandoffName,
                            dto.ActiveJob.Recovery.HandoffX,
                            dto.ActiveJob.Recovery.HandoffY,
                            dto.ActiveJob.Recovery.HandoffZ),
                        dto.ActiveJob.Recovery.ProductId,
                        dto.ActiveJob.Recovery.ProductName,
                        dto.ActiveJob.Recovery.PackagingId,
                        dto.ActiveJob.Recovery.PackagingName,
                        dto.ActiveJob.Recovery.BrickCount,
                        dto.ActiveJob.Recovery.StagedSlotIndex,
                        dto.ActiveJob.Recovery.Staged,
                        dto.ActiveJob.Recovery.Custody,
                        dto.ActiveJob.Recovery.RemovalConfirmed),
                dto.ActiveJob.AcceptedGameMinutes, dto.ActiveJob.ExpiresGameMinutes)
            {
                // Assigned after the constructor runs, in the same way as for the offer above.
                StorageRun = dto.ActiveJob.StorageRun,
                CashMovement = dto.ActiveJob.CashMovement,
                Shutdown = dto.ActiveJob.Shutdown,
            };
        // Positional in the Chapter3JobBoard constructor order; a null typesSeen is replaced by an
        // empty list.
        return new Chapter3JobBoard(
            offer,
            activeJob,
            dto.CooldownUntilDay,
            dto.LastProcessedDay,
            dto.LastTypeOffered,
            dto.TypesSeen ?? new List<Chapter3JobType>(),
            dto.RefusalStreak,
            dto.NellHintIssued,
            dto.CooperationVisitIssued,
            dto.SuccessfulJobs,
            dto.SuccessfulJobsSinceWarehousePurchase,
            dto.NextOfferId,
            dto.NextJobId,
            dto.LastDeclinedOfferId,
            dto.LastExpiredOfferId,
            dto.LastRefusedOfferId,
            dto.LastCompletedJob is null
                ? null
                : new Chapter3JobCompletion(
                    dto.LastCompletedJob.JobId,
                    dto.LastCompletedJob.JobType,
                    dto.LastCompletedJob.Reward)
                {
                    CashMovement = dto.LastCompletedJob.CashMovement,
                    Shutdown = dto.LastCompletedJob.Shutdown,
                },
            dto.LastEmergencySupplyOfferId);
    }

    /// <summary>
    /// Copies each make-good entry, turning its source into the tagged SourceDto.
    /// </summary>
    private static LedgerDto ToLedgerDto(Chapter3MakeGoodLedger ledger) => new()
    {
        Entries = ledger.Entries.Select(entry => new MakeGoodDto
        {
            Id = entry.Id,
            Source = ToSourceDto(entry.Source),
            Amount = entry.Amount,
            OpenedDay = entry.OpenedDay,
            DueDay = entry.DueDay,
            Status = entry.Status,
            Stage = entry.Stage,
            WarningDeliveredDay = entry.WarningDeliveredDay,
            BeatingDeliveredDay = entry.BeatingDeliveredDay,
        }).ToList(),
        LastProcessedDay = ledger.LastProcessedDay,
        NextId = ledger.NextId,
    };

    /// <summary>
    /// Tags each source subtype with the kind string that ValidateSource and FromSourceDto expect,
    /// filling only that kind's members. Any other subtype throws ArgumentException, which
    /// TrySerialize reports as InvalidState. A new source subtype therefore needs a case here, in
    /// FromSourceDto and in ValidateSource, plus a key set.
    /// </summary>
    private static SourceDto ToSourceDto(Chapter3MakeGoodSource source)
    {
        return source switch
        {
            Chapter3FailedJobSource failure => new SourceDto
            {
                Kind = "FailedJob",
                JobId = failure.JobId,
                JobType = failure.JobType,
            },
            Chapter3MissedCutSource cut => new SourceDto
            {
                Kind = "MissedCut",
                WeekIndex = cut.WeekIndex,
            },
            Chapter3MissedDemandSource demand => new SourceDto
            {
                Kind = "MissedDemand",
                DemandId = demand.DemandId,
            },
            _ => throw new System.ArgumentException($"Chapter 3 make-good source was unknown: {source.GetType().Name}.", nameof(source)),
        };
    }

    /// <summary>
    /// A null entries list becomes empty; each entry's source must carry its kind-specific id, or
    /// FromSourceDto throws.
    /// </summary>
    private static Chapter3MakeGoodLedger FromLedgerDto(LedgerDto dto)
    {
        return new Chapter3MakeGoodLedger(
            dto.Entries is null ? new List<Chapter3MakeGood>() : dto.Entries.Select(entry => new Chapter3MakeGood(
                entry.Id,
                FromSourceDto(entry.Source),
                entry.Amount,
                entry.OpenedDay,
                entry.DueDay,
                entry.Status,
                entry.Stage,
                entry.WarningDeliveredDay,
                entry.BeatingDeliveredDay)).ToList(),
            dto.LastProcessedDay,
            dto.NextId);
    }

    /// <summary>
    /// Turns the tag back into a subtype. A null source, an unknown kind or a missing member for
    /// the kind throws ArgumentException, which TryDeserialize reports as InvalidState. Example: a
    /// MissedCut source with "weekIndex": null passes the key check, since the key is present, and
    /// fails here.
    /// </summary>
    private static Chapter3MakeGoodSource FromSourceDto(SourceDto? dto)
    {
        return dto?.Kind switch
        {
            "FailedJob" => new Chapter3FailedJobSource(
                dto.JobId ?? throw new System.ArgumentException("Chapter 3 make-good job id was missing.", nameof(dto)),
                dto.JobType ?? throw new System.ArgumentException("Chapter 3 make-good job type was missing.", nameof(dto))),
            "MissedCut" => new Chapter3MissedCutSource(
                dto.WeekIndex ?? throw new System.ArgumentException("Chapter 3 make-good week index was missing.", nameof(dto))),
            "MissedDemand" => new Chapter3MissedDemandSource(
                dto.DemandId ?? throw new System.ArgumentException("Chapter 3 make-good demand id was missing.", nameof(dto))),
            _ => throw new System.ArgumentException($"Chapter 3 make-good source kind was unknown: {dto?.Kind}.", nameof(dto)),
        };
    }

    /// <summary>
    /// Copies each weekly cut and the processing day.
    /// </summary>
    private static CutsDto ToCutsDto(Chapter3WeeklyCuts cuts) => new()
    {
        Entries = cuts.Entries.Select(entry => new CutDto
        {
            WeekIndex = entry.WeekIndex,
            Amount = entry.Amount,
            DueDay = entry.DueDay,
            GraceUntilDay = entry.GraceUntilDay,
            Status = entry.Status,
        }).ToList(),
        LastProcessedDay = cuts.LastProcessedDay,
    };

    /// <summary>
    /// A null entries list becomes empty; the other values pass through unchanged.
    /// </summary>
    private static Chapter3WeeklyCuts FromCutsDto(CutsDto dto)
    {
        return new Chapter3WeeklyCuts(
            dto.Entries is null ? new List<Chapter3WeeklyCut>() : dto.Entries.Select(entry => new Chapter3WeeklyCut(
                entry.WeekIndex,
                entry.Amount,
                entry.DueDay,
                entry.GraceUntilDay,
                entry.Status)).ToList(),
            dto.LastProcessedDay);
    }

    /// <summary>
    /// Wire shape of the root; the camel-case policy turns the property names into schemaVersion
    /// and state.
    /// </summary>
    private sealed class EnvelopeDto
    {
        public int SchemaVersion { get; set; }
        public StateDto? State { get; set; }
    }

    /// <summary>
    /// Wire shape of the state. Members are nullable where FromDto needs to tell a missing value
    /// from a stored one. Non-nullable members take their type default when the key is absent, for
    /// example 0 for PaymentShortfallCount in a version 4 file.
    /// </summary>
    private sealed class StateDto
    {
        public string? PlayerId { get; set; }
        public Chapter3Phase Phase { get; set; }
        public int? StartElapsedDay { get; set; }
        public int LastProcessedElapsedDay { get; set; }
        public long Revision { get; set; }
        public JobBoardDto? JobBoard { get; set; }
        public LedgerDto? Ledger { get; set; }
        public CutsDto? Cuts { get; set; }
        public List<ReceiptDto>? PresentationReceipts { get; set; }
        public int PaymentShortfallCount { get; set; }
        public WarehouseOfferDto? WarehouseOffer { get; set; }
        public Chapter3ArthurVisitKind ArthurVisitPending { get; set; }
        public int ArthurVisitMissedEvenings { get; set; }
        /// <summary>
        /// Nullable so that an absent or null value becomes -1 in FromDto.
        /// </summary>
        public int? ArthurVisitLastAttemptedDay { get; set; }
        public bool ArthurCooperationDelivered { get; set; }
        public int ArthurWarningFollowups { get; set; }
        public int ArthurRanOffs { get; set; }
        public int ArthurBeatings { get; set; }
        public DemandDto? ActiveDemand { get; set; }
        public List<string>? MadeProductIds { get; set; }
        public int? LastDemandWeek { get; set; }
        public int? NextDemandId { get; set; }
        public DemandOutcomeDto? LastDemandOutcome { get; set; }
        public int? WarehouseCapacityTier { get; set; }
        /// <summary>
        /// Nullable so that FromDto can derive it from the last outcome when a file lacks it.
        /// </summary>
        public int? DemandsCompleted { get; set; }
        public string? CheckpointTargetCode { get; set; }
        public int? CheckpointTargetDay { get; set; }
        /// <summary>
        /// Serialized through the model type's own members, which must line up with SweepFields.
        /// </summary>
        public Chapter3Sweep? Sweep { get; set; }
        public double? LastSweepStartMinutes { get; set; }
        /// <summary>
        /// Held as raw JSON, so the typed journal is built only in FromDto, after ValidateRaid has
        /// checked its keys.
        /// </summary>
        public JsonElement? Raid { get; set; }
        public double? LastRaidSuccessMinutes { get; set; }
    }

    /// <summary>
    /// Door coordinates are nullable; the counters read 0 when their values are absent.
    /// </summary>
    private sealed class DemandDto
    {
        public string? DemandId { get; set; }
        public string? ProductId { get; set; }
        public string? ProductName { get; set; }
        public Chapter3DemandProductType ProductType { get; set; }
        public int Quantity { get; set; }
        public int UnitValue { get; set; }
        public int IssueDay { get; set; }
        public int DueDay { get; set; }
        public int FreshCount { get; set; }
        public int Delivered { get; set; }
        public int PaidTotal { get; set; }
        public int LastTakeUnits { get; set; }
        public int HandOverCount { get; set; }
        public double? HqDoorX { get; set; }
        public double? HqDoorY { get; set; }
        public double? HqDoorZ { get; set; }
        public DemandPendingRemovalDto? PendingRemoval { get; set; }
    }

    private sealed class DemandPendingRemovalDto
    {
        public int SlotIndex { get; set; }
        public int PreQuantity { get; set; }
        public int PackageCount { get; set; }
        public int Units { get; set; }
    }

    private sealed class DemandOutcomeDto
    {
        public string? DemandId { get; set; }
        public string? ProductName { get; set; }
        public int LeftUnits { get; set; }
        public int Amount { get; set; }
        public bool Completed { get; set; }
    }

    private sealed class WarehouseOfferDto
    {
        public int OpenedDay { get; set; }
        public int LastReminderWeek { get; set; }
        public bool Purchased { get; set; }
        public int? PurchasedDay { get; set; }
        public int NotReadyCount { get; set; }
        public int FellThroughCount { get; set; }
    }

    /// <summary>
    /// Its eighteen properties are exactly the JobBoardFields keys, so a freshly written board
    /// passes ValidateJobBoard at the current version.
    /// </summary>
    private sealed class JobBoardDto
    {
        public OfferDto? OpenOffer { get; set; }
        public JobDto? ActiveJob { get; set; }
        public int? CooldownUntilDay { get; set; }
        public int LastProcessedDay { get; set; }
        public Chapter3JobType? LastTypeOffered { get; set; }
        public List<Chapter3JobType>? TypesSeen { get; set; }
        public int RefusalStreak { get; set; }
        public bool NellHintIssued { get; set; }
        public bool CooperationVisitIssued { get; set; }
        public int SuccessfulJobs { get; set; }
        public int SuccessfulJobsSinceWarehousePurchase { get; set; }
        public int NextOfferId { get; set; }
        public int? LastDeclinedOfferId { get; set; }
        public int? LastExpiredOfferId { get; set; }
        public int? LastRefusedOfferId { get; set; }
        public CompletionDto? LastCompletedJob { get; set; }
        public int? LastEmergencySupplyOfferId { get; set; }
        public int NextJobId { get; set; }
    }

    /// <summary>
    /// Its ten properties are exactly the OfferFields keys; the three record-typed members are
    /// model types written as they are.
    /// </summary>
    private sealed class OfferDto
    {
        public Chapter3CashMovement? CashMovement { get; set; }
        public Chapter3Shutdown? Shutdown { get; set; }
        public Chapter3StorageRun? StorageRun { get; set; }
        public int OfferId { get; set; }
        public Chapter3JobType JobType { get; set; }
        public int Reward { get; set; }
        public int OfferedDay { get; set; }
        public int RespondByDay { get; set; }
        public string? ProductId { get; set; }
        public string? ProductName { get; set; }
    }

    /// <summary>
    /// Its fourteen properties are exactly the JobFields keys; the game-minute timestamps are
    /// nullable because files before version 8 lack them.
    /// </summary>
    private sealed class JobDto
    {
        public Chapter3CashMovement? CashMovement { get; set; }
        public Chapter3Shutdown? Shutdown { get; set; }
        public Chapter3StorageRun? StorageRun { get; set; }
        public int JobId { get; set; }
        public int OfferId { get; set; }
        public Chapter3JobType JobType { get; set; }
        public int Reward { get; set; }
        public int AcceptedDay { get; set; }
        public int DeadlineDay { get; set; }
        public bool ExtensionUsed { get; set; }
        public DeliveryDto? Delivery { get; set; }
        public RecoveryDto? Recovery { get; set; }
        public double? AcceptedGameMinutes { get; set; }
        public double? ExpiresGameMinutes { get; set; }
    }

    /// <summary>
    /// Flattened recovery: both drop points' guid, name and coordinates sit side by side, matching
    /// RecoveryFields.
    /// </summary>
    private sealed class RecoveryDto
    {
        public string? PickupGuid { get; set; }
        public string? PickupName { get; set; }
        public double PickupX { get; set; }
        public double PickupY { get; set; }
        public double PickupZ { get; set; }
        public string? HandoffGuid { get; set; }
        public string? HandoffName { get; set; }
        public double HandoffX { get; set; }
        public double HandoffY { get; set; }
        public double HandoffZ { get; set; }
        public string? ProductId { get; set; }
        public string? ProductName { get; set; }
        public string? PackagingId { get; set; }
        public string? PackagingName { get; set; }
        public int BrickCount { get; set; }
        public int StagedSlotIndex { get; set; }
        public bool Staged { get; set; }
        public bool Custody { get; set; }
        public bool RemovalConfirmed { get; set; }
    }

    private sealed class DeliveryDto
    {
        public string? DropGuid { get; set; }
        public string? DropName { get; set; }
        public double DropX { get; set; }
        public double DropY { get; set; }
        public double DropZ { get; set; }
        public string? ProductId { get; set; }
        public string? ProductName { get; set; }
        public string? PackagingId { get; set; }
        public string? PackagingName { get; set; }
        public int BrickCount { get; set; }
        public bool RemovalConfirmed { get; set; }
    }

    /// <summary>
    /// Cash and shutdown are null for completions read from files before versions 18 and 20.
    /// </summary>
    private sealed class CompletionDto
    {
        public Chapter3CashMovement? CashMovement { get; set; }
        public Chapter3Shutdown? Shutdown { get; set; }
        public int JobId { get; set; }
        public Chapter3JobType JobType { get; set; }
        public int Reward { get; set; }
    }

    private sealed class LedgerDto
    {
        public List<MakeGoodDto>? Entries { get; set; }
        public int LastProcessedDay { get; set; }
        public int NextId { get; set; }
    }

    private sealed class MakeGoodDto
    {
        public int Id { get; set; }
        public SourceDto? Source { get; set; }
        public int Amount { get; set; }
        public int OpenedDay { get; set; }
        public int DueDay { get; set; }
        public Chapter3MakeGoodStatus Status { get; set; }
        public Chapter3MakeGoodStage Stage { get; set; }
        public int? WarningDeliveredDay { get; set; }
        public int? BeatingDeliveredDay { get; set; }
    }

    private sealed class CutsDto
    {
        public List<CutDto>? Entries { get; set; }
        public int LastProcessedDay { get; set; }
    }

    private sealed class CutDto
    {
        public int WeekIndex { get; set; }
        public int Amount { get; set; }
        public int DueDay { get; set; }
        public int GraceUntilDay { get; set; }
        public Chapter3WeeklyCutStatus Status { get; set; }
    }

    private sealed class ReceiptDto
    {
        public string? CorrelationId { get; set; }
        public long Revision { get; set; }
    }

    /// <summary>
    /// Tagged form for make-good sources: Kind picks the subtype, and only that subtype's members
    /// are set.
    /// </summary>
    private sealed class SourceDto
    {
        public string? Kind { get; set; }
        /// <summary>
        /// Unlike every other DTO here, null members are left out on write, so each written source
        /// carries only its kind's keys, which ValidateSource then requires exactly.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? JobId { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Chapter3JobType? JobType { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? WeekIndex { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? DemandId { get; set; }
    }
}
