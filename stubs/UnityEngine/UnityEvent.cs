// Stand-in for UnityEngine.Events.UnityEvent and UnityAction (CoreModule): an event game objects
// expose (e.g. an interactable's onInteractStart) that listeners are added to and removed from.
namespace UnityEngine.Events;

/// <summary>A parameterless callback.</summary>
public delegate void UnityAction();

/// <summary>A list of listeners called in the order added.</summary>
public class UnityEvent
{
    private readonly List<UnityAction> _listeners = new();

    public void AddListener(UnityAction call)
    {
        if (call is not null) _listeners.Add(call);
    }

    public void RemoveListener(UnityAction call) => _listeners.Remove(call);

    public void Invoke()
    {
        foreach (var listener in _listeners.ToArray()) listener();
    }
}
