/*
 * Builds the law response composition and publishes its controller and local pressure runtime on
 * the root. It also builds the custody evidence bridge over a custody entry gate and the local
 * pressure service, then hands it to the engine custody patch.
 */
using OrganizedCrime.Integrations.S1;
using OrganizedCrime.Model;

namespace OrganizedCrime.Runtime.Composition;

internal static class LawModule
{
    public static NativeLawResponseModComposition BuildLaw(
        OcCompositionRoot root, IOcEngineAdapters engine, Action<string> warn, Action<string> log)
    {
        Action<string> lawWarn = message => warn("[Organized Crime] " + message);
        Action<string> lawLog = message => log("[Organized Crime] " + message);
        var law = new NativeLawResponseModComposition(
            engine.CreateLawHostAdapter(lawWarn),
            OcCompositionRoot.CreateLocalPressureRepository,
            lawWarn,
            lawLog,
            receiptSink: OrganizedCrimeLog.Receipt);
        root.Law = law;
        // Pools are configured only for the native dispatch adapter. root.OfficerRoster is read
        // once here, so a missing roster passes null.
        if (law.LawResponseAdapter is NativePoliceDispatchAdapter dispatchAdapter)
            dispatchAdapter.ConfigureOfficerPools(root.OfficerRoster?.OfficerPools);
        engine.CompositionTrace?.Add("step:Law.Composition");
        root.LawController = law.Controller;
        // Chapter3Module lambdas that read root.LocalPressure resolve through this assignment.
        root.LocalPressure = law.LocalPressureRuntime;
        return law;
    }

    public static PoliceCustodyEvidenceBridge BuildCustodyBridge(
        IOcEngineAdapters engine, LocalPressureRuntimeComposition localPressure, Action<string> warn)
    {
        Action<string> bridgeWarn = message => warn("[Organized Crime] " + message);
        var bridge = new PoliceCustodyEvidenceBridge(new CustodyEntryGate(), localPressure.Service, bridgeWarn);
        engine.CompositionTrace?.Add("step:Law.Bridge");
        return bridge;
    }

    public static void ApplyCustodyPatch(IOcEngineAdapters engine, PoliceCustodyEvidenceBridge bridge, Action<string> warn)
    {
        Action<string> bridgeWarn = message => warn("[Organized Crime] " + message);
        engine.ApplyCustody(bridge, bridgeWarn);
    }
}
