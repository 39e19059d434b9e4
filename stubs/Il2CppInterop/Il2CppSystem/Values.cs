// Stand-in for Il2CppSystem.Guid and Il2CppSystem.Nullable<T> (Il2Cppmscorlib): the game's own value
// types, as the mod builds them to pass to game members.
namespace Il2CppSystem;

/// <summary>The game's GUID; equal when the GUID values are equal (it keys the game's GUID registry).</summary>
public readonly struct Guid : IEquatable<Guid>
{
    private readonly global::System.Guid _value;

    public Guid(string g) => _value = global::System.Guid.Parse(g);

    public bool Equals(Guid other) => _value.Equals(other._value);

    public override bool Equals(object? obj) => obj is Guid other && Equals(other);

    public override int GetHashCode() => _value.GetHashCode();

    public static bool operator ==(Guid left, Guid right) => left.Equals(right);

    public static bool operator !=(Guid left, Guid right) => !left.Equals(right);

    public override string ToString() => _value.ToString("D");
}

/// <summary>The game's nullable value, as passed to game members that take one.</summary>
public readonly struct Nullable<T> where T : struct
{
    public Nullable(T value)
    {
        Value = value;
        HasValue = true;
    }

    public bool HasValue { get; }

    public T Value { get; }
}
