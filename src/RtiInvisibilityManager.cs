/*
 * Makes chosen players invisible in two separate ways. On the host or in singleplayer, it adds
 * each player's Steam ID text to two native no-vision string lists, read through reflection on
 * EnemyDirector and DebugCommandHandler. On each client, it attaches an
 * RtiInvisibilityVisualController to each affected avatar. Host state is one
 * AggroSuppressionRecord per Steam ID in a dictionary guarded by AggroLock. Each record holds
 * timed sessions that stack across triggers. A hidden, scene-persistent runtime object re-adds
 * membership in every Update and LateUpdate and prunes expired sessions every 0.25 s. An ID is
 * removed from a list only if it was absent before this code first touched that list.
 */
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace RepoTwitchIntegration
{
    /// <summary>
    /// Poiyomi-targeted "invisibility" that keeps enemies from seeing the affected players.
    ///
    /// The effect consists of:
    /// - client-side visual swap to a stealth material (RtiInvisibilityVisualController)
    /// - host-side membership of the player's Steam ID in EnemyDirector.debugNoVision
    /// - host-side membership of the player's Steam ID in DebugCommandHandler.enemyNoVision
    /// </summary>
    internal static class RtiInvisibilityManager
    {
        /// <summary>
        /// Matched case-insensitively by IsInvisibilityEffect, and also used as the overlay key
        /// when the status overlay is hidden.
        /// </summary>
        private const string EffectKey = "booninvisibility";
        /// <summary>
        /// Name of the hidden GameObject that EnsureRuntime creates to host the Update loop and the
        /// presentation coroutines.
        /// </summary>
        private const string RuntimeObjectName = "RTI Invisibility Runtime";
        /// <summary>
        /// Exact asset name tried first, for both the Material lookup and the Shader fallback in
        /// GetInvisibilityVisualMaterial.
        /// </summary>
        private const string VisualMaterialAssetName = "RTI_Invis";

        /// <summary>
        /// Created lazily by EnsureRuntime. Because Unity's overloaded null check treats a
        /// destroyed object as null, a destroyed runtime object is rebuilt on the next call.
        /// </summary>
        private static GameObject runtimeObject;
        /// <summary>
        /// Holds the resolved stealth material after the first lookup. A found material is returned
        /// on every later call without searching again.
        /// </summary>
        private static Material cachedVisualMaterial;
        /// <summary>
        /// Set before the first lookup starts. If that lookup fails, every later call returns null
        /// straight away and no retry is made for the rest of the process.
        /// </summary>
        private static bool attemptedVisualMaterialLoad;
        /// <summary>
        /// Keeps the missing-material warning to a single log line per process.
        /// </summary>
        private static bool loggedMissingVisualMaterial;
        /// <summary>
        /// One-shot flags for LogMissingNoVisionFieldOnce, one flag per native list owner type.
        /// </summary>
        private static bool loggedMissingEnemyNoVisionField;
        private static bool loggedMissingDebugNoVisionField;

        /// <summary>
        /// Guards AggroRecordsBySteamId and the Sessions dictionaries inside its records. Most
        /// paths take a snapshot under the lock and then edit the native lists after releasing it.
        /// </summary>
        private static readonly object AggroLock = new object();

        /// <summary>
        /// Steam ID text maps to a single record per player, and keys compare case-insensitively.
        /// Several triggers on the same player add sessions to that one record rather than creating
        /// new records.
        /// </summary>
        private static readonly Dictionary<string, AggroSuppressionRecord> AggroRecordsBySteamId =
            new Dictionary<string, AggroSuppressionRecord>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Resolved once when the type initializes. HarmonyLib's AccessTools.Field also finds
        /// non-public fields. A null result is reported by LogMissingNoVisionFieldOnce whenever
        /// membership is set.
        /// </summary>
        private static readonly FieldInfo EnemyDirectorDebugNoVisionField =
            AccessTools.Field(typeof(EnemyDirector), "debugNoVision");

        private static readonly FieldInfo DebugCommandHandlerEnemyNoVisionField =
            AccessTools.Field(typeof(DebugCommandHandler), "enemyNoVision");

        /// <summary>
        /// Ends every effect on one avatar. It maps the avatar to an actor number, drops every
        /// record with that actor number under the lock, restores native list membership outside
        /// the lock, destroys the visual component, and hides the overlay if the avatar is the
        /// local player.
        /// </summary>
        public static void CancelSessionsForAvatar(PlayerAvatar avatar, string reason)
        {
            if (avatar == null)
            {
                return;
            }

            // Returns 0 when the avatar cannot be mapped. In that case no records are touched, but
            // the visual component is still removed and the overlay can still be hidden.
            int actorNumber = ResolveActorNumberForAvatar(avatar);
            List<AggroSuppressionRecord> restoredRecords = new List<AggroSuppressionRecord>();

            // Records are matched by ActorNumber, not by Steam ID, so every record last written
            // with this actor number is cancelled.
            if (actorNumber > 0)
            {
                lock (AggroLock)
                {
                    // Keys are collected first and removed afterwards, because removing from a
                    // Dictionary while enumerating it throws InvalidOperationException.
                    List<string> steamIdsToRemove = new List<string>();

                    foreach (KeyValuePair<string, AggroSuppressionRecord> entry in AggroRecordsBySteamId)
                    {
                        AggroSuppressionRecord record = entry.Value;

                        if (record == null || record.ActorNumber != actorNumber)
                        {
                            continue;
                        }

                        // Emptying Sessions and dropping the record means the per-frame reapply no
                        // longer re-adds this Steam ID to the native lists.
                        record.Sessions.Clear();
                        restoredRecords.Add(record);
                        steamIdsToRemove.Add(entry.Key);
                    }

                    foreach (string steamId in steamIdsToRemove)
                    {
                        AggroRecordsBySteamId.Remove(steamId);
                    }
                }
            }

            // Each restore removes the Steam ID only from lists where it was absent before this
            // code added it. IDs that were already present stay in place.
            foreach (AggroSuppressionRecord record in restoredRecords)
            {
                RestoreNoVisionMembership(record);
            }

            // Object.Destroy is deferred until the end of the frame. Any exception from the lookup
            // or the destroy is swallowed so the logging below still runs.
            try
            {
                RtiInvisibilityVisualController visual = avatar.GetComponent<RtiInvisibilityVisualController>();
                if (visual != null)
                {
                    UnityEngine.Object.Destroy(visual);
                }
            }
            catch
            {
            }

            // The status overlay belongs to the local player only, so it is hidden only when the
            // cancelled avatar is PlayerAvatar.instance.
            if (PlayerAvatar.instance == avatar)
            {
                RtiStatusEffectOverlayManager.HideConfiguredOverlay(EffectKey);
            }

            if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "RTI Invisibility sessions cancelled for a player." +
                    "\n  Actor: " + actorNumber +
                    "\n  Restored records: " + restoredRecords.Count +
                    "\n  Reason: " + reason);
            }
        }

        /// <summary>
        /// Global reset. Unlike the per-avatar path, it restores native membership while still
        /// holding the lock, then clears every record, destroys every visual component, and hides
        /// the overlay unconditionally.
        /// </summary>
        public static void CancelAllSessions(string reason)
        {
            lock (AggroLock)
            {
                foreach (AggroSuppressionRecord record in AggroRecordsBySteamId.Values)
                {
                    if (record != null)
                    {
                        RestoreNoVisionMembership(record);
                    }
                }

                AggroRecordsBySteamId.Clear();
            }

            // FindObjectsInactive.Include also returns components on disabled avatars, so hidden
            // players lose their visual state too.
            RtiInvisibilityVisualController[] visuals =
                UnityEngine.Object.FindObjectsByType<RtiInvisibilityVisualController>(
                    FindObjectsInactive.Include,
                    FindObjectsSortMode.InstanceID);

            foreach (RtiInvisibilityVisualController visual in visuals)
            {
                if (visual != null)
                {
                    UnityEngine.Object.Destroy(visual);
                }
            }

            RtiStatusEffectOverlayManager.HideConfiguredOverlay(EffectKey);

            if (Plugin.ExtendedLogging != null && Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo("RTI Invisibility sessions cancelled." + "\n  Reason: " + reason);
            }
        }

        /// <summary>
        /// string.Equals with OrdinalIgnoreCase returns false for a null key, so null or unrelated
        /// effect keys are ignored by ApplyPresentationFromNetwork.
        /// </summary>
        public static bool IsInvisibilityEffect(string effectKey)
        {
            return string.Equals(effectKey, EffectKey, StringComparison.OrdinalIgnoreCase);
        }


        /// <summary>
        /// Resolves the stealth material once, in this order: exact Material name, a unique
        /// Material whose name contains the token, exact Shader name, then a unique Shader by
        /// token. A shader is wrapped in a new Material. Whatever results, including null, is fixed
        /// for the rest of the process.
        /// </summary>
        public static Material GetInvisibilityVisualMaterial()
        {
            if (cachedVisualMaterial != null)
            {
                return cachedVisualMaterial;
            }

            if (attemptedVisualMaterialLoad)
            {
                return null;
            }

            // Flagged before loading so that a failing lookup is not repeated on every avatar
            // refresh.
            attemptedVisualMaterialLoad = true;

            try
            {
                // Any exception from the exact lookup is treated the same as not found, and the
                // token search runs next.
                cachedVisualMaterial = RepoAssets.LoadAssetExact<Material>(VisualMaterialAssetName);
            }
            catch
            {
                cachedVisualMaterial = null;
            }

            if (cachedVisualMaterial == null)
            {
                cachedVisualMaterial = RepoAssets.LoadUniqueAssetByNameToken<Material>("invis");
            }

            if (cachedVisualMaterial == null)
            {
                Shader fallbackShader = null;

                try
                {
                    fallbackShader = RepoAssets.LoadAssetExact<Shader>(VisualMaterialAssetName);
                }
                catch
                {
                    fallbackShader = null;
                }

                if (fallbackShader == null)
                {
                    fallbackShader = RepoAssets.LoadUniqueAssetByNameToken<Shader>("invis");
                }

                if (fallbackShader != null)
                {
                    // A Material built from a bare shader carries only that shader's default
                    // property values. That is why the warning below asks for an authored Material
                    // asset under the exact name.
                    cachedVisualMaterial = new Material(fallbackShader);
                    cachedVisualMaterial.name = "RTI_Invis RTI Fallback Material";
                    // HideAndDontSave keeps the generated material out of the hierarchy and
                    // prevents it from being unloaded with scenes, so it lives as long as the
                    // cache field refers to it.
                    cachedVisualMaterial.hideFlags =
                        HideFlags.HideAndDontSave |
                        HideFlags.NotEditable;
                }
            }

            // Warns once only when every one of the four lookups produced nothing.
            if (cachedVisualMaterial == null && !loggedMissingVisualMaterial)
            {
                loggedMissingVisualMaterial = true;

                Plugin.Log.LogWarning(
                    "RTI Invisibility player material could not be resolved from rti_assets: RTI_Invis." +
                    " Add a Material asset with this exact name so its Poiyomi settings are retained.");
            }

            return cachedVisualMaterial;
        }


        /// <summary>
        /// Host-side registration for a resolved target list. For each target, the Steam ID is
        /// resolved, the record is created or updated under the lock, the session expiry is set,
        /// and membership is added to both native lists right away instead of waiting for the next
        /// Update.
        /// </summary>
        public static void ApplyAuthoritativeForTargets(
            float duration,
            List<RtiTargetPlayerInfo> targets,
            string user,
            string triggerId,
            string source)
        {
            // Clients return here. The native no-vision lists are only edited where SemiFunc
            // reports master client or singleplayer.
            if (!IsHostOrSingleplayer())
            {
                return;
            }

            // The runtime controller must exist before any session is stored. Without its Update
            // loop, sessions would never be pruned and membership would never be restored.
            EnsureRuntime();

            // Clamps to at least 0.1 s. For example, duration 0 at Time.time 50 gives safeDuration
            // 0.1 and expireTime 50.1. Negative durations are clamped the same way.
            float safeDuration = Mathf.Max(0.1f, duration);
            float expireTime = Time.time + safeDuration;
            int registered = 0;
            StringBuilder targetReport = new StringBuilder();

            if (targets == null || targets.Count == 0)
            {
                if (Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogInfo(
                        "RTI Invisibility aggro suppression skipped because no targets were supplied." +
                        "\n  User: " + user +
                        "\n  Trigger ID: " + triggerId +
                        "\n  Source: " + source);
                }

                return;
            }

            foreach (RtiTargetPlayerInfo target in targets)
            {
                string steamId;
                string steamReport;

                if (target == null)
                {
                    continue;
                }

                // Targets without a resolvable ID are logged and skipped, so they get no aggro
                // suppression from this call.
                if (!TryResolveSteamId(target, out steamId, out steamReport))
                {
                    targetReport.AppendLine("    - " + FormatTargetForLog(target) + ": could not resolve Steam ID. " + steamReport);
                    continue;
                }

                // The key combines Steam ID, actor number and trigger. Repeating the same trigger
                // on the same player overwrites that session's expiry, while a different trigger
                // adds a separate session. For example, trigger A at t=10 for 5 s expires at 15,
                // and trigger B at t=12 for 2 s expires at 14. The player stays suppressed until
                // 15.
                string sessionKey = BuildSessionKey(steamId, target.ActorNumber, triggerId);
                AggroSuppressionRecord record;

                lock (AggroLock)
                {
                    if (!AggroRecordsBySteamId.TryGetValue(steamId, out record) || record == null)
                    {
                        record = new AggroSuppressionRecord
                        {
                            SteamId = steamId,
                            ActorNumber = target.ActorNumber,
                            PlayerName = target.PlayerName ?? ""
                        };

                        AggroRecordsBySteamId[steamId] = record;
                    }

                    // Actor number and name are overwritten on every call, so a record keyed by
                    // Steam ID follows a player who comes back under a new actor number.
                    record.ActorNumber = target.ActorNumber;
                    record.PlayerName = target.PlayerName ?? "";
                    record.Sessions[sessionKey] = expireTime;
                }

                // Called outside the lock. The baseline-capture flags on the record stop this
                // repeated call from treating its own earlier addition as pre-existing.
                ApplyNoVisionMembership(record);
                registered++;
                targetReport.AppendLine("    - " + FormatTargetForLog(target) + ": Steam ID " + steamId + "; " + steamReport);
            }

            if (Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "RTI Invisibility authoritative aggro suppression refreshed." +
                    "\n  User: " + user +
                    "\n  Trigger ID: " + triggerId +
                    "\n  Source: " + source +
                    "\n  Duration: " + safeDuration.ToString("0.###") +
                    "\n  Registered targets: " + registered +
                    "\n  Targets:\n" + targetReport.ToString().TrimEnd());
            }
        }

        /// <summary>
        /// Client-side visuals only: no host check, no Steam ID and no aggro record. Targets
        /// without an avatar are skipped and are not retried.
        /// </summary>
        public static void ApplyPresentationForTargets(
            float duration,
            List<RtiTargetPlayerInfo> targets,
            string user,
            string triggerId,
            string source)
        {
            if (targets == null || targets.Count == 0)
            {
                return;
            }

            EnsureRuntime();

            float safeDuration = Mathf.Max(0.1f, duration);

            foreach (RtiTargetPlayerInfo target in targets)
            {
                if (target == null || target.Avatar == null)
                {
                    continue;
                }

                ApplyVisualToAvatar(target.Avatar, safeDuration, triggerId, source);
            }
        }

        /// <summary>
        /// Handles a network-delivered invisibility request. Actor numbers parsed from the CSV each
        /// get a retry coroutine that waits for the avatar to exist.
        /// </summary>
        public static void ApplyPresentationFromNetwork(
            string effectKey,
            float duration,
            string targetActorNumbersCsv,
            string user,
            string triggerId,
            string source)
        {
            if (!IsInvisibilityEffect(effectKey))
            {
                return;
            }

            EnsureRuntime();

            List<int> actorNumbers = ParseActorNumberCsv(targetActorNumbersCsv);

            // An empty or unparsable list is treated as targeting the local avatar in singleplayer
            // only. In multiplayer an empty list does nothing.
            if (actorNumbers.Count == 0)
            {
                if (!IsMultiplayer() && PlayerAvatar.instance != null)
                {
                    // Duration is passed through unclamped here, and ApplyVisualToAvatar clamps it
                    // to at least 0.1 s.
                    ApplyVisualToAvatar(PlayerAvatar.instance, duration, triggerId, source);
                }

                return;
            }

            foreach (int actorNumber in actorNumbers)
            {
                StartPresentationRetry(actorNumber, duration, user, triggerId, source);
            }
        }

        /// <summary>
        /// Forwards straight to the host-side local no-vision registration. It adds no visual
        /// component and shows no overlay itself.
        /// </summary>
        public static void ApplyLocalOverlay(float duration, string user, string triggerId, string source)
        {
            ApplyAuthoritativeForLocalPlayer(duration, user, triggerId, source);
        }

        /// <summary>
        /// Same upsert as ApplyAuthoritativeForTargets, but for the local player. It uses the
        /// PlayerController and then PlayerAvatar Steam ID lookup, the local Photon actor number,
        /// and the local nickname.
        /// </summary>
        private static void ApplyAuthoritativeForLocalPlayer(float duration, string user, string triggerId, string source)
        {
            if (!IsHostOrSingleplayer())
            {
                return;
            }

            EnsureRuntime();

            string steamId;
            string steamReport;

            // If neither local source yields an ID, nothing is registered and the call returns
            // after an optional warning.
            if (!TryResolveLocalSteamIdExactlyLikeEmpress(out steamId, out steamReport))
            {
                if (Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogWarning(
                        "RTI Invisibility local no-aggro could not resolve the local Steam ID." +
                        "\n  User: " + user +
                        "\n  Trigger ID: " + triggerId +
                        "\n  Source: " + source +
                        "\n  Reason: " + steamReport);
                }

                return;
            }

            // Falls back to actor 1 when Photon has no positive local actor number, for example in
            // singleplayer.
            int actorNumber = GetLocalActorNumberForAggro();
            string sessionKey = BuildSessionKey(steamId, actorNumber, triggerId);
            AggroSuppressionRecord record;
            // Uses the same 0.1 s floor as the other paths. For example, duration 3 at Time.time
            // 20 expires at 23.
            float expireTime = Time.time + Mathf.Max(0.1f, duration);

            lock (AggroLock)
            {
                AggroSuppressionRecord local;

                if (!AggroRecordsBySteamId.TryGetValue(steamId, out local) || local == null)
                {
                    record = new AggroSuppressionRecord
                    {
                        SteamId = steamId,
                        ActorNumber = actorNumber,
                        PlayerName = ResolveLocalPlayerNameForAggro()
                    };

                    AggroRecordsBySteamId[steamId] = record;
                }
                else
                {
                    record = local;
                }

                record.ActorNumber = actorNumber;
                // The name is resolved again on every refresh, so a nickname change since the
                // record was created is picked up.
                record.PlayerName = ResolveLocalPlayerNameForAggro();
                record.Sessions[sessionKey] = expireTime;
            }

            ApplyNoVisionMembership(record);

            if (Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "RTI Invisibility local Vesper-style no-aggro refreshed." +
                    "\n  User: " + user +
                    "\n  Trigger ID: " + triggerId +
                    "\n  Source: " + source +
                    "\n  Steam ID: " + steamId +
                    "\n  Steam ID report: " + steamReport +
                    "\n  Actor: " + actorNumber +
                    "\n  Duration: " + Mathf.Max(0.1f, duration).ToString("0.###"));
            }
        }

        /// <summary>
        /// Idempotent while the runtime object is alive. It creates the hidden holder once and
        /// attaches the controller whose Update and LateUpdate drive reapply and prune.
        /// </summary>
        private static void EnsureRuntime()
        {
            if (runtimeObject != null)
            {
                return;
            }

            runtimeObject = new GameObject(RuntimeObjectName);
            runtimeObject.hideFlags =
                HideFlags.HideAndDontSave |
                HideFlags.NotEditable;

            // Keeps the Update loop, and any running presentation coroutines, alive across scene
            // loads so sessions keep expiring.
            UnityEngine.Object.DontDestroyOnLoad(runtimeObject);

            runtimeObject.AddComponent<RtiInvisibilityRuntimeController>();
        }

        /// <summary>
        /// Static classes cannot run coroutines, so the retry runs on the runtime controller. The
        /// controller is re-added if something removed it from the holder object.
        /// </summary>
        private static void StartPresentationRetry(
            int actorNumber,
            float duration,
            string user,
            string triggerId,
            string source)
        {
            EnsureRuntime();

            // Guards the case where the runtime object could not be created. No coroutine is
            // started then.
            if (runtimeObject == null)
            {
                return;
            }

            RtiInvisibilityRuntimeController controller = runtimeObject.GetComponent<RtiInvisibilityRuntimeController>();

            if (controller == null)
            {
                controller = runtimeObject.AddComponent<RtiInvisibilityRuntimeController>();
            }

            controller.StartCoroutine(
                ApplyPresentationForActorCoroutine(
                    actorNumber,
                    Mathf.Max(0.1f, duration),
                    user,
                    triggerId,
                    source));
        }

        /// <summary>
        /// Polls for the avatar every 0.25 s until the original duration runs out. When the avatar
        /// is found, the visual is applied for the time still remaining. For example, a 5 s request
        /// started at t=100 and found at t=101.5 applies 3.5 s. If the avatar is never found, the
        /// coroutine ends silently after logging the wait once.
        /// </summary>
        private static IEnumerator ApplyPresentationForActorCoroutine(
            int actorNumber,
            float duration,
            string user,
            string triggerId,
            string source)
        {
            float endTime = Time.time + Mathf.Max(0.1f, duration);
            bool loggedMissingAvatar = false;

            // Uses scaled Time.time, so the window and the WaitForSeconds delay both follow
            // Time.timeScale.
            while (Time.time < endTime)
            {
                PlayerAvatar targetAvatar = FindPlayerAvatarByActorNumber(actorNumber);

                if (targetAvatar != null)
                {
                    // The remaining time is clamped to 0.1 s, so an avatar found just before the
                    // deadline still gets a brief visual.
                    ApplyVisualToAvatar(
                        targetAvatar,
                        Mathf.Max(0.1f, endTime - Time.time),
                        triggerId,
                        source);

                    // Stops after the first successful apply. A later change of avatar for the
                    // same actor is not followed.
                    yield break;
                }

                if (!loggedMissingAvatar && Plugin.ExtendedLogging.Value)
                {
                    loggedMissingAvatar = true;
                    Plugin.Log.LogInfo(
                        "RTI Invisibility presentation is waiting for target player avatar." +
                        "\n  Actor: " + actorNumber +
                        "\n  User: " + user +
                        "\n  Trigger ID: " + triggerId +
                        "\n  Source: " + source);
                }

                yield return new WaitForSeconds(0.25f);
            }
        }

        /// <summary>
        /// Keeps exactly one RtiInvisibilityVisualController per avatar GameObject. An existing
        /// component is reused and refreshed, not duplicated.
        /// </summary>
        private static void ApplyVisualToAvatar(
            PlayerAvatar avatar,
            float duration,
            string triggerId,
            string source)
        {
            if (avatar == null)
            {
                return;
            }

            RtiInvisibilityVisualController visual = avatar.GetComponent<RtiInvisibilityVisualController>();

            if (visual == null)
            {
                visual = avatar.gameObject.AddComponent<RtiInvisibilityVisualController>();
            }

            // The clamped duration, trigger and source are handed to the controller's Refresh,
            // which owns the visual timing from here on.
            visual.Refresh(Mathf.Max(0.1f, duration), triggerId, source);
        }

        /// <summary>
        /// Runs on every Update and LateUpdate. It snapshots the records that still have sessions
        /// under the lock, then re-adds their Steam IDs outside it, putting back any entry that
        /// other code removed from the native lists.
        /// </summary>
        private static void ReapplyAuthoritativeAggroSuppression()
        {
            if (!IsHostOrSingleplayer())
            {
                return;
            }

            List<AggroSuppressionRecord> activeRecords = new List<AggroSuppressionRecord>();

            lock (AggroLock)
            {
                foreach (AggroSuppressionRecord record in AggroRecordsBySteamId.Values)
                {
                    // Records with no sessions are left for the prune step, which restores and
                    // removes them.
                    if (record == null || record.Sessions.Count == 0)
                    {
                        continue;
                    }

                    activeRecords.Add(record);
                }
            }

            foreach (AggroSuppressionRecord record in activeRecords)
            {
                ApplyNoVisionMembership(record);
            }
        }
        /// <summary>
        /// Host-only expiry pass, called at most every 0.25 s. Under the lock, each record's
        /// expired sessions are dropped, and records left with none are removed from the
        /// dictionary. Their native membership is restored after the lock is released.
        /// </summary>
        private static void PruneAuthoritativeAggroSuppression()
        {
            if (!IsHostOrSingleplayer())
            {
                return;
            }

            List<AggroSuppressionRecord> deadRecords = new List<AggroSuppressionRecord>();
            float now = Time.time;

            lock (AggroLock)
            {
                foreach (AggroSuppressionRecord record in AggroRecordsBySteamId.Values)
                {
                    if (record == null)
                    {
                        continue;
                    }

                    // Dead players lose all their sessions here whatever their expiry, so
                    // suppression ends on death.
                    PruneExpiredSessions(record, now);

                    if (record.Sessions.Count == 0)
                    {
                        deadRecords.Add(record);
                    }
                }

                foreach (AggroSuppressionRecord record in deadRecords)
                {
                    if (record == null || string.IsNullOrWhiteSpace(record.SteamId))
                    {
                        continue;
                    }

                    AggroRecordsBySteamId.Remove(record.SteamId);
                }
            }

            foreach (AggroSuppressionRecord record in deadRecords)
            {
                RestoreNoVisionMembership(record);
            }
        }

        /// <summary>
        /// A session expires when its stored time is at or before now. For example, expiry 15.0 at
        /// now 15.0 is removed, while 15.01 is kept. The expired-key list is only allocated if
        /// something expires.
        /// </summary>
        private static void PruneExpiredSessions(AggroSuppressionRecord record, float now)
        {
            if (record == null)
            {
                return;
            }

            // Death overrides expiry. IsAggroRecordDead defers to
            // RtiPlayerEffectAvatarState.IsActorDead for the record's actor number.
            if (IsAggroRecordDead(record))
            {
                record.Sessions.Clear();
                return;
            }

            List<string> expiredSessions = null;

            foreach (KeyValuePair<string, float> session in record.Sessions)
            {
                if (session.Value > now)
                {
                    continue;
                }

                if (expiredSessions == null)
                {
                    expiredSessions = new List<string>();
                }

                expiredSessions.Add(session.Key);
            }

            if (expiredSessions == null)
            {
                return;
            }

            foreach (string sessionKey in expiredSessions)
            {
                record.Sessions.Remove(sessionKey);
            }
        }

        /// <summary>
        /// A null record counts as alive, so PruneExpiredSessions falls through to normal
        /// time-based expiry for it.
        /// </summary>
        private static bool IsAggroRecordDead(AggroSuppressionRecord record)
        {
            if (record == null)
            {
                return false;
            }

            return RtiPlayerEffectAvatarState.IsActorDead(record.ActorNumber);
        }


        /// <summary>
        /// Adds the record's Steam ID to both native lists. The first successful read of each list
        /// records whether the ID was already there, through the record's ref baseline fields. The
        /// start log is written once per record.
        /// </summary>
        private static void ApplyNoVisionMembership(AggroSuppressionRecord record)
        {
            if (record == null || string.IsNullOrWhiteSpace(record.SteamId))
            {
                return;
            }

            // Both native no-vision lists are plain List<string>:
            //   EnemyDirector.instance.debugNoVision
            //   DebugCommandHandler.instance.enemyNoVision
            // Adding or removing the player's Steam ID string toggles native no-vision for that player.

            bool enemyDirectorApplied = SetEmpressStyleStringListMembership(
                EnemyDirectorDebugNoVisionField,
                EnemyDirector.instance,
                record.SteamId,
                true,
                ref record.EnemyDirectorBaselineCaptured,
                ref record.EnemyDirectorWasPresent);

            // Each list is handled independently, so a missing DebugCommandHandler instance does
            // not stop the EnemyDirector list from being updated, and the reverse also holds.
            bool debugCommandApplied = SetEmpressStyleStringListMembership(
                DebugCommandHandlerEnemyNoVisionField,
                DebugCommandHandler.instance,
                record.SteamId,
                true,
                ref record.DebugCommandBaselineCaptured,
                ref record.DebugCommandWasPresent);

            // LoggedStart lives on the record, so a player whose record was pruned and later
            // recreated logs a new start line.
            if (!record.LoggedStart && Plugin.ExtendedLogging.Value)
            {
                record.LoggedStart = true;
                Plugin.Log.LogInfo(
                    "RTI Invisibility native no-vision membership applied using the Vesper-style List<string> path." +
                    "\n  Player: " + (string.IsNullOrWhiteSpace(record.PlayerName) ? "unknown" : record.PlayerName) +
                    "\n  Actor: " + record.ActorNumber +
                    "\n  Steam ID: " + record.SteamId +
                    "\n  EnemyDirector applied: " + enemyDirectorApplied +
                    "\n  EnemyDirector already present before RTI: " + record.EnemyDirectorWasPresent +
                    "\n  DebugCommandHandler applied: " + debugCommandApplied +
                    "\n  DebugCommandHandler already present before RTI: " + record.DebugCommandWasPresent);
            }
        }

        /// <summary>
        /// Undoes what ApplyNoVisionMembership added, using the baselines captured there. Lists
        /// where the ID was already present beforehand, or that were never read successfully, are
        /// left untouched.
        /// </summary>
        private static void RestoreNoVisionMembership(AggroSuppressionRecord record)
        {
            if (record == null || string.IsNullOrWhiteSpace(record.SteamId))
            {
                return;
            }

            bool enemyDirectorRestored = RestoreEmpressStyleStringListMembership(
                EnemyDirectorDebugNoVisionField,
                EnemyDirector.instance,
                record.SteamId,
                record.EnemyDirectorBaselineCaptured,
                record.EnemyDirectorWasPresent);

            bool debugCommandRestored = RestoreEmpressStyleStringListMembership(
                DebugCommandHandlerEnemyNoVisionField,
                DebugCommandHandler.instance,
                record.SteamId,
                record.DebugCommandBaselineCaptured,
                record.DebugCommandWasPresent);

            // Logged once per record. The per-frame reapply never calls restore, so this fires at
            // prune or cancel time.
            if (!record.LoggedRestore && Plugin.ExtendedLogging.Value)
            {
                record.LoggedRestore = true;
                Plugin.Log.LogInfo(
                    "RTI Invisibility native no-vision membership restored using the Vesper-style List<string> path." +
                    "\n  Player: " + (string.IsNullOrWhiteSpace(record.PlayerName) ? "unknown" : record.PlayerName) +
                    "\n  Actor: " + record.ActorNumber +
                    "\n  Steam ID: " + record.SteamId +
                    "\n  EnemyDirector restored: " + enemyDirectorRestored +
                    "\n  EnemyDirector baseline present: " + record.EnemyDirectorWasPresent +
                    "\n  DebugCommandHandler restored: " + debugCommandRestored +
                    "\n  DebugCommandHandler baseline present: " + record.DebugCommandWasPresent);
            }
        }

        /// <summary>
        /// Reads the field as List&lt;string&gt;. It captures the baseline presence of the value on
        /// the first successful read, then adds the value if it is absent or removes it, depending
        /// on enabled. The result tells whether the list ended in the requested state. A null
        /// instance, such as a manager not yet spawned, returns false before any baseline is taken,
        /// so a later call captures it.
        /// </summary>
        private static bool SetEmpressStyleStringListMembership(
            FieldInfo field,
            object instance,
            string value,
            bool enabled,
            ref bool baselineCaptured,
            ref bool baselineWasPresent)
        {
            if (field == null)
            {
                LogMissingNoVisionFieldOnce(instance);
                return false;
            }

            if (instance == null || string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            try
            {
                // The native fields are plain List<string>; use Contains/Add/Remove on them directly.
                List<string> stringList = field.GetValue(instance) as List<string>;

                if (stringList == null)
                {
                    if (Plugin.ExtendedLogging.Value)
                    {
                        // Reads the field again only to report its runtime type in the log.
                        object currentValue = field.GetValue(instance);

                        Plugin.Log.LogWarning(
                            "RTI Invisibility could not update native no-vision list because it was not a List<string>." +
                            "\n  Field: " + field.Name +
                            "\n  Declaring type: " + (field.DeclaringType == null ? "unknown" : field.DeclaringType.FullName) +
                            "\n  Field type: " + field.FieldType.FullName +
                            "\n  Runtime value type: " + (currentValue == null ? "null" : currentValue.GetType().FullName));
                    }

                    return false;
                }

                // Captured once per record and list. For example, if the ID was already in the
                // list when first seen, WasPresent stays true and restore will never remove it,
                // even after this code's own later re-adds.
                if (!baselineCaptured)
                {
                    baselineWasPresent = stringList.Contains(value);
                    baselineCaptured = true;
                }

                // The Contains check before Add prevents duplicates, because reapply runs twice
                // per frame.
                if (enabled)
                {
                    if (!stringList.Contains(value))
                    {
                        stringList.Add(value);
                    }

                    return stringList.Contains(value);
                }

                // List.Remove removes only the first match, so the result reports false if another
                // copy of the value remains.
                stringList.Remove(value);
                return !stringList.Contains(value);
            }
            catch (Exception ex)
            {
                if (Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogWarning(
                        "RTI Invisibility failed to update native no-vision List<string>: " + ex.Message);
                }

                return false;
            }
        }

        /// <summary>
        /// Decides whether membership needs undoing. It returns false when the list was never read
        /// successfully, so there is nothing to undo. It returns true without touching the list
        /// when the ID was there before. Otherwise it removes the ID.
        /// </summary>
        private static bool RestoreEmpressStyleStringListMembership(
            FieldInfo field,
            object instance,
            string value,
            bool baselineCaptured,
            bool baselineWasPresent)
        {
            // The setter needs ref variables, but restore must not change the record's baseline
            // fields, so they are copied into locals whose updates are discarded.
            bool ignoredCaptured = baselineCaptured;
            bool ignoredPresent = baselineWasPresent;

            if (!baselineCaptured)
            {
                return false;
            }

            // Only remove the value if it was not already present before RTI touched the list.
            if (baselineWasPresent)
            {
                return true;
            }

            return SetEmpressStyleStringListMembership(
                field,
                instance,
                value,
                false,
                ref ignoredCaptured,
                ref ignoredPresent);
        }

        /// <summary>
        /// Generalized membership setter for static or instance fields holding any collection type.
        /// A missing collection is created only when adding. The Steam ID is converted to the
        /// element type, and containment is checked through layered fallbacks. Adding something
        /// already present, or removing something absent, counts as success.
        /// </summary>
        private static bool SetStringListMembership(
            FieldInfo field,
            object target,
            string value,
            bool enabled,
            ref bool baselineCaptured,
            ref bool baselineWasPresent)
        {
            if (field == null)
            {
                LogMissingNoVisionFieldOnce(target);
                return false;
            }

            if (target == null && !field.IsStatic)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            try
            {
                object owner = field.IsStatic ? null : target;
                object collectionObject = field.GetValue(owner);

                // With no collection, a removal has nothing to act on and reports false. An add
                // builds a collection for the field's type and stores it back before continuing.
                if (collectionObject == null)
                {
                    if (!enabled)
                    {
                        return false;
                    }

                    collectionObject = CreateNoVisionCollection(field.FieldType);

                    if (collectionObject == null)
                    {
                        return false;
                    }

                    field.SetValue(owner, collectionObject);
                }

                // The runtime collection type is preferred over the declared field type, so a
                // field typed as an interface still yields the element type of the concrete
                // instance.
                Type elementType = ResolveNoVisionCollectionElementType(field.FieldType, collectionObject.GetType());
                object convertedValue = ConvertSteamIdForNoVisionCollection(value, elementType);

                if (convertedValue == null)
                {
                    if (Plugin.ExtendedLogging.Value)
                    {
                        Plugin.Log.LogWarning(
                            "RTI Invisibility could not convert Steam ID for native no-vision list." +
                            "\n  Steam ID: " + value +
                            "\n  Field: " + field.Name +
                            "\n  Field type: " + field.FieldType.FullName +
                            "\n  Element type: " + elementType.FullName);
                    }

                    return false;
                }

                // Same one-time baseline rule as the List<string> setter, applied to the converted
                // value.
                if (!baselineCaptured)
                {
                    baselineWasPresent = NoVisionCollectionContains(collectionObject, convertedValue, value);
                    baselineCaptured = true;
                }

                if (enabled)
                {
                    if (!NoVisionCollectionContains(collectionObject, convertedValue, value))
                    {
                        return AddNoVisionCollectionValue(collectionObject, convertedValue, value);
                    }

                    return true;
                }

                if (NoVisionCollectionContains(collectionObject, convertedValue, value))
                {
                    return RemoveNoVisionCollectionValue(collectionObject, convertedValue, value);
                }

                return true;
            }
            catch (Exception ex)
            {
                if (Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogWarning(
                        "RTI Invisibility failed to update native no-vision collection: " + ex.Message);
                }

                return false;
            }
        }

        /// <summary>
        /// Same restore contract as the List&lt;string&gt; version, routed through the generalized
        /// setter with enabled set to false.
        /// </summary>
        private static bool RestoreStringListMembership(
            FieldInfo field,
            object target,
            string value,
            bool baselineCaptured,
            bool baselineWasPresent)
        {
            bool ignoredCaptured = baselineCaptured;
            bool ignoredPresent = baselineWasPresent;

            if (!baselineCaptured)
            {
                return false;
            }

            // If the key was already present before RTI Invisibility, do not remove it.
            // That ensures other mods are not stomped.
            if (baselineWasPresent)
            {
                return true;
            }

            return SetStringListMembership(
                field,
                target,
                value,
                false,
                ref ignoredCaptured,
                ref ignoredPresent);
        }

        /// <summary>
        /// Builds a collection for a field type. A concrete type with a public parameterless
        /// constructor is instantiated directly. Otherwise a List&lt;T&gt; of the resolved element
        /// type is built. Any reflection failure returns null, and the caller then gives up on the
        /// add.
        /// </summary>
        private static object CreateNoVisionCollection(Type fieldType)
        {
            if (fieldType == null)
            {
                return null;
            }

            try
            {
                if (!fieldType.IsInterface && !fieldType.IsAbstract)
                {
                    ConstructorInfo exactCtor = fieldType.GetConstructor(Type.EmptyTypes);

                    if (exactCtor != null)
                    {
                        return Activator.CreateInstance(fieldType);
                    }
                }

                Type elementType = ResolveNoVisionCollectionElementType(fieldType, fieldType);
                Type listType = typeof(List<>).MakeGenericType(elementType);
                object list = Activator.CreateInstance(listType);

                if (fieldType.IsAssignableFrom(listType))
                {
                    return list;
                }

                return list;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Order of preference: element type of the runtime collection, then of the declared field
        /// type, then string when neither can be resolved.
        /// </summary>
        private static Type ResolveNoVisionCollectionElementType(Type fieldType, Type collectionType)
        {
            Type elementType = TryResolveEnumerableElementType(collectionType);

            if (elementType != null)
            {
                return elementType;
            }

            elementType = TryResolveEnumerableElementType(fieldType);

            if (elementType != null)
            {
                return elementType;
            }

            return typeof(string);
        }

        /// <summary>
        /// Finds an element type from an array, from any generic type with exactly one type
        /// argument, or else from the first generic IEnumerable, ICollection or IList interface in
        /// GetInterfaces order. Returns null when none applies.
        /// </summary>
        private static Type TryResolveEnumerableElementType(Type type)
        {
            if (type == null)
            {
                return null;
            }

            if (type.IsArray)
            {
                return type.GetElementType();
            }

            if (type.IsGenericType)
            {
                Type[] args = type.GetGenericArguments();

                if (args.Length == 1)
                {
                    return args[0];
                }
            }

            Type[] interfaces = type.GetInterfaces();

            foreach (Type item in interfaces)
            {
                if (!item.IsGenericType)
                {
                    continue;
                }

                Type definition = item.GetGenericTypeDefinition();

                if (definition == typeof(IEnumerable<>) ||
                    definition == typeof(ICollection<>) ||
                    definition == typeof(IList<>))
                {
                    Type[] args = item.GetGenericArguments();

                    if (args.Length == 1)
                    {
                        return args[0];
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Turns the Steam ID text into the collection's element type. Strings and object pass
        /// through unchanged. Numeric targets take the digits of the text, with unparsable text
        /// giving zero of that type. Enums, Steam-named types and types with a ulong or long
        /// constructor are tried in turn, then Convert.ChangeType. Any exception, including numeric
        /// overflow, returns null, and the caller logs it and reports failure.
        /// </summary>
        private static object ConvertSteamIdForNoVisionCollection(string steamId, Type targetType)
        {
            if (targetType == null)
            {
                return steamId;
            }

            if (targetType == typeof(string) || targetType == typeof(object))
            {
                return steamId;
            }

            // Digits are extracted first, so formatted text such as "id-123-456" parses as 123456.
            string cleanValue = NormalizeSteamIdText(steamId);
            ulong numericValue;
            bool hasNumericValue = ulong.TryParse(cleanValue, out numericValue);

            try
            {
                if (targetType == typeof(ulong))
                {
                    return hasNumericValue ? numericValue : (ulong)0;
                }

                if (targetType == typeof(long))
                {
                    return hasNumericValue ? Convert.ToInt64(numericValue) : (long)0;
                }

                if (targetType == typeof(uint))
                {
                    return hasNumericValue ? Convert.ToUInt32(numericValue) : (uint)0;
                }

                // Convert.ToInt32 throws OverflowException for any value above 2147483647, which
                // reaches the catch and yields null.
                if (targetType == typeof(int))
                {
                    return hasNumericValue ? Convert.ToInt32(numericValue) : (int)0;
                }

                if (targetType.IsEnum)
                {
                    if (hasNumericValue)
                    {
                        return Enum.ToObject(targetType, numericValue);
                    }

                    // Non-numeric text is parsed as an enum member name, ignoring case. An unknown
                    // name throws and ends in null.
                    return Enum.Parse(targetType, steamId, true);
                }

                // Types whose name contains "Steam" go through TryCreateSteamLikeValue first,
                // which can also set a ulong Value member when there is no suitable constructor.
                if (targetType.Name.IndexOf("Steam", StringComparison.OrdinalIgnoreCase) >= 0 && hasNumericValue)
                {
                    object steamLike = TryCreateSteamLikeValue(targetType, numericValue);

                    if (steamLike != null)
                    {
                        return steamLike;
                    }
                }

                if (hasNumericValue)
                {
                    ConstructorInfo ulongCtor = targetType.GetConstructor(new[] { typeof(ulong) });

                    if (ulongCtor != null)
                    {
                        return ulongCtor.Invoke(new object[] { numericValue });
                    }

                    ConstructorInfo longCtor = targetType.GetConstructor(new[] { typeof(long) });

                    if (longCtor != null)
                    {
                        return longCtor.Invoke(new object[] { Convert.ToInt64(numericValue) });
                    }
                }

                // Last resort through IConvertible. Types that do not support conversion from
                // string throw, and the result is null.
                return Convert.ChangeType(steamId, targetType);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Builds a Steam-style value from a number. It tries a ulong constructor, then a long
        /// constructor, then a default instance with a writable ulong field or property named
        /// Value. For structs, Activator returns a boxed copy, and SetValue writes into that box,
        /// which is what gets returned.
        /// </summary>
        private static object TryCreateSteamLikeValue(Type targetType, ulong value)
        {
            if (targetType == null)
            {
                return null;
            }

            try
            {
                ConstructorInfo ctor = targetType.GetConstructor(new[] { typeof(ulong) });

                if (ctor != null)
                {
                    return ctor.Invoke(new object[] { value });
                }

                ConstructorInfo longCtor = targetType.GetConstructor(new[] { typeof(long) });

                if (longCtor != null)
                {
                    // Convert.ToInt64 throws for values above long.MaxValue. The empty catch below
                    // turns that into null.
                    return longCtor.Invoke(new object[] { Convert.ToInt64(value) });
                }

                object instance = Activator.CreateInstance(targetType);

                if (instance == null)
                {
                    return null;
                }

                FieldInfo valueField = targetType.GetField("Value", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                if (valueField != null && valueField.FieldType == typeof(ulong))
                {
                    valueField.SetValue(instance, value);
                    return instance;
                }

                PropertyInfo valueProperty = targetType.GetProperty("Value", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                if (valueProperty != null && valueProperty.CanWrite && valueProperty.PropertyType == typeof(ulong))
                {
                    valueProperty.SetValue(instance, value);
                    return instance;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Keeps only the digit characters. For example, " 12-34 " becomes "1234", while "abc " has
        /// no digits and becomes "abc" after trimming. Blank input gives an empty string.
        /// </summary>
        private static string NormalizeSteamIdText(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "";
            }

            StringBuilder digits = new StringBuilder();

            foreach (char character in value)
            {
                if (char.IsDigit(character))
                {
                    digits.Append(character);
                }
            }

            return digits.Length == 0 ? value.Trim() : digits.ToString();
        }

        /// <summary>
        /// Three stages, each returning true on a hit: IList.Contains using Equals, then a
        /// reflected single-argument Contains, then a full enumeration with the loose text and
        /// digit matching of NoVisionValuesMatch. Exceptions in a stage move on to the next stage.
        /// </summary>
        private static bool NoVisionCollectionContains(object collection, object convertedValue, string rawValue)
        {
            if (collection == null || convertedValue == null)
            {
                return false;
            }

            // A miss here is not final. A collection storing the ID in a different form can still
            // match in the later stages.
            IList list = collection as IList;

            if (list != null)
            {
                if (list.Contains(convertedValue))
                {
                    return true;
                }
            }

            try
            {
                MethodInfo contains = FindCollectionMethod(collection.GetType(), "Contains", convertedValue.GetType());

                if (contains != null)
                {
                    object result = contains.Invoke(collection, new object[] { convertedValue });

                    if (result is bool && (bool)result)
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            try
            {
                foreach (object item in (IEnumerable)collection)
                {
                    if (NoVisionValuesMatch(item, convertedValue, rawValue))
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Tries IList.Add first, then a reflected single-argument Add. Fixed-size collections such
        /// as arrays throw NotSupportedException from IList.Add and fall through to the reflected
        /// attempt.
        /// </summary>
        private static bool AddNoVisionCollectionValue(object collection, object convertedValue, string rawValue)
        {
            if (collection == null || convertedValue == null)
            {
                return false;
            }

            try
            {
                IList list = collection as IList;

                if (list != null)
                {
                    list.Add(convertedValue);
                    return true;
                }
            }
            catch
            {
            }

            try
            {
                MethodInfo add = FindCollectionMethod(collection.GetType(), "Add", convertedValue.GetType());

                if (add != null)
                {
                    add.Invoke(collection, new object[] { convertedValue });
                    return true;
                }
            }
            catch (Exception ex)
            {
                if (Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogWarning(
                        "RTI Invisibility could not add native no-vision value '" + rawValue + "': " + ex.Message);
                }
            }

            return false;
        }

        /// <summary>
        /// Mirrors the add path. IList.Remove returns nothing, so this reports true once the call
        /// completes, whether or not an item was actually removed.
        /// </summary>
        private static bool RemoveNoVisionCollectionValue(object collection, object convertedValue, string rawValue)
        {
            if (collection == null || convertedValue == null)
            {
                return false;
            }

            try
            {
                IList list = collection as IList;

                if (list != null)
                {
                    list.Remove(convertedValue);
                    return true;
                }
            }
            catch
            {
            }

            try
            {
                MethodInfo remove = FindCollectionMethod(collection.GetType(), "Remove", convertedValue.GetType());

                if (remove != null)
                {
                    remove.Invoke(collection, new object[] { convertedValue });
                    return true;
                }
            }
            catch (Exception ex)
            {
                if (Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogWarning(
                        "RTI Invisibility could not remove native no-vision value '" + rawValue + "': " + ex.Message);
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the first instance method, public or not, whose name matches ignoring case and
        /// that takes one parameter assignable to or from the value type. When several overloads
        /// qualify, the GetMethods order decides.
        /// </summary>
        private static MethodInfo FindCollectionMethod(Type collectionType, string methodName, Type valueType)
        {
            if (collectionType == null || string.IsNullOrWhiteSpace(methodName))
            {
                return null;
            }

            MethodInfo[] methods = collectionType.GetMethods(
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            foreach (MethodInfo method in methods)
            {
                if (method == null || !string.Equals(method.Name, methodName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                ParameterInfo[] parameters = method.GetParameters();

                if (parameters.Length != 1)
                {
                    continue;
                }

                if (parameters[0].ParameterType.IsAssignableFrom(valueType) ||
                    valueType.IsAssignableFrom(parameters[0].ParameterType))
                {
                    return method;
                }
            }

            return null;
        }

        /// <summary>
        /// Loose equality for IDs stored in another form. It checks Equals first, then
        /// case-insensitive text equality against the converted or raw value, then equality of
        /// digit-only forms. For example, a stored "id-12345" matches raw "12345" through the
        /// digits. Values without digits fall back to comparing their trimmed text.
        /// </summary>
        private static bool NoVisionValuesMatch(object currentValue, object convertedValue, string rawValue)
        {
            if (currentValue == null || convertedValue == null)
            {
                return false;
            }

            if (object.Equals(currentValue, convertedValue))
            {
                return true;
            }

            string currentText = currentValue.ToString() ?? "";
            string convertedText = convertedValue.ToString() ?? "";
            string rawText = rawValue ?? "";

            if (string.Equals(currentText, convertedText, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(currentText, rawText, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            string currentDigits = NormalizeSteamIdText(currentText);
            string convertedDigits = NormalizeSteamIdText(convertedText);
            string rawDigits = NormalizeSteamIdText(rawText);

            return !string.IsNullOrWhiteSpace(currentDigits) &&
                   (string.Equals(currentDigits, convertedDigits, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(currentDigits, rawDigits, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Warns once per owner type, and only while extended logging is on. If logging was off
        /// when the field was missing, the flag stays unset, so a warning can still appear after
        /// logging is turned on. A null target logs nothing.
        /// </summary>
        private static void LogMissingNoVisionFieldOnce(object target)
        {
            if (!Plugin.ExtendedLogging.Value)
            {
                return;
            }

            if (target is EnemyDirector && !loggedMissingEnemyNoVisionField)
            {
                loggedMissingEnemyNoVisionField = true;
                Plugin.Log.LogWarning("RTI Invisibility could not find EnemyDirector.debugNoVision.");
            }
            else if (target is DebugCommandHandler && !loggedMissingDebugNoVisionField)
            {
                loggedMissingDebugNoVisionField = true;
                Plugin.Log.LogWarning("RTI Invisibility could not find DebugCommandHandler.enemyNoVision.");
            }
        }

        /// <summary>
        /// Scans every active EnemyParent and all of its child components, including inactive
        /// children. Any writable field or property that looks like a player target and points at
        /// an avatar belonging to an active record is set to null. The number of cleared members is
        /// logged.
        /// </summary>
        private static void ClearEnemyTargetsForActiveInvisibilityRecords(List<AggroSuppressionRecord> activeRecords)
        {
            if (activeRecords == null || activeRecords.Count == 0)
            {
                return;
            }

            List<PlayerAvatar> invisibleAvatars = ResolveActiveInvisibleAvatars(activeRecords);

            if (invisibleAvatars.Count == 0)
            {
                return;
            }

            int cleared = 0;

            try
            {
                // Enemy components are found by type name through AccessTools.TypeByName. A
                // missing type or a lookup failure yields an empty array, so nothing is cleared.
                Component[] enemyParents = FindEnemyParentComponents();

                foreach (Component enemyParent in enemyParents)
                {
                    if (enemyParent == null)
                    {
                        continue;
                    }

                    Component[] components = enemyParent.GetComponentsInChildren<Component>(true);

                    foreach (Component component in components)
                    {
                        if (component == null)
                        {
                            continue;
                        }

                        cleared += ClearInvisibleTargetMembers(component, invisibleAvatars);
                    }
                }
            }
            catch (Exception ex)
            {
                if (Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogWarning($"RTI Invisibility enemy target cleanup failed: {ex.Message}");
                }
            }

            if (cleared > 0 && Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "RTI Invisibility cleared existing enemy target references." +
                    "\n  Cleared members: " + cleared +
                    "\n  Invisible avatars: " + invisibleAvatars.Count);
            }
        }

        private static Component[] FindEnemyParentComponents()
        {
            try
            {
                Type enemyParentType = AccessTools.TypeByName("EnemyParent");

                if (enemyParentType != null)
                {
                    // This FindObjectsByType overload skips inactive objects, so disabled enemies
                    // are not scanned.
                    UnityEngine.Object[] results = UnityEngine.Object.FindObjectsByType(
                        enemyParentType,
                        FindObjectsSortMode.InstanceID);

                    List<Component> components = new List<Component>();

                    foreach (UnityEngine.Object result in results)
                    {
                        Component component = result as Component;

                        if (component != null)
                        {
                            components.Add(component);
                        }
                    }

                    return components.ToArray();
                }
            }
            catch
            {
            }

            return Array.Empty<Component>();
        }

        /// <summary>
        /// Walks from the component's own type up through its base types. Without DeclaredOnly,
        /// public and protected inherited members are seen again at each level, but a member
        /// already cleared reads back as null and is not counted twice.
        /// </summary>
        private static int ClearInvisibleTargetMembers(Component component, List<PlayerAvatar> invisibleAvatars)
        {
            if (component == null || invisibleAvatars == null || invisibleAvatars.Count == 0)
            {
                return 0;
            }

            int cleared = 0;

            for (Type type = component.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo[] fields = type.GetFields(
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                foreach (FieldInfo field in fields)
                {
                    // Readonly and const fields cannot be assigned through reflection in a usable
                    // way, so they are skipped.
                    if (field == null || field.IsInitOnly || field.IsLiteral)
                    {
                        continue;
                    }

                    if (!LooksLikeEnemyTargetMember(field.Name, field.FieldType))
                    {
                        continue;
                    }

                    try
                    {
                        object value = field.GetValue(component);

                        if (!ValueReferencesInvisibleAvatar(value, invisibleAvatars))
                        {
                            continue;
                        }

                        // Non-nullable value types cannot hold null, so such members are left
                        // alone even when they appear to reference the avatar.
                        if (field.FieldType.IsValueType && Nullable.GetUnderlyingType(field.FieldType) == null)
                        {
                            continue;
                        }

                        field.SetValue(component, null);
                        cleared++;
                    }
                    catch
                    {
                    }
                }

                PropertyInfo[] properties = type.GetProperties(
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                foreach (PropertyInfo property in properties)
                {
                    if (property == null || !property.CanRead || !property.CanWrite)
                    {
                        continue;
                    }

                    if (!LooksLikeEnemyTargetMember(property.Name, property.PropertyType))
                    {
                        continue;
                    }

                    try
                    {
                        object value = property.GetValue(component);

                        if (!ValueReferencesInvisibleAvatar(value, invisibleAvatars))
                        {
                            continue;
                        }

                        // Same value-type rule for properties. Only properties with both a getter
                        // and a setter get this far.
                        if (property.PropertyType.IsValueType && Nullable.GetUnderlyingType(property.PropertyType) == null)
                        {
                            continue;
                        }

                        property.SetValue(component, null);
                        cleared++;
                    }
                    catch
                    {
                    }
                }
            }

            return cleared;
        }

        /// <summary>
        /// A member counts as a target only if its name contains "target", "player" or "avatar" AND
        /// its type is PlayerAvatar, PlayerController, GameObject, Transform, or has "player" or
        /// "avatar" in its type name. For example, targetPlayer of type PlayerAvatar qualifies, but
        /// playerCount of type int does not.
        /// </summary>
        private static bool LooksLikeEnemyTargetMember(string memberName, Type memberType)
        {
            if (string.IsNullOrWhiteSpace(memberName) || memberType == null)
            {
                return false;
            }

            string lowerName = memberName.ToLowerInvariant();
            string lowerType = memberType.Name.ToLowerInvariant();

            bool nameLooksLikeTarget =
                lowerName.IndexOf("target", StringComparison.OrdinalIgnoreCase) >= 0 ||
                lowerName.IndexOf("player", StringComparison.OrdinalIgnoreCase) >= 0 ||
                lowerName.IndexOf("avatar", StringComparison.OrdinalIgnoreCase) >= 0;

            if (!nameLooksLikeTarget)
            {
                return false;
            }

            return memberType == typeof(PlayerAvatar) ||
                   memberType == typeof(PlayerController) ||
                   memberType == typeof(GameObject) ||
                   memberType == typeof(Transform) ||
                   lowerType.IndexOf("player", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   lowerType.IndexOf("avatar", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// True when the value is the avatar itself, or is a Component or GameObject that is the
        /// avatar or sits under it in the hierarchy, found through
        /// GetComponentInParent&lt;PlayerAvatar&gt;. Avatars that are null are skipped.
        /// </summary>
        private static bool ValueReferencesInvisibleAvatar(object value, List<PlayerAvatar> invisibleAvatars)
        {
            if (value == null || invisibleAvatars == null || invisibleAvatars.Count == 0)
            {
                return false;
            }

            foreach (PlayerAvatar avatar in invisibleAvatars)
            {
                if (avatar == null)
                {
                    continue;
                }

                if (value == avatar)
                {
                    return true;
                }

                Component component = value as Component;

                if (component != null)
                {
                    if (component == avatar || component.GetComponentInParent<PlayerAvatar>() == avatar)
                    {
                        return true;
                    }

                    continue;
                }

                GameObject gameObject = value as GameObject;

                if (gameObject != null)
                {
                    if (gameObject == avatar.gameObject || gameObject.GetComponentInParent<PlayerAvatar>() == avatar)
                    {
                        return true;
                    }

                    continue;
                }

                Transform transform = value as Transform;

                if (transform != null)
                {
                    if (transform == avatar.transform || transform.GetComponentInParent<PlayerAvatar>() == avatar)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Maps each record's actor number to a live avatar and drops nulls and duplicates. In
        /// singleplayer every record maps to the local avatar.
        /// </summary>
        private static List<PlayerAvatar> ResolveActiveInvisibleAvatars(List<AggroSuppressionRecord> activeRecords)
        {
            List<PlayerAvatar> avatars = new List<PlayerAvatar>();

            if (activeRecords == null)
            {
                return avatars;
            }

            foreach (AggroSuppressionRecord record in activeRecords)
            {
                if (record == null)
                {
                    continue;
                }

                PlayerAvatar avatar = FindPlayerAvatarByActorNumber(record.ActorNumber);

                if (avatar != null && !avatars.Contains(avatar))
                {
                    avatars.Add(avatar);
                }
            }

            return avatars;
        }

        /// <summary>
        /// Local Steam ID lookup: PlayerController members first, then the steamID member on
        /// PlayerAvatar.instance. The report string explains which source succeeded, or why both
        /// were blank, for the log.
        /// </summary>
        private static bool TryResolveLocalSteamIdExactlyLikeEmpress(out string steamId, out string report)
        {
            steamId = "";
            report = "";

            string playerControllerReport;

            if (TryResolveLocalSteamIdFromPlayerController(out steamId, out playerControllerReport))
            {
                report = "Resolved from PlayerController.playerSteamID using the Vesper-style lookup. " + playerControllerReport;
                return true;
            }

            // Fall back to PlayerAvatar.steamID when PlayerController did not resolve.
            try
            {
                PlayerAvatar avatar = PlayerAvatar.instance;

                if (avatar != null)
                {
                    string avatarSteamId = GetReflectedStringMember(avatar, "steamID");

                    if (!string.IsNullOrWhiteSpace(avatarSteamId))
                    {
                        steamId = avatarSteamId.Trim();
                        report = "Resolved from PlayerAvatar.steamID using the Vesper-style fallback.";
                        return true;
                    }
                }
            }
            catch
            {
            }

            report =
                "PlayerController.playerSteamID and PlayerAvatar.steamID were blank or unavailable." +
                " PlayerController report: " + playerControllerReport;

            return false;
        }

        /// <summary>
        /// Finds the actor number by comparing Unity instance IDs against RtiTargetPlayerResolver's
        /// player list. If that fails, the local avatar gets the local actor number. Any other
        /// avatar gets 0.
        /// </summary>
        private static int ResolveActorNumberForAvatar(PlayerAvatar avatar)
        {
            if (avatar == null)
            {
                return 0;
            }

            try
            {
                List<RtiTargetPlayerInfo> players = RtiTargetPlayerResolver.GetAllPlayers();

                foreach (RtiTargetPlayerInfo player in players)
                {
                    if (player == null || player.Avatar == null)
                    {
                        continue;
                    }

                    if (player.Avatar.GetInstanceID() == avatar.GetInstanceID())
                    {
                        return player.ActorNumber;
                    }
                }
            }
            catch
            {
            }

            if (PlayerAvatar.instance == avatar)
            {
                return GetLocalActorNumberForAggro();
            }

            return 0;
        }

        /// <summary>
        /// Returns the positive Photon actor number of the local player, or 1 when offline,
        /// unassigned or on exception. This keeps singleplayer records on a stable actor number.
        /// </summary>
        private static int GetLocalActorNumberForAggro()
        {
            try
            {
                if (PhotonNetwork.LocalPlayer != null && PhotonNetwork.LocalPlayer.ActorNumber > 0)
                {
                    return PhotonNetwork.LocalPlayer.ActorNumber;
                }
            }
            catch
            {
            }

            return 1;
        }

        /// <summary>
        /// Name fallback chain: trimmed Photon nickname, then the local avatar GameObject name,
        /// then the literal "Local Player".
        /// </summary>
        private static string ResolveLocalPlayerNameForAggro()
        {
            try
            {
                if (PhotonNetwork.LocalPlayer != null && !string.IsNullOrWhiteSpace(PhotonNetwork.LocalPlayer.NickName))
                {
                    return PhotonNetwork.LocalPlayer.NickName.Trim();
                }
            }
            catch
            {
            }

            try
            {
                if (PlayerAvatar.instance != null)
                {
                    return PlayerAvatar.instance.name ?? "Local Player";
                }
            }
            catch
            {
            }

            return "Local Player";
        }

        /// <summary>
        /// Tries sources in order and returns the first non-blank value, trimmed. The order is:
        /// twelve name variants on the avatar, the owner UserId of the avatar's PhotonView, the
        /// PlayerList entry with the same actor number in multiplayer, and, for the local player
        /// only, the PlayerController, StatsManager, Photon local UserId and SteamClient lookups.
        /// Whatever text is found becomes the record key, numeric or not.
        /// </summary>
        private static bool TryResolveSteamId(RtiTargetPlayerInfo target, out string steamId, out string report)
        {
            steamId = "";
            report = "";

            if (target == null)
            {
                report = "Target was null.";
                return false;
            }

            PlayerAvatar avatar = target.Avatar;

            if (avatar != null)
            {
                string[] avatarMemberNames =
                {
                    "steamID",
                    "steamId",
                    "SteamID",
                    "SteamId",
                    "steamID64",
                    "steamId64",
                    "SteamID64",
                    "SteamId64",
                    "playerSteamID",
                    "playerSteamId",
                    "playerSteamID64",
                    "playerSteamId64"
                };

                foreach (string memberName in avatarMemberNames)
                {
                    string value = GetReflectedStringMember(avatar, memberName);

                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        steamId = value.Trim();
                        report = "Resolved from PlayerAvatar member " + memberName + ".";
                        return true;
                    }
                }

                try
                {
                    // Looks for the PhotonView on the avatar property first, then on the avatar
                    // GameObject, then on any child including inactive ones.
                    PhotonView view = avatar.photonView;

                    if (view == null)
                    {
                        view = avatar.GetComponent<PhotonView>();
                    }

                    if (view == null)
                    {
                        view = avatar.GetComponentInChildren<PhotonView>(true);
                    }

                    if (view != null && view.Owner != null)
                    {
                        if (!string.IsNullOrWhiteSpace(view.Owner.UserId))
                        {
                            steamId = view.Owner.UserId.Trim();
                            report = "Resolved from PhotonView.Owner.UserId.";
                            return true;
                        }
                    }
                }
                catch
                {
                }
            }

            try
            {
                // Matches by actor number, which works even when the target has no avatar yet.
                // Only positive actor numbers are searched.
                if (SemiFunc.IsMultiplayer() && target.ActorNumber > 0 && PhotonNetwork.PlayerList != null)
                {
                    foreach (Player player in PhotonNetwork.PlayerList)
                    {
                        if (player == null || player.ActorNumber != target.ActorNumber)
                        {
                            continue;
                        }

                        if (!string.IsNullOrWhiteSpace(player.UserId))
                        {
                            steamId = player.UserId.Trim();
                            report = "Resolved from PhotonNetwork.PlayerList UserId.";
                            return true;
                        }
                    }
                }
            }
            catch
            {
            }

            // The local-only sources describe the machine running this code, so they are consulted
            // only when the target is the local player.
            if (IsLocalTarget(target))
            {
                string localReport;

                if (TryResolveLocalSteamIdFromPlayerController(out steamId, out localReport))
                {
                    report = localReport;
                    return true;
                }

                string statsReport;

                if (TryResolveLocalSteamIdFromStatsManager(out steamId, out statsReport))
                {
                    report = statsReport;
                    return true;
                }

                string photonReport;

                if (TryResolveLocalSteamIdFromPhoton(out steamId, out photonReport))
                {
                    report = photonReport;
                    return true;
                }

                string steamClientReport;

                if (TryResolveLocalSteamIdFromSteamClient(out steamId, out steamClientReport))
                {
                    report = steamClientReport;
                    return true;
                }
            }

            report = "No Steam ID or Photon UserId was found for " + FormatTargetForLog(target) + ".";
            return false;
        }

        /// <summary>
        /// A target counts as local if its IsLocal flag is set, if its actor number equals a
        /// positive local Photon actor number, or if its avatar is PlayerAvatar.instance. Each
        /// check is guarded on its own.
        /// </summary>
        private static bool IsLocalTarget(RtiTargetPlayerInfo target)
        {
            if (target == null)
            {
                return false;
            }

            if (target.IsLocal)
            {
                return true;
            }

            try
            {
                int localActor = PhotonNetwork.LocalPlayer == null ? 0 : PhotonNetwork.LocalPlayer.ActorNumber;

                if (localActor > 0 && target.ActorNumber == localActor)
                {
                    return true;
                }
            }
            catch
            {
            }

            try
            {
                return target.Avatar != null &&
                       PlayerAvatar.instance != null &&
                       target.Avatar == PlayerAvatar.instance;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads PlayerController.instance and checks six member-name variants in order. The first
        /// non-blank value wins.
        /// </summary>
        private static bool TryResolveLocalSteamIdFromPlayerController(out string steamId, out string report)
        {
            steamId = "";
            report = "";

            PlayerController controller = null;

            try
            {
                controller = PlayerController.instance;
            }
            catch
            {
                controller = null;
            }

            if (controller == null)
            {
                report = "PlayerController.instance was null.";
                return false;
            }

            string[] memberNames =
            {
                // PlayerController.playerSteamID is the primary path; the other names are fallbacks.
                "playerSteamID",
                "playerSteamId",
                "steamID",
                "steamId",
                "SteamID",
                "SteamId"
            };

            foreach (string memberName in memberNames)
            {
                string value = GetReflectedStringMember(controller, memberName);

                if (!string.IsNullOrWhiteSpace(value))
                {
                    steamId = value.Trim();
                    report = "Resolved local Steam ID from PlayerController member " + memberName + ".";
                    return true;
                }
            }

            report = "PlayerController did not expose a known Steam ID member.";
            return false;
        }

        /// <summary>
        /// Checks ten name variants on StatsManager.instance, covering both general and
        /// local-player naming.
        /// </summary>
        private static bool TryResolveLocalSteamIdFromStatsManager(out string steamId, out string report)
        {
            steamId = "";
            report = "";

            object statsManager = null;

            try
            {
                statsManager = StatsManager.instance;
            }
            catch
            {
                statsManager = null;
            }

            if (statsManager == null)
            {
                report = "StatsManager.instance was null.";
                return false;
            }

            string[] memberNames =
            {
                "steamID",
                "steamId",
                "SteamID",
                "SteamId",
                "localSteamID",
                "localSteamId",
                "localPlayerSteamID",
                "localPlayerSteamId",
                "playerSteamID",
                "playerSteamId"
            };

            foreach (string memberName in memberNames)
            {
                string value = GetReflectedStringMember(statsManager, memberName);

                if (!string.IsNullOrWhiteSpace(value))
                {
                    steamId = value.Trim();
                    report = "Resolved local Steam ID from StatsManager member " + memberName + ".";
                    return true;
                }
            }

            report = "StatsManager did not expose a known Steam ID member.";
            return false;
        }

        /// <summary>
        /// Uses the Photon local player's UserId, trimmed, when it is non-blank.
        /// </summary>
        private static bool TryResolveLocalSteamIdFromPhoton(out string steamId, out string report)
        {
            steamId = "";
            report = "";

            try
            {
                if (PhotonNetwork.LocalPlayer != null && !string.IsNullOrWhiteSpace(PhotonNetwork.LocalPlayer.UserId))
                {
                    steamId = PhotonNetwork.LocalPlayer.UserId.Trim();
                    report = "Resolved local Steam ID from PhotonNetwork.LocalPlayer.UserId.";
                    return true;
                }
            }
            catch
            {
            }

            report = "PhotonNetwork.LocalPlayer.UserId was unavailable.";
            return false;
        }

        /// <summary>
        /// Finds a SteamClient type by qualified or short name among loaded assemblies and reads a
        /// static ID member under four spellings. The value's ToString text is the result.
        /// </summary>
        private static bool TryResolveLocalSteamIdFromSteamClient(out string steamId, out string report)
        {
            steamId = "";
            report = "";

            string[] steamClientTypeNames =
            {
                "Steamworks.SteamClient",
                "SteamClient"
            };

            foreach (string typeName in steamClientTypeNames)
            {
                Type type = AccessTools.TypeByName(typeName);

                if (type == null)
                {
                    continue;
                }

                string[] staticMemberNames =
                {
                    "SteamId",
                    "SteamID",
                    "steamId",
                    "steamID"
                };

                foreach (string memberName in staticMemberNames)
                {
                    string value = GetReflectedStaticStringMember(type, memberName);

                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        steamId = value.Trim();
                        report = "Resolved local Steam ID from " + typeName + "." + memberName + ".";
                        return true;
                    }
                }
            }

            report = "SteamClient static Steam ID was unavailable.";
            return false;
        }

        /// <summary>
        /// A static field is checked before a static property of the same name. A null value or any
        /// exception gives an empty string.
        /// </summary>
        private static string GetReflectedStaticStringMember(Type type, string memberName)
        {
            if (type == null || string.IsNullOrWhiteSpace(memberName))
            {
                return "";
            }

            try
            {
                FieldInfo field = type.GetField(
                    memberName,
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

                if (field != null)
                {
                    object value = field.GetValue(null);
                    return value == null ? "" : value.ToString() ?? "";
                }

                PropertyInfo property = type.GetProperty(
                    memberName,
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

                if (property != null && property.CanRead)
                {
                    object value = property.GetValue(null);
                    return value == null ? "" : value.ToString() ?? "";
                }
            }
            catch
            {
            }

            return "";
        }

        /// <summary>
        /// Returns the ToString text of the member, or an empty string when the member is missing
        /// or null, so callers only need a blank check.
        /// </summary>
        private static string GetReflectedStringMember(object target, string memberName)
        {
            object value = GetReflectedMemberObject(target, memberName);

            if (value == null)
            {
                return "";
            }

            return value.ToString() ?? "";
        }

        /// <summary>
        /// Walks the type hierarchy and, at each level, checks a field before a property of that
        /// name, either static or instance and public or not. If reading the field throws, the
        /// property at the same level is tried before moving to the base type.
        /// </summary>
        private static object GetReflectedMemberObject(object target, string memberName)
        {
            if (target == null || string.IsNullOrWhiteSpace(memberName))
            {
                return null;
            }

            Type type = target.GetType();

            while (type != null)
            {
                FieldInfo field = type.GetField(
                    memberName,
                    BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

                if (field != null)
                {
                    try
                    {
                        return field.GetValue(field.IsStatic ? null : target);
                    }
                    catch
                    {
                    }
                }

                PropertyInfo property = type.GetProperty(
                    memberName,
                    BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

                if (property != null && property.CanRead)
                {
                    try
                    {
                        // GetGetMethod(true) also returns non-public getters, so static properties
                        // with private getters are still read with a null target.
                        MethodInfo getMethod = property.GetGetMethod(true);
                        return property.GetValue(getMethod != null && getMethod.IsStatic ? null : target);
                    }
                    catch
                    {
                    }
                }

                type = type.BaseType;
            }

            return null;
        }

        /// <summary>
        /// In singleplayer the local avatar is returned whatever the actor number. In multiplayer
        /// only positive actor numbers are looked up in RtiTargetPlayerResolver's list, and null
        /// means not spawned or not found.
        /// </summary>
        private static PlayerAvatar FindPlayerAvatarByActorNumber(int actorNumber)
        {
            if (!IsMultiplayer())
            {
                return PlayerAvatar.instance;
            }

            if (actorNumber <= 0)
            {
                return null;
            }

            try
            {
                List<RtiTargetPlayerInfo> players = RtiTargetPlayerResolver.GetAllPlayers();

                foreach (RtiTargetPlayerInfo player in players)
                {
                    if (player == null || player.Avatar == null)
                    {
                        continue;
                    }

                    if (player.ActorNumber == actorNumber)
                    {
                        return player.Avatar;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Splits on commas, trims each piece, and keeps only unique positive integers in
        /// first-seen order. For example, "3, 5,,x,3,-1" gives [3, 5].
        /// </summary>
        private static List<int> ParseActorNumberCsv(string value)
        {
            List<int> results = new List<int>();

            if (string.IsNullOrWhiteSpace(value))
            {
                return results;
            }

            string[] pieces = value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string piece in pieces)
            {
                int actorNumber;

                if (int.TryParse(piece.Trim(), out actorNumber) && actorNumber > 0 && !results.Contains(actorNumber))
                {
                    results.Add(actorNumber);
                }
            }

            return results;
        }

        /// <summary>
        /// Builds "steamId|actor|trigger". For example, " 123 ", 2, "redeem" becomes
        /// "123|2|redeem". A blank trigger uses the current frame count, so untriggered calls in
        /// the same frame share a session, while calls in different frames add separate ones.
        /// Sessions compare keys ignoring case.
        /// </summary>
        private static string BuildSessionKey(string steamId, int actorNumber, string triggerId)
        {
            return
                (string.IsNullOrWhiteSpace(steamId) ? "unknown" : steamId.Trim()) +
                "|" +
                actorNumber +
                "|" +
                (string.IsNullOrWhiteSpace(triggerId) ? "no-trigger-" + Time.frameCount : triggerId.Trim());
        }

        /// <summary>
        /// Log label such as "Name (actor 4)", using "Unknown Player" when the name is blank.
        /// </summary>
        private static string FormatTargetForLog(RtiTargetPlayerInfo target)
        {
            if (target == null)
            {
                return "null target";
            }

            return (string.IsNullOrWhiteSpace(target.PlayerName) ? "Unknown Player" : target.PlayerName) +
                   " (actor " + target.ActorNumber + ")";
        }

        /// <summary>
        /// If SemiFunc throws, this returns true, so host-side list edits still go ahead.
        /// </summary>
        private static bool IsHostOrSingleplayer()
        {
            try
            {
                return SemiFunc.IsMasterClientOrSingleplayer();
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// If SemiFunc throws, this returns false, which routes lookups through the singleplayer
        /// branches.
        /// </summary>
        private static bool IsMultiplayer()
        {
            try
            {
                return SemiFunc.IsMultiplayer();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Drives the host-side lifecycle: reapply every frame, and prune on a 0.25 s timer. It
        /// also hosts the presentation retry coroutines.
        /// </summary>
        private sealed class RtiInvisibilityRuntimeController : MonoBehaviour
        {
            /// <summary>
            /// Starts at 0, so the very first Update also runs a prune.
            /// </summary>
            private float nextPruneTime;

            private void Update()
            {
                // Reapply every frame so the native no-vision membership remains applied
                // for as long as RTI invisibility is active.
                RtiInvisibilityManager.ReapplyAuthoritativeAggroSuppression();

                // Prunes at most every 0.25 s of scaled time. For example, a prune at t=10.0
                // schedules the next one for t=10.25.
                if (Time.time >= nextPruneTime)
                {
                    nextPruneTime = Time.time + 0.25f;
                    RtiInvisibilityManager.PruneAuthoritativeAggroSuppression();
                }
            }

            /// <summary>
            /// Runs after every Update in the frame, so membership is re-added even if other code
            /// cleared the lists earlier in the same frame.
            /// </summary>
            private void LateUpdate()
            {
                RtiInvisibilityManager.ReapplyAuthoritativeAggroSuppression();
            }
        }

        /// <summary>
        /// Host-side state for one Steam ID. It holds the last known actor number and name, the
        /// active sessions, the per-list baselines, and the one-shot log flags.
        /// </summary>
        private sealed class AggroSuppressionRecord
        {
            /// <summary>
            /// Used to match records during avatar cancellation and for the death check in pruning.
            /// </summary>
            public int ActorNumber { get; set; }

            public string SteamId { get; set; } = "";

            public string PlayerName { get; set; } = "";

            /// <summary>
            /// Maps a session key to its expiry in Time.time seconds. The record is removed when
            /// this becomes empty.
            /// </summary>
            public Dictionary<string, float> Sessions { get; } = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// These are fields rather than properties because they are passed by ref to the
            /// membership setter. Captured becomes true on the first successful list read.
            /// WasPresent then tells restore to leave the ID in place.
            /// </summary>
            public bool EnemyDirectorBaselineCaptured;
            public bool EnemyDirectorWasPresent;

            /// <summary>
            /// Same baseline pair, kept separately for the DebugCommandHandler list.
            /// </summary>
            public bool DebugCommandBaselineCaptured;
            public bool DebugCommandWasPresent;

            /// <summary>
            /// Each is set the first time its log line is written, so each record logs at most one
            /// start line and one restore line.
            /// </summary>
            public bool LoggedStart;
            public bool LoggedRestore;
        }
    }
}
