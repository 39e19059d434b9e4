/*
 * Reads and writes one sidecar file for a typed envelope, handing encoding, decoding, merging and
 * empty-state creation to option delegates and disk access to a file-system abstraction. Every
 * public method holds the lock that SidecarLocks.For returns for the sidecar file path for its
 * whole body. An update validates the incoming envelope, loads the current one from disk, and
 * merges the two. It then writes the serialized result atomically, or returns Idempotent without
 * writing when the merge says so. The exception policy decides how load exceptions become Read
 * failures. StorageFailures filters the read to I/O-style exceptions, any other value catches
 * everything in the load core, and CatchAll adds a further wrapper in TryLoad.
 */
using System;

namespace OrganizedCrime.Core.Persistence;

/// <summary>Binds <see cref="SidecarPath"/> to <see cref="ISidecarFileSystem"/> and a typed
/// envelope contract; owns the per-file lock, the atomic writer, and the exception firewall.</summary>
public sealed class SidecarStore<TEnvelope> where TEnvelope : class
{
    private readonly ISidecarFileSystem _fileSystem;
    private readonly SidecarStoreOptions<TEnvelope> _options;

    public SidecarStore(SidecarPath path, ISidecarFileSystem fileSystem, SidecarStoreOptions<TEnvelope> options)
    {
        Path = path ?? throw new ArgumentNullException(nameof(path));
        _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        _options = options ?? throw new ArgumentNullException(nameof(options));

        // The delegates are checked once here so load and update paths can call them with the
        // null-forgiving operator.
        if (options.CreateEmpty is null)
        {
            throw new ArgumentNullException(nameof(options) + "." + nameof(options.CreateEmpty));
        }

        if (options.Deserialize is null)
        {
            throw new ArgumentNullException(nameof(options) + "." + nameof(options.Deserialize));
        }

        if (options.SerializeForValidation is null)
        {
            throw new ArgumentNullException(nameof(options) + "." + nameof(options.SerializeForValidation));
        }

        if (options.MergeCurrent is null)
        {
            throw new ArgumentNullException(nameof(options) + "." + nameof(options.MergeCurrent));
        }

        if (options.SerializeForWrite is null)
        {
            throw new ArgumentNullException(nameof(options) + "." + nameof(options.SerializeForWrite));
        }
    }

    public SidecarPath Path { get; }

    public bool TryLoad(out SidecarLoadResult<TEnvelope> result)
    {
        // The same lock is taken by TryUpdate and TryPreserveRawContents, so a load does not
        // observe a half-finished update from another caller using that lock.
        lock (SidecarLocks.For(Path.SidecarFilePath))
        {
            if (_options.ExceptionPolicy == SidecarExceptionPolicy.CatchAll)
            {
                try
                {
                    // Firewall: unexpected file-system failures become Failed+Read(I/O); no raw original path is stored.
                    result = LoadCore();
                }
                catch (Exception ex)
                {
                    // The firewall result carries no failure kind, message or raw
                    // contents; only the exception message survives, under the Read stage.
                    result = new SidecarLoadResult<TEnvelope>(
                        false,
                        SidecarLoadStatus.Failed,
                        default(TEnvelope),
                        string.Empty,
                        string.Empty,
                        null,
                        new SidecarIoFailure(SidecarIoStage.Read, ex.Message));
                }
            }
            else
            {
                result = LoadCore();
            }

            // The return value mirrors result.Succeeded; a missing file counts as success with
            // Empty status.
            return result.Succeeded;
        }
    }

