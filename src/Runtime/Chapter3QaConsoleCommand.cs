/*
 * Registers an owner QA console command with S1API through reflection, then forwards each use of
 * that command to the shared Chapter 3 QA handler. A static lock guards registration, so it
 * succeeds at most once per process. A failed registration gives a false result and a single
 * warning instead of an exception. Execution reads the live Chapter 3 service only at call time,
 * so the command can be registered before that service exists.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using S1API.Console;
using OrganizedCrime.Runtime;

namespace OrganizedCrime.Runtime
{
    /// <summary>Small owner-gated S1API command for detached Chapter 3 QA.</summary>
    public sealed class Chapter3QaConsoleCommand : BaseConsoleCommand
    {
        /// <summary>
        /// Guards both static flags. The failure path takes it again, because the first lock is
        /// already released once the exception leaves its block.
        /// </summary>
        private static readonly object RegistrationLock = new();
        private static bool _registered;
        private static bool _registrationWarningLogged;

        /// <summary>
        /// Private, so only registration creates instances.
        /// </summary>
        private Chapter3QaConsoleCommand()
        {
        }

        /// <summary>Registers the command once.</summary>
        internal static bool TryRegisterForOwner(Action<string> diagnostic)
        {
            try
            {
                lock (RegistrationLock)
                {
                    if (_registered)
                    {
                        return true;
                    }

                    // The registry is found by name in the assembly that defines
                    // BaseConsoleCommand. A null lookup is turned into an exception so the outer
                    // catch handles it.
                    var registry = typeof(BaseConsoleCommand).Assembly.GetType(
                        "S1API.Console.CustomConsoleRegistry");
                    if (registry == null)
                    {
                        throw new MissingMemberException("S1API.Console.CustomConsoleRegistry");
                    }

                    var register = registry.GetMethod(
                        "Register",
                        BindingFlags.Static | BindingFlags.NonPublic,
                        null,
                        new[] { typeof(BaseConsoleCommand) },
                        null) ?? throw new MissingMethodException(
                            registry.FullName,
                            "Register(BaseConsoleCommand)");
                    register.Invoke(null, new object[] { new Chapter3QaConsoleCommand() });
                    // Set only after Register returns, so a failed attempt leaves it false and a
                    // later call tries again.
                    _registered = true;
                    // A failing diagnostic log is swallowed, so it cannot turn a completed
                    // registration into a false result.
                    try
                    {
                        OrganizedCrimeLog.Diagnostic(
                            "Chapter 3 owner QA console command registered.",
                            diagnostic);
                    }
                    catch
                    {
                    }

                    return true;
                }
            }
            catch
            {
                try
                {
                    lock (RegistrationLock)
                    {
                        // The static flag limits the warning to one per process, even though every
                        // failed call returns false.
                        if (!_registrationWarningLogged)
                        {
                            _registrationWarningLogged = true;
                            OrganizedCrimeLog.Warning(
                                "Chapter 3 QA command could not be registered on this S1API version.");
                        }
                    }
                }
                catch
                {
                }

                return false;
            }
        }

        public override string CommandWord => "oc_ch3";

        public override string CommandDescription =>
            "Chapter 3 owner QA: board and ledger status, job and make-good controls.";

        public override string ExampleUsage => "oc_ch3 status";

        public override void ExecuteCommand(List<string> args)
        {
            try
            {
                var service = Chapter3QaAccess.Service;
                if (service == null)
                {
                    OrganizedCrimeLog.CommandResponse(
                        "Chapter 3 QA: the Chapter 3 service is not constructed.");
                    return;
                }

                // The arguments and the owner QA keys preference go to the shared handler. Each
                // returned line is written as a command response, and any exception becomes one
                // warning.
                foreach (var line in Chapter3QaCommand.Execute(
                             service,
                             args,
                             OwnerQaKeysPreference.Read()))
                {
                    OrganizedCrimeLog.CommandResponse(line);
                }
            }
            catch (Exception exception)
            {
                OrganizedCrimeLog.Warning(
                    $"Chapter 3 QA command failed: {exception.Message}");
            }
        }
    }
}
