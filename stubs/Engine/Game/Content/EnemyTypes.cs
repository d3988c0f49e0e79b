// Stand-in for the game's enemy-specific classes: plain, holds targets, states and timers; not the real game.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class EnemyGnomeDirector : MonoBehaviour
{
    public enum State
    {
        Idle,
        Leave,
        ChangeDestination,
        AttackSet,
        AttackPlayer,
        AttackValuable
    }

    public static EnemyGnomeDirector instance;
    public List<EnemyGnome> gnomes = new List<EnemyGnome>();
    public List<Vector3> destinations = new List<Vector3>();
    public State currentState;
    public bool setup;
    public float stateTimer;
    public PlayerAvatar playerTarget;
    public ValuableObject valuableTarget;
    public Vector3 attackPosition;
    public Vector3 attackVisionPosition;

    private void Awake()
    {
        instance = this;
    }

    private void Start()
    {
        StartCoroutine(Setup());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator Setup()
    {
        while (LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated || EnemyDirector.instance == null)
        {
            yield return new WaitForSeconds(0.1f);
        }
        foreach (EnemyParent enemyParent in EnemyDirector.instance.enemiesSpawned)
        {
            EnemyGnome gnome = enemyParent == null || enemyParent.Enemy == null ? null : enemyParent.Enemy.GetComponent<EnemyGnome>();
            if (gnome != null)
            {
                SetupSingle(gnome);
            }
        }
        setup = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupSingle(EnemyGnome _gnome)
    {
        if (gnomes.Contains(_gnome))
        {
            return;
        }
        gnomes.Add(_gnome);
        destinations.Add(_gnome.transform.position);
        _gnome.directorIndex = gnomes.Count - 1;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!setup)
        {
            return;
        }
        if (stateTimer > 0f)
        {
            stateTimer -= Time.deltaTime;
        }
        else if (currentState != State.Idle)
        {
            UpdateState(State.Idle);
        }
        if (currentState == State.AttackPlayer && playerTarget != null)
        {
            for (int i = 0; i < destinations.Count; i++)
            {
                destinations[i] = attackPosition;
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateState(State _state)
    {
        currentState = _state;
        stateTimer = _state == State.Idle ? 0f : 5f;
        if (_state == State.Idle)
        {
            playerTarget = null;
            valuableTarget = null;
        }
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }
}

public class EnemyGnome : MonoBehaviour
{
    public Enemy enemy;
    public int directorIndex;
    public Vector3 destination;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        EnemyGnomeDirector director = EnemyGnomeDirector.instance;
        if (director != null && director.setup && directorIndex >= 0 && directorIndex < director.destinations.Count)
        {
            destination = director.destinations[directorIndex];
            if (enemy != null)
            {
                enemy.PositionTarget = destination;
                enemy.TargetPlayerAvatar = director.currentState == EnemyGnomeDirector.State.AttackPlayer ? director.playerTarget : null;
            }
        }
    }
}

public class EnemyBangDirector : MonoBehaviour
{
    public static EnemyBangDirector instance;
    public List<EnemyBang> units = new List<EnemyBang>();
    public List<Vector3> destinations = new List<Vector3>();
    public bool setup;
    public PlayerAvatar playerTarget;

    private void Awake()
    {
        instance = this;
    }

    private void Start()
    {
        StartCoroutine(Setup());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator Setup()
    {
        while (LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated || EnemyDirector.instance == null)
        {
            yield return new WaitForSeconds(0.1f);
        }
        foreach (EnemyParent enemyParent in EnemyDirector.instance.enemiesSpawned)
        {
            EnemyBang bang = enemyParent == null || enemyParent.Enemy == null ? null : enemyParent.Enemy.GetComponent<EnemyBang>();
            if (bang != null)
            {
                SetupSingle(bang);
            }
        }
        setup = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupSingle(EnemyBang _bang)
    {
        if (units.Contains(_bang))
        {
            return;
        }
        units.Add(_bang);
        destinations.Add(_bang.transform.position);
        _bang.directorIndex = units.Count - 1;
    }

    public void SetTarget(PlayerAvatar _player)
    {
        playerTarget = _player;
        if (_player == null)
        {
            return;
        }
        for (int i = 0; i < destinations.Count; i++)
        {
            destinations[i] = _player.transform.position;
        }
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }
}

public class EnemyBang : MonoBehaviour
{
    public Enemy enemy;
    public PhotonView photonView;
    public int directorIndex;
    public bool exploded;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        EnemyBangDirector director = EnemyBangDirector.instance;
        if (director != null && directorIndex >= 0 && directorIndex < director.destinations.Count && enemy != null)
        {
            enemy.PositionTarget = director.destinations[directorIndex];
            enemy.TargetPlayerAvatar = director.playerTarget;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExplodeRPC(PhotonMessageInfo _info = default)
    {
        exploded = true;
        ParticleScriptExplosion explosion = GetComponentInParent<ParticleScriptExplosion>();
        if (explosion != null)
        {
            explosion.Spawn(transform.position, 1f, 50, 100);
        }
        EnemyParent parent = GetComponentInParent<EnemyParent>();
        if (enemy != null && enemy.Health != null)
        {
            enemy.Health.healthCurrent = 0;
            enemy.Health.dead = true;
        }
        if (parent != null)
        {
            parent.Despawn();
        }
    }
}

public class EnemyCeilingEye : MonoBehaviour, IEnemySpawnListener
{
    public enum State
    {
        Spawn,
        Idle,
        HasTarget,
        TargetLost,
        Despawn
    }

    public Enemy enemy;
    public State currentState = State.Idle;
    public List<EnemyCeilingEye> otherEnemies = new List<EnemyCeilingEye>();
    public PlayerAvatar targetPlayer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawn()
    {
        otherEnemies.Clear();
        foreach (EnemyCeilingEye other in FindObjectsByType<EnemyCeilingEye>(FindObjectsSortMode.None))
        {
            if (other != this)
            {
                otherEnemies.Add(other);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnVisionTrigger()
    {
        targetPlayer = enemy == null ? null : enemy.TargetPlayerAvatar;
        currentState = targetPlayer != null ? State.HasTarget : State.Idle;
    }

    private void Update()
    {
        if (enemy != null && targetPlayer != enemy.TargetPlayerAvatar)
        {
            OnVisionTrigger();
        }
    }
}

public class EnemyShadow : MonoBehaviour
{
    public enum State
    {
        Spawn,
        Idle,
        Roam,
        Investigate,
        Follow,
        Attack,
        Leave,
        Stun,
        Despawn
    }

    public Enemy enemy;
    public State currentState = State.Idle;
    public State previousState = State.Idle;
    public float stateTimer;
    public float stateTimerClient;
    public bool stateImpulse;
    public PlayerAvatar playerTarget;
    public PlayerAvatar playerTargetPrevious;
    public float noSeeTimer;
    public bool visionBlocked;
    public float annoyedTimer;
    public float annoyedFollowTimer;
    public bool playerTargetTell;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (stateTimer > 0f)
        {
            stateTimer -= Time.deltaTime;
        }
        else if (currentState == State.Follow)
        {
            UpdateState(State.Leave);
        }
        if (enemy != null)
        {
            enemy.TargetPlayerAvatar = currentState == State.Follow || currentState == State.Attack ? playerTarget : null;
            if (currentState == State.Despawn && enemy.EnemyParent != null && enemy.EnemyParent.Spawned)
            {
                enemy.EnemyParent.Despawn();
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        stateTimerClient = stateTimer;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateState(State _state)
    {
        previousState = currentState;
        currentState = _state;
        stateImpulse = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlayerTarget(PlayerAvatar _player)
    {
        playerTargetPrevious = playerTarget;
        playerTarget = _player;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerTargetTell()
    {
        playerTargetTell = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerTargetStopTell()
    {
        playerTargetTell = false;
    }
}

public class EnemyHidden : MonoBehaviour
{
    public enum State
    {
        Idle,
        Roam,
        Investigate,
        PlayerNotice,
        PlayerGoTo,
        PlayerPickup,
        PlayerMove,
        PlayerRelease,
        Leave,
        Stun,
        Despawn
    }

    public Enemy enemy;
    public State currentState;

    private void Update()
    {
        if (enemy != null && enemy.TargetPlayerAvatar != null && currentState == State.Idle)
        {
            currentState = State.PlayerGoTo;
        }
        else if (enemy != null && enemy.TargetPlayerAvatar == null && currentState == State.PlayerGoTo)
        {
            currentState = State.Idle;
        }
    }
}

public class SlowWalkerAttack : MonoBehaviour
{
    public bool targetEnemies;
    public float vacuumForce = 100f;
    public float surgeForce = 10f;
    public float surgeRadius = 2f;
    public float stateTimer;
    public bool active;
    public Transform vacuumSphere;
    private List<PhysGrabObject> physGrabObjects = new List<PhysGrabObject>();
    private List<PlayerAvatar> playersBeingVacuumed = new List<PlayerAvatar>();

    public void SlowWalkerAttackStart()
    {
        active = true;
        stateTimer = 5f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        if (!active)
        {
            return;
        }
        float radius = vacuumSphere != null ? vacuumSphere.localScale.x * 0.5f : surgeRadius;
        physGrabObjects = SemiFunc.PhysGrabObjectGetAllWithinRange(radius, transform.position);
        foreach (PhysGrabObject physGrabObject in physGrabObjects)
        {
            if (physGrabObject.rb != null && !physGrabObject.rb.isKinematic)
            {
                Vector3 pull = transform.position - physGrabObject.transform.position;
                physGrabObject.rb.AddForce(pull.normalized * vacuumForce * Time.fixedDeltaTime, ForceMode.Force);
            }
        }
        SuckInListPlayerUpdate();
        stateTimer -= Time.fixedDeltaTime;
        if (stateTimer <= 0f)
        {
            active = false;
            physGrabObjects.Clear();
            playersBeingVacuumed.Clear();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SuckInListPlayerUpdate()
    {
        playersBeingVacuumed.Clear();
        float radius = vacuumSphere != null ? vacuumSphere.localScale.x * 0.5f : surgeRadius;
        foreach (PlayerAvatar player in SemiFunc.PlayerGetAllPlayerAvatarWithinRange(radius, transform.position))
        {
            playersBeingVacuumed.Add(player);
        }
    }
}
