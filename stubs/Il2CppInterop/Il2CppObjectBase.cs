// Stand-in for Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase: the managed proxy base that every
// Il2Cpp object (Il2CppSystem.Object, every Unity and game object) derives from.
using System.Runtime.CompilerServices;

namespace Il2CppInterop.Runtime.InteropTypes;

/// <summary>
/// Base of every interop object. The native pointer is stood in for by a unique number handed out the
/// first time it is read and kept for the object's life, so pointer comparisons behave like identity.
/// </summary>
public class Il2CppObjectBase
{
    private static readonly ConditionalWeakTable<Il2CppObjectBase, object> Pointers = new();
    private static long _nextPointer = 0x10000;

    /// <summary>Unique, stable per object (a memberwise clone is a new object and gets its own).</summary>
    public IntPtr Pointer =>
        (IntPtr)Pointers.GetValue(this, static _ => (IntPtr)Interlocked.Add(ref _nextPointer, 0x10));

    /// <summary>A managed stand-in is never collected while it can be reached, so this stays false.</summary>
    public bool WasCollected => false;

    /// <summary>The interop cast that returns null on failure: here a plain type test.</summary>
    public T? TryCast<T>() where T : Il2CppObjectBase => this as T;
}
