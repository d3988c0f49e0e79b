// Stand-in for the game's item classes: plain, holds toggle, tick and orb state; not the real game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class Item : ScriptableObject
{
    public string itemName = "";
    public PrefabRef prefab;
    public int value;
}

public class ItemAttributes : MonoBehaviour
{
    public Item item;
    public string instanceName = "";

    private void Awake()
    {
        if (string.IsNullOrEmpty(instanceName) && item != null)
        {
            instanceName = item.name + "/" + GetInstanceID();
        }
    }
}

public class ItemEquippable : MonoBehaviour
{
}

public class ItemToggle : MonoBehaviour
{
    public bool toggleState;
    public bool disabled;
    public int playerTogglePhotonID;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ToggleItem(bool toggle, int player = -1)
    {
        toggleState = toggle;
        playerTogglePhotonID = player;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ToggleDisable(bool _disable)
    {
        disabled = _disable;
    }
}

public class ItemBattery : MonoBehaviour
{
    public float batteryLife = 100f;
    public bool batteryActive;

    public void BatteryToggle(bool toggle)
    {
        batteryActive = toggle;
    }
}

public class ItemGrenade : MonoBehaviour
{
    public float tickTime = 3f;
    public float tickTimer;
    public bool isActive;
    public float explosionSize = 1f;
    public int explosionDamage = 50;
    public int explosionEnemyDamage = 100;
    private ItemToggle itemToggle;
    private bool exploded;

    private void Start()
    {
        itemToggle = GetComponent<ItemToggle>();
    }

    private void Update()
    {
        if (!isActive && itemToggle != null && itemToggle.toggleState)
        {
            TickStart();
        }
        if (isActive && !exploded && (tickTimer -= Time.deltaTime) <= 0f)
        {
            Explosion();
        }
    }

    public void TickStart()
    {
        if (isActive)
        {
            return;
        }
        isActive = true;
        tickTimer = tickTime;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Explosion()
    {
        exploded = true;
        ParticleScriptExplosion explosion = GetComponent<ParticleScriptExplosion>();
        if (explosion != null)
        {
            explosion.Spawn(transform.position, explosionSize, explosionDamage, explosionEnemyDamage);
        }
        Destroy(gameObject);
    }
}

public class ItemMine : MonoBehaviour
{
    public enum States
    {
        Disarmed,
        Arming,
        Armed,
        Triggering,
        Triggered
    }

    public States state;
    public float armingTime = 2f;
    public float triggerRadius = 1f;
    public float stateTimer;
    public float explosionSize = 1f;
    public int explosionDamage = 50;
    public int explosionEnemyDamage = 100;
    private ItemToggle itemToggle;
    private ItemAttributes itemAttributes;

    private void Start()
    {
        itemToggle = GetComponent<ItemToggle>();
        itemAttributes = GetComponent<ItemAttributes>();
    }

    private void Update()
    {
        if (state == States.Disarmed && itemToggle != null && itemToggle.toggleState)
        {
            StateActiveStart();
        }
        if (state == States.Arming && (stateTimer -= Time.deltaTime) <= 0f)
        {
            state = States.Armed;
        }
        if (state == States.Armed && SemiFunc.PlayerGetAllPlayerAvatarWithinRange(triggerRadius, transform.position).Count > 0)
        {
            state = States.Triggered;
            ParticleScriptExplosion explosion = GetComponent<ParticleScriptExplosion>();
            if (explosion != null)
            {
                explosion.Spawn(transform.position, explosionSize, explosionDamage, explosionEnemyDamage);
            }
            DestroyMine();
        }
    }

    public void StateActiveStart()
    {
        state = States.Arming;
        stateTimer = armingTime;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyMine()
    {
        if (StatsManager.instance != null && itemAttributes != null)
        {
            StatsManager.instance.ItemRemove(itemAttributes.instanceName);
        }
        Destroy(gameObject);
    }
}

public class ItemOrb : MonoBehaviour
{
    public float orbRadius = 3f;
    public bool itemActive;
    private List<PhysGrabObject> objectAffected = new List<PhysGrabObject>();
    private ItemToggle itemToggle;

    private void Start()
    {
        itemToggle = GetComponent<ItemToggle>();
    }

    private void Update()
    {
        if (itemToggle != null)
        {
            itemActive = itemToggle.toggleState;
        }
        objectAffected.Clear();
        if (!itemActive)
        {
            return;
        }
        PhysGrabObject self = GetComponent<PhysGrabObject>();
        foreach (PhysGrabObject physGrabObject in SemiFunc.PhysGrabObjectGetAllWithinRange(orbRadius, transform.position, false, default, self))
        {
            objectAffected.Add(physGrabObject);
        }
    }

    public void ToggleItem(bool toggle)
    {
        itemActive = toggle;
        if (itemToggle != null)
        {
            itemToggle.toggleState = toggle;
        }
    }
}

public class ItemOrbZeroGravity : MonoBehaviour
{
    private ItemOrb itemOrb;

    private void Start()
    {
        itemOrb = GetComponent<ItemOrb>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (itemOrb == null || !itemOrb.itemActive)
        {
            return;
        }
        foreach (PhysGrabObject physGrabObject in SemiFunc.PhysGrabObjectGetAllWithinRange(itemOrb.orbRadius, transform.position, false, default, GetComponent<PhysGrabObject>()))
        {
            physGrabObject.OverrideZeroGravity(0.1f);
        }
    }
}
