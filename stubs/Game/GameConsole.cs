// Stand-in for the game's developer console, as far as the host needs it: the built-in commands that
// perform a player's action in the world, which the host has no other way to do.
// Host drive member: GameConsole.Execute(line) runs a built-in command; S1API's registry
// (CustomConsoleRegistry.Execute) gets each typed line first, for the commands mods registered.
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;

namespace Il2CppScheduleOne;

/// <summary>The game console's built-in player actions; each prints what it did.</summary>
public static class GameConsole
{
    /// <summary>The commands, as typed: the first word, then the argument text.</summary>
    public static readonly IReadOnlyDictionary<string, string> Help = new Dictionary<string, string>
    {
        ["interact"] = "interact <object name>: use a door or button (e.g. interact OC_SyndicateHQ_Door)",
        ["buy"] = "buy <property code>: pay the price online and own the property",
        ["arrest"] = "arrest: the police take the player into custody",
        ["crime"] = "crime [name]: a witness sees the player commit a crime and calls the police",
        ["close"] = "close <dead drop name>: open that dead drop's storage and close it again",
    };

    /// <summary>Runs a built-in command; false when the first word names none.</summary>
    public static bool Execute(string line)
    {
        var words = (line ?? string.Empty).Split((char[])null, 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (words.Length == 0 || !Help.ContainsKey(words[0].ToLowerInvariant()))
            return false;
        string argument = words.Length > 1 ? words[1] : string.Empty;
        Console.WriteLine("[Game] " + (words[0].ToLowerInvariant() switch
        {
            "interact" => WorldScene.Interact(argument) ? $"interacted with {argument}." : $"nothing named '{argument}' to interact with.",
            "buy" => Buy(argument),
            "arrest" => Player.Local == null ? "no player." : Arrest(Player.Local),
            "close" => CloseDrop(argument),
            _ => WorldScene.WitnessCallsPolice(argument.Length > 0 ? argument : "Assault") ? "a witness called the police." : "no witness around.",
        }));
        return true;
    }

    private static string Buy(string code)
    {
        foreach (var property in Property.Property.Properties)
        {
            if (property == null || property.PropertyCode != code) continue;
            if (property.IsOwned) return $"{property.PropertyName} is already owned.";
            var money = Money.MoneyManager.Instance;
            if (money == null || money.onlineBalance < property.Price) return $"not enough money for {property.PropertyName} ({property.Price}).";
            money.CreateOnlineTransaction("Property purchase", -property.Price, 1f, property.PropertyName);
            property.SetOwned();
            return $"bought {property.PropertyName} for {property.Price}.";
        }
        return $"no property with code '{code}'.";
    }

    private static string CloseDrop(string name)
    {
        foreach (var drop in Economy.DeadDrop.DeadDrops)
        {
            if (drop == null || drop.Storage == null || !string.Equals(drop.DeadDropName, name, StringComparison.OrdinalIgnoreCase)) continue;
            drop.Storage.Open();
            drop.Storage.Close();
            return $"opened and closed the dead drop {drop.DeadDropName}.";
        }
        return $"no dead drop named '{name}'.";
    }

    private static string Arrest(Player player)
    {
        player.Arrest();
        return "the player is arrested.";
    }
}
