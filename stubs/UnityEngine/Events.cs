// Stand-in for UnityEngine.Events (CoreModule): UnityAction and UnityEvent, the callbacks that
// game components raise (an interactable object's interaction, for one).
using System.Collections.Generic;

namespace UnityEngine.Events;

public delegate void UnityAction();

/// <summary>A list of listeners invoked in the order they were added.</summary>
public class UnityEvent
{
    private readonly List<UnityAction> _listeners = new();

    public void AddListener(UnityAction call) => _listeners.Add(call);

    public void RemoveListener(UnityAction call) => _listeners.Remove(call);

    public void Invoke()
    {
        foreach (var listener in _listeners.ToArray()) listener();
    }
}
