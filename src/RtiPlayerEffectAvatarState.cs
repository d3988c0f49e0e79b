/*
 * Decides whether a player avatar should be treated as dead or unusable, either from the avatar
 * itself or from a player's actor number. A null, destroyed or inactive avatar counts as dead at
 * once; otherwise a few likely bool death flags are read by reflection, searching up the avatar's
 * type hierarchy. IsActorDead resolves the actor through the player resolver and treats errors or
 * a missing player as alive.
 */
using System.Reflection;
using UnityEngine;

namespace RepoTwitchIntegration;

internal static class RtiPlayerEffectAvatarState
{
    /// <summary>
    /// Checks go from cheapest to costliest: null, then the game object's state, then the flags
    /// isDead, dead, deadSet and isDisabled in that order, stopping at the first true.
    /// </summary>
    public static bool IsAvatarDeadOrInvalid(PlayerAvatar avatar)
    {
        if (avatar == null)
            return true;

        try
        {
            if (avatar.gameObject == null || !avatar.gameObject.activeInHierarchy)
                return true;
        }
        catch
        {
            // Fall through to the reflected death flags below.
        }

        return IsReflectedBoolTrue(avatar, "isDead") ||
               IsReflectedBoolTrue(avatar, "dead") ||
               IsReflectedBoolTrue(avatar, "deadSet") ||
               IsReflectedBoolTrue(avatar, "isDisabled");
    }

    /// <summary>
    /// Returns false when no player has the actor number or any step throws, so an unknown actor
    /// counts as alive.
    /// </summary>
    public static bool IsActorDead(int actorNumber)
    {
        // Actor numbers of 0 or below fall back to the local player avatar.
        try
        {
            if (actorNumber <= 0)
                return IsAvatarDeadOrInvalid(PlayerAvatar.instance);

            var players = RtiTargetPlayerResolver.GetAllPlayers();
            foreach (var player in players)
            {
                if (player == null || player.ActorNumber != actorNumber)
                    continue;

                // Only the first matching player decides: it is dead if its own IsDead is set or
                // its avatar fails the avatar check.
                return player.IsDead || IsAvatarDeadOrInvalid(player.Avatar);
            }
        }
        catch
        {
            // Fall through to the conservative result below.
        }

        return false;
    }

    /// <summary>
    /// At each level of the hierarchy a bool field and then a readable bool property with the given
    /// name are read, because these binding flags do not return private members declared on base
    /// classes. Members of another type and reads that throw are ignored.
    /// </summary>
    private static bool IsReflectedBoolTrue(object target, string memberName)
    {
        if (target == null || string.IsNullOrWhiteSpace(memberName))
            return false;

        var type = target.GetType();
        while (type != null)
        {
            var field = type.GetField(
                memberName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
            );

            if (field != null && field.FieldType == typeof(bool))
            {
                try
                {
                    if (field.GetValue(target) is bool value && value)
                        return true;
                }
                catch
                {
                    // Continue checking other likely death flags.
                }
            }

            var property = type.GetProperty(
                memberName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
            );

            if (property != null &&
                property.PropertyType == typeof(bool) &&
                property.CanRead)
            {
                try
                {
                    if (property.GetValue(target, null) is bool value && value)
                        return true;
                }
                catch
                {
                    // Continue checking other likely death flags.
                }
            }

            // The walk stops after System.Object, whose BaseType is null.
            type = type.BaseType;
        }

        return false;
    }
}
