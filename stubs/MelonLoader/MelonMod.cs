// Stand-in for MelonLoader's MelonMod: the base class a mod derives from. The host creates the
// mod, reads Info from the assembly's [assembly: MelonInfo] and calls the lifecycle methods.
using System.Reflection;
using HarmonyLib;

namespace MelonLoader;

public abstract class MelonMod
{
    private MelonInfoAttribute? _info;
    private MelonLogger.Instance? _logger;
    private Harmony? _harmony;

    /// <summary>The [assembly: MelonInfo] of the assembly the mod class lives in.</summary>
    public MelonInfoAttribute Info => _info ??= GetType().Assembly.GetCustomAttribute<MelonInfoAttribute>()
        ?? throw new InvalidOperationException($"{GetType().Assembly.GetName().Name} has no [assembly: MelonInfo].");

    /// <summary>Writes to standard output under the mod's name.</summary>
    public MelonLogger.Instance LoggerInstance => _logger ??= new MelonLogger.Instance(Info.Name);

    /// <summary>One real Harmony instance per mod, named after it.</summary>
    public Harmony HarmonyInstance => _harmony ??= new Harmony(Info.Name);

    public virtual void OnInitializeMelon() { }

    public virtual void OnUpdate() { }

    public virtual void OnGUI() { }

    public virtual void OnDeinitializeMelon() { }
}
