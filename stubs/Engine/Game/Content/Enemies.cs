// Stand-in for the game's enemy classes: plain, holds values and spawn state; not the real game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemySetup> enemiesDifficulty1 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty2 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty3 = new List<EnemySetup>();
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();
    public List<string> debugNoVision = new List<string>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
    }
}

public class EnemySetup : ScriptableObject
{
    public List<PrefabRef> spawnObjects = new List<PrefabRef>();
}

public class EnemyParent : MonoBehaviour
{
    public string enemyName = "";
    public Enemy Enemy;
    public GameObject EnableObject;
    public bool SetupDone;
    public bool Spawned;
    public float SpawnedTimer;
    public float SpawnedTimeMin = 120f;
    public float SpawnedTimeMax = 240f;
    public float DespawnedTimer;
    public float DespawnedTimeMin = 30f;
    public float DespawnedTimeMax = 60f;

    private void Awake()
    {
        EnemyDirector director = EnemyDirector.instance;
        if (director != null && !director.enemiesSpawned.Contains(this))
        {
            director.enemiesSpawned.Add(this);
        }
    }

    // An enemy set up in its despawned state waits its despawn time, then spawns.
    private void Start()
    {
        if (!Spawned)
        {
            DespawnedTimerSet(Random.Range(DespawnedTimeMin, DespawnedTimeMax));
        }
    }

    // The master client's enemy keeps the time; its copies in the other players' worlds follow it (SpawnedRPC).
    private void Update()
    {
        if (!PhotonNetwork.IsMasterClient)
        {
            return;
        }
        if (Spawned)
        {
            if (SpawnedTimer > 0f && (SpawnedTimer -= Time.deltaTime) <= 0f)
            {
                Despawn();
            }
        }
        else if (SetupDone && DespawnedTimer > 0f && (DespawnedTimer -= Time.deltaTime) <= 0f)
        {
            Spawn();
        }
    }

    private void OnDestroy()
    {
        if (EnemyDirector.instance != null)
        {
            EnemyDirector.instance.enemiesSpawned.Remove(this);
        }
    }

    public void Spawn()
    {
        Spawned = true;
        DespawnedTimer = 0f;
        SpawnedTimerSet(Random.Range(SpawnedTimeMin, SpawnedTimeMax));
        if (Enemy != null && Enemy.Health != null)
        {
            Enemy.Health.healthCurrent = Enemy.Health.health;
            Enemy.Health.dead = false;
        }
        if (EnableObject != null)
        {
            EnableObject.SetActive(true);
        }
        foreach (MonoBehaviour behaviour in GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (behaviour is IEnemySpawnListener listener)
            {
                listener.OnSpawn();
            }
        }
        SpawnedSent();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Despawn()
    {
        Spawned = false;
        SpawnedTimer = 0f;
        DespawnedTimerSet(Random.Range(DespawnedTimeMin, DespawnedTimeMax));
        if (EnableObject != null)
        {
            EnableObject.SetActive(false);
        }
        SpawnedSent();
    }

    private void SpawnedSent()
    {
        if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient && Enemy != null)
        {
            Enemy.photonView.RPC(nameof(SpawnedRPC), RpcTarget.Others, Spawned);
        }
    }

    private void SpawnedRPC(bool spawned)
    {
        if (spawned)
        {
            Spawn();
        }
        else
        {
            Despawn();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnedTimerSet(float time)
    {
        SpawnedTimer = time;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DespawnedTimerSet(float time)
    {
        DespawnedTimer = time;
    }
}

// Enemy components that react to their EnemyParent spawning (the game's spawn callbacks).
internal interface IEnemySpawnListener
{
    void OnSpawn();
}

public class Enemy : MonoBehaviour
{
    public EnemyParent EnemyParent;
    public PhotonView photonView;
    public bool HasHealth;
    public EnemyHealth Health;
    public EnemyRigidbody Rigidbody;
    public EnemyNavMeshAgent NavMeshAgent;
    public PlayerAvatar TargetPlayerAvatar;
    public int TargetPlayerViewID;
    public Vector3 PositionTarget;
    public bool Disabled;
}

public class EnemyHealth : MonoBehaviour
{
    public Enemy enemy;
    public int health = 100;
    public int healthCurrent = 100;
    public bool dead;

    public void Hurt(int _damage, Vector3 _hurtDirection)
    {
        if (dead)
        {
            return;
        }
        healthCurrent = Mathf.Max(0, healthCurrent - _damage);
        if (healthCurrent <= 0)
        {
            Death(_hurtDirection);
        }
    }

    public void Death(Vector3 _deathDirection)
    {
        dead = true;
        healthCurrent = 0;
        if (enemy != null && enemy.EnemyParent != null)
        {
            enemy.EnemyParent.Despawn();
        }
    }
}

public class EnemyRigidbody : MonoBehaviour
{
    public Enemy enemy;
    public Rigidbody rb;
    public GrabForce grabForceNeeded = new GrabForce();
}

// The grab strength a player needs to hold the enemy.
[System.Serializable]
public class GrabForce
{
    public float amount = 1f;
}

public class EnemyNavMeshAgent : MonoBehaviour
{
    public float DefaultSpeed = 2f;
    public float DefaultAcceleration = 8f;
    public float Speed = 2f;
    public float Acceleration = 8f;
    public float OverrideTimer;

    private void Update()
    {
        if (OverrideTimer > 0f && (OverrideTimer -= Time.deltaTime) <= 0f)
        {
            Speed = DefaultSpeed;
            Acceleration = DefaultAcceleration;
        }
    }

    public void OverrideAgent(float speed, float acceleration, float time)
    {
        Speed = speed;
        Acceleration = acceleration;
        OverrideTimer = time;
    }
}
