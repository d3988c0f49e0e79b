// Stand-in for the game's grab beam classes: plain, holds values; not the real game.
using UnityEngine;

public class PhysGrabber : MonoBehaviour
{
    public static PhysGrabber instance;
    public PlayerAvatar playerAvatar;
    public bool isLocal;
    public bool grabbed;
    public PhysGrabObject grabbedPhysGrabObject;
    public Transform grabbedObjectTransform;
    public GameObject physGrabBeam;
    public float grabStrength = 1f;
    public float grabRange = 4f;
    public float grabReleaseDistance = 10f;
    public float overrideGrabStrength;
    public float overrideGrabStrengthTimer;
    public float overrideGrabDistance;
    public float overrideGrabDistanceTimer;
    public bool overrideDisableRotationControls;
    public float overrideDisableRotationControlsTimer;
    public float physGrabBeamOverChargeTimer;
    public float physGrabBeamOverChargeAmount;
    public float physGrabBeamOverchargeDecreaseCooldown;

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
        if (overrideGrabStrengthTimer > 0f && (overrideGrabStrengthTimer -= dt) <= 0f) overrideGrabStrength = 0f;
        if (overrideGrabDistanceTimer > 0f && (overrideGrabDistanceTimer -= dt) <= 0f) overrideGrabDistance = 0f;
        if (overrideDisableRotationControlsTimer > 0f && (overrideDisableRotationControlsTimer -= dt) <= 0f) overrideDisableRotationControls = false;
        if (grabbed && grabbedPhysGrabObject == null)
        {
            ReleaseObject(-1, 0.1f);
        }
        // The grab button takes the phys object the local player looks at, within reach, and holds it.
        if (isLocal && Input.GetMouseButtonDown(0) && Camera.main != null
            && Physics.Raycast(new Ray(Camera.main.transform.position, Camera.main.transform.forward), out RaycastHit hit, grabRange)
            && hit.collider.GetComponentInParent<PhysGrabObject>() is PhysGrabObject target)
        {
            GrabStart(target);
        }
    }

    public void GrabStart(PhysGrabObject target)
    {
        if (target == null)
        {
            return;
        }
        if (grabbed)
        {
            ReleaseObject(-1, 0.1f);
        }
        grabbed = true;
        grabbedPhysGrabObject = target;
        grabbedObjectTransform = target.transform;
        if (!target.playerGrabbing.Contains(this))
        {
            target.playerGrabbing.Add(this);
        }
        target.grabbed = true;
    }

    public void ReleaseObject(int photonViewId, float disableTimer = 0.1f)
    {
        PhysGrabObject target = grabbedPhysGrabObject;
        grabbed = false;
        grabbedPhysGrabObject = null;
        grabbedObjectTransform = null;
        if (target != null)
        {
            target.playerGrabbing.Remove(this);
            target.grabbed = target.playerGrabbing.Count > 0;
        }
    }

    public void OverrideGrabStrength(float strength, float time = 0.1f)
    {
        overrideGrabStrength = strength;
        overrideGrabStrengthTimer = time;
    }

    public void OverrideGrabDistance(float distance, float time = 0.1f)
    {
        overrideGrabDistance = distance;
        overrideGrabDistanceTimer = time;
    }

    public void OverrideGrabDistance(float distance)
    {
        OverrideGrabDistance(distance, 0.1f);
    }

    public void OverrideDisableRotationControls()
    {
        overrideDisableRotationControls = true;
        overrideDisableRotationControlsTimer = 0.1f;
    }
}

public class PhysGrabBeam : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public float launchForce = 10f;

    public void OverChargeLaunchPlayer()
    {
        PlayerController controller = PlayerController.instance;
        if (controller == null || controller.rb == null)
        {
            return;
        }
        controller.rb.AddForce(-transform.forward * launchForce + Vector3.up * launchForce, ForceMode.Impulse);
    }
}
