/*
 * Provides configuration readers and host-authoritative helpers for several player effects: voice
 * pitch multipliers, Banana Mode switches, full-screen overlay and particle settings, and a
 * registry of per-object moshpit asset settings. Each options class binds its entries through
 * ConfigFileOrderManager.Bind, and its properties fall back to built-in values while an entry is
 * still unbound. A Harmony postfix on the gumball machine's client effect loop shifts voice pitch
 * each frame for players caught by a registered hypnosis object. Banana Mode travels to clients
 * inside semicolon-separated "key=value" effect data, and explicit values there take precedence
 * over local config. The asset registry keeps one record per spawned event object, indexed by
 * instance id and by Photon view id under a single lock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using HarmonyLib;
using Photon.Pun;
using Object = UnityEngine.Object;

namespace RepoTwitchIntegration;

/// <summary>
/// Voice pitch multipliers for three effects; each listener reads their own values, and every value
/// passes through Read before use.
/// </summary>
internal static class RtiVoicePitchOptions
{
    private static ConfigEntry<float> protein;
    private static ConfigEntry<float> fairy;
    private static ConfigEntry<float> hypnosis;

    internal static float Protein => Read(protein, 0.87f);
    internal static float Fairy => Read(fairy, 1.2f);
    internal static float Hypnosis => Read(hypnosis, 1.25f);

    /// <summary>
    /// A null entry gives the default, and so does NaN or infinity (the default itself is not
    /// clamped); any other value is clamped, e.g. 3.5 becomes 2 and 0.05 becomes 0.1.
    /// </summary>
    private static float Read(ConfigEntry<float> entry, float defaultValue)
    {
        float value = entry?.Value ?? defaultValue;
        return !float.IsNaN(value) && !float.IsInfinity(value)
            ? Mathf.Clamp(value, 0.1f, 2f)
            : defaultValue;
    }

    /// <summary>
    /// Until this runs, the properties return the fallback values passed to Read, not the defaults
    /// given to Bind here.
    /// </summary>
    internal static void BindConfigs(ConfigFile config)
    {
        protein = ConfigFileOrderManager.Bind(
            config,
            "Boon - Protein",
            "Voice Pitch",
            0.87f,
            "Local voice playback pitch multiplier for affected players. 1 is normal; lower values deepen voices and higher values raise them. Range: 0.1 to 2. Each listener uses their own setting.");

        fairy = ConfigFileOrderManager.Bind(
            config,
            "Boon - Fairy",
            "Voice Pitch",
            1.18f,
            "Local voice playback pitch multiplier for affected players. 1 is normal; lower values deepen voices and higher values raise them. Range: 0.1 to 2. Each listener uses their own setting.");

        hypnosis = ConfigFileOrderManager.Bind(
            config,
            "Event - Hypnosis",
            "Voice Pitch",
            1.30f,
            "Local voice playback pitch multiplier for affected players. 1 is normal; lower values deepen voices and higher values raise them. Range: 0.1 to 2. Each listener uses their own setting. Applies while RTI Hypnosis forces the player to look at the object; takes priority over other RTI voice effects while active.");
    }
}
/// <summary>
/// Component that carries a single expiry time value.
/// </summary>
internal sealed class RtiHypnosisVoiceLease : MonoBehaviour
{
    internal float Expires;
}

[HarmonyPatch]
internal static class RtiHypnosisVoicePatch
{
    /// <summary>
    /// Looked up once by reflection; when the field cannot be found this is null and Postfix
    /// returns without doing anything.
    /// </summary>
    private static readonly FieldInfo GrabberField = AccessTools.Field(typeof(PlayerAvatar), "physGrabber");

    /// <summary>
    /// Harmony calls this to find the patch target; if the type or method cannot be resolved by
    /// name, nothing is yielded and no method gets patched.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods()
    {
        Type type = AccessTools.TypeByName("GumballValuable");
        MethodInfo method = type == null
            ? null
            : AccessTools.Method(type, "ClientEffectsLoop");
        if (method != null)
        {
            yield return method;
        }
    }

    /// <summary>
    /// Runs after every ClientEffectsLoop call; the triple-underscore parameters are filled by
    /// Harmony from the instance's private fields with those names.
    /// </summary>
    private static void Postfix(
        object __instance,
        List<PlayerAvatar> ___allPlayers,
        List<bool> ___playerInSight,
        PhysGrabObject ___physGrabObject)
    {
        // Gumball instances not registered with the override registry are left to their native
        // behavior; missing lists, object or reflected field also end the pass.
        if (!RtiHypnosisOverrideRegistry.IsRegistered(__instance) ||
            ___allPlayers == null ||
            ___playerInSight == null ||
            ___physGrabObject == null ||
            GrabberField == null)
        {
            return;
        }

        // The two lists are paired by index, so only the shared length is walked, e.g. 4 players
        // with 3 sight flags checks indices 0 to 2 and never reads past either list.
        int count = Math.Min(___allPlayers.Count, ___playerInSight.Count);
        for (int i = 0; i < count; i++)
        {
            PlayerAvatar player = ___allPlayers[i];
            // Only living, valid players flagged as in sight are considered.
            if (!___playerInSight[i] || player == null || RtiPlayerEffectAvatarState.IsAvatarDeadOrInvalid(player))
            {
                continue;
            }

            object rawGrabber = GrabberField.GetValue(player);
            PhysGrabber grabber = rawGrabber as PhysGrabber;
            // A player with no grabber, or one whose grabber is currently holding this object,
            // does not get the pitch change.
            if (grabber == null || ___physGrabObject.playerGrabbing.Contains(grabber))
            {
                continue;
            }

            // Applied once per frame, so the pitch effect holds only while this postfix keeps
            // reaching this line for that player.
            RtiPlayerEffectManager.ApplyHypnosisVoicePitchForFrame(player);
        }
    }
}
/// <summary>
/// Host-side Banana Mode switch for the Hypnosis event; reads true while the entry is unbound.
/// </summary>
internal static class RtiHypnosisEventOptions
{
    private static ConfigEntry<bool> bananaModeEnabledConfig;

    public static bool BananaModeEnabled
    {
        get
        {
            return bananaModeEnabledConfig != null ? bananaModeEnabledConfig.Value : true;
        }
    }

    public static void BindConfigs(ConfigFile config)
    {
        bananaModeEnabledConfig = ConfigFileOrderManager.Bind(config, "Event - Hypnosis", "Banana Mode", true, "Host-authoritative. If enabled on the host, Hypnosis replaces the native gumball-machine visual with the HypnoBanana visual for every player. If disabled on the host, every player keeps the native visual. Client-local values do not control the active effect.");
    }
}


/// <summary>
/// Host-side Banana Mode switch for the Gold boon; reads true while the entry is unbound.
/// </summary>
internal static class RtiGoldBoonOptions
{
    private static ConfigEntry<bool> bananaModeEnabledConfig;

    public static bool BananaModeEnabled
    {
        get
        {
            return bananaModeEnabledConfig != null ? bananaModeEnabledConfig.Value : true;
        }
    }

    public static void BindConfigs(ConfigFile config)
    {
        bananaModeEnabledConfig = ConfigFileOrderManager.Bind(config, "Boon - Gold", "Banana Mode", true, "Host-authoritative. If enabled on the host, the Gold boon replaces the native golden swirl visual with the gold banana visual for every player. If disabled on the host, every player keeps the native visual. Client-local values do not control the active effect.");
    }
}

/// <summary>
/// Decides whether this machine acts as host and reads or writes host-chosen flags in
/// semicolon-separated effect data strings.
/// </summary>
internal static class RtiHostAuthoritativeModeSettings
{
    public const string BananaModeEffectDataKey = "hostBananaMode";
    public const string CursedMessagesEffectDataKey = "hostCursedMessages";

    /// <summary>
    /// Tries the game's helper first; if it throws, not being in a room or being master client
    /// counts as host, and if Photon throws too the answer is false.
    /// </summary>
    public static bool IsHostOrSingleplayer()
    {
        try
        {
            return SemiFunc.IsMasterClientOrSingleplayer();
        }
        catch
        {
            try
            {
                return !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Only effect keys known to TryGetHostBananaModeForEffect are stamped; others return the data
    /// unchanged, with null turned into "". Example: "eventhypnosis" and "a=1" with Banana Mode on
    /// gives "a=1;hostBananaMode=1".
    /// </summary>
    public static string AddHostBananaModeToEffectData(string effectKey, string effectData)
    {
        bool hostBananaMode;
        if (!TryGetHostBananaModeForEffect(effectKey, out hostBananaMode))
        {
            return effectData ?? "";
        }

        return SetBoolEffectData(effectData, BananaModeEffectDataKey, hostBananaMode);
    }

    /// <summary>
    /// An explicit flag in the data wins; otherwise the host or a singleplayer game uses its own
    /// config; a client with no readable flag falls back to false.
    /// </summary>
    public static bool ResolveBananaModeForPlayback(string effectKey, string effectData)
    {
        bool explicitBananaMode;
        if (TryGetBoolEffectData(effectData, BananaModeEffectDataKey, out explicitBananaMode))
        {
            return explicitBananaMode;
        }

        bool hostBananaMode;
        if (IsHostOrSingleplayer() && TryGetHostBananaModeForEffect(effectKey, out hostBananaMode))
        {
            return hostBananaMode;
        }

        return false;
    }

    /// <summary>
    /// Rebuilds the data without any existing pair for the key, then appends the key with 1 or 0 at
    /// the end. Example: "A=2; hostBananaMode=0 ;x" with true gives "A=2;x;hostBananaMode=1", since
    /// entries without '=' are kept.
    /// </summary>
    public static string SetBoolEffectData(string effectData, string key, bool value)
    {
        // A blank key adds nothing and returns the data as is.
        string normalizedKey = key == null ? "" : key.Trim();
        if (string.IsNullOrWhiteSpace(normalizedKey))
        {
            return effectData ?? "";
        }

        List<string> parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(effectData))
        {
            string[] split = effectData.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < split.Length; i++)
            {
                string part = split[i].Trim();
                if (string.IsNullOrWhiteSpace(part))
                {
                    continue;
                }

                int separatorIndex = part.IndexOf('=');
                // Requiring the '=' after position 0 keeps entries like "=foo", which have no key,
                // instead of dropping them.
                if (separatorIndex > 0 &&
                    string.Equals(part.Substring(0, separatorIndex).Trim(), normalizedKey, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                parts.Add(part);
            }
        }

        parts.Add(normalizedKey + "=" + (value ? "1" : "0"));
        return string.Join(";", parts.ToArray());
    }

    /// <summary>
    /// Finds the first pair whose trimmed key matches case-insensitively and accepts 1/true/yes/on
    /// or 0/false/no/off in any case. Example: "k=1" gives true, and "k=OFF" gives false with a
    /// true return.
    /// </summary>
    public static bool TryGetBoolEffectData(string effectData, string key, out bool value)
    {
        value = false;
        if (string.IsNullOrWhiteSpace(effectData) || string.IsNullOrWhiteSpace(key))
        {
            return false;
        }

        string[] parts = effectData.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < parts.Length; i++)
        {
            string part = parts[i].Trim();
            int separatorIndex = part.IndexOf('=');
            // Entries with no key part, or with no '=', are skipped.
            if (separatorIndex <= 0)
            {
                continue;
            }

            if (!string.Equals(part.Substring(0, separatorIndex).Trim(), key.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            string raw = part.Substring(separatorIndex + 1).Trim();
            if (string.Equals(raw, "1", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(raw, "yes", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(raw, "on", StringComparison.OrdinalIgnoreCase))
            {
                value = true;
                return true;
            }

            if (string.Equals(raw, "0", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(raw, "false", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(raw, "no", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(raw, "off", StringComparison.OrdinalIgnoreCase))
            {
                value = false;
                return true;
            }

            // The first matching key decides the result: with an unrecognized value the search
            // stops, so "k=maybe;k=1" returns false.
            return false;
        }

        return false;
    }

    /// <summary>
    /// Keys are trimmed and lowercased, so " EventHypnosis" matches; only these three effects carry
    /// a Banana Mode setting.
    /// </summary>
    private static bool TryGetHostBananaModeForEffect(string effectKey, out bool bananaModeEnabled)
    {
        bananaModeEnabled = false;
        string normalizedKey = string.IsNullOrWhiteSpace(effectKey) ? "" : effectKey.Trim().ToLowerInvariant();

        switch (normalizedKey)
        {
            case "eventmoshpit":
                bananaModeEnabled = RtiMoshpitEventOptions.BananaModeEnabled;
                return true;
            case "eventhypnosis":
                bananaModeEnabled = RtiHypnosisEventOptions.BananaModeEnabled;
                return true;
            case "boongold":
                bananaModeEnabled = RtiGoldBoonOptions.BananaModeEnabled;
                return true;
            default:
                return false;
        }
    }
}
/// <summary>
/// Settings for local full-screen effect overlays and their particles; four values are user entries
/// and the rest are fixed. Percent entries are divided by 100 and clamped to 0–1.
/// </summary>
internal static class RtiStatusEffectOverlayOptions
{
    private const string Section = "Status Effect Overlay";

    public const string ProteinUpperAssetName = "RTI_FullscreenOverlay_ProteinUpper";
    public const string CloudLowerLeftAssetName = "RTI_FullscreenOverlay_CloudLowerLeft";
    public const string CloudLowerRightAssetName = "RTI_FullscreenOverlay_CloudLowerRight";
    public const string EnergyLeftAssetName = "RTI_FullscreenOverlay_EnergyLeft";


    private const int HardcodedInvisibilityParticleCountPerSide = 30;
    private const float HardcodedInvisibilityParticleOpacity = 0.2f;
    private const float HardcodedInvisibilityParticleSpeedMultiplier = 1.6f;
    private const float HardcodedCelerityParticleOpacity = 0.75f;
    private const float HardcodedCelerityParticleAreaLeft = 0f;
    private const float HardcodedCelerityParticleAreaTop = 175f;
    private const float HardcodedCelerityParticleAreaWidth = 250f;
    private const float HardcodedCelerityParticleAreaHeight = 50f;
    private const float HardcodedCloudstriderParticleOpacity = 0.7f;
    private const float HardcodedProteinParticleOpacity = 0.75f;

    private static ConfigEntry<bool> overlaysEnabledConfig;

    private static ConfigEntry<int> overlayBaseOpacityConfig;


    private static ConfigEntry<bool> particlesEnabledConfig;

    private static ConfigEntry<int> particleOpacityConfig;

    public static bool OverlaysEnabled => overlaysEnabledConfig != null ? overlaysEnabledConfig.Value : true;

    /// <summary>
    /// Example: 35 gives 0.35, 150 clamps to 1, and an unbound entry reads as 35.
    /// </summary>
    public static float OverlayBaseOpacity => Mathf.Clamp01((overlayBaseOpacityConfig != null ? overlayBaseOpacityConfig.Value : 35) / 100f);


    public static float PulseLowerOpacityMultiplier => 0.4f;

    public static float PulseUpperOpacityMultiplier => 1f;

    public static float PulseHoldSeconds => 3f;

    public static float PulseSeconds => 1.25f;

    public static bool ParticlesEnabled => particlesEnabledConfig != null ? particlesEnabledConfig.Value : true;

    /// <summary>
    /// Scales every effect-specific particle opacity below; an unbound entry reads as 100, i.e. no
    /// change.
    /// </summary>
    public static float ParticleOpacityMultiplier => Mathf.Clamp01((particleOpacityConfig != null ? particleOpacityConfig.Value : 100) / 100f);

    public static float ParticleSizeMultiplier => 1f;

    public static int InvisibilityParticleCountPerSide => HardcodedInvisibilityParticleCountPerSide;

    /// <summary>
    /// Example: with Particle Opacity at 50, 0.2 × 0.5 gives 0.1.
    /// </summary>
    public static float InvisibilityParticleOpacity => Mathf.Clamp01(HardcodedInvisibilityParticleOpacity * ParticleOpacityMultiplier);

    public static float InvisibilityParticleSpeedMultiplier => HardcodedInvisibilityParticleSpeedMultiplier;

    public static int CelerityParticleCountPerCorner => 34;

    public static float CelerityParticleOpacity => Mathf.Clamp01(HardcodedCelerityParticleOpacity * ParticleOpacityMultiplier);

    public static float CelerityParticleSpeedMultiplier => 1f;

    public static float CelerityParticleAreaLeft => HardcodedCelerityParticleAreaLeft;

    public static float CelerityParticleAreaTop => HardcodedCelerityParticleAreaTop;

    public static float CelerityParticleAreaWidth => HardcodedCelerityParticleAreaWidth;

    public static float CelerityParticleAreaHeight => HardcodedCelerityParticleAreaHeight;

    public static int CloudstriderParticleCount => 34;

    public static float CloudstriderParticleOpacity => Mathf.Clamp01(HardcodedCloudstriderParticleOpacity * ParticleOpacityMultiplier);

    public static float CloudstriderParticleSpeedMultiplier => 1f;

    /// <summary>
    /// Reuses the invisibility per-side count, so Protein shows 30 particles.
    /// </summary>
    public static int ProteinParticleCount => HardcodedInvisibilityParticleCountPerSide;

    public static float ProteinParticleOpacity => Mathf.Clamp01(HardcodedProteinParticleOpacity * ParticleOpacityMultiplier);

    public static float ProteinParticleSpeedMultiplier => 1f;


    /// <summary>
    /// With a null config nothing is bound, and all properties keep their fallback values.
    /// </summary>
    public static void BindConfigs(ConfigFile config)
    {
        if (config == null)
        {
            return;
        }




        overlaysEnabledConfig = ConfigFileOrderManager.Bind(config, Section, "Overlay", true, "If enabled, local full-screen status effect overlays are shown for supported effects. This does not affect the separate StatusEffects icon bar.");
        // The entry has no range limit; out-of-range percentages are clamped only when read
        // through OverlayBaseOpacity.
        overlayBaseOpacityConfig = ConfigFileOrderManager.Bind(config, Section, "Overlay Opacity", 35, new ConfigDescription("Opacity percentage used by supported full-screen status effect overlays before the shared pulse multiplier is applied."));


        particlesEnabledConfig = ConfigFileOrderManager.Bind(config, Section, "Particles", true, "If enabled, supported status effect overlays also show lightweight UI particle effects.");
        particleOpacityConfig = ConfigFileOrderManager.Bind(config, Section, "Particle Opacity", 100, new ConfigDescription("Global opacity multiplier percentage for status effect overlay particles. Effect-specific particle strengths are hardcoded and multiplied by this value."));


    }
}

/// <summary>
/// Stores the Banana Mode decision and chosen song for each spawned moshpit object. The host
/// registers on spawn by instance and view id, and clients register by view id from network sync. A
/// later lookup by object links a view-id record to the local instance. Both dictionaries share
/// record objects, and every access holds LockObject.
/// </summary>
internal static class RtiBananaModeEventAssetRegistry
{
    /// <summary>
    /// Each record can sit in both dictionaries at once, so a change to one field is seen through
    /// either index.
    /// </summary>
    private sealed class BananaModeEventAssetRecord
    {
        public int NetworkViewId { get; set; }
        public int GameObjectInstanceId { get; set; }
        public bool BananaModeEnabled { get; set; }
        public string MoshpitBananaSongAssetName { get; set; } = "";
        public float MoshpitBananaSongStartTime { get; set; }
        public float MoshpitBananaSongBpm { get; set; }
        public string Report { get; set; } = "";
    }

    private static readonly object LockObject = new object();
    private static readonly Dictionary<int, BananaModeEventAssetRecord> RecordsByNetworkViewId = new Dictionary<int, BananaModeEventAssetRecord>();
    private static readonly Dictionary<int, BananaModeEventAssetRecord> RecordsByGameObjectInstanceId = new Dictionary<int, BananaModeEventAssetRecord>();

    /// <summary>
    /// Host path: null objects and non-moshpit events only get a report. Settings already
    /// registered for the object are returned as they are, so repeated calls keep the same song
    /// choice; otherwise the host option is read and, when it is on, a song is picked and then
    /// registered.
    /// </summary>
    public static void EnsureHostSettingsForSpawnedEventObject(
        GameObject spawnedObject,
        EventDefinition eventDefinition,
        out bool bananaModeEnabled,
        out string moshpitBananaSongAssetName,
        out float moshpitBananaSongStartTime,
        out float moshpitBananaSongBpm,
        out string report)
    {
        bananaModeEnabled = false;
        moshpitBananaSongAssetName = "";
        moshpitBananaSongStartTime = 0f;
        moshpitBananaSongBpm = 0f;
        report = "";

        if (spawnedObject == null || !IsMoshpitEvent(eventDefinition))
        {
            report = "No Banana Mode event asset settings were required for this event object.";
            return;
        }

        if (TryGetSettingsForObject(
            spawnedObject,
            out bananaModeEnabled,
            out moshpitBananaSongAssetName,
            out moshpitBananaSongStartTime,
            out moshpitBananaSongBpm,
            out report))
        {
            return;
        }

        bool hostBananaMode = RtiMoshpitEventOptions.BananaModeEnabled;
        bananaModeEnabled = hostBananaMode;
        moshpitBananaSongAssetName = "";
        moshpitBananaSongStartTime = 0f;
        moshpitBananaSongBpm = 0f;

        if (hostBananaMode)
        {
            // The song must cover a playback length derived from the event duration; whatever the
            // picker returns, including its report on failure, is passed through.
            float requiredSeconds = RtiMoshpitEventOptions.GetRequiredBananaSongPlaybackSeconds(eventDefinition.Duration);
            RtiMoshpitEventOptions.TryPickBananaSongAssetName(
                requiredSeconds,
                out moshpitBananaSongAssetName,
                out moshpitBananaSongStartTime,
                out moshpitBananaSongBpm,
                out report);
        }
        else
        {
            report = "Host Banana Mode is disabled. Native/default event assets will be used.";
        }

        // Registered even when Banana Mode is off or no song was found, so later lookups return
        // the same decision instead of picking again.
        RegisterSettingsForObject(
            spawnedObject,
            bananaModeEnabled,
            moshpitBananaSongAssetName,
            moshpitBananaSongStartTime,
            moshpitBananaSongBpm,
            report);
    }

    /// <summary>
    /// Client path: non-positive view ids are ignored, and a later call with the same id replaces
    /// the earlier record. Start time and BPM are floored at 0, and the instance id stays 0 until a
    /// lookup links an object.
    /// </summary>
    public static void RegisterNetworkSettings(
        int networkViewId,
        bool bananaModeEnabled,
        string moshpitBananaSongAssetName,
        float moshpitBananaSongStartTime,
        float moshpitBananaSongBpm,
        string report)
    {
        if (networkViewId <= 0)
        {
            return;
        }

        BananaModeEventAssetRecord record = new BananaModeEventAssetRecord
        {
            NetworkViewId = networkViewId,
            GameObjectInstanceId = 0,
            BananaModeEnabled = bananaModeEnabled,
            MoshpitBananaSongAssetName = moshpitBananaSongAssetName ?? "",
            MoshpitBananaSongStartTime = Mathf.Max(0f, moshpitBananaSongStartTime),
            MoshpitBananaSongBpm = Mathf.Max(0f, moshpitBananaSongBpm),
            Report = string.IsNullOrWhiteSpace(report) ? "Received host-authoritative Banana Mode event asset settings from network sync." : report
        };

        lock (LockObject)
        {
            RecordsByNetworkViewId[networkViewId] = record;
        }
    }

    /// <summary>
    /// Looks up the object's instance id first, then its Photon view id; on failure every out value
    /// stays at its empty or zero default.
    /// </summary>
    public static bool TryGetSettingsForObject(
        GameObject gameObject,
        out bool bananaModeEnabled,
        out string moshpitBananaSongAssetName,
        out float moshpitBananaSongStartTime,
        out float moshpitBananaSongBpm,
        out string report)
    {
        bananaModeEnabled = false;
        moshpitBananaSongAssetName = "";
        moshpitBananaSongStartTime = 0f;
        moshpitBananaSongBpm = 0f;
        report = "";

        if (gameObject == null)
        {
            report = "GameObject was null.";
            return false;
        }

        int instanceId = gameObject.GetInstanceID();
        // Found through the object, its children or its parents; 0 means no view, and the view-id
        // lookup is then skipped.
        int networkViewId = TryGetPhotonViewId(gameObject);

        lock (LockObject)
        {
            BananaModeEventAssetRecord record;
            if (RecordsByGameObjectInstanceId.TryGetValue(instanceId, out record))
            {
                bananaModeEnabled = record.BananaModeEnabled;
                moshpitBananaSongAssetName = record.MoshpitBananaSongAssetName;
                moshpitBananaSongStartTime = record.MoshpitBananaSongStartTime;
                moshpitBananaSongBpm = record.MoshpitBananaSongBpm;
                report = record.Report;
                return true;
            }

            if (networkViewId > 0 && RecordsByNetworkViewId.TryGetValue(networkViewId, out record))
            {
                // Links the shared network record to this object so that later lookups hit the
                // instance-id index directly.
                record.GameObjectInstanceId = instanceId;
                RecordsByGameObjectInstanceId[instanceId] = record;
                bananaModeEnabled = record.BananaModeEnabled;
                moshpitBananaSongAssetName = record.MoshpitBananaSongAssetName;
                moshpitBananaSongStartTime = record.MoshpitBananaSongStartTime;
                moshpitBananaSongBpm = record.MoshpitBananaSongBpm;
                report = record.Report;
                return true;
            }
        }

        report = "No host-authoritative Banana Mode event asset settings were registered for this object.";
        return false;
    }

    /// <summary>
    /// Removes the entry for the object's instance id and, if a view is found now, the entry for
    /// that view id.
    /// </summary>
    public static void Unregister(GameObject gameObject)
    {
        if (gameObject == null)
        {
            return;
        }

        int instanceId = gameObject.GetInstanceID();
        int networkViewId = TryGetPhotonViewId(gameObject);

        lock (LockObject)
        {
            RecordsByGameObjectInstanceId.Remove(instanceId);
            if (networkViewId > 0)
            {
                RecordsByNetworkViewId.Remove(networkViewId);
            }
        }
    }

    /// <summary>
    /// Host-side registration: always indexed by instance id, and also by view id when a Photon
    /// view with a positive id is found.
    /// </summary>
    private static void RegisterSettingsForObject(
        GameObject gameObject,
        bool bananaModeEnabled,
        string moshpitBananaSongAssetName,
        float moshpitBananaSongStartTime,
        float moshpitBananaSongBpm,
        string report)
    {
        if (gameObject == null)
        {
            return;
        }

        int instanceId = gameObject.GetInstanceID();
        int networkViewId = TryGetPhotonViewId(gameObject);
        BananaModeEventAssetRecord record = new BananaModeEventAssetRecord
        {
            NetworkViewId = networkViewId,
            GameObjectInstanceId = instanceId,
            BananaModeEnabled = bananaModeEnabled,
            MoshpitBananaSongAssetName = moshpitBananaSongAssetName ?? "",
            MoshpitBananaSongStartTime = Mathf.Max(0f, moshpitBananaSongStartTime),
            MoshpitBananaSongBpm = Mathf.Max(0f, moshpitBananaSongBpm),
            Report = string.IsNullOrWhiteSpace(report) ? "Registered host Banana Mode event asset settings." : report
        };

        lock (LockObject)
        {
            RecordsByGameObjectInstanceId[instanceId] = record;
            if (networkViewId > 0)
            {
                RecordsByNetworkViewId[networkViewId] = record;
            }
        }
    }

    /// <summary>
    /// Matches the event command against "eventmoshpit" without regard to case.
    /// </summary>
    private static bool IsMoshpitEvent(EventDefinition eventDefinition)
    {
        return eventDefinition != null &&
               string.Equals(eventDefinition.Command, "eventmoshpit", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Looks on the object, then its children including inactive ones, then its parents; returns 0
    /// if no view exists or the lookup throws, and callers treat anything not above 0 as no id.
    /// </summary>
    private static int TryGetPhotonViewId(GameObject gameObject)
    {
        if (gameObject == null)
        {
            return 0;
        }

        try
        {
            PhotonView view = gameObject.GetComponent<PhotonView>();
            if (view == null)
            {
                view = gameObject.GetComponentInChildren<PhotonView>(true);
            }
            if (view == null)
            {
                view = gameObject.GetComponentInParent<PhotonView>();
            }

            return view == null ? 0 : view.ViewID;
        }
        catch
        {
            return 0;
        }
    }
}
