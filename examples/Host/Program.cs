// The start: does what MelonLoader and the game do for the mod, and no more.
// MelonLoader's part: create the mod named by the assembly's [assembly: MelonInfo] and call
// OnInitializeMelon, OnUpdate and OnGUI each frame, OnDeinitializeMelon at quit. The game's part:
// one action per line of standard input (see Usage); each frame moves Unity's time, and each game
// minute the game clock, whose midnight raises S1API's day and week events.
using System.Reflection;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Persistence;
using MelonLoader;
using S1API.Console;
using S1API.Lifecycle;
using UnityEngine;

const string Usage = "load <save folder> | save | wait <game minutes> | sleep | key <KeyCode> | quit | any other line goes to the game console (oc_ch3 ..., reply <text>, interact <object>, buy <property code>, close <dead drop>, arrest, crime [name], put <storage> <item id> <quantity> [packaging], take <storage> <item id> [quantity], cash <change>, online <change>, place <property code> <item id>, cook|stop <property code> <station> [product id], walk <property code>|out, punch <npc id>)";

var mod = CreateMod(Assembly.Load("OrganizedCrime"));
mod?.OnInitializeMelon();
var screen = new List<string>();
var phoneSeen = new Dictionary<S1API.Entities.NPC, int>();
var callsSeen = new HashSet<Il2CppScheduleOne.Calling.PhoneCallData>();
var questSeen = new Dictionary<(string Quest, int Entry), string>();
string? banner = null;

