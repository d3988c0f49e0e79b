using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace RepoTwitchIntegration
{
    /// <summary>
    /// Fans started by the fan event stay Active for the event's duration: while a fan is listed
    /// here, FanTrap.SetState refuses to put it back to Idle. The event removes the fan before it
    /// sets Idle itself.
    /// </summary>
    [HarmonyPatch]
    internal static class FanTrapIdleBypassPatch
    {
        internal static readonly HashSet<FanTrap> FansToBypassIdle = new HashSet<FanTrap>();

        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(FanTrap), "SetState");
        }

        /// <summary>
        /// The state is an enum, compared by name, so only the Idle request of a listed fan is
        /// skipped.
        /// </summary>
        private static bool Prefix(FanTrap __instance, object[] __args)
        {
            if (__instance == null || __args == null || __args.Length == 0 || !FansToBypassIdle.Contains(__instance))
            {
                return true;
            }

            return !string.Equals(Convert.ToString(__args[0]), "Idle", StringComparison.Ordinal);
        }
    }
}
