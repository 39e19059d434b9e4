// Stand-in for S1API's lifecycle namespace (S1API.Lifecycle): the save/load/scene events.
//
// Host drive members (the host raises what the game would): RaisePreLoad, RaiseLoadComplete,
// RaiseSaveStart, RaiseSaveComplete, RaisePreSceneChange. RaiseLoadComplete also does S1API's own
// load work first: it creates one instance of each mod NPC subclass not yet created and joins the
// game clock's callbacks (see S1API.Entities.NPC and S1API.GameTime.TimeManager).
// RaisePreSceneChange, after its handlers ran, drops the NPCs of the scene being left.
using System;
using S1API.Entities;
using S1API.GameTime;

namespace S1API.Lifecycle;

/// <summary>The game's save, load and scene events, as S1API forwards them.</summary>
public static class GameLifecycle
{
    public static event Action? OnPreLoad;
    public static event Action? OnLoadComplete;
    public static event Action? OnSaveStart;
    public static event Action? OnSaveComplete;
    public static event Action? OnPreSceneChange;

    /// <summary>A save is about to load.</summary>
    public static void RaisePreLoad() => OnPreLoad?.Invoke();

    /// <summary>The save has loaded and the world is set up: mod NPCs are created, then the event fires.</summary>
    public static void RaiseLoadComplete()
    {
        NPC.CreateModNpcs();
        TimeManager.JoinGameClock();
        OnLoadComplete?.Invoke();
    }

    public static void RaiseSaveStart() => OnSaveStart?.Invoke();

    public static void RaiseSaveComplete() => OnSaveComplete?.Invoke();

    /// <summary>The scene is about to change (back to the menu or quit): handlers run, then the scene's NPCs go.</summary>
    public static void RaisePreSceneChange()
    {
        OnPreSceneChange?.Invoke();
        NPC.ForgetAll();
    }
}
