/*
 * Keeps a moshpit boombox zone's music in step and layers extra copies of it, switches the native
 * boombox on or off through reflection, and drives the local player's headbang effects while they
 * stand inside the zone. Banana-song playback is pulled back to a target time (configured start
 * plus time since startTime). Boost layers are child AudioSources kept per native source in
 * boostedAudioSources: each sync call grows or shrinks the list, then copies the native source's
 * settings and a custom rolloff onto every layer. The zone update starts the effect on entry,
 * reapplies it on each update while inside, and tears it down on exit. A separate controller makes
 * the local player tumble on a fast wall hit, and the small classes at the end hold temporary
 * upgrade records.
 */
using BepInEx.Logging;
using HarmonyLib;
using MenuLib.MonoBehaviors;
using MenuLib.Structs;
using Photon.Pun;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using TMPro;
using UnityEngine;

namespace RepoTwitchIntegration
{
    public static partial class RtiPlayerEffectManager
    {
        private sealed partial class RtiMoshpitBoomboxZoneController : MonoBehaviour
        {
            /// <summary>
            /// Zone size in world units; UpdateLocalPlayerZoneEffect counts the local player inside
            /// when their distance to this object is at most this value.
            /// </summary>
            private float radius = 12f;
            private string user = "";
            private string triggerId = "";
            private string source = "";

            private Rigidbody[] rigidbodies = new Rigidbody[0];
            private AudioSource[] audioSources = new AudioSource[0];

            /// <summary>
            /// Boost layers for each native AudioSource, keyed by its instance ID.
            /// SyncBoostAudioSources adds entries and the cleanup methods below remove them, always
            /// destroying the layer objects before dropping the key.
            /// </summary>
            private readonly Dictionary<int, List<AudioSource>> boostedAudioSources =
                new Dictionary<int, List<AudioSource>>();

            private readonly HashSet<int> bananaSongInitializedAudioSourceIds = new HashSet<int>();

            private string bananaSongReport = "";
            private string moshpitBananaSongAssetName = "";

            private Quaternion floatingBaseRotation = Quaternion.identity;

            /// <summary>
            /// Pulls a source already holding the selected song toward target = configured start
            /// time + seconds since startTime. Tolerance is lopsided: 0.35 s ahead,
            /// BananaSongPlaybackBehindToleranceSeconds behind. Example: start 30 s, 10 s elapsed
            /// gives a target of 40 s; a source at 40.2 s is left alone, while one at 40.5 s is
            /// seeked back to 40 s. It does nothing unless banana mode is on for this object, and
            /// any exception is swallowed.
            /// </summary>
            void EnforceBananaSongPlaybackPosition(
                AudioSource audioSource,
                AudioClip selectedBananaSongClip)
            {
                if (audioSource == null || selectedBananaSongClip == null)
                    return;

                if (!bananaModeEnabledForThisObject)
                    return;

                if (audioSource.clip != selectedBananaSongClip)
                    return;

                try
                {
                    float clipLength = Mathf.Max(
                        0.001f,
                        selectedBananaSongClip.length);

                    float targetProgressTime = GetConfiguredBananaSongStartTime(
                        selectedBananaSongClip) +
                        Mathf.Max(0f, Time.time - startTime);

                    // Once the target is within 0.05 s of the clip's end, no seek or restart
                    // happens, so the song is never pushed to its last instant or past it.
                    if (targetProgressTime >= clipLength - 0.05f)
                    {
                        return;
                    }

                    // The reported time is clamped into the clip's range before comparing, so an
                    // odd value cannot trigger a seek on its own.
                    float sourceTime = Mathf.Clamp(
                        audioSource.time,
                        0f,
                        clipLength - 0.001f);

                    bool sourceIsAheadOfTarget =
                        sourceTime > targetProgressTime + 0.35f;

                    bool sourceIsFarBehindTarget =
                        targetProgressTime >
                        sourceTime + BananaSongPlaybackBehindToleranceSeconds;

                    // Within tolerance the position is kept; the only action is restarting a
                    // stopped source while the native boombox is active.
                    if (!sourceIsAheadOfTarget && !sourceIsFarBehindTarget)
                    {
                        if (!audioSource.isPlaying && nativeBoomboxActivated)
                        {
                            audioSource.Play();
                            // The seek comes after Play, so playback resumes at the target and not
                            // wherever Play leaves it.
                            SetAudioSourceTimeSafely(
                                audioSource,
                                targetProgressTime,
                                selectedBananaSongClip);
                        }

                        return;
                    }

                    // The play state is read before seeking, so the restart decision reflects how
                    // the source was before this correction.
                    bool wasPlaying = audioSource.isPlaying;

                    SetAudioSourceTimeSafely(
                        audioSource,
                        targetProgressTime,
                        selectedBananaSongClip);

                    // The seek is repeated after Play so that the target position holds once
                    // playback has restarted.
                    if (wasPlaying || nativeBoomboxActivated)
                    {
                        audioSource.Play();

                        SetAudioSourceTimeSafely(
                            audioSource,
                            targetProgressTime,
                            selectedBananaSongClip);
                    }
                }
                catch
                {
                }
            }

