/*
 * Adapts a generic sidecar store to chapter-three save envelopes. It supplies codec-based encoding
 * and decoding and a revision-based merge rule, and it maps the generic outcomes into
 * chapter-specific result types. Loads and raw-content preservation go through one store built in
 * the constructor. Each update builds its own store, so the bytes written are the JSON produced
 * during validation. Failure kinds travel as plain strings from MapKind and Merge into MapReason,
 * so those three must use the same spellings.
 */
using System;
using OrganizedCrime.Core.Persistence;
using OrganizedCrime.Model;

namespace OrganizedCrime.Persistence
{
    public sealed class Chapter3StateStore
    {
        /// <summary>
        /// Shared store used by TryLoad and TryPreserveRawContents; its write step serializes the
        /// envelope again rather than reusing validated JSON.
        /// </summary>
        private readonly SidecarStore<Chapter3SaveEnvelope> _store;
        private readonly ISidecarFileSystem _fileSystem;
        public Chapter3StateStore(Chapter3SavePath savePath, ISidecarFileSystem fileSystem = null)
        {
            SavePath = savePath ?? throw new ArgumentNullException(nameof(savePath));
            // Falls back to the default file system when the caller passes none, so the field is
            // never null.
            _fileSystem = fileSystem ?? new SidecarDefaultFileSystem();
            _store = new SidecarStore<Chapter3SaveEnvelope>(savePath.Inner, _fileSystem, new SidecarStoreOptions<Chapter3SaveEnvelope>
            {
                CreateEmpty = Chapter3SaveEnvelope.CreateEmpty,
                Deserialize = Deserialize,
                SerializeForValidation = Serialize,
                MergeCurrent = Merge,
                SerializeForWrite = Serialize
            });
        }

        public Chapter3SavePath SavePath { get; }

        public bool TryLoad(out Chapter3StoreLoadResult result)
        {
            // The store's boolean is returned unchanged; the mapped result is built whether or not
            // the load succeeded.
            var loaded = _store.TryLoad(out var load);
            result = MapLoad(load);
            return loaded;
        }

        /// <summary>
        /// Wraps the state with the codec's current schema version; a null state is not rejected
        /// here but travels inside the envelope to the merge and codec checks.
        /// </summary>
        public bool TryUpdate(Chapter3State state, out Chapter3StoreUpdateResult result)
            => TryUpdate(new Chapter3SaveEnvelope(Chapter3SaveCodec.CurrentSchemaVersion, state), out result);

        public bool TryUpdate(Chapter3SaveEnvelope incoming, out Chapter3StoreUpdateResult result)
        {
            // A null envelope is rejected before any store is built, with InvalidState and no
            // stored envelope.
            if (incoming == null)
            {
                result = new Chapter3StoreUpdateResult(false, Chapter3StoreUpdateStatus.Rejected, null, Chapter3StoreFailureReason.InvalidState, "Incoming chapter envelope was null.");
                return false;
            }

            // Captured by the validation and write lambdas below: holds the JSON from the latest
            // validation serialization, or null if that serialization failed.
            string validatedJson = null;
            // Built per call because its lambdas close over validatedJson; the write step returns
            // that captured string instead of serializing a second time.
            var store = new SidecarStore<Chapter3SaveEnvelope>(SavePath.Inner, _fileSystem, new SidecarStoreOptions<Chapter3SaveEnvelope>
            {
                CreateEmpty = Chapter3SaveEnvelope.CreateEmpty,
                Deserialize = Deserialize,
                SerializeForValidation = envelope =>
                {
                    var outcome = Serialize(envelope);
                    validatedJson = outcome.Ok ? outcome.Json : null;
                    return outcome;
                },
                MergeCurrent = Merge,
                SerializeForWrite = _ => SidecarEncodeOutcome.Succeeded(validatedJson)
            });
            var update = store.TryUpdate(incoming, out var storeResult);
            result = MapUpdate(storeResult);
            return update;
        }

        public bool TryPreserveRawContents(string rawContents, out Chapter3StoreUpdateResult result)
        {
            // On failure the store's update result is mapped like any other rejection.
            if (!_store.TryPreserveRawContents(rawContents, out var storeResult))
            {
                result = MapUpdate(storeResult);
                return false;
            }
            // Success reports Updated with a null envelope, since only raw text was kept.
            result = new Chapter3StoreUpdateResult(true, Chapter3StoreUpdateStatus.Updated, null, Chapter3StoreFailureReason.None, "Quarantined chapter sidecar bytes were preserved.");
            return true;
        }

        /// <summary>
        /// Converts the codec's try-pattern result into a decode outcome, turning the codec reason
        /// into a string kind through MapKind.
        /// </summary>
        private static SidecarDecodeOutcome<Chapter3SaveEnvelope> Deserialize(string json)
            => Chapter3SaveCodec.TryDeserialize(json, out var decoded, out var result)
                ? SidecarDecodeOutcome<Chapter3SaveEnvelope>.Succeeded(decoded)
                : SidecarDecodeOutcome<Chapter3SaveEnvelope>.Failed(MapKind(result.Reason), result.Message);

        private static SidecarEncodeOutcome Serialize(Chapter3SaveEnvelope incoming)
            => Chapter3SaveCodec.TrySerialize(incoming, out var json, out var result)
                ? SidecarEncodeOutcome.Succeeded(json)
                : SidecarEncodeOutcome.Failed(MapKind(result.Reason), result.Message);

