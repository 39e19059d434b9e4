// Stand-in for MelonLoader's MelonPreferences: categories of entries that keep their values, read
// from UserData/MelonPreferences.cfg under the current directory. The file is plain TOML-like text:
// "[Category]" lines, then "Key = value" lines (true/false, numbers, "quoted" or bare strings and
// enum names); "#" starts a comment. A changed file is read again, as MelonLoader's watcher does.
using System.Globalization;

namespace MelonLoader;

public static class MelonPreferences
{
    private static readonly Dictionary<string, MelonPreferences_Category> Categories = new(StringComparer.Ordinal);
    private static Dictionary<(string Category, string Key), string> _fileValues = new();
    private static (string Path, DateTime Written, long Length)? _fileStamp;
    private static readonly object Gate = new();

    internal static string FilePath => Path.Combine(Directory.GetCurrentDirectory(), "UserData", "MelonPreferences.cfg");

    public static MelonPreferences_Category CreateCategory(string identifier, string? displayName = null)
    {
        lock (Gate)
        {
            if (!Categories.TryGetValue(identifier, out var category))
                Categories[identifier] = category = new MelonPreferences_Category(identifier, displayName ?? identifier);
            return category;
        }
    }

    /// <summary>
    /// Reads the file again when its path, size or write time changed, and hands every entry the
    /// value the file now gives it; an entry the file no longer names goes back to its default.
    /// </summary>
    internal static void Sync()
    {
        lock (Gate)
        {
            var path = FilePath;
            var info = new FileInfo(path);
            (string, DateTime, long)? stamp = info.Exists ? (path, info.LastWriteTimeUtc, info.Length) : (path, DateTime.MinValue, -1L);
            if (_fileStamp == stamp)
                return;
            _fileStamp = stamp;
            _fileValues = info.Exists ? Parse(File.ReadAllLines(path)) : new();
            foreach (var category in Categories.Values)
                foreach (var entry in category.Entries)
                    if (_fileValues.TryGetValue((category.Identifier, entry.Identifier), out var text))
                        entry.Apply(text);
                    else
                        entry.ResetToDefault();
        }
    }

    internal static bool TryGetFileValue(string category, string key, out string text)
    {
        lock (Gate)
            return _fileValues.TryGetValue((category, key), out text!);
    }

    private static Dictionary<(string, string), string> Parse(IEnumerable<string> lines)
    {
        var values = new Dictionary<(string, string), string>();
        string section = string.Empty;
        foreach (var raw in lines)
        {
            var line = StripComment(raw).Trim();
            if (line.Length == 0)
                continue;
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                section = line[1..^1].Trim().Trim('"');
                continue;
            }
            int equals = line.IndexOf('=');
            if (equals <= 0)
                continue;
            values[(section, line[..equals].Trim().Trim('"'))] = line[(equals + 1)..].Trim();
        }
        return values;
    }

    /// <summary>A "#" inside a quoted string is text, not a comment.</summary>
    private static string StripComment(string line)
    {
        bool quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            if (line[i] == '"') quoted = !quoted;
            else if (line[i] == '#' && !quoted) return line[..i];
        }
        return line;
    }

    /// <summary>Turns the text of a value into T; false when the text does not fit T.</summary>
    internal static bool TryConvert<T>(string text, out T value)
    {
        value = default!;
        var unquoted = text.Length >= 2 && text[0] == '"' && text[^1] == '"' ? text[1..^1] : text;
        var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        try
        {
            object? parsed = type == typeof(string) ? unquoted
                : type == typeof(bool) ? bool.Parse(unquoted)
                : type.IsEnum ? Enum.Parse(type, unquoted, ignoreCase: true)
                : Convert.ChangeType(unquoted, type, CultureInfo.InvariantCulture);
            value = (T)parsed!;
            return true;
        }
        catch (Exception e) when (e is FormatException or ArgumentException or InvalidCastException or OverflowException)
        {
            return false;
        }
    }
}

public sealed class MelonPreferences_Category
{
    private readonly Dictionary<string, MelonPreferences_Entry> _entries = new(StringComparer.Ordinal);

    internal MelonPreferences_Category(string identifier, string displayName)
    {
        Identifier = identifier;
        DisplayName = displayName;
    }

    public string Identifier { get; }
    public string DisplayName { get; }

    internal IEnumerable<MelonPreferences_Entry> Entries => _entries.Values;

    /// <summary>
    /// A second call for the same key returns the entry already made, with its current value.
    /// A new entry takes the file's value when the file has one that fits, else the default.
    /// </summary>
    public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string? display_name = null, string? description = null)
    {
        MelonPreferences.Sync();
        if (_entries.TryGetValue(identifier, out var existing))
            return (MelonPreferences_Entry<T>)existing;
        var entry = new MelonPreferences_Entry<T>(identifier, default_value);
        if (MelonPreferences.TryGetFileValue(Identifier, identifier, out var text))
            entry.Apply(text);
        _entries[identifier] = entry;
        return entry;
    }
}

public abstract class MelonPreferences_Entry
{
    protected MelonPreferences_Entry(string identifier) => Identifier = identifier;

    public string Identifier { get; }

    internal abstract void Apply(string text);

    internal abstract void ResetToDefault();
}

public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
{
    private T _value;

    internal MelonPreferences_Entry(string identifier, T defaultValue) : base(identifier)
    {
        DefaultValue = defaultValue;
        _value = defaultValue;
    }

    public T DefaultValue { get; }

    /// <summary>Reading first picks up a changed preferences file.</summary>
    public T Value
    {
        get
        {
            MelonPreferences.Sync();
            return _value;
        }
        set => _value = value;
    }

    internal override void ResetToDefault() => _value = DefaultValue;

    internal override void Apply(string text)
    {
        if (MelonPreferences.TryConvert<T>(text, out var parsed))
            _value = parsed;
    }
}
