/*
 * Checks the chapter 3 sidecar store and its JSON codec against a temporary save folder. Writes go
 * through a temporary file that is then replaced into place. A load reports empty, loaded, or
 * failed with the raw text kept, and each update is checked against the stored revision and
 * player. The codec tests pin each reason a sidecar is rejected, and check that only the current
 * schema and valid states are written.
 */
using OrganizedCrime.Core.Persistence;
using OrganizedCrime.Model;
using OrganizedCrime.Persistence;

namespace OrganizedCrime.Tests;

public sealed class PersistenceTests : IDisposable
{
    /// <summary>
    /// A fresh temporary save per test; Dispose deletes it.
    /// </summary>
    private readonly string _save = Directory.CreateTempSubdirectory("oc-save-").FullName;

    public void Dispose() => Directory.Delete(_save, true);

    /// <summary>
    /// Each call builds a new store over the same path. Passing a file system replaces the real
    /// one, so a test can make a single step fail.
    /// </summary>
    private Chapter3StateStore Store(ISidecarFileSystem? fileSystem = null)
    {
        Assert.True(Chapter3SavePath.TryCreate(_save, out var path, out _));
        return new Chapter3StateStore(path!, fileSystem);
    }

    /// <summary>
    /// Where the store writes within the save: an OrganizedCrime folder holding chapter3.json.
    /// </summary>
    private string SidecarFile => Path.Combine(_save, "OrganizedCrime", "chapter3.json");

    /// <summary>A started chapter with the day-0 offer on the board.</summary>
    internal static Chapter3State StartedState(string playerId = "host-1")
        => Chapter3State.ProcessDayTick(Chapter3State.CreateInitial(playerId), 4, true).State;

    [Fact]
    public void StoreWritesThroughATemporaryFileAndLoadsTheStateBack()
    {
        var store = Store();
        var state = StartedState();

        Assert.True(store.TryUpdate(state, out var update));
        Assert.Equal(Chapter3StoreUpdateStatus.Updated, update.Status);
        // After the write only the sidecar is left in the folder, so the temporary file was moved
        // into place, not left behind.
        Assert.Equal(new[] { SidecarFile }, Directory.GetFiles(Path.GetDirectoryName(SidecarFile)!));

        // A second store instance reads the same state back from disk.
        Assert.True(Store().TryLoad(out var load));
        Assert.Equal(Chapter3StoreLoadStatus.Loaded, load.Status);
        Assert.Equal(state, load.Envelope!.State);
        // The same revision again is a replay, not a second write.
        Assert.True(store.TryUpdate(state, out var replay));
        Assert.Equal(Chapter3StoreUpdateStatus.Idempotent, replay.Status);
    }

    [Fact]
    public void AFailedReplaceKeepsTheOldFileAndRemovesTheTemporaryOne()
    {
        var state = StartedState();
        Assert.True(Store().TryUpdate(state, out _));
        var before = File.ReadAllText(SidecarFile);

        var failing = new FailingReplace();
        // A higher revision is needed, because resending the stored one would count as a replay
        // and never reach the replace.
        Assert.False(Store(failing).TryUpdate(state with { Revision = state.Revision + 1 }, out var update));

        Assert.Equal(Chapter3StoreFailureReason.AtomicReplacementFailed, update.FailureReason);
        // The failed replace leaves the previous sidecar byte for byte and deletes the temporary
        // file the store created.
        Assert.Equal(before, File.ReadAllText(SidecarFile));
        Assert.False(File.Exists(failing.Temporary));
    }

    [Fact]
    public void AMissingSidecarLoadsAsAnEmptyEnvelope()
    {
        Assert.True(Store().TryLoad(out var load));
        Assert.Equal(Chapter3StoreLoadStatus.Empty, load.Status);
        // A missing file is not a failure: the load succeeds with an envelope whose state is null.
        Assert.Null(load.Envelope!.State);
    }

    [Fact]
    public void AnUnreadableSidecarFailsWithItsBytesAndIsQuarantinedNotOverwritten()
    {
        const string contents = "{\"schemaVersion\":20,\"state\":";
        Directory.CreateDirectory(Path.GetDirectoryName(SidecarFile)!);
        File.WriteAllText(SidecarFile, contents);
        var store = Store();

        // Truncated JSON fails the load as InvalidState and hands back the text that was read.
        Assert.False(store.TryLoad(out var load));
        Assert.Equal(Chapter3StoreFailureReason.InvalidState, load.FailureReason);
        Assert.Equal(contents, load.RawContents);

        // A save on top of it is refused, and the quarantine path writes the bytes back verbatim.
        Assert.False(store.TryUpdate(StartedState(), out _));
        // Preserving writes that raw text back, so the file stays exactly as it was found.
        Assert.True(store.TryPreserveRawContents(load.RawContents!, out var kept));
        Assert.True(kept.Succeeded);
        Assert.Equal(contents, File.ReadAllText(SidecarFile));
    }