string? line;
while ((line = Console.ReadLine()) != null)
{
    var words = line.Split((char[]?)null, 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    if (words.Length == 0 || words[0].StartsWith('#'))
        continue;
    // Each action is echoed, so a transcript shows which line printed what.
    Console.WriteLine("> " + line.Trim());
    string argument = words.Length > 1 ? words[1] : string.Empty;
    switch (words[0].ToLowerInvariant())
    {
        case "quit":
            goto Quit;
        case "load" when argument.Length > 0:
            Load(argument);
            break;
        case "save":
            Save();
            break;
        case "wait" when int.TryParse(argument, out int minutes) && minutes >= 0:
            Wait(minutes);
            break;
        case "sleep":
            Sleep();
            break;
        case "key" when Enum.TryParse(argument, true, out KeyCode key):
            Input.PressNextFrame(key);
            Frame(1f / 60f);
            break;
        case "load" or "wait" or "key":
            Console.WriteLine($"[Host] usage: {Usage}");
            break;
        default:
            if (!CustomConsoleRegistry.Execute(line) && !GameConsole.Execute(line))
                Console.WriteLine($"[Host] unknown command '{words[0]}' ({Usage})");
            break;
    }
    ShowPhone();
    ShowGame();
}

Quit:
GameLifecycle.RaisePreSceneChange();
Singleton<LoadManager>.Instance?.ExitToMenu();
mod?.OnDeinitializeMelon();
return 0;

// MelonLoader reads the mod type from the assembly attribute; an assembly without one is no mod.
static MelonMod? CreateMod(Assembly assembly)
{
    var info = assembly.GetCustomAttribute<MelonInfoAttribute>();
    if (info is null || !typeof(MelonMod).IsAssignableFrom(info.SystemType))
    {
        Console.WriteLine($"[Host] {assembly.GetName().Name} has no [assembly: MelonInfo] naming a MelonMod; the game runs without it.");
        return null;
    }
    Console.WriteLine($"[Host] loading {info.Name} v{info.Version} by {info.Author}");
    return (MelonMod)Activator.CreateInstance(info.SystemType)!;
}

// The game loads the save folder and sets up its world between S1API's two load events. A folder
// that does not exist yet is a new game, whose save folder the game makes first.
void Load(string folder)
{
    Directory.CreateDirectory(folder);
    GameLifecycle.RaisePreLoad();
    LoadManager.Boot().LoadGame(folder);
    GameLifecycle.RaiseLoadComplete();
    var clock = TimeManager.Instance;
    Console.WriteLine($"[Host] loaded {Singleton<LoadManager>.Instance.LoadedGameFolderPath} (day {clock.ElapsedDays}, {clock.CurrentTime:0000})");
}

void Save()
{
    if (Singleton<LoadManager>.Instance is not { IsGameLoaded: true })
    {
        Console.WriteLine("[Host] no game is loaded.");
        return;
    }
    GameLifecycle.RaiseSaveStart();
    Singleton<SaveManager>.Instance.Save();
    GameLifecycle.RaiseSaveComplete();
    Console.WriteLine($"[Host] saved to {Singleton<LoadManager>.Instance.LoadedGameFolderPath}");
}

// A game minute is one real second: one frame each, the clock first (outside a game it stands still).
void Wait(int minutes)
{
    for (int i = 0; i < minutes; i++)
    {
        TimeManager.Instance?.AddMinutes(1);
        Frame(1f);
    }
    PrintClock();
}

// The sleep starts (S1API's OnSleepStart), passes its build phase and ends at the next morning.
void Sleep()
{
    var sleep = SleepController.Instance;
    if (sleep is null)
    {
        Console.WriteLine("[Host] no game is loaded.");
        return;
    }
    sleep.StartSleep();
    Frame(1f);
    foreach (var message in sleep.SleepEvents.OfType<Il2CppScheduleOne.UI.SleepMessage.SleepMessage>())
        Console.WriteLine($"[Sleep] {message.Text}");
    sleep.BeginBuildPhase();
    Frame(1f);
    sleep.EndSleep();
    Frame(1f);
    PrintClock();
}

void Frame(float seconds)
{
    Time.Advance(seconds);
    mod?.OnUpdate();
    mod?.OnGUI();
    var drawn = GUI.Drawn;
    if (!drawn.SequenceEqual(screen))
    {
        foreach (var text in drawn.Except(screen))
            Console.WriteLine($"[Screen] {text}");
        screen = drawn.ToList();
    }
    ShowGame();
}

// What the player's phone shows: the messages NPCs sent since the last action, and the replies
// offered with the latest one (the console's "reply <text>" taps one).
void ShowPhone()
{
    foreach (var npc in S1API.Entities.NPC.All.ToArray())
    {
        phoneSeen.TryGetValue(npc, out int seen);
        if (npc.Messages.Count <= seen)
            continue;
        foreach (var message in npc.Messages.Skip(seen))
            Console.WriteLine($"[Phone] {npc.ID}: {message}");
        if (npc.Responses.Count > 0)
            Console.WriteLine($"[Phone] replies: {string.Join(" | ", npc.Responses.Select(r => r.Text))}");
        phoneSeen[npc] = npc.Messages.Count;
    }
}

// What else the game shows the player: each phone call as it is queued (caller and each stage's
// text), each quest entry when it first shows or changes (the newest quest of a title counts), and
// the HUD's top banner when it shows a new line.
void ShowGame()
{
    var calls = Singleton<Il2CppScheduleOne.Calling.CallManager>.Instance;
    if (calls != null)
        foreach (var call in calls.QueuedCalls.Where(callsSeen.Add))
            foreach (var stage in call.Stages)
                Console.WriteLine($"[Call] {call.CallerName}: {stage}");
    foreach (var quest in S1API.Quests.Quest.All.GroupBy(q => q.ShownTitle).Select(g => g.Last()))
    {
        for (int i = 0; i < quest.Entries.Count; i++)
        {
            var entry = quest.Entries[i];
            string shown = $"{quest.ShownTitle} #{i + 1} {entry.State}: {entry.Title}";
            if (questSeen.TryGetValue((quest.ShownTitle, i), out var last) && last == shown)
                continue;
            questSeen[(quest.ShownTitle, i)] = shown;
            Console.WriteLine($"[Quest] {shown}");
        }
    }
    var hud = Singleton<Il2CppScheduleOne.UI.HUD>.Instance;
    string? text = hud != null && hud.bannerVisible ? hud.bannerText : null;
    if (text is not null && text != banner)
        Console.WriteLine($"[Banner] {text}");
    banner = text;
}

static void PrintClock()
{
    if (TimeManager.Instance is { } clock)
        Console.WriteLine($"[Host] day {clock.ElapsedDays}, {clock.CurrentTime:0000}");
}
