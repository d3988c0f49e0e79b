using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace RepoTwitchIntegration
{
    /// <summary>
    /// Death attribution hooks that attribute-based PatchAll cannot express:
    /// - every game method that calls PlayerHealth.Hurt has that call rerouted through
    ///   RtiDeathTracker.HurtWithCause with the calling object as the cause (null in static
    ///   methods), so the hurt is applied unchanged and a killing hit can be traced to the viewer;
    /// - HurtCollider.PlayerHurt reports surviving hits for the enemy tumble fallback;
    /// - ParticleScriptExplosion.Spawn carries the source's attribution to the explosion it spawns.
    /// Each part that cannot be resolved is skipped with a warning.
    /// </summary>
    internal static class RtiHurtOtherCallerPatcher
    {
        private static MethodInfo hurtMethod;
        private static MethodInfo hurtWithCauseMethod;

        public static void PatchAll(Harmony harmony)
        {
            if (harmony == null)
            {
                return;
            }

            hurtMethod = AccessTools.Method(typeof(PlayerHealth), "Hurt", new[] { typeof(int), typeof(bool), typeof(int), typeof(bool) });
            hurtWithCauseMethod = AccessTools.Method(typeof(RtiDeathTracker), nameof(RtiDeathTracker.HurtWithCause));

            int callers = 0;
            if (hurtMethod == null || hurtWithCauseMethod == null)
            {
                Plugin.Log.LogWarning("RTI hurt caller patch could not resolve PlayerHealth.Hurt(int, bool, int, bool).");
            }
            else
            {
                HarmonyMethod transpiler = new HarmonyMethod(typeof(RtiHurtOtherCallerPatcher), nameof(Transpiler));
                foreach (MethodBase caller in FindHurtCallers())
                {
                    try
                    {
                        harmony.Patch(caller, transpiler: transpiler);
                        callers++;
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log.LogWarning("RTI hurt caller patch failed on " + caller.DeclaringType?.Name + "." + caller.Name + ": " + ex.Message);
                    }
                }
            }

            bool playerHurt = TryPatch(harmony, AccessTools.Method(typeof(HurtCollider), "PlayerHurt"), null, nameof(PlayerHurtPostfix));

            int explosions = 0;
            foreach (MethodInfo spawn in typeof(ParticleScriptExplosion).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (spawn.Name == "Spawn" && spawn.ReturnType == typeof(ParticlePrefabExplosion)
                    && TryPatch(harmony, spawn, nameof(ExplosionSpawnPrefix), nameof(ExplosionSpawnPostfix)))
                {
                    explosions++;
                }
            }

            Plugin.Log.LogInfo("RTI hurt caller patches applied. Hurt callers: " + callers + ", HurtCollider.PlayerHurt: " + playerHurt + ", explosion spawns: " + explosions);
        }

        /// <summary>
        /// Reads the IL of every method declared in the game's assembly and keeps the ones that
        /// call PlayerHealth.Hurt.
        /// </summary>
        private static List<MethodBase> FindHurtCallers()
        {
            List<MethodBase> callers = new List<MethodBase>();
            Type[] types;
            try
            {
                types = typeof(PlayerHealth).Assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                types = ex.Types;
            }

            foreach (Type type in types)
            {
                if (type == null || type.IsGenericTypeDefinition || type.IsInterface)
                {
                    continue;
                }

                foreach (MethodInfo method in type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (method.IsAbstract || method.ContainsGenericParameters || method.GetMethodBody() == null)
                    {
                        continue;
                    }

                    try
                    {
                        foreach (KeyValuePair<OpCode, object> instruction in PatchProcessor.ReadMethodBody(method))
                        {
                            if (instruction.Value is MethodInfo called && called == hurtMethod)
                            {
                                callers.Add(method);
                                break;
                            }
                        }
                    }
                    catch
                    {
                        // Bodies Harmony cannot read are left alone.
                    }
                }
            }

            return callers;
        }

        private static bool TryPatch(Harmony harmony, MethodInfo original, string prefix, string postfix)
        {
            if (original == null)
            {
                Plugin.Log.LogWarning("RTI hurt caller patch target was not found for " + (postfix ?? prefix) + ".");
                return false;
            }

            try
            {
                harmony.Patch(
                    original,
                    prefix: prefix == null ? null : new HarmonyMethod(typeof(RtiHurtOtherCallerPatcher), prefix),
                    postfix: postfix == null ? null : new HarmonyMethod(typeof(RtiHurtOtherCallerPatcher), postfix));
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("RTI hurt caller patch failed on " + original.DeclaringType?.Name + "." + original.Name + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The five values Hurt would consume stay on the stack; the cause is pushed after them
        /// and the static HurtWithCause takes all six. Labels and exception blocks on the call move
        /// to the first new instruction.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            bool hasCause = original != null && !original.IsStatic && original.DeclaringType != null && !original.DeclaringType.IsValueType;
            foreach (CodeInstruction instruction in instructions)
            {
                if (!instruction.Calls(hurtMethod))
                {
                    yield return instruction;
                    continue;
                }

                CodeInstruction pushCause = new CodeInstruction(hasCause ? OpCodes.Ldarg_0 : OpCodes.Ldnull);
                pushCause.MoveLabelsFrom(instruction);
                pushCause.MoveBlocksFrom(instruction);
                yield return pushCause;
                yield return new CodeInstruction(OpCodes.Call, hurtWithCauseMethod);
            }
        }

        private static void PlayerHurtPostfix(HurtCollider __instance, object[] __args)
        {
            RtiDeathTracker.RegisterEnemyTumbleFromHurtCollider(__instance, __args);
        }

        private static void ExplosionSpawnPrefix(ParticleScriptExplosion __instance)
        {
            RtiDeathTracker.CacheExplosionSource(__instance);
        }

        private static void ExplosionSpawnPostfix(ParticleScriptExplosion __instance, ParticlePrefabExplosion __result)
        {
            RtiDeathTracker.RegisterExplosionFromParticleScript(__instance, __result);
            RtiConcurrentEventSlots.RegisterExplosion(__instance, __result);
        }
    }
}
