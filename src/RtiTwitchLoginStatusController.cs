using TMPro;
using UnityEngine;

namespace RepoTwitchIntegration;

/// <summary>
/// Tiny behaviour used by the RTI popup page.
/// Refreshes the visible login state periodically while the page is open.
/// </summary>
internal sealed class RtiTwitchLoginStatusController : MonoBehaviour
{
    private const float RefreshIntervalSeconds = 0.5f;

    private TextMeshProUGUI? statusText;
    private float nextRefreshTime;

    public void Configure(TextMeshProUGUI? targetText)
    {
        statusText = targetText;
        // Zero marks a refresh as due at once; RefreshNow then moves it 0.5 s ahead, and leaves it
        // at zero when there is no label.
        nextRefreshTime = 0f;
        RefreshNow();
    }

    public void RefreshNow()
    {
        if (statusText == null) return;
        statusText.text = RepoTwitchOAuthManager.GetMenuStatusText();
        nextRefreshTime = Time.unscaledTime + RefreshIntervalSeconds;
    }

    private void Update()
    {
        // Unscaled time keeps the 0.5 s polling going while the game's time scale is paused or
        // slowed.
        if (statusText == null || Time.unscaledTime < nextRefreshTime) return;
        RefreshNow();
    }
}
