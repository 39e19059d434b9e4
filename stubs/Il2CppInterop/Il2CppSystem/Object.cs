// Stand-in for Il2CppSystem.Object and Il2CppSystem.Type (Il2Cppmscorlib): the Il2Cpp root object and
// its runtime type, as seen through the interop layer.
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppSystem;

/// <summary>The Il2Cpp root object; Unity and game objects derive from it.</summary>
public class Object : Il2CppObjectBase
{
    /// <summary>The Il2Cpp runtime type of this object (its managed type here).</summary>
    public Type GetIl2CppType() => new(GetType());
}

/// <summary>An Il2Cpp runtime type; only its name is read.</summary>
public class Type : Object
{
    private readonly global::System.Type _type;

    public Type(global::System.Type type) => _type = type;

    public string Name => _type.Name;
}
