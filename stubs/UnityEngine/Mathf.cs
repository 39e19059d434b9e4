// Stand-in for UnityEngine.Mathf (CoreModule): float math helpers.
namespace UnityEngine;

/// <summary>Float constants and trigonometry.</summary>
public static class Mathf
{
    public const float PI = MathF.PI;
    internal const float Deg2Rad = MathF.PI / 180f;
    public const float Rad2Deg = 180f / MathF.PI;

    public static float Cos(float f) => MathF.Cos(f);

    public static float Sin(float f) => MathF.Sin(f);
}
