// Stand-in for the game's valuable classes: plain, holds value and effect state; not the real game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class ValuableObject : MonoBehaviour
{
    public float dollarValueOriginal = 100f;
    public float dollarValueCurrent = 100f;
    public int dollarValueOverride;
    public bool dollarValueSet;
    public bool discovered;
    public PhysGrabObject physGrabObject;

    private void Start()
    {
        if (physGrabObject == null)
        {
            physGrabObject = GetComponent<PhysGrabObject>();
        }
        if (!dollarValueSet)
        {
            DollarValueSetRPC(dollarValueOverride > 0 ? dollarValueOverride : dollarValueOriginal);
        }
    }

    public void DollarValueSetRPC(float value, PhotonMessageInfo _info = default)
    {
        dollarValueOriginal = value;
        dollarValueCurrent = value;
        dollarValueSet = true;
    }

    public void Discover()
    {
        discovered = true;
    }
}

public class GumballValuable : Trap
{
    public List<PlayerAvatar> allPlayers = new List<PlayerAvatar>();
    public int playerCount;
    public List<bool> playerInSight = new List<bool>();
    public List<bool> playerSight = new List<bool>();
    public List<bool> previousSeenList = new List<bool>();
    public bool isActive;
    public bool eyesOpen;
    public bool screenSpiral;
    public bool hypnosisLines;
    public bool lightEnabled;
    public bool particlesEnabled;
    public float sightRange = 15f;
    public PlayerAvatar playerAvatarOverride;
    public PlayerAvatar cameraTarget;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Update()
    {
        base.Update();
        if (isActive || trapActive)
        {
            ClientEffectsLoop();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ClientEffectsLoop()
    {
        RedoPlayersInSightList();
        for (int i = 0; i < allPlayers.Count && i < playerInSight.Count; i++)
        {
            bool seen = playerInSight[i];
            bool before = i < previousSeenList.Count && previousSeenList[i];
            if (seen != before)
            {
                PlayerStateChanged(seen, i);
            }
        }
    }

    public void GetAffectedPlayers()
    {
        allPlayers.Clear();
        foreach (PlayerAvatar player in SemiFunc.PlayerGetAllPlayerAvatarWithinRange(sightRange, transform.position))
        {
            allPlayers.Add(player);
        }
        playerCount = allPlayers.Count;
    }

    public void RedoPlayersInSightList()
    {
        GetAffectedPlayers();
        previousSeenList = new List<bool>(playerInSight);
        playerInSight = new List<bool>();
        foreach (PlayerAvatar player in allPlayers)
        {
            playerInSight.Add(player != null && !player.isDisabled);
        }
        playerSight = new List<bool>(playerInSight);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerStateChanged(bool _state, int _index)
    {
        while (previousSeenList.Count <= _index)
        {
            previousSeenList.Add(false);
        }
        previousSeenList[_index] = _state;
        PlayerAvatar player = _index < allPlayers.Count ? allPlayers[_index] : null;
        if (_state && player != null)
        {
            PlayerAvatarOverride(player);
            CameraAimAndZoom(player);
        }
        else
        {
            PlayerAvatarOverride(null);
            CameraAimAndZoom(null);
        }
    }

    public void PlayerAvatarOverride(PlayerAvatar _player)
    {
        playerAvatarOverride = _player;
    }

    public void CameraAimAndZoom(PlayerAvatar _player)
    {
        cameraTarget = _player;
    }

    public void ScreenSpiralOn()
    {
        screenSpiral = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ScreenSpiralOff()
    {
        screenSpiral = false;
    }

    public void OpenEyes()
    {
        eyesOpen = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CloseEyes()
    {
        eyesOpen = false;
    }

    public void InstantiateHypnosisLines()
    {
        hypnosisLines = true;
    }

    public void UpdateHypnosisLinesList()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TurnOffHypnosisLines()
    {
        hypnosisLines = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLightEnableState(bool _state)
    {
        lightEnabled = _state;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ToggleParticles(bool _state)
    {
        particlesEnabled = _state;
    }
}

public class ValuableBoombox : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    public bool musicPlaying;
    public float danceRange = 6f;
    public List<PlayerAvatar> playersDancing = new List<PlayerAvatar>();

    private void Start()
    {
        if (physGrabObject == null)
        {
            physGrabObject = GetComponent<PhysGrabObject>();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        musicPlaying = physGrabObject != null && physGrabObject.grabbed;
        playersDancing.Clear();
        if (musicPlaying)
        {
            playersDancing.AddRange(SemiFunc.PlayerGetAllPlayerAvatarWithinRange(danceRange, transform.position));
        }
    }
}

public class ValuableWizardStaff : MonoBehaviour
{
    public float laserTimer;
    public bool laserActive;

    private void Update()
    {
        laserActive = laserTimer > 0f;
        if (laserActive)
        {
            laserTimer -= Time.deltaTime;
        }
    }
}

public class ValuableSpiderPotion : MonoBehaviour
{
    public float activationRadius = 2f;
    public bool activated;

    private void Update()
    {
        if (activated || SemiFunc.PlayerGetAllPlayerAvatarWithinRange(activationRadius, transform.position).Count == 0)
        {
            return;
        }
        activated = true;
        PhysGrabObjectImpactDetector impactDetector = GetComponent<PhysGrabObjectImpactDetector>();
        if (impactDetector != null)
        {
            impactDetector.DestroyObject(true);
        }
    }
}

public class ValuableLovePotion : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    public bool isActive;
    public PlayerAvatar playerHolding;

    private void Start()
    {
        if (physGrabObject == null)
        {
            physGrabObject = GetComponent<PhysGrabObject>();
        }
    }

    // The holder says who they love; the game runs this part in multiplayer only.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        PlayerAvatar holder = physGrabObject != null && physGrabObject.grabbed && physGrabObject.playerGrabbing.Count > 0 && physGrabObject.playerGrabbing[0] != null
            ? physGrabObject.playerGrabbing[0].playerAvatar
            : null;
        isActive = holder != null && SemiFunc.IsMultiplayer();
        if (isActive && holder != playerHolding && holder.isLocal && ChatManager.instance != null)
        {
            PlayerAvatar loved = holder;
            foreach (PlayerAvatar other in SemiFunc.PlayerGetAllPlayerAvatarWithinRange(50f, transform.position))
            {
                if (other != holder)
                {
                    loved = other;
                    break;
                }
            }
            ChatManager.instance.PossessChat("I love " + SemiFunc.PlayerGetName(loved) + "!", 2f);
        }
        playerHolding = isActive ? holder : null;
    }
}

public class FlamethrowerValuable : MonoBehaviour
{
    public bool firing;
    public float fireTimer;

    public void GrabTrigger()
    {
        firing = true;
        fireTimer = 5f;
    }

    private void Update()
    {
        if (firing && (fireTimer -= Time.deltaTime) <= 0f)
        {
            firing = false;
        }
    }
}