        /// <summary>
        /// A missing state counts as revision -1. A player mismatch is checked first, and only when
        /// both states exist. With a stored revision of 5: incoming 4 is StaleRevision; incoming 5
        /// equal to current replays current; incoming 5 otherwise is RevisionConflict; incoming 6
        /// proceeds.
        /// </summary>
        private static SidecarMergeOutcome<Chapter3SaveEnvelope> Merge(Chapter3SaveEnvelope current, Chapter3SaveEnvelope incoming)
        {
            var currentRevision = current.State?.Revision ?? -1L;
            var incomingRevision = incoming.State?.Revision ?? -1L;
            if (current.State != null && incoming.State != null && incoming.State.PlayerId != current.State.PlayerId)
                return SidecarMergeOutcome<Chapter3SaveEnvelope>.Reject("RevisionConflict", "Chapter player identity conflicted.");
            if (incomingRevision < currentRevision)
                return SidecarMergeOutcome<Chapter3SaveEnvelope>.Reject("StaleRevision", "Incoming chapter revision was stale.");
            if (incomingRevision == currentRevision && current.Equals(incoming))
                return SidecarMergeOutcome<Chapter3SaveEnvelope>.ReplayCurrent(current);
            if (incomingRevision == currentRevision)
                return SidecarMergeOutcome<Chapter3SaveEnvelope>.Reject("RevisionConflict", "Incoming chapter revision conflicted with stored state.");
            return SidecarMergeOutcome<Chapter3SaveEnvelope>.ProceedWith(incoming);
        }

        private static Chapter3StoreLoadResult MapLoad(SidecarLoadResult<Chapter3SaveEnvelope> load)
        {
            if (load.Status == SidecarLoadStatus.Loaded)
                return new Chapter3StoreLoadResult(true, Chapter3StoreLoadStatus.Loaded, load.Envelope, Chapter3StoreFailureReason.None, "Chapter sidecar was loaded.");
            if (load.Status == SidecarLoadStatus.Empty)
                return new Chapter3StoreLoadResult(true, Chapter3StoreLoadStatus.Empty, load.Envelope, Chapter3StoreFailureReason.None, "Chapter sidecar was absent; using empty envelope.");
            // An IO failure takes precedence: it yields SidecarReadFailed with the IO detail and
            // no raw contents. Otherwise the reason comes from the failure kind, and the raw file
            // contents are passed on.
            return new Chapter3StoreLoadResult(false, Chapter3StoreLoadStatus.Failed, null, load.IoFailure.Stage != SidecarIoStage.None ? Chapter3StoreFailureReason.SidecarReadFailed : MapReason(load.FailureKind), load.IoFailure.Stage != SidecarIoStage.None ? load.IoFailure.Detail : load.Message, load.IoFailure.Stage != SidecarIoStage.None ? null : load.RawContents);
        }

        private static Chapter3StoreUpdateResult MapUpdate(SidecarUpdateResult<Chapter3SaveEnvelope> update)
        {
            switch (update.Status)
            {
                case SidecarUpdateStatus.Updated:
                    return new Chapter3StoreUpdateResult(true, Chapter3StoreUpdateStatus.Updated, update.Envelope, Chapter3StoreFailureReason.None, "Chapter update was stored.");
                case SidecarUpdateStatus.Idempotent:
                    return new Chapter3StoreUpdateResult(true, Chapter3StoreUpdateStatus.Idempotent, update.Envelope, Chapter3StoreFailureReason.None, "Chapter update was already stored.");
                default:
                    // Covers every status other than Updated and Idempotent; an IO stage other
                    // than None wins over the failure kind.
                    return new Chapter3StoreUpdateResult(false, Chapter3StoreUpdateStatus.Rejected, null, update.IoFailure.Stage != SidecarIoStage.None ? MapIoReason(update.IoFailure.Stage) : MapReason(update.FailureKind), update.IoFailure.Stage != SidecarIoStage.None ? update.IoFailure.Detail : update.Message);
            }
        }

        /// <summary>
        /// Every codec reason except SerializationFailed collapses to InvalidState.
        /// </summary>
        private static string MapKind(Chapter3CodecFailureReason reason)
            => reason == Chapter3CodecFailureReason.SerializationFailed
                ? "SerializationFailed"
                : "InvalidState";

        /// <summary>
        /// Throws on any kind string not listed, so new kinds from Merge or MapKind must be added
        /// here.
        /// </summary>
        private static Chapter3StoreFailureReason MapReason(string kind) => kind switch
        {
            "SerializationFailed" => Chapter3StoreFailureReason.SerializationFailed,
            "InvalidState" => Chapter3StoreFailureReason.InvalidState,
            "StaleRevision" => Chapter3StoreFailureReason.StaleRevision,
            "RevisionConflict" => Chapter3StoreFailureReason.RevisionConflict,
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown sidecar failure kind.")
        };
        /// <summary>
        /// Creating and writing the temporary file share one reason. None or an unlisted stage
        /// throws, but MapUpdate only calls this when the stage is not None.
        /// </summary>
        private static Chapter3StoreFailureReason MapIoReason(SidecarIoStage stage) => stage switch
        {
            SidecarIoStage.Read => Chapter3StoreFailureReason.SidecarReadFailed,
            SidecarIoStage.CreateDirectory => Chapter3StoreFailureReason.DirectoryCreationFailed,
            SidecarIoStage.CreateTemporaryPath or SidecarIoStage.WriteTemporary => Chapter3StoreFailureReason.TemporaryFileWriteFailed,
            SidecarIoStage.ReplaceAtomically => Chapter3StoreFailureReason.AtomicReplacementFailed,
            _ => throw new ArgumentOutOfRangeException(nameof(stage), stage, "Unknown sidecar IO stage.")
        };
    }
}