    [Fact]
    public void ASaveForAnotherPlayerOrAnOlderRevisionIsRejected()
    {
        var store = Store();
        var state = StartedState();
        // Stores a revision one above the started state's.
        Assert.True(store.TryUpdate(state with { Revision = state.Revision + 1 }, out _));

        // Sending the lower revision afterwards fails as stale. A state for another player at
        // revision 9 fails as a conflict rather than replacing this player's sidecar.
        Assert.False(store.TryUpdate(state, out var stale));
        Assert.Equal(Chapter3StoreFailureReason.StaleRevision, stale.FailureReason);
        Assert.False(store.TryUpdate(StartedState("someone-else") with { Revision = 9 }, out var foreign));
        Assert.Equal(Chapter3StoreFailureReason.RevisionConflict, foreign.FailureReason);
    }

    [Fact]
    public void CodecRoundTripsAStateAndStampsTheCurrentSchema()
    {
        var state = StartedState();
        Assert.True(Chapter3SaveCodec.TrySerialize(state, out var json, out _));

        Assert.True(Chapter3SaveCodec.TryDeserialize(json, out var envelope, out var result));
        Assert.Equal(Chapter3CodecFailureReason.None, result.Reason);
        // Deserializing stamps the current schema version, and the state compares equal by value.
        Assert.Equal(Chapter3SaveCodec.CurrentSchemaVersion, envelope!.SchemaVersion);
        Assert.Equal(state, envelope.State);
    }

    [Theory]
    [InlineData(" ", Chapter3CodecFailureReason.EmptyJson)]
    [InlineData("{\"schemaVersion\":", Chapter3CodecFailureReason.MalformedJson)]
    [InlineData("[1]", Chapter3CodecFailureReason.InvalidRoot)]
    [InlineData("{\"schemaVersion\":20,\"state\":null,\"extra\":1}", Chapter3CodecFailureReason.UnknownField)]
    [InlineData("{\"state\":null}", Chapter3CodecFailureReason.MissingRequiredField)]
    [InlineData("{\"schemaVersion\":\"20\",\"state\":null}", Chapter3CodecFailureReason.InvalidSchemaVersion)]
    [InlineData("{\"schemaVersion\":21,\"state\":null}", Chapter3CodecFailureReason.UnsupportedSchema)]
    public void CodecNamesWhyItRejectsASidecar(string json, Chapter3CodecFailureReason reason)
    {
        Assert.False(Chapter3SaveCodec.TryDeserialize(json, out var envelope, out var result));
        Assert.Null(envelope);
        Assert.Equal(reason, result.Reason);
    }

    [Fact]
    public void CodecWritesOnlyTheCurrentSchemaAndValidStates()
    {
        // Serializing an envelope at schema 19 is refused as UnsupportedSchema.
        Assert.False(Chapter3SaveCodec.TrySerialize(new Chapter3SaveEnvelope(19, StartedState()), out _, out var old));
        Assert.Equal(Chapter3CodecFailureReason.UnsupportedSchema, old.Reason);

        // A negative last processed day makes the state invalid, so serializing refuses it.
        var broken = StartedState() with { LastProcessedElapsedDay = -5 };
        Assert.False(Chapter3SaveCodec.TrySerialize(broken, out _, out var invalid));
        Assert.Equal(Chapter3CodecFailureReason.InvalidState, invalid.Reason);
    }

    /// <summary>The real file system, except that the final replace fails.</summary>
    private sealed class FailingReplace : ISidecarFileSystem
    {
        /// <summary>
        /// Every member but ReplaceAtomically passes through to the real file system. The temporary
        /// path it hands out is recorded so the test can check it was deleted.
        /// </summary>
        private readonly SidecarDefaultFileSystem _real = new();
        public string? Temporary { get; private set; }
        public bool FileExists(string path) => _real.FileExists(path);
        public string ReadAllText(string path) => _real.ReadAllText(path);
        public void CreateDirectory(string path) => _real.CreateDirectory(path);
        public string CreateTemporaryPath(string directory, string targetPath) => Temporary = _real.CreateTemporaryPath(directory, targetPath);
        public void WriteAllTextAndFlush(string path, string contents) => _real.WriteAllTextAndFlush(path, contents);
        /// <summary>
        /// Throws an IOException, which the store reports as AtomicReplacementFailed.
        /// </summary>
        public void ReplaceAtomically(string temporaryPath, string targetPath) => throw new IOException("disk full");
        public void DeleteFile(string path) => _real.DeleteFile(path);
    }
}
