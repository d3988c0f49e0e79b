// Stand-in for the game's truck (van) classes: plain, holds values; not the real game.
using System.Runtime.CompilerServices;
using UnityEngine;

public class TruckScreenText : MonoBehaviour
{
    public string screenText = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        Level level = RunManager.instance != null ? RunManager.instance.levelCurrent : null;
        screenText = level != null ? level.NarrativeName : "";
    }
}

public class ChargingStation : MonoBehaviour
{
    // Half charged at each level's start: the stand-in has no charging items to fill it.
    public float chargeFloat = 0.5f;
    public int chargeSegments = 10;
    public int chargeSegmentCurrent;

    private void Update()
    {
        chargeFloat = Mathf.Clamp01(chargeFloat);
        chargeSegmentCurrent = Mathf.RoundToInt(chargeFloat * chargeSegments);
    }
}
