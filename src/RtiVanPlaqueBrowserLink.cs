/*
 * Holds a plaque's target URL and opens it with Application.OpenURL, logging a warning instead
 * when the URL is blank or the call throws. OpenLink does not open anything itself; it hands this
 * component to RtiVanPlaqueManager.TryOpenPlaqueLink.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RepoTwitchIntegration;

internal sealed class RtiVanPlaqueBrowserLink : MonoBehaviour
{
    private string url = "";

    internal bool HasConfiguredUrl => !string.IsNullOrWhiteSpace(url);

    public void Configure(string targetUrl)
    {
        // A null target is stored as empty, so HasConfiguredUrl reads false instead of throwing.
        url = targetUrl ?? "";
    }

    public void OpenLink()
    {
        RtiVanPlaqueManager.TryOpenPlaqueLink(this, gameObject, "BrowserLink.OpenLink direct call");
    }

    internal void OpenLinkWithoutDebounce()
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            Plugin.Log.LogWarning("RTI van plaque link was not opened because the URL was blank.");
            return;
        }

        try
        {
            Application.OpenURL(url);
            Plugin.Log.LogInfo("RTI van plaque opened URL: " + url);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("RTI van plaque failed to open URL '" + url + "': " + ex.Message);
        }
    }
}
