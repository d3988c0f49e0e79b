// Stand-in for the game's grabbable physics objects: plain, holds grab and impact state; not the real game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class PhysGrabObject : MonoBehaviour
{
    public Rigidbody rb;
    public PhotonView photonView;
    public PhysGrabObjectImpactDetector impactDetector;
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    public bool grabbed;
    public float grabbedTimer;
    public bool heldByLocalPlayer;
    public bool grabDisabled;
    public bool dead;
    public bool isValuable;
    public bool isNonValuable;
    public bool isPlayer;
    public bool isEnemy;
    public float timerAlterIndestructible;
    public float timerZeroGravity;

    private void Awake()
    {
        if (rb == null)
        {
            rb = GetComponent<Rigidbody>();
        }
        if (impactDetector == null)
        {
            impactDetector = GetComponent<PhysGrabObjectImpactDetector>();
        }
        if (photonView == null)
        {
            photonView = GetComponent<PhotonView>();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        float dt = Time.deltaTime;
        if (timerAlterIndestructible > 0f && (timerAlterIndestructible -= dt) <= 0f && impactDetector != null)
        {
            impactDetector.isIndestructible = false;
        }
        if (timerZeroGravity > 0f)
        {
            timerZeroGravity -= dt;
            if (rb != null)
            {
                rb.useGravity = timerZeroGravity <= 0f;
            }
        }
        if (grabbedTimer > 0f)
        {
            grabbedTimer -= dt;
        }
        for (int i = playerGrabbing.Count - 1; i >= 0; i--)
        {
            if (playerGrabbing[i] == null)
            {
                playerGrabbing.RemoveAt(i);
            }
        }
    }

    public void OverrideIndestructible(float time = 0.1f)
    {
        timerAlterIndestructible = time;
        if (impactDetector != null)
        {
            impactDetector.isIndestructible = true;
        }
    }

    public void OverrideZeroGravity(float time = 0.1f)
    {
        timerZeroGravity = time;
        if (rb != null)
        {
            rb.useGravity = false;
        }
    }

    public void GrabEnded(PhysGrabber player)
    {
        playerGrabbing.Remove(player);
        grabbed = playerGrabbing.Count > 0;
    }

    public void DestroyPhysGrabObject()
    {
        dead = true;
        foreach (PhysGrabber grabber in playerGrabbing.ToArray())
        {
            if (grabber != null && grabber.grabbedPhysGrabObject == this)
            {
                grabber.ReleaseObject(-1, 0.1f);
            }
        }
        playerGrabbing.Clear();
        Destroy(gameObject);
    }
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    public bool isIndestructible;
    public bool isValuable;
    public bool destroyDisable;

    private void Awake()
    {
        if (physGrabObject == null)
        {
            physGrabObject = GetComponent<PhysGrabObject>();
        }
    }

    public void Break(float valueLost, Vector3 contactPoint, int breakLevel)
    {
        if (isIndestructible)
        {
            return;
        }
        ValuableObject valuable = GetComponent<ValuableObject>();
        if (valuable != null)
        {
            valuable.dollarValueCurrent = Mathf.Max(0f, valuable.dollarValueCurrent - valueLost);
        }
    }

    public void DestroyObject(bool effects = true)
    {
        if (isIndestructible || destroyDisable)
        {
            return;
        }
        if (physGrabObject != null)
        {
            physGrabObject.DestroyPhysGrabObject();
        }
        else
        {
            Destroy(gameObject);
        }
    }
}

public class StaticGrabObject : MonoBehaviour
{
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    public bool grabbed;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabStarted(PhysGrabber player)
    {
        if (!playerGrabbing.Contains(player))
        {
            playerGrabbing.Add(player);
        }
        grabbed = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabEnded(PhysGrabber player)
    {
        playerGrabbing.Remove(player);
        grabbed = playerGrabbing.Count > 0;
    }
}

public class PhysGrabObjectGrabArea : MonoBehaviour
{
}
