/*
 * Rewrites the IL of ItemMine.DestroyMine so that its one call to StatsManager.ItemRemove(string)
 * goes to RemoveRegisteredItem instead. That wrapper returns early for a null instance name and
 * otherwise calls the same native method through a cached delegate. If the method cannot be found,
 * the delegate cannot be built, or the call does not appear exactly once, the IL is returned
 * unchanged with a warning.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace RepoTwitchIntegration
{
    [HarmonyPatch(typeof(ItemMine), nameof(ItemMine.DestroyMine))]
    internal static class RtiMineInventoryRemovalPatch
    {
        private static readonly MethodInfo NativeRemove = AccessTools.Method(
            typeof(StatsManager), "ItemRemove", new Type[] { typeof(string) });
        /// <summary>
        /// An open-instance delegate: the StatsManager argument becomes the target of ItemRemove,
        /// so it matches the two values already on the stack at the original call site. It is null
        /// when ItemRemove(string) is not found.
        /// </summary>
        private static readonly Action<StatsManager, string> RemoveItem =
            NativeRemove == null ? null
            : (Action<StatsManager, string>)Delegate.CreateDelegate(
                typeof(Action<StatsManager, string>), NativeRemove);

        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            MethodInfo replacement = AccessTools.Method(
                typeof(RtiMineInventoryRemovalPatch), nameof(RemoveRegisteredItem));
            // Counts matching call instructions first, so the rewrite happens only when exactly
            // one is present. Zero or several matches leave DestroyMine untouched.
            int calls = 0;
            foreach (CodeInstruction instruction in code)
                if ((instruction.opcode == OpCodes.Call
                    || instruction.opcode == OpCodes.Callvirt)
                    && NativeRemove != null && NativeRemove.Equals(instruction.operand))
                    calls++;
            if (RemoveItem == null || replacement == null || calls != 1)
            {
                Plugin.Log.LogWarning(
                    "RTI mine cleanup patch skipped: expected one native inventory removal call.");
                return code;
            }

            foreach (CodeInstruction instruction in code)
            {
                if ((instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt)
                    && NativeRemove != null && NativeRemove.Equals(instruction.operand))
                {
                    // Becomes a static call. The StatsManager reference and the string the
                    // original call consumed are taken as RemoveRegisteredItem's two parameters,
                    // so the stack stays balanced.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = replacement;
                }
            }
            return code;
        }

        private static void RemoveRegisteredItem(StatsManager manager, string instanceName)
        {
            // A null instance name returns without calling ItemRemove. Any other value, including
            // an empty string, is forwarded.
            if (instanceName == null) return;
            Action<StatsManager, string> remove = RemoveItem;
            if (remove == null)
                throw new InvalidOperationException(
                    "Native mine inventory removal is unavailable.");
            remove(manager, instanceName);
        }
    }

}
