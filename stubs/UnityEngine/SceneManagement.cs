// Stand-in for UnityEngine.SceneManagement.Scene (CoreModule): a scene handle; the mod only passes
// default(Scene), meaning "the active scene".
namespace UnityEngine.SceneManagement;

/// <summary>A loaded scene, identified by its handle.</summary>
public struct Scene
{
}
