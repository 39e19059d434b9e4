/*
 * Checks the logging policy behind OrganizedCrimeLog's static hooks, the timing receipts, the
 * preference readers and warehouse readiness. The constructor points the global hooks at one
 * policy instance that writes into two lists. Dispose resets the hooks to no-ops so later tests
 * don't write into this instance. The World collection keeps these tests from running alongside
 * others that share those statics, the working directory or the load manager.
 */
using OrganizedCrime.Runtime;

namespace OrganizedCrime.Tests;

[Collection("World")]
public sealed class EntryTests : IDisposable
{
    /// <summary>
    /// Repeated word for word to exercise the collapsing of duplicate raid-entrance warnings.
    /// </summary>
    private const string RaidWarning =
        "[Organized Crime] Chapter 3 raid entrance unavailable for Fish Warehouse; occupancy blocked, retrying every 30 seconds.";

    private readonly List<string> _info = new();
    private readonly List<string> _warnings = new();
    private readonly OcLoggingPolicy _logging;

    /// <summary>The log hooks wired to the policy the way the mod wires them at start.</summary>
    public EntryTests()
    {
        _logging = new OcLoggingPolicy(_info.Add, _warnings.Add);
        OrganizedCrimeLog.DiagnosticSink = _logging.Diagnostic;
        OrganizedCrimeLog.FlushWarningSummaries = _logging.FlushWarningSummaries;
        OrganizedCrimeLog.CommandResponse = _logging.CommandResponse;
        OrganizedCrimeLog.Warning = _logging.Warning;
    }

    public void Dispose()
    {
        OrganizedCrimeLog.DiagnosticSink = null;
        OrganizedCrimeLog.FlushWarningSummaries = () => { };
        OrganizedCrimeLog.CommandResponse = _ => { };
        OrganizedCrimeLog.Warning = _ => { };
    }

    [Fact]
    public void LogLinesLoseThePrefixAndFailuresBecomeWarnings()
    {
        // Both lines lose the prefix; the one reporting a failure is routed to warnings instead of
        // info.
        _logging.Information("[Organized Crime] Chapter 3 saved.");
        _logging.Information("[Organized Crime] Chapter 3 save FAILED: disk full.");
        OrganizedCrimeLog.CommandResponse("[Organized Crime] status: missing nothing");

        Assert.Equal(new[] { "Chapter 3 saved.", "status: missing nothing" }, _info);
        Assert.Equal(new[] { "Chapter 3 save FAILED: disk full." }, _warnings);
    }

    [Fact]
    public void DiagnosticsShowOnlyWithOwnerQaKeysOnAndFallBackWithoutASink()
    {
        // Dropped, because diagnostics stay off until DiagnosticsEnabled is set.
        OrganizedCrimeLog.Diagnostic("[Organized Crime] officer placed.");
        _logging.DiagnosticsEnabled = true;
        OrganizedCrimeLog.Diagnostic("[Organized Crime] officer placed again.");
        Assert.Equal(new[] { "officer placed again." }, _info);

        var fallback = new List<string>();
        // With no sink set, Diagnostic passes the text to the fallback callback it was given.
        OrganizedCrimeLog.DiagnosticSink = null;
        OrganizedCrimeLog.Diagnostic("routine", fallback.Add);
        Assert.Equal(new[] { "routine" }, fallback);
    }

    [Fact]
    public void TheRepeatedRaidEntranceWarningIsCollapsedAndItsRestFlushed()
    {
        // Worked count for 23 copies: the first is written plain, the 10th and 20th emit summaries
        // of 9 and 10 repeats, and the first flush reports the remaining 3. The second flush finds
        // nothing pending, and the next warning is written plain again.
        for (int i = 0; i < 23; i++)
            OrganizedCrimeLog.Warning(RaidWarning);
        OrganizedCrimeLog.FlushWarningSummaries();
        OrganizedCrimeLog.FlushWarningSummaries();
        OrganizedCrimeLog.Warning(RaidWarning);

        string plain = RaidWarning["[Organized Crime] ".Length..];
        Assert.Equal(new[]
        {
            plain,
            "Warning repeated 9 times: " + plain,
            "Warning repeated 10 times: " + plain,
            "Warning repeated 3 times: " + plain,
            plain
        }, _warnings);
    }

