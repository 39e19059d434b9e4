using System;

namespace OrganizedCrime.Runtime;

/// <summary>
/// The HQ as the lifecycle tables call it. The pre-load step also starts a new load epoch on the
/// host context, so a return position captured before the load is never used after it.
/// </summary>
public sealed class SyndicateHqRuntimeComposition
{
    private readonly SyndicateHqRuntimeService _runtime;
    private readonly Action _beginLoad;

    public SyndicateHqRuntimeComposition(SyndicateHqRuntimeService runtime, Action beginLoad)
    {
        _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        _beginLoad = beginLoad ?? throw new ArgumentNullException(nameof(beginLoad));
    }

    public void OnSaveStart() => _runtime.OnSaveStart();

    public void OnSaveComplete() => _runtime.OnSaveComplete();

    public void OnPreLoad()
    {
        _runtime.OnPreLoad();
        _beginLoad();
    }

    public bool PrepareLoadComplete() => _runtime.PrepareLoadComplete();

    public void OnLoadComplete() => _runtime.OnLoadComplete();

    public void OnPreSceneChange() => _runtime.OnPreSceneChange();

    public void Update() => _runtime.Update();

    public void OnGUI() => _runtime.OnGUI();

    public bool TryDispose() => _runtime.TryDispose();
}
