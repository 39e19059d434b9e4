// Stand-in for UnityEngine's rendering types (CoreModule): Renderer, MeshRenderer, MeshFilter, Mesh,
// Material, Shader, Light and their enums. Nothing is drawn; they hold what the mod sets and reads.
using UnityEngine.Rendering;

namespace UnityEngine;

/// <summary>Draws a mesh; here it keeps its materials and shadow settings and reports its world box.</summary>
public class Renderer : Component
{
    private Material[] _materials = Array.Empty<Material>();

    public Material sharedMaterial
    {
        get => _materials.Length > 0 ? _materials[0] : null!;
        set => _materials = value is null ? Array.Empty<Material>() : new[] { value };
    }

    public Material[] sharedMaterials => (Material[])_materials.Clone();

    public bool receiveShadows { get; set; } = true;

    public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

    /// <summary>World box of the mesh in this object's mesh filter; a point at the transform without one.</summary>
    public Bounds bounds
    {
        get
        {
            var mesh = GetComponent<MeshFilter>()?.sharedMesh;
            if (mesh is null || mesh.vertices.Length == 0) return new Bounds(transform.position, Vector3.zero);
            return Bounds.Around(mesh.vertices.Select(transform.TransformPoint));
        }
    }
}

/// <summary>The renderer for a mesh filter's mesh.</summary>
public class MeshRenderer : Renderer
{
}

/// <summary>Holds the mesh a renderer draws.</summary>
public class MeshFilter : Component
{
    public Mesh sharedMesh { get; set; }
}

/// <summary>Triangle geometry.</summary>
public class Mesh : Object
{
    public Vector3[] vertices { get; set; } = Array.Empty<Vector3>();

    public Vector2[] uv { get; set; } = Array.Empty<Vector2>();

    public int[] triangles { get; set; } = Array.Empty<int>();

    /// <summary>Normals are not kept by the stand-in; nothing reads them.</summary>
    public void RecalculateNormals() { }

    /// <summary>Bounds are worked out from the vertices whenever they are read, so there is nothing to cache.</summary>
    public void RecalculateBounds() { }
}

/// <summary>
/// A shader and its property values. The stand-in shader declares every property, so
/// <see cref="HasProperty"/> is true and set values are kept.
/// </summary>
public class Material : Object
{
    private readonly Dictionary<string, object> _properties = new(StringComparer.Ordinal);
    private readonly HashSet<string> _keywords = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _tags = new(StringComparer.Ordinal);

    public Material(Shader shader) => this.shader = shader;

    public Shader shader { get; }

    public int renderQueue { get; set; } = 2000;

    public bool doubleSidedGI { get; set; }

    public bool HasProperty(string name) => !string.IsNullOrEmpty(name);

    public void SetColor(string name, Color value) => _properties[name] = value;

    public void SetFloat(string name, float value) => _properties[name] = value;

    public void EnableKeyword(string keyword) => _keywords.Add(keyword);

    public void SetOverrideTag(string tag, string value) => _tags[tag] = value;
}

/// <summary>A shader, found by name.</summary>
public class Shader : Object
{
    private static readonly Dictionary<string, Shader> Loaded = new(StringComparer.Ordinal);

    private Shader(string name) => this.name = name;

    /// <summary>The one shader of that name (every name resolves in the stand-in; empty names do not).</summary>
    public static Shader Find(string name)
    {
        if (string.IsNullOrEmpty(name)) return null!;
        lock (Loaded)
        {
            if (!Loaded.TryGetValue(name, out var shader) || shader == null)
                Loaded[name] = shader = new Shader(name);
            return shader;
        }
    }
}

/// <summary>A light source's settings.</summary>
public class Light : Behaviour
{
    public LightType type { get; set; } = LightType.Point;

    public float range { get; set; } = 10f;

    public float spotAngle { get; set; } = 30f;

    public float intensity { get; set; } = 1f;

    public Color color { get; set; } = Color.white;

    public LightShadows shadows { get; set; } = LightShadows.None;
}

public enum LightType
{
    Spot = 0,
    Directional = 1,
    Point = 2,
}

public enum LightShadows
{
    None = 0,
    Hard = 1,
    Soft = 2,
}

public enum PrimitiveType
{
    Cube = 3,
}
