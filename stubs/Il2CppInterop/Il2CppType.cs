// Stand-in for the Il2CppInterop.Runtime namespace: the mod imports it without calling into it, so
// the stand-in only needs the namespace to exist.
namespace Il2CppInterop.Runtime;

/// <summary>Il2Cpp type lookups; the mod calls none of them, this type keeps the namespace present.</summary>
public static class Il2CppType
{
}