    [Fact]
    public void WithDiagnosticsOnEveryRaidEntranceWarningIsWritten()
    {
        // In diagnostics mode, collapsing is off, so all three copies are written.
        _logging.DiagnosticsEnabled = true;
        for (int i = 0; i < 3; i++)
            OrganizedCrimeLog.Warning(RaidWarning);
        Assert.Equal(3, _warnings.Count);
    }

    [Fact]
    public void TimingReceiptsReportOnlyPhasesAtOrAboveTheThreshold()
    {
        var receipts = new List<string>();
        // With a threshold of 30 ms, the empty phase goes unreported while the 40 ms phases are
        // reported.
        var timing = new OrganizedCrimeTimingReceipts(receipts.Add, 30);

        timing.Measure("save-start/story", () => { });
        timing.Measure("load-complete/hq", () => Thread.Sleep(40));
        // A phase that throws is still timed and reported, and its exception still reaches the
        // caller.
        Assert.Throws<InvalidOperationException>(() =>
            timing.Measure("save-complete/chapter3", () => { Thread.Sleep(40); throw new InvalidOperationException(); }));

        Assert.Equal(2, receipts.Count);
        Assert.Contains("load-complete/hq took", receipts[0]);
        Assert.Contains("save-complete/chapter3 took", receipts[1]);
        Assert.False(OrganizedCrimeTimingReceipts.Disabled.IsEnabled);
        // A negative threshold gives a disabled instance, just like Disabled.
        Assert.False(new OrganizedCrimeTimingReceipts(receipts.Add, -5).IsEnabled);
    }

    [Fact]
    public void PreferencesAreReadFromTheUserDataFileWithTheirDefaultsOtherwise()
    {
        // The test writes the file relative to the working directory, which is process-wide, so
        // the previous directory is restored in finally.
        var previous = Directory.GetCurrentDirectory();
        var root = Directory.CreateTempSubdirectory("oc-prefs-").FullName;
        try
        {
            Directory.SetCurrentDirectory(root);
            // With no preferences file, every reader returns its default.
            Assert.False(OwnerQaKeysPreference.Read());
            Assert.Equal(0, TimingReceiptThresholdPreference.Read());
            Assert.Equal(Release1PresentationMode.Native, Release1PresentationModePreference.Read());

            Directory.CreateDirectory("UserData");
            File.WriteAllText(Path.Combine("UserData", "MelonPreferences.cfg"),
                "[OrganizedCrime]\nOwnerQaKeys = true\nTimingReceiptThresholdMs = 25\nRelease1PresentationMode = ImguiFallback\n"
                // A value that names no policy falls back to the default.
                + "Release1QuestPersistencePolicy = 7\n");

            Assert.True(OwnerQaKeysPreference.Read());
            Assert.Equal(25, TimingReceiptThresholdPreference.Read());
            Assert.Equal(Release1PresentationMode.ImguiFallback, Release1PresentationModePreference.Read());
            Assert.Equal(Release1QuestPersistencePolicy.SessionOnly, Release1QuestPersistencePolicyPreference.Read());
        }
        finally
        {
            Directory.SetCurrentDirectory(previous);
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public void TheFishWarehouseIsReadyOnlyWhileASaveIsLoaded()
    {
        var root = Directory.CreateTempSubdirectory("oc-world-").FullName;
        var folder = Path.Combine(root, "Saves", "76561198000000001", "SaveGame_1");
        Directory.CreateDirectory(folder);
        // Readiness follows whether a save is loaded: false after Boot, true after LoadGame, and
        // false again after ExitToMenu.
        var load = Il2CppScheduleOne.Persistence.LoadManager.Boot();
        try
        {
            Assert.False(RuntimePropertyReadiness.IsFishWarehouseReady());
            load.LoadGame(folder);
            Assert.True(RuntimePropertyReadiness.IsFishWarehouseReady());
        }
        finally
        {
            load.ExitToMenu();
            Directory.Delete(root, true);
        }
        Assert.False(RuntimePropertyReadiness.IsFishWarehouseReady());
    }
}
