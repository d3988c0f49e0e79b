// Stand-in for the game's player classes: plain, holds values; not the real game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public PhotonView photonView;
    public string playerName = "Player";
    public string steamID = "";
    public bool isLocal;
    public bool isDisabled;
    public bool deadSet;
    public bool isCrouching;
    public PlayerHealth playerHealth;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public PlayerCosmetics playerCosmetics;
    public PhysGrabber physGrabber;
    public PlayerVoiceChat voiceChat;
    public PlayerDeathHead playerDeathHead;
    public PlayerTumble tumble;
    public PlayerExpression playerExpression;
    public float upgradeCrouchRest;
    public float upgradeTumbleWings;
    public bool upgradeCrouchRestActive;
    public float pupilSizeOverride = 1f;
    public float pupilSizeOverrideTimer;
    private int pupilSizeOverridePriority = int.MinValue;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private void Update()
    {
        if (pupilSizeOverrideTimer > 0f)
        {
            pupilSizeOverrideTimer -= Time.deltaTime;
            if (pupilSizeOverrideTimer <= 0f)
            {
                pupilSizeOverride = 1f;
                pupilSizeOverridePriority = int.MinValue;
            }
        }
    }

    public void OverridePupilSize(float size, int priority, float springSpeedIn, float dampIn, float springSpeedOut, float dampOut, float time)
    {
        if (priority < pupilSizeOverridePriority && pupilSizeOverrideTimer > 0f)
        {
            return;
        }
        pupilSizeOverride = size;
        pupilSizeOverridePriority = priority;
        pupilSizeOverrideTimer = time;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChatMessageSpeak(string message, bool crouching)
    {
        if (isLocal)
        {
            NetworkManager.ChatSent(message, crouching);
        }
        if (voiceChat != null && voiceChat.ttsVoice != null)
        {
            voiceChat.ttsVoice.TTSSpeakNow(message, crouching);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CrouchRestUpgrade()
    {
        upgradeCrouchRestActive = upgradeCrouchRest > 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerDeath(int enemyIndex)
    {
        if (deadSet)
        {
            return;
        }
        deadSet = true;
        isDisabled = true;
        if (playerDeathHead != null)
        {
            playerDeathHead.transform.position = transform.position + Vector3.up * 0.5f;
            playerDeathHead.gameObject.SetActive(true);
        }
        if (isLocal)
        {
            NetworkManager.AvatarSent(this);
        }
        Debug.Log("Player " + playerName + " died (enemy index " + enemyIndex + ").");
    }
}

public class PlayerAvatarVisuals : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public float headTiltOverride;

    public void HeadTiltOverride(float tilt)
    {
        headTiltOverride = tilt;
    }
}

public class PlayerCosmetics : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100;
    public int maxHealth = 100;
    public bool godMode;
    public PlayerAvatar playerAvatar;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hurt(int damage, bool savingGrace, int enemyIndex = -1, bool hurtByHeal = false)
    {
        // Only the owner's process hurts its avatar; the copies in the other worlds follow its messages.
        if (playerAvatar == null || !playerAvatar.isLocal || playerAvatar.deadSet || godMode || damage <= 0)
        {
            return;
        }
        health -= damage;
        if (health <= 0 && savingGrace && damage < maxHealth && health + damage > 1)
        {
            health = 1;
        }
        if (health <= 0)
        {
            health = 0;
            playerAvatar.PlayerDeath(enemyIndex);
        }
    }
}

public class PlayerDeathHead : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public bool localSeen;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        PlayerAvatar local = PlayerAvatar.instance;
        if (!localSeen && local != null && local != playerAvatar && !local.deadSet
            && Vector3.Distance(local.transform.position, transform.position) < 10f)
        {
            localSeen = true;
        }
    }
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public PlayerAvatar playerAvatarScript;
    public string playerSteamID = "";
    public Rigidbody rb;
    public Collider col;
    public float MoveSpeed = 1f;
    public float SprintSpeed = 3f;
    public float CrouchSpeed = 0.5f;
    public float playerOriginalSprintSpeed = 3f;
    public float SprintSpeedCurrent = 1f;
    public float SprintSpeedUpgrades;
    public float EnergyStart = 40f;
    public float EnergyCurrent = 40f;
    public float EnergySprintDrain = 1f;
    public int JumpExtra;
    public int JumpExtraCurrent;
    public bool sprinting;
    public bool Crouching;
    public bool Crawling;
    public bool Sliding;
    public float overrideSpeedMultiplier = 1f;
    public float overrideSpeedTimer;
    public float overrideLookSpeed = 1f;
    public float overrideLookSpeedTimer;
    public float overrideAnimationSpeed = 1f;
    public float overrideAnimationSpeedTimer;
    public float overrideTimeScale = 1f;
    public float overrideTimeScaleTimer;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        if (overrideSpeedTimer > 0f && (overrideSpeedTimer -= dt) <= 0f) overrideSpeedMultiplier = 1f;
        if (overrideLookSpeedTimer > 0f && (overrideLookSpeedTimer -= dt) <= 0f) overrideLookSpeed = 1f;
        if (overrideAnimationSpeedTimer > 0f && (overrideAnimationSpeedTimer -= dt) <= 0f) overrideAnimationSpeed = 1f;
        if (overrideTimeScaleTimer > 0f && (overrideTimeScaleTimer -= dt) <= 0f) overrideTimeScale = 1f;
    }

    public void OverrideSpeed(float speedMulti, float time, float releaseTime)
    {
        overrideSpeedMultiplier = speedMulti;
        overrideSpeedTimer = time;
    }

    public void OverrideLookSpeed(float lookSpeed, float lerpIn, float lerpOut, float time)
    {
        overrideLookSpeed = lookSpeed;
        overrideLookSpeedTimer = time;
    }

    public void OverrideAnimationSpeed(float animationSpeed, float lerpIn, float lerpOut, float time)
    {
        overrideAnimationSpeed = animationSpeed;
        overrideAnimationSpeedTimer = time;
    }

    public void OverrideTimeScale(float timeScale, float time)
    {
        overrideTimeScale = timeScale;
        overrideTimeScaleTimer = time;
    }

    public void OverrideVoicePitch(float pitch, float attack, float sustain, float release)
    {
        if (playerAvatarScript != null && playerAvatarScript.voiceChat != null)
        {
            playerAvatarScript.voiceChat.OverridePitch(pitch, attack, sustain, release, 0f, 0f);
        }
    }
}

public class PlayerExpressionsUI : MonoBehaviour
{
    public static PlayerExpressionsUI instance;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public PlayerExpression playerExpression;

    private void Awake()
    {
        instance = this;
    }
}

public class PlayerExpression : MonoBehaviour
{
    public int overrideExpression;
    public float overrideExpressionAmount;

    public void OverrideExpressionSet(int expression, float amount)
    {
        overrideExpression = expression;
        overrideExpressionAmount = amount;
    }
}

public class PlayerTumble : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public bool isTumbling;
    public float tumbleTimer;

    private void Update()
    {
        if (isTumbling && tumbleTimer > 0f && (tumbleTimer -= Time.deltaTime) <= 0f)
        {
            isTumbling = false;
        }
    }

    public void TumbleSet(bool tumbling, float time)
    {
        isTumbling = tumbling;
        tumbleTimer = tumbling ? time : 0f;
    }

    public void TumbleOverrideTime(float time)
    {
        tumbleTimer = Mathf.Max(tumbleTimer, time);
    }

    public void TumbleRequest(bool tumbling, bool playerInput)
    {
        isTumbling = tumbling;
    }
}

public class PlayerMaterial : MonoBehaviour
{
}
