// Stand-in for S1API's console namespace (S1API.Console): the base class of custom console
// commands and the registry that keeps them.
//
// Host drive member: CustomConsoleRegistry.Execute(string line) is what the game console calls
// with each typed line; it hands the line to the registered command of that name.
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
        new(StringComparer.OrdinalIgnoreCase);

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
