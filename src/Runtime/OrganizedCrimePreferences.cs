using System;
using MelonLoader;

namespace OrganizedCrime.Runtime;

/// <summary>
/// How Release 1 is shown: through the game's own phone, quests and NPCs, or through the mod's
/// IMGUI fallback (which also keeps the Chapter 3 projector off).
/// </summary>
public enum Release1PresentationMode
{
    Native,
    ImguiFallback
}

/// <summary>
/// Whether the native quests the mod creates are left in the game's save or rebuilt from the
/// mod's own sidecar every session.
/// </summary>
public enum Release1QuestPersistencePolicy
{
    SessionOnly,
    SaveWithGame
}

/// <summary>
/// The mod's one MelonPreferences category. Each entry is created with its default on first read;
/// MelonLoader fills it from UserData/MelonPreferences.cfg.
/// </summary>
internal static class OrganizedCrimePreferences
{
    internal const string CategoryName = "OrganizedCrime";

    internal static MelonPreferences_Category Category => MelonPreferences.CreateCategory(CategoryName, "Organized Crime");

    /// <summary>
    /// An enum entry whose text names no member falls back to the default.
    /// </summary>
    internal static TEnum ReadEnum<TEnum>(string key, TEnum defaultValue, string description)
        where TEnum : struct, Enum
    {
        var value = Category.CreateEntry(key, defaultValue, key, description).Value;
        return Enum.IsDefined(value) ? value : defaultValue;
    }
}

/// <summary>
/// The owner's switch for diagnostics, the QA keys and the oc_ch3 console command. Off for players.
/// Cheap enough to read on every console command.
/// </summary>
public static class OwnerQaKeysPreference
{
    public static bool Read()
        => OrganizedCrimePreferences.Category.CreateEntry(
            "OwnerQaKeys", false, "OwnerQaKeys", "Owner QA keys, oc_ch3 and diagnostics.").Value;
}

/// <summary>
/// Report any lifecycle phase at or above this many milliseconds; 0 (the default) or less is off.
/// </summary>
public static class TimingReceiptThresholdPreference
{
    public static int Read()
        => Math.Max(0, OrganizedCrimePreferences.Category.CreateEntry(
            "TimingReceiptThresholdMs", 0, "TimingReceiptThresholdMs", "Timing receipt threshold in ms; 0 is off.").Value);
}

public static class Release1PresentationModePreference
{
    public static Release1PresentationMode Read()
        => OrganizedCrimePreferences.ReadEnum(
            "Release1PresentationMode", Release1PresentationMode.Native, "Native or ImguiFallback.");
}

public static class Release1QuestPersistencePolicyPreference
{
    public static Release1QuestPersistencePolicy Read()
        => OrganizedCrimePreferences.ReadEnum(
            "Release1QuestPersistencePolicy", Release1QuestPersistencePolicy.SessionOnly, "SessionOnly or SaveWithGame.");
}
