using System.Reflection;

namespace OrganizedCrime.Tests;

/// <summary>
/// Runs examples/Host itself: its entry point reads the script from standard input and writes what
/// the mod and the game print to standard output, in a working directory that holds the owner's
/// UserData/MelonPreferences.cfg.
/// </summary>
[Collection("World")]
public sealed class HostStartTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("oc-host-").FullName;
    private readonly string _save;

    public HostStartTests() => _save = Path.Combine(_root, "Saves", "76561198000000001", "SaveGame_1");

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void TheHostStartsTheModSavesAndASecondRunReadsTheSaveBack()
    {
        // The QA start key opens Chapter 3 on day 0; a day later its first offer is on the board.
        var first = RunHost(_root, ownerQaKeys: true, $"load {_save}", "wait 1", "key Minus", "wait 1440", "oc_ch3 status", "save", "quit");

        Assert.Contains(first, line => line.Contains("v1.0.0 ready; diagnostics=on"));
        Assert.Contains(StatusLines(first), line => line.Contains("offer: #1"));
        Assert.Contains("chapter3.json", Directory.GetFiles(Path.Combine(_save, "OrganizedCrime")).Select(Path.GetFileName));

        var second = RunHost(_root, ownerQaKeys: true, $"load {_save}", "wait 1", "oc_ch3 status", "quit");
        Assert.DoesNotContain(second, line => line.Contains("rejected") || line.Contains("[Error]"));
        Assert.Equal(StatusLines(first), StatusLines(second));
    }

    [Fact]
    public void OwnerQaKeysSwitchTheQaKeysAndTheOcCh3CommandOn()
    {
        string[] script = { $"load {_save}", "key Minus", "oc_ch3 status", "quit" };

        var off = RunHost(_root, ownerQaKeys: false, script);
        Assert.Contains(off, line => line.Contains("ready; diagnostics=off"));
        Assert.DoesNotContain(off, line => line.Contains("Chapter 3 QA start key pressed."));
        Assert.Contains(off, line => line.Contains("unknown command 'oc_ch3'") || line.Contains("OwnerQaKeys is off"));

        var on = RunHost(_root, ownerQaKeys: true, script);
        Assert.Contains(on, line => line.Contains("Chapter 3 QA start key pressed."));
        Assert.NotEmpty(StatusLines(on));
    }

    /// <summary>What the oc_ch3 command answered, between the console line and the next host line.</summary>
    private static List<string> StatusLines(IReadOnlyList<string> output) =>
        output.SkipWhile(line => !line.StartsWith("> oc_ch3"))
            .Skip(1)
            .TakeWhile(line => !line.StartsWith("> "))
            .ToList();

    /// <summary>Runs examples/Host in <paramref name="root"/> and returns what it printed, one line each.</summary>
    internal static List<string> RunHost(string root, bool ownerQaKeys, params string[] script)
    {
        Directory.CreateDirectory(Path.Combine(root, "UserData"));
        File.WriteAllText(Path.Combine(root, "UserData", "MelonPreferences.cfg"), $"[OrganizedCrime]\nOwnerQaKeys = {(ownerQaKeys ? "true" : "false")}\n");
        var previous = (Directory.GetCurrentDirectory(), Console.In, Console.Out);
        var output = new StringWriter();
        try
        {
            Directory.SetCurrentDirectory(root);
            Console.SetIn(new StringReader(string.Join("\n", script) + "\n"));
            Console.SetOut(output);
            Assembly.Load("Host").EntryPoint!.Invoke(null, new object[] { Array.Empty<string>() });
        }
        finally
        {
            Directory.SetCurrentDirectory(previous.Item1);
            Console.SetIn(previous.Item2);
            Console.SetOut(previous.Item3);
            // The mod leaves its diagnostic sink set when it stops; later tests log through their own.
            OrganizedCrime.Runtime.OrganizedCrimeLog.DiagnosticSink = null;
        }
        return output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
    }
}
