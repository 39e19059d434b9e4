// Stand-in for UnityEngine.Input (InputLegacyModule) and KeyCode: key presses.
// Host's side: Input.PressNextFrame(key) marks a key as pressed in the next frame that
// Time.Advance starts; it reads as down for that one frame only.
namespace UnityEngine;

/// <summary>Keyboard state per frame, fed by the host.</summary>
public static class Input
{
    private static readonly object Gate = new();
    private static HashSet<KeyCode> _pending = new();
    private static HashSet<KeyCode> _down = new();

    /// <summary>True during the one frame in which the key went down.</summary>
    public static bool GetKeyDown(KeyCode key)
    {
        lock (Gate) return _down.Contains(key);
    }

    /// <summary>Host: the key reads as pressed in the next frame.</summary>
    public static void PressNextFrame(KeyCode key)
    {
        lock (Gate) _pending.Add(key);
    }

    internal static void BeginFrame()
    {
        lock (Gate)
        {
            _down = _pending;
            _pending = new HashSet<KeyCode>();
        }
    }
}

/// <summary>Keyboard keys (the ones the mod binds), with Unity's numbers.</summary>
public enum KeyCode
{
    None = 0,
    Escape = 27,
    Quote = 39,
    Comma = 44,
    Minus = 45,
    Semicolon = 59,
    Equals = 61,
    LeftBracket = 91,
    Backslash = 92,
    RightBracket = 93,
    E = 101,
    N = 110,
    O = 111,
    P = 112,
    Y = 121,
    Insert = 277,
    Home = 278,
    End = 279,
    PageUp = 280,
    PageDown = 281,
    F1 = 282,
    F2 = 283,
    F6 = 287,
    F8 = 289,
    F9 = 290,
    F10 = 291,
    F11 = 292,
}
