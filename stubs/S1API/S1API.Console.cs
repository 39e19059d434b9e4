// Stand-in for S1API's console namespace (S1API.Console): the base class of custom console
// commands and the registry that keeps them.
//
// Host drive member: CustomConsoleRegistry.Execute(string line) is what the game console calls
// with each typed line; it hands the line to the registered command of that name. One command is
// there from the start, "reply <text>": the player taps that reply on the phone (see PhoneReplyCommand).
// Register(BaseConsoleCommand) stays static and non-public: the mod finds it by reflection.
using System;
using System.Collections.Generic;
using System.Linq;

namespace S1API.Console;

/// <summary>A command that can be typed into the game console.</summary>
public abstract class BaseConsoleCommand
{
    /// <summary>The first word of a typed line that selects this command.</summary>
    public abstract string CommandWord { get; }

    public abstract string CommandDescription { get; }

    public abstract string ExampleUsage { get; }

    /// <summary>Runs the command with the words that followed the command word.</summary>
    public abstract void ExecuteCommand(List<string> args);
}

/// <summary>Keeps the registered commands by command word.</summary>
public static class CustomConsoleRegistry
{
    private static readonly Dictionary<string, BaseConsoleCommand> Commands =
        new(StringComparer.OrdinalIgnoreCase) { ["reply"] = new PhoneReplyCommand() };

    /// <summary>Keeps the command; a later command with the same word replaces the earlier one.</summary>
    internal static void Register(BaseConsoleCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        if (string.IsNullOrWhiteSpace(command.CommandWord))
        {
            throw new ArgumentException("A console command needs a command word.", nameof(command));
        }

        Commands[command.CommandWord.Trim()] = command;
    }

    /// <summary>
    /// Hands a typed line to the command named by its first word, with the remaining words as
    /// arguments. Returns false when no command of that name is registered (or the line is empty).
    /// </summary>
    public static bool Execute(string line)
    {
        var words = (line ?? string.Empty)
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .ToList();
        if (words.Count == 0 || !Commands.TryGetValue(words[0], out var command))
        {
            return false;
        }

        words.RemoveAt(0);
        command.ExecuteCommand(words);
        return true;
    }
}

/// <summary>
/// The player's tap on a phone reply, as a console line: "reply Accept" picks the reply with that
/// text (or label) among those offered with an NPC's latest message.
/// </summary>
internal sealed class PhoneReplyCommand : BaseConsoleCommand
{
    public override string CommandWord => "reply";

    public override string CommandDescription => "Taps a reply offered with an NPC's latest phone message.";

    public override string ExampleUsage => "reply Accept";

    public override void ExecuteCommand(List<string> args)
    {
        var choice = string.Join(" ", args);
        foreach (var npc in S1API.Entities.NPC.All.ToArray())
        {
            var response = npc?.Responses.FirstOrDefault(r =>
                string.Equals(r.Text, choice, StringComparison.OrdinalIgnoreCase) || string.Equals(r.Label, choice, StringComparison.OrdinalIgnoreCase));
            if (response is null)
            {
                continue;
            }

            System.Console.WriteLine($"[Phone] replied '{response.Text}' to {npc!.ID}.");
            response.OnTriggered?.Invoke();
            return;
        }

        System.Console.WriteLine($"[Phone] no reply '{choice}' is offered.");
    }
}
