/*
 * Installs Harmony prefixes that keep Arthur from reacting to hits, taking damage, being knocked
 * out or dying, while every other NPC runs the game's code unchanged. Apply tries all five
 * patches, logging each miss, and reports true only if all five went in. The two impact prefixes
 * record the hit in Chapter3ArthurResponseFilter and skip the original. The health prefixes zero
 * the damage or skip the call. Arthur is recognised by NPC ID, and any exception while reading it
 * counts as not Arthur.
 */
using System;
using HarmonyLib;
using Il2CppScheduleOne.Combat;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Responses;

namespace OrganizedCrime.Runtime
{
    internal static class Chapter3ArthurResponsePatch
    {
        public static bool Apply(Harmony harmony, Action<string> log = null)
        {
            var patched = true;
            log ??= _ => { };
            // The non-short-circuit &= still runs every later TryPatch after one fails, so a
            // single missing method does not leave the rest unpatched.
            patched &= TryPatch(harmony, log, typeof(NPC), "ReceiveImpact", new[] { typeof(Impact) }, nameof(ReceiveImpactPrefix));
            patched &= TryPatch(harmony, log, typeof(NPCResponses), "ImpactReceived", new[] { typeof(Impact) }, nameof(ImpactReceivedPrefix));
            patched &= TryPatch(harmony, log, typeof(NPCHealth), "TakeDamage", new[] { typeof(float), typeof(bool) }, nameof(TakeDamagePrefix));
            patched &= TryPatch(harmony, log, typeof(NPCHealth), "KnockOut", Type.EmptyTypes, nameof(KnockOutPrefix));
            patched &= TryPatch(harmony, log, typeof(NPCHealth), "Die", Type.EmptyTypes, nameof(DiePrefix));
            return patched;
        }

        private static bool TryPatch(Harmony harmony, Action<string> log, Type targetType, string methodName, Type[] argumentTypes, string prefixName)
        {
            try
            {
                // The argument types pick the exact overload; a null means no method with that
                // signature was found.
                var original = AccessTools.Method(targetType, methodName, argumentTypes);
                if (original is null)
                {
                    log($"Chapter 3 Arthur response patch missed {targetType.Name}.{methodName}; Arthur may react like a native NPC.");
                    return false;
                }

                // AccessTools searches non-public members too, so the private prefixes are found
                // by name.
                var prefix = AccessTools.Method(typeof(Chapter3ArthurResponsePatch), prefixName);
                if (prefix is null)
                {
                    log($"Chapter 3 Arthur response patch missed its own {prefixName}.");
                    return false;
                }

                harmony.Patch(original, new HarmonyMethod(prefix));
                return true;
            }
            catch (Exception exception)
            {
                log($"Chapter 3 Arthur response patch failed on {targetType.Name}.{methodName}: {exception.GetType().Name}.");
                return false;
            }
        }

        /// <summary>
        /// Harmony binds __0 to the first argument; returning false skips the original call, so for
        /// Arthur the hit is only noted.
        /// </summary>
        private static bool ReceiveImpactPrefix(NPC __instance, Impact __0)
        {
            if (!IsArthurNpc(__instance))
            {
                return true;
            }

            Chapter3ArthurResponseFilter.NoteImpact();
            return false;
        }

        private static bool ImpactReceivedPrefix(NPCResponses __instance, Impact __0)
        {
            if (!IsArthurResponses(__instance))
            {
                return true;
            }

            Chapter3ArthurResponseFilter.NoteImpact();
            return false;
        }

        /// <summary>
        /// A void prefix always lets the original run, but with __0 by ref a hit of, say, 35
        /// reaches TakeDamage as 0.
        /// </summary>
        private static void TakeDamagePrefix(NPCHealth __instance, ref float __0)
        {
            if (!IsArthurHealth(__instance))
            {
                return;
            }
            __0 = 0f;
        }

        private static bool KnockOutPrefix(NPCHealth __instance) => !IsArthurHealth(__instance);

        private static bool DiePrefix(NPCHealth __instance) => !IsArthurHealth(__instance);

        private static bool IsArthurNpc(NPC npc)
        {
            try
            {
                return npc is not null && Chapter3ArthurResponseFilter.ShouldSuppress(npc.ID);
            }
            catch
            {
                // An ID read that throws lets the native reaction proceed.
                return false;
            }
        }

        private static bool IsArthurHealth(NPCHealth health)
        {
            try
            {
                return health is not null && IsArthurNpc(health._npc);
            }
            catch
            {
                return false;
            }
        }

        private static bool IsArthurResponses(NPCResponses responses)
        {
            try
            {
                return responses is not null && IsArthurNpc(responses.npc);
            }
            catch
            {
                return false;
            }
        }
    }
}
