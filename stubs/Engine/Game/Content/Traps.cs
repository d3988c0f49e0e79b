// Stand-in for the game's trap classes: plain, holds trap state and timers; not the real game.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Trap : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    public bool trapStart;
    public bool trapActive;
    public bool trapTriggered;
    public float trapTime = 5f;
    public float trapTimer;

    protected virtual void Start()
    {
        if (physGrabObject == null)
        {
            physGrabObject = GetComponent<PhysGrabObject>();
        }
    }

    protected virtual void Update()
    {
        if (trapActive && trapTimer > 0f && (trapTimer -= Time.deltaTime) <= 0f)
        {
            TrapStop();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void TrapStart()
    {
        trapStart = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void TrapActivate()
    {
        TrapActivateSync();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TrapActivateSync()
    {
        trapStart = true;
        trapTriggered = true;
        trapActive = true;
        trapTimer = trapTime;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void TrapStop()
    {
        trapActive = false;
        trapStart = false;
        trapTimer = 0f;
    }
}

public class ClownTrap : Trap
{
    public int WarningCount = 3;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TouchNose()
    {
        if (WarningCount > 0)
        {
            WarningCount--;
            return;
        }
        TrapActivate();
    }
}

public class FanTrap : Trap
{
    public enum States
    {
        Idle,
        Starting,
        Active,
        Stopping
    }

    public States currentState;
    public float activeTimer;
    public float activeTime = 10f;
    public float windForce = 20f;
    public float windRange = 4f;

    protected override void Update()
    {
        base.Update();
        if (currentState != States.Active)
        {
            return;
        }
        foreach (PhysGrabObject target in SemiFunc.PhysGrabObjectGetAllWithinRange(windRange, transform.position, false, default, physGrabObject))
        {
            if (target.rb != null && !target.rb.isKinematic)
            {
                target.rb.AddForce(transform.forward * windForce * Time.deltaTime, ForceMode.Force);
            }
        }
        if ((activeTimer -= Time.deltaTime) <= 0f)
        {
            SetState(States.Idle);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetState(States state)
    {
        currentState = state;
        trapActive = state == States.Active;
        if (state == States.Active)
        {
            activeTimer = activeTime;
        }
    }
}
