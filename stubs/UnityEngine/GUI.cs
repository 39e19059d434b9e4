// Stand-in for UnityEngine's immediate-mode GUI (IMGUIModule: GUI, GUISkin, GUIStyle, GUIContent)
// and CoreModule's Rect and Screen.
// Host's side: GUI.Drawn lists the texts drawn since the frame began (Time.Advance starts a frame),
// which is what a player would see on screen from OnGUI.
using System.Collections.Generic;

namespace UnityEngine;

/// <summary>Draws boxes and labels; the stand-in keeps the drawn texts of the current frame.</summary>
public static class GUI
{
    private static readonly object Gate = new();
    private static List<string> _drawn = new();

    public static GUISkin skin { get; } = new();

    /// <summary>Host: the texts drawn in the current frame, in drawing order.</summary>
    public static IReadOnlyList<string> Drawn
    {
        get { lock (Gate) return _drawn.ToArray(); }
    }

    public static void Box(Rect position, GUIContent content) => Record(content?.text);

    public static void Label(Rect position, string text, GUIStyle style) => Record(text);

    internal static void BeginFrame()
    {
        lock (Gate) _drawn = new List<string>();
    }

    private static void Record(string? text)
    {
        if (string.IsNullOrEmpty(text)) return;
        lock (Gate) _drawn.Add(text);
    }
}

/// <summary>The styles GUI draws with.</summary>
public sealed class GUISkin
{
    public GUIStyle label { get; } = new();
}

/// <summary>A text style: font size and wrapping.</summary>
public sealed class GUIStyle
{
    public GUIStyle()
    {
    }

    public GUIStyle(GUIStyle other)
    {
        fontSize = other.fontSize;
        wordWrap = other.wordWrap;
    }

    public int fontSize { get; set; }

    public bool wordWrap { get; set; }
}

/// <summary>What a GUI element shows.</summary>
public sealed class GUIContent
{
    public static GUIContent none { get; } = new();

    public string text { get; set; } = string.Empty;
}

/// <summary>A screen rectangle in GUI pixels.</summary>
public readonly struct Rect
{
    public Rect(float x, float y, float width, float height)
    {
        this.x = x;
        this.y = y;
        this.width = width;
        this.height = height;
    }

    public float x { get; }
    public float y { get; }
    public float width { get; }
    public float height { get; }
}

/// <summary>The game window's size in pixels.</summary>
public static class Screen
{
    public static int width { get; set; } = 1920;

    public static int height { get; set; } = 1080;
}