            /// <summary>
            /// Seeks within the clip: the time is clamped to [0, length − 0.001]. With a 180 s
            /// clip, a request of 200 gives 179.999, and a request of −5 takes the zero path. Every
            /// failure is swallowed.
            /// </summary>
            void SetAudioSourceTimeSafely(
                AudioSource audioSource,
                float startTimeSeconds,
                AudioClip selectedBananaSongClip)
            {
                if (audioSource == null || selectedBananaSongClip == null)
                    return;

                try
                {
                    float clipLength = Mathf.Max(
                        0.001f,
                        selectedBananaSongClip.length);

                    float clampedTime = Mathf.Clamp(
                        startTimeSeconds,
                        0f,
                        clipLength - 0.001f);

                    // At or near zero, both timeSamples and time are reset. timeSamples has its
                    // own try so a failure there still lets time be set.
                    if (clampedTime <= 0.001f)
                    {
                        try
                        {
                            audioSource.timeSamples = 0;
                        }
                        catch
                        {
                        }

                        audioSource.time = 0f;
                        return;
                    }

                    audioSource.time = clampedTime;
                }
                catch
                {
                }
            }

            /// <summary>
            /// Decides whether a source counts as music that the song should replace. It returns
            /// false when no song clip is loaded. It returns true for a missing clip, the song clip
            /// itself, any looping source, a name containing "music", "boombox" or "song" (any
            /// case), or a clip of 8 s or more. A 3 s non-looping clip named "Impact" returns
            /// false.
            /// </summary>
            bool ShouldReplaceWithBananaSong(AudioSource audioSource)
            {
                // The field is read once into a local so the null check and the comparison below
                // see the same clip.
                AudioClip bananaClip = bananaSongClip;

                if (audioSource == null || bananaClip == null)
                    return false;

                if (audioSource.clip == null)
                    return true;

                if (audioSource.clip == bananaClip)
                    return true;

                if (audioSource.loop)
                    return true;

                string sourceName = audioSource.name ?? "";
                string gameObjectName = audioSource.gameObject == null ? "" : audioSource.gameObject.name ?? "";
                string clipName = audioSource.clip == null ? "" : audioSource.clip.name ?? "";

                // The names are joined with spaces so a keyword cannot be matched across the
                // boundary between two names.
                string combinedName = sourceName + " " + gameObjectName + " " + clipName;

                if (combinedName.IndexOf("music", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    combinedName.IndexOf("boombox", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    combinedName.IndexOf("song", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }

                try
                {
                    AudioClip existingClip = audioSource.clip;

                    // The 8 s test catches long music-like clips whose names give no hint.
                    if (existingClip != null && existingClip.length >= 8f)
                    {
                        return true;
                    }
                }
                catch
                {
                }

                return false;
            }

            /// <summary>
            /// Builds a piecewise rolloff: volume 1 from 0 to fullVolumeDistance, falling to 0.25
            /// at halfVolumeDistance, then to 0 at silentDistance. Each key's tangents equal the
            /// slope of the neighbouring segment, so the segments run straight. Example: full 4,
            /// half 10, silent 20 gives firstSlope = −0.75/6 = −0.125 and secondSlope = −0.25/10 =
            /// −0.025.
            /// </summary>
            AnimationCurve BuildMoshpitRolloffCurve(
                float fullVolumeDistance,
                float halfVolumeDistance,
                float silentDistance)
            {
                // Forces the distances into increasing order: full ≥ 0.5, half ≥ full + 0.01,
                // silent ≥ half + 0.01. This keeps the keys ordered and the slope denominators
                // above zero, even for swapped or zero input.
                fullVolumeDistance = Mathf.Max(0.5f, fullVolumeDistance);
                halfVolumeDistance = Mathf.Max(fullVolumeDistance + 0.01f, halfVolumeDistance);
                silentDistance = Mathf.Max(halfVolumeDistance + 0.01f, silentDistance);

                const float halfVolumeValue = 0.25f;

                float firstSlope = -(1f - halfVolumeValue) /
                    Mathf.Max(0.01f, halfVolumeDistance - fullVolumeDistance);

                float secondSlope = -halfVolumeValue /
                    Mathf.Max(0.01f, silentDistance - halfVolumeDistance);

                Keyframe[] keys = new Keyframe[]
                {
                    new Keyframe(0f, 1f, 0f, 0f),
                    new Keyframe(fullVolumeDistance, 1f, 0f, firstSlope),
                    new Keyframe(halfVolumeDistance, halfVolumeValue, firstSlope, secondSlope),
                    new Keyframe(silentDistance, 0f, secondSlope, 0f)
                };

                return new AnimationCurve(keys);
            }

            /// <summary>
            /// Makes the boost layers for one native source number exactly extraLayerCount, then
            /// configures each of them. A zero or negative count removes them all. If a layer
            /// cannot be created, growth stops for this call and is tried again on the next one.
            /// </summary>
            void SyncBoostAudioSources(
                AudioSource nativeAudioSource,
                int extraLayerCount,
                float perLayerVolume,
                float fullVolumeDistance,
                float halfVolumeDistance,
                float silentDistance)
            {
                if (nativeAudioSource == null)
                    return;

                int sourceId = nativeAudioSource.GetInstanceID();

                if (!boostedAudioSources.TryGetValue(sourceId, out List<AudioSource> boostSources))
                {
                    boostSources = new List<AudioSource>();
                    boostedAudioSources[sourceId] = boostSources;
                }

                while (boostSources.Count < extraLayerCount)
                {
                    // Layer numbers in object names start at 1.
                    AudioSource newBoostSource = CreateBoostAudioSource(nativeAudioSource, boostSources.Count + 1);

                    if (newBoostSource == null)
                        break;

                    boostSources.Add(newBoostSource);
                }

                // Extra layers are removed from the end of the list and their objects destroyed.
                while (boostSources.Count > extraLayerCount)
                {
                    int lastIndex = boostSources.Count - 1;
                    AudioSource boostSource = boostSources[lastIndex];

                    boostSources.RemoveAt(lastIndex);
                    DestroyBoostAudioSource(boostSource);
                }

                // The loop runs backwards so that RemoveAt does not skip the next element.
                for (int i = boostSources.Count - 1; i >= 0; i--)
                {
                    AudioSource boostSource = boostSources[i];

                    // Unity's overloaded null check catches layers whose objects were destroyed
                    // elsewhere; these are pruned instead of configured.
                    if (boostSource == null)
                    {
                        boostSources.RemoveAt(i);
                        continue;
                    }

                    ConfigureBoostAudioSource(
                        nativeAudioSource,
                        boostSource,
                        perLayerVolume,
                        fullVolumeDistance,
                        halfVolumeDistance,
                        silentDistance);
                }
            }

            /// <summary>
            /// Creates one layer as a child of the native source's object, with identity local
            /// transform, so it sits at the same point and moves with it. The object is hidden from
            /// the hierarchy and not saved. playOnAwake is off so it stays silent until
            /// ConfigureBoostAudioSource starts it. It returns null when given null or when any
            /// step throws.
            /// </summary>
            AudioSource CreateBoostAudioSource(AudioSource nativeAudioSource, int index)
            {
                if (nativeAudioSource == null)
                    return null;

                try
                {
                    GameObject boostObject = new GameObject(
                        "RTI Moshpit Audio Boost " +
                        nativeAudioSource.GetInstanceID().ToString() +
                        " " +
                        index.ToString());

                    boostObject.hideFlags = HideFlags.HideAndDontSave;

                    boostObject.transform.SetParent(nativeAudioSource.transform, false);
                    boostObject.transform.localPosition = UnityEngine.Vector3.zero;
                    boostObject.transform.localRotation = UnityEngine.Quaternion.identity;
                    boostObject.transform.localScale = UnityEngine.Vector3.one;

                    AudioSource boostSource = boostObject.AddComponent<AudioSource>();
                    boostSource.playOnAwake = false;

                    return boostSource;
                }
                catch
                {
                    return null;
                }
            }

            /// <summary>
            /// In banana mode with a song loaded, layers are stopped and muted so only the native
            /// source plays the song. Otherwise each layer copies the native clip and mix settings
            /// and gets the custom rolloff and its own clamped volume. It stops whenever the native
            /// source is silent or clipless. When it starts, it begins at the native time; while
            /// both play, it is only nudged once drift passes the threshold.
            /// </summary>
            void ConfigureBoostAudioSource(
                AudioSource nativeAudioSource,
                AudioSource boostSource,
                float volume,
                float fullVolumeDistance,
                float halfVolumeDistance,
                float silentDistance)
            {
                if (nativeAudioSource == null || boostSource == null)
                    return;

                if (bananaModeEnabledForThisObject && bananaSongClip != null)
                {
                    if (boostSource.isPlaying)
                        boostSource.Stop();

                    boostSource.volume = 0f;
                    return;
                }

                try
                {
                    // Stopping before a clip swap keeps the layer from carrying on with the old
                    // audio.
                    if (boostSource.clip != nativeAudioSource.clip)
                    {
                        boostSource.Stop();
                        boostSource.clip = nativeAudioSource.clip;
                    }

                    boostSource.outputAudioMixerGroup = nativeAudioSource.outputAudioMixerGroup;
                    boostSource.mute = nativeAudioSource.mute;
                    boostSource.bypassEffects = nativeAudioSource.bypassEffects;
                    boostSource.bypassListenerEffects = nativeAudioSource.bypassListenerEffects;
                    boostSource.bypassReverbZones = nativeAudioSource.bypassReverbZones;
                    boostSource.priority = nativeAudioSource.priority;
                    boostSource.pitch = nativeAudioSource.pitch;
                    boostSource.panStereo = nativeAudioSource.panStereo;
                    boostSource.spatialBlend = nativeAudioSource.spatialBlend;
                    boostSource.reverbZoneMix = nativeAudioSource.reverbZoneMix;
                    boostSource.dopplerLevel = nativeAudioSource.dopplerLevel;
                    boostSource.spread = nativeAudioSource.spread;
                    boostSource.loop = nativeAudioSource.loop;
                    boostSource.ignoreListenerPause = nativeAudioSource.ignoreListenerPause;
                    boostSource.ignoreListenerVolume = nativeAudioSource.ignoreListenerVolume;

                    // min and max distance match the curve's end keys. The curve is rebuilt on
                    // every call, so changed distances take effect at once.
                    boostSource.rolloffMode = AudioRolloffMode.Custom;
                    boostSource.minDistance = fullVolumeDistance;
                    boostSource.maxDistance = silentDistance;
                    boostSource.SetCustomCurve(
                        AudioSourceCurveType.CustomRolloff,
                        BuildMoshpitRolloffCurve(
                            fullVolumeDistance,
                            halfVolumeDistance,
                            silentDistance));

                    boostSource.volume = Mathf.Clamp01(volume);

                    if (nativeAudioSource.clip == null || !nativeAudioSource.isPlaying)
                    {
                        if (boostSource.isPlaying)
                            boostSource.Stop();

                        return;
                    }

                    if (!boostSource.isPlaying)
                    {
                        // The time is copied before Play so a new layer starts in step with the
                        // native source and not from the top.
                        TrySyncAudioSourceTime(nativeAudioSource, boostSource);
                        boostSource.Play();
                        return;
                    }

                    // Do not reset/sync boost sources every frame.
                    // Only resync if this boost source has drifted badly.
                    if (ShouldResyncAudioSourceTime(nativeAudioSource, boostSource))
                    {
                        TrySyncAudioSourceTime(nativeAudioSource, boostSource);
                    }
                }
                catch
                {
                }
            }

            /// <summary>
            /// Reports drift over 0.15 s. Example: native at 12.40 s and layer at 12.20 s gives
            /// 0.20 s, so it resyncs. On exception it reports no drift.
            /// </summary>
            bool ShouldResyncAudioSourceTime(AudioSource source, AudioSource target)
            {
                if (source == null || target == null)
                    return false;

                try
                {
                    float drift = Mathf.Abs(source.time - target.time);
                    return drift > 0.15f;
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// Copies the source's playhead to the target, clamped to the source clip's length.
            /// ConfigureBoostAudioSource gives the layer the same clip first, so the range fits
            /// both.
            /// </summary>
            void TrySyncAudioSourceTime(AudioSource source, AudioSource target)
            {
                if (source == null || target == null || source.clip == null)
                    return;

                try
                {
                    float time = source.time;
                    float length = Mathf.Max(0.001f, source.clip.length);
                    target.time = Mathf.Clamp(time, 0f, length - 0.001f);
                }
                catch
                {
                }
            }

            /// <summary>
            /// Destroys one native source's layers and forgets its key; an unknown ID does nothing.
            /// </summary>
            void DestroyBoostAudioSourcesForSource(int sourceId)
            {
                if (!boostedAudioSources.TryGetValue(sourceId, out List<AudioSource> boostSources))
                    return;

                DestroyBoostAudioSources(boostSources);
                boostedAudioSources.Remove(sourceId);
            }

            /// <summary>
            /// Removes layers whose native source ID is not in activeSourceIds; a null set removes
            /// all of them. Keys are gathered first and removed afterwards, because a Dictionary
            /// cannot be changed while it is being enumerated.
            /// </summary>
            void CleanupOrphanedBoostAudioSources(HashSet<int> activeSourceIds)
            {
                if (boostedAudioSources.Count == 0)
                    return;

                List<int> toRemove = new List<int>();

                foreach (KeyValuePair<int, List<AudioSource>> pair in boostedAudioSources)
                {
                    if (activeSourceIds != null && activeSourceIds.Contains(pair.Key))
                        continue;

                    DestroyBoostAudioSources(pair.Value);
                    toRemove.Add(pair.Key);
                }

                foreach (int key in toRemove)
                {
                    boostedAudioSources.Remove(key);
                }
            }

            /// <summary>
            /// Destroys every layer and empties the map. The map is cleared after the loop for the
            /// same enumeration reason.
            /// </summary>
            void CleanupBoostAudioSources()
            {
                foreach (KeyValuePair<int, List<AudioSource>> pair in boostedAudioSources)
                {
                    DestroyBoostAudioSources(pair.Value);
                }

                boostedAudioSources.Clear();
            }

            /// <summary>
            /// After destroying, the list is cleared so no references to destroyed sources stay in
            /// it.
            /// </summary>
            void DestroyBoostAudioSources(List<AudioSource> boostSources)
            {
                if (boostSources == null)
                    return;

                foreach (AudioSource boostSource in boostSources)
                {
                    DestroyBoostAudioSource(boostSource);
                }

                boostSources.Clear();
            }

            /// <summary>
            /// The whole GameObject is destroyed, not only the component, because each layer object
            /// was made to hold one source. Unity carries out Destroy at the end of the frame.
            /// </summary>
            void DestroyBoostAudioSource(AudioSource boostSource)
            {
                if (boostSource == null)
                    return;

                try
                {
                    GameObject boostObject = boostSource.gameObject;

                    if (boostObject != null)
                    {
                        UnityEngine.Object.Destroy(boostObject);
                    }
                }
                catch
                {
                }
            }

            /// <summary>
            /// Tries to switch the native boombox through reflection on ItemToggle and
            /// ValuableBoombox components. It calls toggle-style methods with and without the local
            /// view ID, then sets common bool fields. Start/stop methods are tried only when
            /// allowed and when no toggle method succeeded. It returns true if any reflected method
            /// call reported success; the bool writes do not affect the result.
            /// </summary>
            bool ActivateNativeBoombox(bool active, bool allowStartStopMethods)
            {
                bool attempted = false;
                bool toggledMethod = false;

                // 0 when no local avatar or PhotonView can be found.
                int localViewId = GetLocalPlayerPhotonViewId();

                // The non-short-circuiting |= runs every call, so all matching signatures are
                // tried even after one succeeds.
                toggledMethod |= TryInvokeComponentMethodByTypeName("ItemToggle", "ToggleItem", active, localViewId);
                toggledMethod |= TryInvokeComponentMethodByTypeName("ItemToggle", "ToggleItem", active);
                toggledMethod |= TryInvokeComponentMethodByTypeName("ItemToggle", "ToggleSet", active);
                toggledMethod |= TryInvokeComponentMethodByTypeName("ItemToggle", "SetToggle", active);

                toggledMethod |= TryInvokeComponentMethodByTypeName("ValuableBoombox", "ToggleItem", active, localViewId);
                toggledMethod |= TryInvokeComponentMethodByTypeName("ValuableBoombox", "ToggleItem", active);
                toggledMethod |= TryInvokeComponentMethodByTypeName("ValuableBoombox", "SetPlaying", active);
                toggledMethod |= TryInvokeComponentMethodByTypeName("ValuableBoombox", "SetMusic", active);

                attempted |= toggledMethod;

                // The bool fields are written whether or not a toggle method worked.
                TrySetNativeBoomboxBoolMembers(active);

                if (allowStartStopMethods && !toggledMethod)
                {
                    attempted |= TryInvokeNativeBoomboxStartStopMethods(active);
                }

                return attempted;
            }

            /// <summary>
            /// Starting tries several start-like method names plus ItemToggle's no-argument
            /// ToggleItem and ButtonToggle; stopping tries only stop-like names on ValuableBoombox.
            /// The result is true if any of them reported success.
            /// </summary>
            bool TryInvokeNativeBoomboxStartStopMethods(bool active)
            {
                bool invoked = false;

                if (active)
                {
                    invoked |= TryInvokeComponentMethodByTypeName("ValuableBoombox", "BoomboxStart");
                    invoked |= TryInvokeComponentMethodByTypeName("ValuableBoombox", "MusicStart");
                    invoked |= TryInvokeComponentMethodByTypeName("ValuableBoombox", "StartMusic");
                    invoked |= TryInvokeComponentMethodByTypeName("ValuableBoombox", "PlayMusic");
                    invoked |= TryInvokeComponentMethodByTypeName("ValuableBoombox", "Play");

                    invoked |= TryInvokeComponentMethodByTypeName("ItemToggle", "ToggleItem");
                    invoked |= TryInvokeComponentMethodByTypeName("ItemToggle", "ButtonToggle");
                }
                else
                {
                    invoked |= TryInvokeComponentMethodByTypeName("ValuableBoombox", "BoomboxStop");
                    invoked |= TryInvokeComponentMethodByTypeName("ValuableBoombox", "MusicStop");
                    invoked |= TryInvokeComponentMethodByTypeName("ValuableBoombox", "StopMusic");
                    invoked |= TryInvokeComponentMethodByTypeName("ValuableBoombox", "Stop");
                }

                return invoked;
            }

            /// <summary>
            /// Writes the given state into each listed field name on matching components. Each
            /// attempt's result and report are ignored.
            /// </summary>
            void TrySetNativeBoomboxBoolMembers(bool active)
            {
                TrySetBoolMembersOnComponentType(
                    "ValuableBoombox",
                    active,
                    "isPlaying",
                    "playing",
                    "musicPlaying",
                    "boomboxPlaying",
                    "boomboxActive",
                    "boomboxOn",
                    "isOn");

                TrySetBoolMembersOnComponentType(
                    "ItemToggle",
                    active,
                    "toggle",
                    "toggleState",
                    "toggled",
                    "isToggled",
                    "isOn");
            }

            /// <summary>
            /// Scans this object and all children, inactive ones included, and invokes the method
            /// on every component whose type matches. It returns true if at least one call reported
            /// success. Blank names return false. An exception ends the scan but keeps whatever
            /// success was already recorded.
            /// </summary>
            bool TryInvokeComponentMethodByTypeName(string typeName, string methodName, params object[] args)
            {
                if (string.IsNullOrWhiteSpace(typeName) || string.IsNullOrWhiteSpace(methodName))
                    return false;

                bool invoked = false;

                try
                {
                    Component[] components = gameObject.GetComponentsInChildren<Component>(true);

                    foreach (Component component in components)
                    {
                        if (component == null)
                            continue;

                        if (!ComponentTypeMatches(component, typeName))
                            continue;

                        if (RtiPlayerEffectManager.TryInvokeRuntimeMethod(component, methodName, args))
                        {
                            invoked = true;
                        }
                    }
                }
                catch
                {
                }

                return invoked;
            }

            /// <summary>
            /// Same scan as above, but it writes each member name on each matching component. Blank
            /// type names, or no member names, do nothing.
            /// </summary>
            void TrySetBoolMembersOnComponentType(
                string typeName,
                bool value,
                params string[] memberNames)
            {
                if (string.IsNullOrWhiteSpace(typeName) || memberNames == null || memberNames.Length == 0)
                    return;

                try
                {
                    Component[] components = gameObject.GetComponentsInChildren<Component>(true);

                    foreach (Component component in components)
                    {
                        if (component == null)
                            continue;

                        if (!ComponentTypeMatches(component, typeName))
                            continue;

                        foreach (string memberName in memberNames)
                        {
                            string ignoredReport;

                            RtiPlayerEffectManager.TrySetReflectedMemberValue(
                                component,
                                memberName,
                                value,
                                out ignoredReport);
                        }
                    }
                }
                catch
                {
                }
            }

            /// <summary>
            /// Compares against both the short and the full type name, ignoring case, so
            /// "ValuableBoombox" matches whatever namespace the type is in.
            /// </summary>
            bool ComponentTypeMatches(Component component, string typeName)
            {
                if (component == null || string.IsNullOrWhiteSpace(typeName))
                    return false;

                Type componentType = component.GetType();

                return string.Equals(componentType.Name, typeName, StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(componentType.FullName, typeName, StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Looks for a PhotonView on the avatar, then its children (inactive included), then
            /// its parents, and returns its ViewID. It returns 0 when none is found or a call
            /// throws.
            /// </summary>
            int GetLocalPlayerPhotonViewId()
            {
                try
                {
                    PlayerAvatar localAvatar = PlayerAvatar.instance;

                    if (localAvatar == null)
                        return 0;

                    PhotonView photonView = localAvatar.GetComponent<PhotonView>();

                    if (photonView == null)
                        photonView = localAvatar.GetComponentInChildren<PhotonView>(true);

                    if (photonView == null)
                        photonView = localAvatar.GetComponentInParent<PhotonView>();

                    return photonView == null ? 0 : photonView.ViewID;
                }
                catch
                {
                    return 0;
                }
            }

            /// <summary>
            /// Zone entry is decided by distance. With radius 12, a player at 12.0 is inside and
            /// one at 12.01 is outside. Entering runs StartLocalZoneEffect once, then
            /// ApplyLocalZoneEffect runs on each call while inside. Leaving, or having no local
            /// avatar, calls StopLocalZoneEffect, which does nothing if the player was not inside.
            /// </summary>
            void UpdateLocalPlayerZoneEffect()
            {
                PlayerAvatar localAvatar = PlayerAvatar.instance;

                if (localAvatar == null)
                {
                    StopLocalZoneEffect();
                    return;
                }

                float localDistance = Vector3.Distance(localAvatar.transform.position, transform.position);
                bool shouldBeInside = localDistance <= radius;

                if (!shouldBeInside)
                {
                    StopLocalZoneEffect();
                    return;
                }

                if (!localPlayerInside)
                {
                    StartLocalZoneEffect(localAvatar);
                }

                ApplyLocalZoneEffect(localAvatar);
            }

            /// <summary>
            /// Marks the player inside, caches the grabber, and registers the zone status and a
            /// follow light lasting the zone's remaining time, at least 0.5 s. Example: with 0.2 s
            /// left, both get 0.5 s. The light sits 1.25 units above the avatar's origin and uses
            /// moshpit colours that depend on banana mode.
            /// </summary>
            void StartLocalZoneEffect(PlayerAvatar localAvatar)
            {
                localPlayerInside = true;

                localPhysGrabber = RtiPlayerEffectManager.GetPlayerPhysGrabber(localAvatar);
                RtiPlayerEffectManager.RegisterLocalMoshpitStatusZoneEntered(
                    Mathf.Max(0.5f, endTime - Time.time),
                    triggerId);
                localEffectLight = RtiPlayerEffectManager.CreateLocalPlayerEffectLightSource(
                    "RTI Moshpit Boombox Zone Player Lights",
                    localAvatar.transform,
                    new UnityEngine.Vector3(0f, 1.25f, 0f),
                    Mathf.Max(0.5f, endTime - Time.time),
                    RtiPlayerEffectManager.GetMoshpitPrimaryColor(bananaModeEnabledForThisObject),
                    RtiPlayerEffectManager.GetMoshpitSecondaryColor(bananaModeEnabledForThisObject),
                    2.5f,
                    1.1f,
                    12f,
                    true);

                if (Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogInfo(
                        "Local player entered Moshpit boombox zone.\n" +
                        $"  User: {user}\n" +
                        $"  Trigger ID: {triggerId}\n" +
                        $"  Radius: {radius:0.###}\n" +
                        $"  Object: {gameObject.name}");
                }
            }

            /// <summary>
            /// Drives the headbang from phase = elapsed time × angular speed for the song's BPM.
            /// sin(phase) scales the camera aim (±0.5) and the head tilt (±25, halved to ±12.5 when
            /// passed on). Example: speed 8 and 0.2 s elapsed give phase 1.6, sin ≈ 1.0, aim ≈ 0.5
            /// and tilt ≈ 12.5. The grab distance, rotation lock and expression 4 are also set on
            /// the avatar and the UI avatar, and all of it is reapplied on each zone update.
            /// </summary>
            void ApplyLocalZoneEffect(PlayerAvatar localAvatar)
            {
                if (localAvatar == null)
                    return;

                // If the cached grabber is missing, it is looked up again, so the grab overrides
                // come back once it is found.
                if (localPhysGrabber == null)
                    localPhysGrabber = RtiPlayerEffectManager.GetPlayerPhysGrabber(localAvatar);

                float headbangAngularSpeed =
                    RtiMoshpitEventOptions.GetHeadbangAngularSpeedForBpm(
                        moshpitBananaSongBpm);

                float effectTime = (Time.time - startTime) *
                    headbangAngularSpeed;

                float cameraAdditiveAimY = Mathf.Sin(effectTime) * 0.5f;
                float tiltAmount = Mathf.Sin(effectTime) * 25f;

                if (CameraAim.Instance != null)
                {
                    CameraAim.Instance.AdditiveAimY(cameraAdditiveAimY);
                }

                if (localPhysGrabber != null)
                {
                    RtiPlayerEffectManager.TryInvokeRuntimeMethod(
                        localPhysGrabber,
                        "OverrideGrabDistance",
                        1f);

                    RtiPlayerEffectManager.TryInvokeRuntimeMethod(
                        localPhysGrabber,
                        "OverrideDisableRotationControls");
                }

                object playerExpression = RtiPlayerEffectManager.GetReflectedMemberObject(
                    localAvatar,
                    "playerExpression");

                if (playerExpression != null)
                {
                    RtiPlayerEffectManager.TryInvokeRuntimeMethod(
                        playerExpression,
                        "OverrideExpressionSet",
                        4,
                        EffectExpressionDuration);
                }

                if (PlayerExpressionsUI.instance != null)
                {
                    object uiExpression = RtiPlayerEffectManager.GetReflectedMemberObject(
                        PlayerExpressionsUI.instance,
                        "playerExpression");

                    if (uiExpression != null)
                    {
                        RtiPlayerEffectManager.TryInvokeRuntimeMethod(
                            uiExpression,
                            "OverrideExpressionSet",
                            4,
                            EffectExpressionDuration);
                    }

                    object visuals = RtiPlayerEffectManager.GetReflectedMemberObject(
                        PlayerExpressionsUI.instance,
                        "playerAvatarVisuals");

                    if (visuals != null)
                    {
                        RtiPlayerEffectManager.TryInvokeRuntimeMethod(
                            visuals,
                            "HeadTiltOverride",
                            tiltAmount * 0.5f);
                    }
                }
            }

            /// <summary>
            /// Runs only on an actual exit. It clears the inside flag and the grabber, unregisters
            /// the zone status, and destroys the light if one exists.
            /// </summary>
            void StopLocalZoneEffect()
            {
                if (!localPlayerInside)
                    return;

                localPlayerInside = false;
                localPhysGrabber = null;
                RtiPlayerEffectManager.RegisterLocalMoshpitStatusZoneLeft(triggerId);

                if (localEffectLight != null)
                {
                    UnityEngine.Object.Destroy(localEffectLight);
                    localEffectLight = null;
                }

                if (Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogInfo(
                        $"Local player left Moshpit boombox zone.\n" +
                        $"  Trigger ID: {triggerId}\n" +
                        $"  Object: {gameObject.name}");
                }
            }
        }

        /// <summary>
        /// While active, measures the local player's horizontal speed each frame from the change in
        /// position. Above the threshold, it sphere-casts a short way ahead at a raised height, and
        /// a hit on a non-player collider in the Default layer tumbles the player back opposite
        /// their travel. A cooldown spaces out tumbles, and the component destroys itself once
        /// expireAtTime passes.
        /// </summary>
        private sealed class RtiAccelerateWallTumbleController : MonoBehaviour
        {
            /// <summary>
            /// The speed threshold never drops below this value, whatever speed is configured.
            /// </summary>
            private const float MinimumImpactSpeed = 9f;
            /// <summary>
            /// The probe is a 0.32-radius sphere swept 0.55 units, so only walls almost touching
            /// the player count.
            /// </summary>
            private const float ProbeRadius = 0.32f;
            private const float ProbeDistance = 0.55f;
            /// <summary>
            /// Minimum gap between two tumbles, so one collision does not fire on several frames in
            /// a row.
            /// </summary>
            private const float TumbleCooldownSeconds = 1.2f;

            private float expireAtTime;
            private float speedThreshold;
            private float nextTumbleTime;
            private Vector3 previousPosition;
            private bool hasPreviousPosition;

            /// <summary>
            /// Lifetime is at least 1 s. The threshold is max(9, 0.65 × configured speed):
            /// configured 20 gives 13, and configured 10 gives 6.5, raised to 9.
            /// </summary>
            public void Initialize(float duration, float configuredSpeed)
            {
                expireAtTime = Time.time + Math.Max(1f, duration);
                speedThreshold = Mathf.Max(MinimumImpactSpeed, configuredSpeed * 0.65f);
                previousPosition = transform.position;
                hasPreviousPosition = true;
            }

            /// <summary>
            /// Update's expiry test is strict, so removal happens on a later frame once time has
            /// moved past this moment.
            /// </summary>
            public void ExpireNow()
            {
                expireAtTime = Time.time;
            }

            private void Update()
            {
                if (Time.time > expireAtTime)
                {
                    Destroy(this);
                    return;
                }

                PlayerAvatar localAvatar = PlayerAvatar.instance;
                if (localAvatar == null)
                    return;

                Vector3 currentPosition = localAvatar.transform.position;

                if (!hasPreviousPosition)
                {
                    previousPosition = currentPosition;
                    hasPreviousPosition = true;
                    return;
                }

                // A floor on the time step avoids division by zero when deltaTime is 0.
                float deltaTime = Mathf.Max(Time.deltaTime, 0.001f);
                Vector3 horizontalDelta = currentPosition - previousPosition;
                previousPosition = currentPosition;
                // Vertical movement is removed so jumping or falling does not count as speed.
                horizontalDelta.y = 0f;

                // Example: 0.25 units covered in 0.016 s gives about 15.6 units/s, enough to pass
                // a threshold of 13.
                float horizontalSpeed = horizontalDelta.magnitude / deltaTime;
                if (horizontalSpeed < speedThreshold || Time.time < nextTumbleTime)
                    return;

                // For a near-zero step (under about 0.03 units), the avatar's facing is used
                // because normalizing would be unreliable.
                Vector3 direction = horizontalDelta.sqrMagnitude < 0.001f
                    ? localAvatar.transform.forward
                    : horizontalDelta.normalized;

                // The cast starts 0.75 units above the avatar position so it tests at body height
                // instead of along the ground.
                Vector3 origin = currentPosition + Vector3.up * 0.75f;
                RaycastHit hit;

                // Only colliders on the Default layer are tested, and triggers are ignored.
                bool hitWall = Physics.SphereCast(
                    origin,
                    ProbeRadius,
                    direction,
                    out hit,
                    ProbeDistance,
                    LayerMask.GetMask("Default"),
                    QueryTriggerInteraction.Ignore);

                if (!hitWall || hit.collider == null)
                    return;

                // Any collider under a PlayerAvatar is skipped, so bumping a player, the local one
                // included, never causes a tumble.
                if (hit.collider.GetComponentInParent<PlayerAvatar>() != null)
                    return;

                // The cooldown is set before the tumble request, so a failing request still
                // rate-limits later attempts.
                nextTumbleTime = Time.time + TumbleCooldownSeconds;
                RtiPlayerEffectManager.ForceLocalPlayerTumbleFromExternal(
                    -direction,
                    1f,
                    "Accelerate wall collision");
            }
        }

        /// <summary>
        /// Settings record for one temporary upgrade; its string properties start empty instead of
        /// null.
        /// </summary>
        private sealed class TemporaryUpgradeSetting
        {
            public string UpgradeId { get; set; } = "";
            public string DisplayName { get; set; } = "";
            public int Threshold { get; set; }
        }

        /// <summary>
        /// Records one reflected member write: the object and member it targets, the value found
        /// there before, and the value written.
        /// </summary>
        private sealed class TemporaryRuntimeValueChange
        {
            public object Target { get; set; } = null;
            public string TargetLabel { get; set; } = "";
            public string MemberName { get; set; } = "";
            public object OriginalValue { get; set; }
            public object AppliedValue { get; set; }
        }

        /// <summary>
        /// One applied temporary upgrade: the requested and resolved IDs, the baseline key, the
        /// levels before and after, an end time, the apply report, and the runtime member writes
        /// made with it.
        /// </summary>
        private sealed class TemporaryUpgradeChange
        {
            public string UpgradeId { get; set; } = "";
            public string ResolvedUpgradeId { get; set; } = "";
            public string BaselineKey { get; set; } = "";
            public string DisplayName { get; set; } = "";
            public int OriginalLevel { get; set; }
            public int AppliedLevel { get; set; }
            public float EndTime { get; set; }
            public string ApplyReport { get; set; } = "";
            public List<TemporaryRuntimeValueChange> RuntimeChanges { get; set; } =
                new List<TemporaryRuntimeValueChange>();
        }

        /// <summary>
        /// The active change list and a version number. The list reference cannot be replaced from
        /// outside, but its contents can still be changed.
        /// </summary>
        private sealed class TemporaryUpgradeActiveSession
        {
            public List<TemporaryUpgradeChange> Changes { get; private set; } =
                new List<TemporaryUpgradeChange>();

            public int Version { get; set; }
        }

        /// <summary>
        /// Pre-change state kept per upgrade key: the resolved ID, name, original level and runtime
        /// baselines. The baseline list reference is read-only from outside, but its contents are
        /// not.
        /// </summary>
        private sealed class TemporaryUpgradeBaselineState
        {
            public string UpgradeKey { get; set; } = "";
            public string ResolvedUpgradeId { get; set; } = "";
            public string DisplayName { get; set; } = "";
            public int OriginalLevel { get; set; }
            public List<TemporaryRuntimeValueChange> RuntimeBaselines { get; private set; } =
                new List<TemporaryRuntimeValueChange>();
        }
    }
}
