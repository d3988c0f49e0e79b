// Stand-in for the game's camera and post-processing classes: plain, holds values; not the real game.
using System.Runtime.CompilerServices;
using UnityEngine;

public class CameraPosition : MonoBehaviour
{
    public static CameraPosition instance;
    public Transform playerTransform;
    public Vector3 playerOffset = new Vector3(0f, 1.5f, 0f);

    private void Awake()
    {
        instance = this;
    }

    private void LateUpdate()
    {
        if (playerTransform != null)
        {
            transform.position = playerTransform.position + playerOffset;
        }
    }
}

public class CameraAim : MonoBehaviour
{
    public static CameraAim Instance;
    public float aimSensitivity = 2f;
    public float aimX;
    public float aimY;
    public float additiveAimY;

    private void Awake()
    {
        Instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        float mouseX = SemiFunc.InputMouseX();
        float mouseY = SemiFunc.InputMouseY();
        aimX += mouseX * aimSensitivity;
        aimY = Mathf.Clamp(aimY - mouseY * aimSensitivity, -70f, 80f);
        transform.localRotation = Quaternion.Euler(aimY + additiveAimY, aimX, 0f);
        additiveAimY = 0f;
    }

    public void AdditiveAimY(float amount)
    {
        additiveAimY += amount;
    }
}

public class CameraZoom : MonoBehaviour
{
    public static CameraZoom Instance;
    public float zoomDefault = 70f;
    public float zoomOverride = 70f;
    public float zoomOverrideTimer;
    public int zoomOverridePriority = int.MinValue;
    public float zoomCurrent = 70f;

    private void Awake()
    {
        Instance = this;
    }

    private void Update()
    {
        if (zoomOverrideTimer > 0f && (zoomOverrideTimer -= Time.deltaTime) <= 0f)
        {
            zoomOverridePriority = int.MinValue;
        }
        zoomCurrent = zoomOverrideTimer > 0f ? zoomOverride : zoomDefault;
    }

    public void OverrideZoomSet(float zoom, float time, float speedIn, float speedOut, GameObject obj, int priority)
    {
        if (priority < zoomOverridePriority && zoomOverrideTimer > 0f)
        {
            return;
        }
        zoomOverride = zoom;
        zoomOverrideTimer = time;
        zoomOverridePriority = priority;
    }
}

public class CameraGlitch : MonoBehaviour
{
    public static CameraGlitch Instance;
    public int upgradePlays;

    private void Awake()
    {
        Instance = this;
    }

    public void PlayUpgrade()
    {
        upgradePlays++;
    }
}

public class PostProcessing : MonoBehaviour
{
    public static PostProcessing Instance;
    public float saturation;
    public float saturationOverride;
    public float saturationOverrideTimer;
    public int saturationOverridePriority = int.MinValue;

    private void Awake()
    {
        Instance = this;
    }

    private void Update()
    {
        if (saturationOverrideTimer > 0f && (saturationOverrideTimer -= Time.deltaTime) <= 0f)
        {
            saturationOverridePriority = int.MinValue;
        }
        saturation = saturationOverrideTimer > 0f ? saturationOverride : 0f;
    }

    public void SaturationOverride(float amount, float speedIn, float speedOut, float time, GameObject obj, int priority)
    {
        if (priority < saturationOverridePriority && saturationOverrideTimer > 0f)
        {
            return;
        }
        saturationOverride = amount;
        saturationOverrideTimer = time;
        saturationOverridePriority = priority;
    }
}
