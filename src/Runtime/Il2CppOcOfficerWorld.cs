/*
 * Builds the officer world by creating one shared context, handing it to the helpers, and routing
 * the remaining interface members to them. The constructor's order follows their dependencies: the
 * template builder exists before the spawner that takes it, and the native patrol helper exists
 * before the patrol bindings built on it. Officer ownership is answered from the context's pointer
 * set, and the pool release callback is stored on the native patrol helper.
 */
using System;
using OrganizedCrime.Runtime.Police;

namespace OrganizedCrime.Runtime;

public sealed partial class Il2CppOcOfficerWorld : IOcOfficerWorld, IOcPatrolWorld, IOcOfficerAttachmentDiagnostics, IOcOfficerPoolRecoveryWorld, IOcOfficerPoolWorld, IOcOfficerDependencyWorld, IOcOfficerGuidWorld
{
    private readonly OcOfficerWorldContext _context;
    private readonly OcOfficerTemplateBuilder _templates;
    private readonly OcOfficerSpawner _spawner;
    private readonly OcOfficerDutyBinder _duty;
    private readonly OcOfficerDiagnostics _diagnostics;
    private readonly OcPatrolBindings _patrols;
    private readonly Il2CppOcPatrolNative _patrolNative;

    /// <summary>
    /// warn may be null, and it goes only into the shared context, not directly to any helper.
    /// </summary>
    public Il2CppOcOfficerWorld(Action<string>? warn = null)
    {
        _context = new OcOfficerWorldContext(warn);
        _templates = new OcOfficerTemplateBuilder(_context);
        _spawner = new OcOfficerSpawner(_context, _templates);
        _duty = new OcOfficerDutyBinder(_context);
        _diagnostics = new OcOfficerDiagnostics(_context);
        _patrolNative = new Il2CppOcPatrolNative(_context);
        _patrols = new OcPatrolBindings(_patrolNative);
    }

    OcOfficerWorldStatus IOcPatrolWorld.TryReadPatrolState(OcOfficerCloneRef clone, out OcPatrolCloneState state) => _patrolNative.TryReadState(clone, out state);
    OcOfficerWorldStatus IOcOfficerAttachmentDiagnostics.TryReadStaleAttachmentCount(OcOfficerCloneRef clone, out int count) => _diagnostics.TryReadStaleAttachmentCount(clone, out count);
    void IOcOfficerPoolWorld.PollOfficerPools() => _patrolNative.PollOfficerPools();
    void IOcOfficerPoolWorld.ResetOfficerPoolWarnings() => _patrolNative.ResetOfficerPoolWarnings();
    /// <summary>
    /// Looks the pointer up in the context's own set of pointers, so it returns true only for
    /// pointers recorded there.
    /// </summary>
    bool IOcOfficerPoolRecoveryWorld.IsOwnedOfficer(long pointer) => _context._ownPointers.Contains(pointer);
    /// <summary>
    /// Passing null stores null, replacing any earlier release callback on the native patrol
    /// helper.
    /// </summary>
    void IOcOfficerPoolRecoveryWorld.SetPoolRelease(Action<long>? release) => _patrolNative.PoolRelease = release;
    public bool IsHost => _context.IsHost;
    void IOcOfficerGuidWorld.ClearOwnedGuids() => _spawner.ClearOwnedGuids();
    void IOcOfficerDependencyWorld.PollDependencies() => _diagnostics.PollDependencies();
    void IOcOfficerDependencyWorld.ResetDependencyWarnings() => _diagnostics.ResetDependencyWarnings();
    string IOcOfficerDependencyWorld.ReadDependencies(OcOfficerCloneRef clone) => _diagnostics.ReadDependencies(clone);
}
