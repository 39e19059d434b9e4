namespace OrganizedCrime.Runtime;

/// <summary>
/// Builds heat, the law-response adapter and controller, and the Chief's observer. Every tier
/// change goes to both the controller and the observer.
/// </summary>
public sealed class NativeLawResponseModComposition : IDisposable, ILocalPressureTierTransitionSink
{
    public NativeLawResponseModComposition(
        ILocalPressureRuntimeHostAdapter? hostAdapter,
        Func<string?, ILocalPressureStateRepository?> repositoryFactory,
        Action<string> warn,
        Action<string> log,
        Action<string> receiptSink)
    {
        HostAdapter = hostAdapter;
        LawResponseAdapter = new OrganizedCrime.Integrations.S1.NativePoliceDispatchAdapter(log);
        Controller = new NativeLawResponseController(hostAdapter, LawResponseAdapter, log);
        ChiefObserver = new LocalPressureChiefObserver();
        LocalPressureRuntime = new LocalPressureRuntimeComposition(
            new LocalPressureRuntimeService(hostAdapter, repositoryFactory, this, warn, receiptSink ?? log));
        // Heat is written as the save starts rather than on the next frame, so a save followed at
        // once by quitting still keeps it.
        if (hostAdapter is LocalPressureHostLifecycleAdapter live)
            live.SaveStarted += LocalPressureRuntime.Service.PumpReadiness;
    }

    public ILocalPressureRuntimeHostAdapter? HostAdapter { get; }

    public INativeLawResponseAdapter LawResponseAdapter { get; }

    public NativeLawResponseController Controller { get; }

    public LocalPressureChiefObserver ChiefObserver { get; }

    public LocalPressureRuntimeComposition LocalPressureRuntime { get; }

    void ILocalPressureTierTransitionSink.Publish(LocalPressureTierTransitionNotification notification)
    {
        Controller.Publish(notification);
        ChiefObserver.Publish(notification);
    }

    void ILocalPressureTierTransitionSink.ResetForEpoch(Guid sessionEpoch, long loadEpoch)
    {
        Controller.ResetForEpoch(sessionEpoch, loadEpoch);
        ChiefObserver.ResetForEpoch(sessionEpoch, loadEpoch);
    }

    public void Dispose() => (HostAdapter as IDisposable)?.Dispose();
}