    public bool TryUpdate(TEnvelope incoming, out SidecarUpdateResult<TEnvelope> result)
    {
        lock (SidecarLocks.For(Path.SidecarFilePath))
        {
            // Validation runs before any disk access, so an invalid incoming envelope is rejected
            // without reading the current file.
            SidecarEncodeOutcome validation = _options.SerializeForValidation!(incoming);
            if (!validation.Ok)
            {
                result = new SidecarUpdateResult<TEnvelope>(
                    false,
                    SidecarUpdateStatus.Rejected,
                    default(TEnvelope),
                    validation.FailureKind,
                    validation.Message,
                    SidecarIoFailure.None);
                return false;
            }

            // Reads disk while still holding SidecarLocks.For(Path.SidecarFilePath), so concurrent TryUpdate calls for the same file cannot interleave their read, merge, and write steps and lose updates.
            SidecarLoadResult<TEnvelope> currentLoad = LoadCore();
            // Any failure to load the current state, including a decode failure of existing
            // contents, rejects the update and passes through that failure's kind, message and I/O
            // failure.
            if (!currentLoad.Succeeded)
            {
                result = new SidecarUpdateResult<TEnvelope>(
                    false,
                    SidecarUpdateStatus.Rejected,
                    default(TEnvelope),
                    currentLoad.FailureKind,
                    currentLoad.Message,
                    currentLoad.IoFailure);
                return false;
            }

            // The merge always receives a non-null current envelope: either the decoded file or,
            // when the file is missing, the one CreateEmpty built.
            SidecarMergeOutcome<TEnvelope> merge = _options.MergeCurrent!(currentLoad.Envelope!, incoming);
            if (!merge.Proceed)
            {
                result = new SidecarUpdateResult<TEnvelope>(
                    false,
                    SidecarUpdateStatus.Rejected,
                    default(TEnvelope),
                    merge.FailureKind,
                    merge.Message,
                    SidecarIoFailure.None);
                return false;
            }

            // An idempotent merge returns success with the merged envelope and skips serialization
            // and the write, so the file is left as it was.
            if (merge.Idempotent)
            {
                result = new SidecarUpdateResult<TEnvelope>(
                    true,
                    SidecarUpdateStatus.Idempotent,
                    merge.Envelope,
                    string.Empty,
                    string.Empty,
                    SidecarIoFailure.None);
                return true;
            }

            // The merged envelope is serialized separately from the earlier validation of the
            // incoming one, and that serialized text is what reaches disk.
            SidecarEncodeOutcome write = _options.SerializeForWrite!(merge.Envelope!);
            if (!write.Ok)
            {
                result = new SidecarUpdateResult<TEnvelope>(
                    false,
                    SidecarUpdateStatus.Rejected,
                    default(TEnvelope),
                    write.FailureKind,
                    write.Message,
                    SidecarIoFailure.None);
                return false;
            }

            SidecarIoFailure ioFailure;
            // The write uses the store's exception policy, so its failures come back as an I/O
            // failure in the result rather than a failure kind.
            if (!SidecarFileIO.TryWriteAtomically(
                    _fileSystem,
                    Path.SidecarDirectory,
                    Path.SidecarFilePath,
                    write.Json!,
                    _options.ExceptionPolicy,
                    out ioFailure))
            {
                result = new SidecarUpdateResult<TEnvelope>(
                    false,
                    SidecarUpdateStatus.Rejected,
                    default(TEnvelope),
                    string.Empty,
                    string.Empty,
                    ioFailure);
                return false;
            }

            result = new SidecarUpdateResult<TEnvelope>(
                true,
                SidecarUpdateStatus.Updated,
                merge.Envelope,
                string.Empty,
                string.Empty,
                SidecarIoFailure.None);
            return true;
        }
    }

    public bool TryPreserveRawContents(string rawContents, out SidecarUpdateResult<TEnvelope> result)
    {
        lock (SidecarLocks.For(Path.SidecarFilePath))
        {
            // This preserves already-unreadable contents and must remain callable when the sidecar deserializer itself is the failure being salvaged.
            SidecarIoFailure ioFailure;
            // No serializer or deserializer runs here; the given string is written verbatim, and
            // the result reports Updated with no envelope.
            if (!SidecarFileIO.TryWriteAtomically(
                    _fileSystem,
                    Path.SidecarDirectory,
                    Path.SidecarFilePath,
                    rawContents,
                    _options.ExceptionPolicy,
                    out ioFailure))
            {
                result = new SidecarUpdateResult<TEnvelope>(
                    false,
                    SidecarUpdateStatus.Rejected,
                    default(TEnvelope),
                    string.Empty,
                    string.Empty,
                    ioFailure);
                return false;
            }

            result = new SidecarUpdateResult<TEnvelope>(
                true,
                SidecarUpdateStatus.Updated,
                default(TEnvelope),
                string.Empty,
                string.Empty,
                SidecarIoFailure.None);
            return true;
        }
    }

