// Stand-in for the game's SemiFunc helper class: plain, computed from the run state; not the real game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public static class SemiFunc
{
    public static float mouseX;
    public static float mouseY;

    private static Level Current => RunManager.instance != null ? RunManager.instance.levelCurrent : null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsMultiplayer()
    {
        return GameManager.Multiplayer();
    }

    public static bool IsMasterClientOrSingleplayer()
    {
        return !IsMultiplayer() || PhotonNetwork.IsMasterClient;
    }

    public static bool MasterOnlyRPC(PhotonMessageInfo info)
    {
        return !IsMultiplayer() || (info.Sender != null && info.Sender.IsMasterClient);
    }

    public static bool IsSplashScreen() => Current != null && Current == RunManager.instance.levelSplashScreen;
    public static bool IsMainMenu() => Current != null && Current == RunManager.instance.levelMainMenu;
    public static bool RunIsLobbyMenu() => Current != null && Current == RunManager.instance.levelLobbyMenu;
    public static bool MenuLevel() => IsSplashScreen() || IsMainMenu() || RunIsLobbyMenu();
    public static bool RunIsLobby() => Current != null && Current == RunManager.instance.levelLobby;
    public static bool RunIsShop() => Current != null && Current == RunManager.instance.levelShop;
    public static bool RunIsArena() => Current != null && Current == RunManager.instance.levelArena;
    public static bool RunIsTutorial() => Current != null && Current == RunManager.instance.levelTutorial;
    public static bool RunIsLevel() => Current != null && RunManager.instance.levels.Contains(Current);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float InputMouseX()
    {
        return mouseX;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float InputMouseY()
    {
        return mouseY;
    }

    public static LevelPoint LevelPointGet(Vector3 position, float minDistance, float maxDistance)
    {
        LevelGenerator generator = LevelGenerator.Instance;
        if (generator == null)
        {
            return null;
        }
        List<LevelPoint> candidates = new List<LevelPoint>();
        foreach (LevelPoint point in generator.LevelPathPoints)
        {
            if (point == null)
            {
                continue;
            }
            float distance = Vector3.Distance(position, point.transform.position);
            if (distance >= minDistance && distance <= maxDistance)
            {
                candidates.Add(point);
            }
        }
        return candidates.Count == 0 ? null : candidates[Random.Range(0, candidates.Count)];
    }

    public static string PlayerGetName(PlayerAvatar player)
    {
        return player != null ? player.playerName : "";
    }

    public static List<PlayerAvatar> PlayerGetAllPlayerAvatarWithinRange(float range, Vector3 position, bool doRaycastCheck = false, LayerMask layerMask = default)
    {
        List<PlayerAvatar> result = new List<PlayerAvatar>();
        foreach (PlayerAvatar player in Object.FindObjectsByType<PlayerAvatar>(FindObjectsSortMode.None))
        {
            if (!player.isDisabled && Vector3.Distance(position, player.transform.position) <= range
                && (!doRaycastCheck || !Blocked(position, player.transform.position, layerMask, player.transform)))
            {
                result.Add(player);
            }
        }
        return result;
    }

    public static List<PhysGrabObject> PhysGrabObjectGetAllWithinRange(float range, Vector3 position, bool doRaycastCheck = false, LayerMask layerMask = default, PhysGrabObject ignore = null)
    {
        List<PhysGrabObject> result = new List<PhysGrabObject>();
        foreach (PhysGrabObject physGrabObject in Object.FindObjectsByType<PhysGrabObject>(FindObjectsSortMode.None))
        {
            if (physGrabObject != ignore && Vector3.Distance(position, physGrabObject.transform.position) <= range
                && (!doRaycastCheck || !Blocked(position, physGrabObject.transform.position, layerMask, physGrabObject.transform)))
            {
                result.Add(physGrabObject);
            }
        }
        return result;
    }

    private static bool Blocked(Vector3 from, Vector3 to, LayerMask layerMask, Transform target)
    {
        Vector3 direction = to - from;
        if (!Physics.Raycast(from, direction.normalized, out RaycastHit hit, direction.magnitude, layerMask))
        {
            return false;
        }
        return hit.transform != null && !hit.transform.IsChildOf(target);
    }

    public static PhysGrabObject PhysGrabberGetGrabbedPhysGrabObject(PhysGrabber physGrabber)
    {
        return physGrabber != null && physGrabber.grabbed ? physGrabber.grabbedPhysGrabObject : null;
    }

    public static PhysGrabObject PhysGrabberLocalGetGrabbedPhysGrabObject()
    {
        return PhysGrabberGetGrabbedPhysGrabObject(PhysGrabber.instance);
    }
}
