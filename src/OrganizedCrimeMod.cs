/*
 * Connects the mod to MelonLoader's lifecycle. On initialization it builds a logging policy,
 * points the static OrganizedCrimeLog hooks at it, and then builds the composition root with the
 * engine adapters and the shared lifetime object. Update and GUI calls go to the root's lifecycle
 * only while a root exists. Deinitialization tears the root down, flushes the warning summaries
 * and clears the state so that initialization can run again.
 */
using System;
using MelonLoader;
using OrganizedCrime.Runtime;
using OrganizedCrime.Runtime.Composition;

// MelonLoader registers the mod through this attribute, and Info.Version (the startup line) comes from it.
[assembly: MelonInfo(typeof(OrganizedCrime.OrganizedCrimeMod), "Organized Crime", "1.0.0", "Organized Crime")]

namespace OrganizedCrime;

public sealed class OrganizedCrimeMod : MelonMod
{
    /// <summary>
    /// This is created once per mod instance and handed to every root that is built, so it outlives
    /// a teardown followed by a new initialization.
    /// </summary>
    private readonly OcCompositionLifetime _lifetime = new OcCompositionLifetime();
    private bool _initialized;
    private OcCompositionRoot _root;
    private OcLoggingPolicy _logging;

    public override void OnInitializeMelon()
    {
        // The reset in the teardown clears this flag, so an initialization after a
        // deinitialization goes ahead instead of being ignored.
        if (_initialized)
        {
            LoggerInstance.Warning("duplicate initialization was ignored.");
            return;
        }

        _initialized = true;

        var logging = new OcLoggingPolicy(
            new Action<string>(LoggerInstance.Msg),
            new Action<string>(LoggerInstance.Warning));
        _logging = logging;

        // These hooks are assigned before the root is built, so anything logged through
        // OrganizedCrimeLog during Build already reaches the policy.
        OrganizedCrimeLog.DiagnosticSink = logging.Diagnostic;
        OrganizedCrimeLog.FlushWarningSummaries = logging.FlushWarningSummaries;
        OrganizedCrimeLog.CommandResponse = logging.CommandResponse;

        var root = new OcCompositionRoot(
            new MelonEngineAdapters(
                HarmonyInstance,
                logging.Warning,
                enabled => logging.DiagnosticsEnabled = enabled),
            logging.Information,
            logging.Warning,
            _lifetime);
        // The root is stored before Build, so a later teardown still reaches it even if Build
        // throws.
        _root = root;
        root.Build();

        logging.Startup(Info.Version);
    }

    public override void OnDeinitializeMelon()
    {
        TeardownAndFlush(
            () => _root?.Teardown(),
            _logging,
            message => LoggerInstance.Error(message),
            () =>
            {
                _root = null;
                _logging = null;
                _initialized = false;
            });
    }

    public override void OnUpdate()
    {
        // Before initialization and after teardown the root is null, so nothing runs.
        _root?.Lifecycle.Update();
    }

    public override void OnGUI()
    {
        _root?.Lifecycle.OnGUI();
    }

    // Runs the teardown, then always flushes the warning summaries and resets the mod's state, even when
    // the teardown or the flush throws.
    private static void TeardownAndFlush(Action teardown, OcLoggingPolicy logging, Action<string> error, Action reset)
    {
        try
        {
            teardown();
        }
        catch (Exception exception)
        {
            error($"teardown failed: {exception}");
            // The rethrow still passes through the finally, so the flush and reset run first; an
            // exception from the flush replaces this one.
            throw;
        }
        finally
        {
            try
            {
                logging?.FlushWarningSummaries();
            }
            catch (Exception exception)
            {
                error($"teardown warning-summary flush failed: {exception}");
                throw;
            }
            finally
            {
                reset();
            }
        }
    }
}
