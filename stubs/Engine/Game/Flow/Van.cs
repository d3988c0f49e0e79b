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
    public float chargeFloat = 1f;
    public int chargeSegments = 10;
    public int chargeSegmentCurrent;

    private void Update()
    {
        chargeFloat = Mathf.Clamp01(chargeFloat);
        chargeSegmentCurrent = Mathf.RoundToInt(chargeFloat * chargeSegments);
    }
}
