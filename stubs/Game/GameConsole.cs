// Stand-in for the game's developer console, as far as the host needs it: the built-in commands that
// perform a player's action in the world, which the host has no other way to do.
// Host drive member: GameConsole.Execute(line) runs a built-in command; S1API's registry
// (CustomConsoleRegistry.Execute) gets each typed line first, for the commands mods registered.
using System.Globalization;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ObjectScripts;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Storage;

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
        ["put"] = "put <storage> <item id> <quantity> [packaging id] | put <storage> cash <amount>: the player puts the item (cash from his own) into the storage's first empty slot; a storage is a dead drop or HQ closet by name, or a property's placed storage by property code",
        ["take"] = "take <storage> <item id> [quantity]: the player takes the first unlocked stack of the item, or that many (cash goes into his cash)",
        ["cash"] = "cash <change>: the player's cash changes by that amount",
        ["online"] = "online <change>: the player's online balance changes by that amount",
        ["place"] = "place <property code> <item id>: build cauldron, chemistrystation, laboven, mixingstation, dryingrack, storagerack or bed in the owned property",
        ["cook"] = "cook <property code> <station item id> [product id]: start a cook on the first idle station of that kind there",
        ["stop"] = "stop <property code> <station item id> [product id [quantity]]: end the cook on the first cooking one; that many of the product (1 by default) come out into its output slot",
        ["walk"] = "walk <property code> | walk out: the player walks into the property or out of the one he is in",
        ["punch"] = "punch <npc id>: the player hits that NPC (e.g. punch oc_chapter3_arthur)",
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
            "put" => Put(Words(argument)),
            "take" => Take(Words(argument)),
            "cash" or "online" => ChangeMoney(argument, words[0].ToLowerInvariant() == "online"),
            "place" => Place(Words(argument)),
            "cook" or "stop" => Cook(Words(argument), words[0].ToLowerInvariant() == "cook"),
            "walk" => Walk(argument),
            "punch" => Punch(argument),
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

    private static string[] Words(string argument) => argument.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static bool TryAmount(string text, out float amount) =>
        float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out amount) && float.IsFinite(amount);

    private static Property.Property FindProperty(string code)
    {
        foreach (var property in Property.Property.Properties)
            if (property != null && Same(property.PropertyCode, code)) return property;
        return null;
    }

    /// <summary>
    /// A storage the player reaches by name: a world storage entity (dead drop, HQ closet) by its
    /// name or its object's name, or the first storage placed in the property with that code.
    /// </summary>
    private static StorageEntity FindStorage(string name)
    {
        foreach (var entity in WorldStorageEntity.All)
            if (entity != null && (Same(entity.StorageEntityName, name) || Same(entity.gameObject.name, name))) return entity;
        var property = FindProperty(name);
        if (property != null)
            foreach (var item in property.BuildableItems)
                if (Persistence.Datas.BuildableItemData.StorageOf(item) is { } placed && placed != null) return placed;
        return null;
    }

    private static string Describe(ItemInstance item) => item switch
    {
        CashInstance cash => $"${cash.Balance:0.##} in cash",
        ProductItemInstance { AppliedPackaging: { } packaging } product => $"{product.Quantity} {product.Definition.Name} in {packaging.Name}",
        _ => $"{item.Quantity} {item.Definition.Name}",
    };

    private static string Put(string[] words)
    {
        var last = words.Length - 1;
        string packagingId = null;
        if (last >= 3 && !TryAmount(words[last], out _)) packagingId = words[last--];
        if (last < 2 || !TryAmount(words[last], out var amount) || amount <= 0f) return "usage: " + Help["put"];
        var storage = FindStorage(string.Join(' ', words[..(last - 1)]));
        var definition = Registry.GetItem(words[last - 1]);
        var packaging = packagingId != null ? Registry.GetItem(packagingId) as Product.Packaging.PackagingDefinition : null;
        var money = Money.MoneyManager.Instance;
        if (storage == null) return $"no storage named '{string.Join(' ', words[..(last - 1)])}'.";
        if (definition == null || (packagingId != null && packaging == null)) return $"no item '{(definition == null ? words[last - 1] : packagingId)}'.";
        if (definition is CashDefinition && (money == null || money.cashBalance < amount)) return $"the player has only ${money?.cashBalance ?? 0f:0.##} in cash.";
        if (definition is not CashDefinition && amount != MathF.Floor(amount)) return "usage: " + Help["put"];
        ItemInstance instance = definition switch
        {
            CashDefinition => new CashInstance(definition, amount),
            ProductDefinition => new ProductItemInstance(definition, (int)amount, EQuality.Standard, packaging),
            _ => definition.GetDefaultInstance((int)amount),
        };
        var put = $"put {Describe(instance)} into {storage.StorageEntityName}.";
        storage.Open();
        var stored = storage.InsertItem(instance);
        if (stored && instance is CashInstance) money.ChangeCashBalance(-amount);
        storage.Close();
        return stored ? put : $"{storage.StorageEntityName} has no empty slot.";
    }

    private static string Take(string[] words)
    {
        var last = words.Length - 1;
        float? amount = last >= 2 && TryAmount(words[last], out var asked) ? asked : null;
        if (amount != null) last--;
        if (last < 1 || amount <= 0f) return "usage: " + Help["take"];
        var storage = FindStorage(string.Join(' ', words[..last]));
        if (storage == null) return $"no storage named '{string.Join(' ', words[..last])}'.";
        storage.Open();
        var taken = TakeFrom(storage, words[last], amount);
        storage.Close();
        return taken;
    }

    /// <summary>Takes from the first stack of the item whose slot is not locked against removal.</summary>
    private static string TakeFrom(StorageEntity storage, string itemId, float? amount)
    {
        for (var index = 0; index < storage.ItemSlots.Count; index++)
        {
            var slot = storage.ItemSlots[index];
            if (slot?.ItemInstance == null || slot.IsRemovalLocked || !Same(slot.ItemInstance.ID, itemId)) continue;
            var where = $"from {storage.StorageEntityName} slot {index}";
            if (slot.ItemInstance is CashInstance cash)
            {
                var take = amount ?? cash.Balance;
                if (take > cash.Balance) return $"only ${cash.Balance:0.##} lies {where}.";
                if (take == cash.Balance) slot.ClearStoredInstance();
                else cash.ChangeBalance(-take);
                Money.MoneyManager.Instance?.ChangeCashBalance(take);
                return $"took ${take:0.##} in cash {where}.";
            }
            var count = amount ?? slot.Quantity;
            if (count > slot.Quantity || count != MathF.Floor(count)) return $"only {slot.Quantity} lie {where}.";
            var description = count == slot.Quantity ? Describe(slot.ItemInstance) : $"{count} of {Describe(slot.ItemInstance)}";
            slot.ChangeQuantity(-(int)count);
            return $"took {description} {where}.";
        }
        return $"{storage.StorageEntityName} holds no {itemId} that can be taken.";
    }

    private static string ChangeMoney(string argument, bool online)
    {
        var money = Money.MoneyManager.Instance;
        if (money == null) return "no game is loaded.";
        if (!TryAmount(argument, out var change)) return "usage: " + Help[online ? "online" : "cash"];
        if ((online ? money.onlineBalance : money.cashBalance) + change < 0f) return "the balance cannot go below zero.";
        if (online) money.CreateOnlineTransaction("Console", change, 1f, string.Empty);
        else money.ChangeCashBalance(change);
        return $"cash ${money.cashBalance:0.##}, online ${money.onlineBalance:0.##}.";
    }

    private static string Place(string[] words)
    {
        if (words.Length != 2) return "usage: " + Help["place"];
        var property = FindProperty(words[0]);
        if (property == null) return $"no property with code '{words[0]}'.";
        var item = GridPlacement.TryPlace(property, words[1].ToLowerInvariant(), property.transform.position);
        return item == null ? $"{words[1]} cannot be placed in {property.PropertyName} (not owned?)." : $"placed {item.GetType().Name} {item.GUID:D} in {property.PropertyName}.";
    }

    private static string Cook(string[] words, bool start)
    {
        var usage = "usage: " + Help[start ? "cook" : "stop"];
        if (words.Length < 2 || words.Length > (start ? 3 : 4)) return usage;
        var property = FindProperty(words[0]);
        if (property == null) return $"no property with code '{words[0]}'.";
        var station = property.BuildableItems.ToArray().FirstOrDefault(item =>
            item != null && Same(item.ItemID, words[1]) && StationCook.IsStation(item) && (StationCook.Read(item) == null) == start);
        if (station == null) return $"{property.PropertyName} has no {(start ? "idle" : "cooking")} {words[1]}.";
        var product = words.Length > 2 ? Registry.GetItem(words[2]) : null;
        var quantity = 1;
        if (words.Length > 2 && product == null) return $"no item '{words[2]}'.";
        if (words.Length > 3 && (!int.TryParse(words[3], out quantity) || quantity < 1)) return usage;
        var name = $"{station.ItemID} {station.GUID:D} in {property.PropertyName}";
        StationCook.Set(station, start ? product?.ID ?? string.Empty : null);
        if (start) return $"{name} is cooking{(product != null ? " " + product.Name : string.Empty)}.";
        if (product == null) return $"{name} stopped.";
        var output = StationCook.Output(station);
        if (output.ItemInstance == null) output.SetStoredItem(product.GetDefaultInstance(quantity));
        else if (output.ItemInstance.ID == product.ID) output.ChangeQuantity(quantity);
        else return $"{name} stopped; its output slot holds {Describe(output.ItemInstance)}, so nothing came out.";
        return $"{name} finished: its output holds {Describe(output.ItemInstance)}.";
    }

    private static string Walk(string code)
    {
        var player = Player.Local;
        var movement = PlayerSingleton<PlayerMovement>.Instance;
        if (player == null || movement == null) return "no player.";
        if (Same(code, "out"))
        {
            var left = player.CurrentProperty;
            if (left == null) return "the player is not inside a property.";
            movement.Teleport((left.SpawnPoint != null ? left.SpawnPoint : left.transform).position, false);
            player.CurrentProperty = null;
            return $"walked out of {left.PropertyName} to {player.transform.position}.";
        }
        var property = FindProperty(code);
        if (property == null) return $"no property with code '{code}'.";
        movement.Teleport((property.InteriorSpawnPoint != null ? property.InteriorSpawnPoint : property.transform).position, false);
        player.CurrentProperty = property;
        player.LastVisitedProperty = property;
        return $"walked into {property.PropertyName} at {player.transform.position}.";
    }

    private static string Punch(string id)
    {
        var player = Player.Local;
        if (player == null) return "no player.";
        foreach (var npc in NPCs.NPCManager.NPCRegistry)
        {
            if (npc == null || !Same(npc.ID, id)) continue;
            player.Punch(npc);
            return $"punched {npc.FirstName} {npc.LastName} ({npc.ID}).";
        }
        return $"no NPC with id '{id}'.";
    }

    private static string Arrest(Player player)
    {
        player.Arrest();
        return "the player is arrested.";
    }
}
