// Stand-in for UnityEngine.Transform (CoreModule): position, rotation and scale in a parent/child
// hierarchy, with real local/world conversion.
namespace UnityEngine;

/// <summary>
/// The placement of a game object. Local values are stored; world values are worked out through the
/// parent chain (translation, rotation and per-axis scale).
/// </summary>
public sealed class Transform : Component
{
    private Transform? _parent;
    private List<Transform> _children = new();

    public Vector3 localPosition { get; set; } = Vector3.zero;

    public Quaternion localRotation { get; set; } = Quaternion.identity;

    public Vector3 localScale { get; set; } = Vector3.one;

    internal IReadOnlyList<Transform> Children => _children;

    public Transform parent => _parent!;

    public Vector3 position
    {
        get => _parent is null ? localPosition : _parent.TransformPoint(localPosition);
        set => localPosition = _parent is null ? value : _parent.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
        get => _parent is null ? localRotation : _parent.rotation * localRotation;
        set => localRotation = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value;
    }

    public Vector3 forward => rotation * Vector3.forward;

    /// <summary>Moves this transform under a new parent, keeping its world placement when asked.</summary>
    public void SetParent(Transform parent, bool worldPositionStays)
    {
        var worldPosition = position;
        var worldRotation = rotation;
        DetachFromParent();
        if (parent is not null && parent != null)
        {
            _parent = parent;
            parent._children.Add(this);
        }
        if (worldPositionStays)
        {
            position = worldPosition;
            rotation = worldRotation;
        }
        ScriptMessages.AwakeActive(gameObject);
    }

    /// <summary>True for this transform itself and for any transform below <paramref name="parent"/>.</summary>
    public bool IsChildOf(Transform parent)
    {
        for (var current = this; current is not null; current = current._parent)
            if (ReferenceEquals(current, parent)) return true;
        return false;
    }

    /// <summary>Local point to world point.</summary>
    public Vector3 TransformPoint(Vector3 point)
    {
        var inParent = localPosition + localRotation * Vector3.Scale(localScale, point);
        return _parent is null ? inParent : _parent.TransformPoint(inParent);
    }

    /// <summary>World point to local point.</summary>
    public Vector3 InverseTransformPoint(Vector3 point)
    {
        var inParent = _parent is null ? point : _parent.InverseTransformPoint(point);
        var unrotated = Quaternion.Inverse(localRotation) * (inParent - localPosition);
        return new Vector3(Divide(unrotated.x, localScale.x), Divide(unrotated.y, localScale.y), Divide(unrotated.z, localScale.z));
    }

    private static float Divide(float value, float scale) => scale == 0f ? 0f : value / scale;

    internal void DetachFromParent()
    {
        _parent?._children.Remove(this);
        _parent = null;
    }

    /// <summary>For a copied transform: no children yet, hung under the copied parent.</summary>
    internal void ResetHierarchy(Transform? parent)
    {
        _children = new List<Transform>();
        _parent = parent;
        parent?._children.Add(this);
    }

    /// <summary>A transform goes only with its game object.</summary>
    internal override void OnDestroying()
    {
        if (Owner is { IsDestroyed: false }) return;
        base.OnDestroying();
    }
}
