// Stand-in for UnityEngine.Rendering (CoreModule): the graphics settings and shadow modes.
namespace UnityEngine.Rendering;

/// <summary>Project graphics settings; the stand-in runs with no render pipeline asset (built-in pipeline).</summary>
public static class GraphicsSettings
{
    public static RenderPipelineAsset renderPipelineAsset => null!;
}

/// <summary>A scriptable render pipeline's settings asset.</summary>
public class RenderPipelineAsset : Object
{
}

public enum ShadowCastingMode
{
    Off = 0,
    On = 1,
}
