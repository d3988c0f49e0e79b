// Stand-in for the game's hurt colliders, explosions and area affects: plain, hurts what is in range; not the real game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class HurtCollider : MonoBehaviour
{
    public enum BreakImpact
    {
        None,
        Light,
        Medium,
        Heavy
    }

    public float range = 1f;
    public int playerDamage = 10;
    public int enemyDamage = 10;
    public BreakImpact physImpact = BreakImpact.Medium;
    public bool physDestroy = true;
    public bool physHingeBreak = true;
    public bool physHingeDestroy = true;
    public float playerTumbleTime;
    public float playerTumbleForce;
    public float playerTumbleTorque;
    public float playerTumbleImpactHurtTime;
    public float playerTumbleImpactHurtDamage;
    public PlayerAvatar onImpactPlayerAvatar;
    private readonly HashSet<Object> hits = new HashSet<Object>();

    private void OnEnable()
    {
        hits.Clear();
    }

    private void Update()
    {
        foreach (PlayerAvatar player in SemiFunc.PlayerGetAllPlayerAvatarWithinRange(range, transform.position))
        {
            if (hits.Add(player))
            {
                PlayerHurt(player);
            }
        }
        foreach (EnemyHealth enemyHealth in FindObjectsByType<EnemyHealth>(FindObjectsSortMode.None))
        {
            if (Vector3.Distance(enemyHealth.transform.position, transform.position) <= range && hits.Add(enemyHealth))
            {
                EnemyHurt(enemyHealth);
            }
        }
        foreach (PhysGrabObject physGrabObject in SemiFunc.PhysGrabObjectGetAllWithinRange(range, transform.position))
        {
            if (hits.Add(physGrabObject))
            {
                PhysObjectHurt(physGrabObject, physImpact, 10f, 10f, true, physDestroy);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PlayerHurt(PlayerAvatar _player)
    {
        onImpactPlayerAvatar = _player;
        if (playerDamage > 0 && _player.playerHealth != null)
        {
            _player.playerHealth.Hurt(playerDamage, false);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void EnemyHurt(EnemyHealth _enemyHealth)
    {
        if (enemyDamage > 0)
        {
            _enemyHealth.Hurt(enemyDamage, _enemyHealth.transform.position - transform.position);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool PhysObjectHurt(PhysGrabObject physGrabObject, BreakImpact impact, float hitForce, float hitTorque, bool apply, bool destroyLaunch)
    {
        if (!apply || impact == BreakImpact.None)
        {
            return false;
        }
        if (physGrabObject.rb != null && !physGrabObject.rb.isKinematic)
        {
            physGrabObject.rb.AddForce((physGrabObject.transform.position - transform.position).normalized * hitForce, ForceMode.Impulse);
        }
        PhysGrabObjectImpactDetector impactDetector = physGrabObject.impactDetector;
        if (impactDetector != null && !impactDetector.isIndestructible)
        {
            ValuableObject valuable = physGrabObject.GetComponent<ValuableObject>();
            if (valuable != null)
            {
                impactDetector.Break(valuable.dollarValueCurrent * 0.1f * (int)impact, physGrabObject.transform.position, (int)impact);
            }
        }
        return true;
    }
}

public class ParticlePrefabExplosion : MonoBehaviour
{
    public HurtCollider HurtCollider;
    public float explosionSize = 1f;
    public float lifeTime = 0.5f;

    private void Update()
    {
        if ((lifeTime -= Time.deltaTime) <= 0f)
        {
            Destroy(gameObject);
        }
    }
}

public class ParticleScriptExplosion : MonoBehaviour
{
    public ParticlePrefabExplosion explosionPrefab;
    public float range;
    public int damage;
    public float force;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ParticlePrefabExplosion Spawn(Vector3 position, float size, int damage, int enemyDamage, float forceMultiplier = 1f, bool disableEnemyImpact = false, bool disableSound = false, float shakeMultiplier = 1f, float delay = 0f)
    {
        GameObject explosionObject = explosionPrefab != null
            ? Instantiate(explosionPrefab.gameObject, position, Quaternion.identity)
            : new GameObject("Part Prefab Explosion");
        explosionObject.transform.position = position;
        ParticlePrefabExplosion explosion = explosionObject.GetComponent<ParticlePrefabExplosion>();
        if (explosion == null)
        {
            explosion = explosionObject.AddComponent<ParticlePrefabExplosion>();
        }
        explosion.explosionSize = size;
        HurtCollider hurtCollider = explosion.HurtCollider;
        if (hurtCollider == null)
        {
            GameObject hurtObject = new GameObject("Hurt Collider");
            hurtObject.transform.SetParent(explosionObject.transform, false);
            hurtCollider = hurtObject.AddComponent<HurtCollider>();
            explosion.HurtCollider = hurtCollider;
        }
        hurtCollider.range = Mathf.Max(0.1f, size * 2f);
        hurtCollider.playerDamage = damage;
        hurtCollider.enemyDamage = disableEnemyImpact ? 0 : enemyDamage;
        if (!disableSound)
        {
            PlayExplosionSoundBig(position);
        }
        return explosion;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayExplosionSoundBig(Vector3 position)
    {
        AudioSource audioSource = GetComponent<AudioSource>();
        if (audioSource != null)
        {
            audioSource.Play();
        }
    }
}

public class SemiAffect : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public Transform targetTransform;
    public PhysGrabObject targetPhysGrabObject;
    public float timer;
    public float timerTotal;
    public bool setupDone;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(int viewID, float affectTime)
    {
        PhotonView view = PhotonView.Find(viewID);
        PlayerAvatar player = view == null ? null : view.GetComponent<PlayerAvatar>();
        PhysGrabObject target = view == null ? null : view.GetComponentInChildren<PhysGrabObject>(true);
        SetupSingleplayer(view == null ? null : view.transform, target, affectTime, player);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupSingleplayer(Transform _targetTransform, PhysGrabObject _physGrabObject, float _affectTime, PlayerAvatar _playerAvatar)
    {
        targetTransform = _targetTransform;
        targetPhysGrabObject = _physGrabObject;
        timer = _affectTime;
        timerTotal = _affectTime;
        playerAvatar = _playerAvatar;
        setupDone = true;
    }

    private void Update()
    {
        if (!setupDone)
        {
            return;
        }
        if (targetTransform != null)
        {
            transform.position = targetTransform.position;
        }
        if ((timer -= Time.deltaTime) <= 0f)
        {
            Destroy(gameObject);
        }
    }
}

public class SemiAffectZeroGravity : MonoBehaviour
{
    private SemiAffect semiAffect;

    private void Start()
    {
        semiAffect = GetComponent<SemiAffect>();
        if (semiAffect != null)
        {
            semiAffect.timer *= 2f;
            semiAffect.timerTotal = semiAffect.timer;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (semiAffect != null && semiAffect.setupDone && semiAffect.targetPhysGrabObject != null)
        {
            semiAffect.targetPhysGrabObject.OverrideZeroGravity(0.1f);
        }
    }
}