    /// <summary>
    /// StorageFailures catches only storage exceptions; any other policy value takes the catch-all
    /// path below, which is also the path the CatchAll firewall wraps.
    /// </summary>
    private SidecarLoadResult<TEnvelope> LoadCore()
    {
        // StorageFailures takes the filtered path; every other policy value, CatchAll included,
        // runs the broad try below.
        if (_options.ExceptionPolicy == SidecarExceptionPolicy.StorageFailures)
        {
            return LoadCoreFiltered();
        }

        try
        {
            // Catches broadly so OverflowException and other native load failures also downgrade to a Read/I/O result.
            if (!_fileSystem.FileExists(Path.SidecarFilePath))
            {
                // A missing file is a successful Empty load carrying a freshly created envelope,
                // so the first update merges against empty state.
                return new SidecarLoadResult<TEnvelope>(
                    true,
                    SidecarLoadStatus.Empty,
                    _options.CreateEmpty!(),
                    string.Empty,
                    string.Empty,
                    null,
                    SidecarIoFailure.None);
            }

            string raw = _fileSystem.ReadAllText(Path.SidecarFilePath);
            SidecarDecodeOutcome<TEnvelope> decode = _options.Deserialize!(raw);
            if (!decode.Ok)
            {
                // On a decode failure this path keeps the raw text in the result alongside the
                // decoder's failure kind and message.
                return new SidecarLoadResult<TEnvelope>(
                    false,
                    SidecarLoadStatus.Failed,
                    default(TEnvelope),
                    decode.FailureKind,
                    decode.Message,
                    raw,
                    SidecarIoFailure.None);
            }

            return new SidecarLoadResult<TEnvelope>(
                true,
                SidecarLoadStatus.Loaded,
                decode.Envelope,
                string.Empty,
                string.Empty,
                null,
                SidecarIoFailure.None);
        }
        catch (Exception ex)
        {
            // Any exception here, from existence check, read or decoder, becomes a Failed result
            // with a Read-stage I/O failure and no raw text.
            return new SidecarLoadResult<TEnvelope>(
                false,
                SidecarLoadStatus.Failed,
                default(TEnvelope),
                string.Empty,
                string.Empty,
                null,
                new SidecarIoFailure(SidecarIoStage.Read, ex.Message));
        }
    }

    private SidecarLoadResult<TEnvelope> LoadCoreFiltered()
    {
        // In this path FileExists and Deserialize run outside any try, so their exceptions
        // propagate out of TryLoad or TryUpdate; only the read itself is filtered.
        if (!_fileSystem.FileExists(Path.SidecarFilePath))
        {
            return new SidecarLoadResult<TEnvelope>(
                true,
                SidecarLoadStatus.Empty,
                _options.CreateEmpty!(),
                string.Empty,
                string.Empty,
                null,
                SidecarIoFailure.None);
        }

        string raw;
        try
        {
            raw = _fileSystem.ReadAllText(Path.SidecarFilePath);
        }
        catch (Exception ex) when (
            ex is System.IO.IOException ||
            ex is UnauthorizedAccessException ||
            ex is InvalidOperationException)
        {
            return new SidecarLoadResult<TEnvelope>(
                false,
                SidecarLoadStatus.Failed,
                default(TEnvelope),
                string.Empty,
                string.Empty,
                null,
                new SidecarIoFailure(SidecarIoStage.Read, ex.Message));
        }

        SidecarDecodeOutcome<TEnvelope> decode = _options.Deserialize!(raw);

        if (!decode.Ok)
        {
            // Unlike the broad path, a decode failure here carries no raw text in the result.
            return new SidecarLoadResult<TEnvelope>(
                false,
                SidecarLoadStatus.Failed,
                default(TEnvelope),
                decode.FailureKind,
                decode.Message,
                null,
                SidecarIoFailure.None);
        }

        return new SidecarLoadResult<TEnvelope>(
            true,
            SidecarLoadStatus.Loaded,
            decode.Envelope,
            string.Empty,
            string.Empty,
            null,
            SidecarIoFailure.None);
    }
}
