/*
 * Finds the scene's PlayerAvatar objects, turns each into an RtiTargetPlayerInfo snapshot, and
 * chooses which players an event should hit. A main-thread refresh runs at most once per 0.25 s of
 * realtime. It builds the snapshots sorted by actor number and swaps them into a cache under
 * PlayerCacheLock. Readers on any thread get fresh copies of that cache. ResolveTargets drops
 * missing, inactive and dead or disabled players. It maps Default handling through per-category
 * config, picks an origin player, and returns the origin, a random player, everyone, or a subset
 * spaced apart by distance. BuildDiagnosticReport prints the same inputs and result as text.
 */
using Photon.Pun;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace RepoTwitchIntegration
{
    /// <summary>
    /// Per-refresh snapshot of one avatar; copies made by ClonePlayerInfos share the same Avatar
    /// reference but own every other value.
    /// </summary>
    public class RtiTargetPlayerInfo
    {
        public PlayerAvatar Avatar { get; set; } = null;
        /// <summary>
        /// Zero when no PhotonView owner was found in a multiplayer room; outside a room it is the
        /// local actor number from GetLocalActorNumberForDiagnostics.
        /// </summary>
        public int ActorNumber { get; set; }
        /// <summary>
        /// Zero when the avatar has no readable PhotonView.
        /// </summary>
        public int ViewId { get; set; }
        public string PlayerName { get; set; } = "";
        public Vector3 Position { get; set; }
        public bool IsLocal { get; set; }
        public bool IsHost { get; set; }
        /// <summary>
        /// Set from the avatar's death flags or its reflected isDisabled flag, so a disabled but
        /// living avatar also reads as dead here and is excluded by GetValidPlayers.
        /// </summary>
        public bool IsDead { get; set; }
    }

    public static class RtiTargetPlayerResolver
    {
        /// <summary>
        /// Used when the distance config entry is null or reading it throws.
        /// </summary>
        private const float DefaultAllPlayersMinimumSeparation = 15f;
        /// <summary>
        /// Throttle for non-forced refreshes, measured in Time.realtimeSinceStartup seconds.
        /// </summary>
        private const float PlayerCacheRefreshIntervalSeconds = 0.25f;

        /// <summary>
        /// System.Random is not thread-safe, so every draw goes through RandomLock in PickRandom.
        /// </summary>
        private static readonly System.Random Random = new System.Random();
        private static readonly object RandomLock = new object();
        private static readonly object PlayerCacheLock = new object();
        /// <summary>
        /// Replaced as a whole list under PlayerCacheLock by each refresh.
        /// </summary>
        private static List<PlayerAvatar> cachedAvatars = new List<PlayerAvatar>();
        /// <summary>
        /// Never handed out directly; GetAllPlayers returns a clone, so callers cannot alter the
        /// shared snapshot.
        /// </summary>
        private static List<RtiTargetPlayerInfo> cachedPlayerInfos = new List<RtiTargetPlayerInfo>();
        /// <summary>
        /// Read and written without a lock; this is sound only because its sole users,
        /// RefreshCacheOnMainThread and BuildPlayerInfo, run only on the main thread.
        /// </summary>
        private static readonly Dictionary<int, PhotonView> CachedPhotonViewsByAvatarId = new Dictionary<int, PhotonView>();
        /// <summary>
        /// Starts at 0, so the first refresh call always scans.
        /// </summary>
        private static float nextPlayerCacheRefreshRealtime;

        /// <summary>
        /// Returns the local Photon actor number in a multiplayer session; in singleplayer, with no
        /// local player, or if either call throws, it returns 1.
        /// </summary>
        public static int GetLocalActorNumberForDiagnostics()
        {
            try
            {
                if (SemiFunc.IsMultiplayer() && PhotonNetwork.LocalPlayer != null)
                    return PhotonNetwork.LocalPlayer.ActorNumber;
            }
            catch
            {
            }

            return 1;
        }

        /// <summary>
        /// Calls GetAllPlayers and then ResolveTargets, which reads the cache again. Within the
        /// 0.25 s throttle both usually see the same snapshot. "Known players" lists everyone, dead
        /// included, while "Selected targets" shows only valid players.
        /// </summary>
        public static string BuildDiagnosticReport(
            RtiTargetCategory category,
            MultiplayerHandlingOption handling,
            int originActorNumber)
        {
            List<RtiTargetPlayerInfo> players = GetAllPlayers();
            StringBuilder builder = new StringBuilder();

            builder.AppendLine("RTI target-player diagnostic:");
            builder.AppendLine("  Category: " + category);
            builder.AppendLine("  Requested handling: " + handling);
            builder.AppendLine("  Resolved handling: " + ResolveDefaultHandling(category, handling));
            builder.AppendLine("  Origin actor: " + originActorNumber);
            builder.AppendLine("  Local actor: " + GetLocalActorNumberForDiagnostics());
            builder.AppendLine("  Host/singleplayer: " + IsHostOrSingleplayer());
            builder.AppendLine("  Multiple Streamer Mode: " + Plugin.MultipleStreamerMode.Value);
            builder.AppendLine("  Player count: " + players.Count);

            // Returning here skips ResolveTargets, so an empty scene writes no target-resolution
            // breadcrumbs.
            if (players.Count == 0)
            {
                builder.AppendLine("  No PlayerAvatar objects were found.");
                return builder.ToString();
            }

            builder.AppendLine();
            builder.AppendLine("Known players:");
            foreach (RtiTargetPlayerInfo info in players)
                builder.AppendLine("  - Actor: " + info.ActorNumber + ", ViewID: " + info.ViewId + ", Name: " + info.PlayerName + ", Local: " + info.IsLocal + ", Host: " + info.IsHost + ", Dead: " + info.IsDead + ", Position: " + FormatVector(info.Position));

            builder.AppendLine();
            string reason;
            List<RtiTargetPlayerInfo> targets = ResolveTargets(category, handling, originActorNumber, out reason);
            builder.AppendLine("Selected targets:");
            builder.AppendLine("  Reason: " + reason);
            if (targets.Count == 0)
            {
                builder.AppendLine("  None");
                return builder.ToString();
            }

            foreach (RtiTargetPlayerInfo info in targets)
                builder.AppendLine("  - Actor: " + info.ActorNumber + ", ViewID: " + info.ViewId + ", Name: " + info.PlayerName + ", Position: " + FormatVector(info.Position));

            return builder.ToString();
        }

        /// <summary>
        /// Convenience overload: protected AllPlayers spacing is on for every category except Boon,
        /// which receives everyone at once.
        /// </summary>
        public static List<RtiTargetPlayerInfo> ResolveTargets(
            RtiTargetCategory category,
            MultiplayerHandlingOption handling,
            int originActorNumber,
            out string reason)
        {
            bool defaultIsProtected = category != RtiTargetCategory.Boon;
            return ResolveTargets(category, handling, originActorNumber, defaultIsProtected, out reason);
        }

        /// <summary>
        /// Main resolver. It records breadcrumbs at the start, on the no-players exit and on
        /// return, so a crash mid-resolution leaves the last reached stage recorded.
        /// </summary>
        public static List<RtiTargetPlayerInfo> ResolveTargets(
            RtiTargetCategory category,
            MultiplayerHandlingOption handling,
            int originActorNumber,
            bool protectedAllPlayersHandling,
            out string reason)
        {
            reason = "";
            RtiCrashBreadcrumbs.MarkCurrent("TARGET_RESOLUTION_START", "category=" + category + "; requestedHandling=" + handling + "; originActor=" + originActorNumber + "; protectedAllPlayers=" + protectedAllPlayersHandling, true);
            // Valid players come from a copy of the cache, so returning this list, or parts of it,
            // as targets never exposes cached objects.
            List<RtiTargetPlayerInfo> players = GetValidPlayers();
            if (players.Count == 0)
            {
                reason = "No valid players were found.";
                RtiCrashBreadcrumbs.MarkCurrent("TARGET_RESOLUTION_FAILED_NO_PLAYERS", "category=" + category + "; requestedHandling=" + handling + "; originActor=" + originActorNumber, true);
                return new List<RtiTargetPlayerInfo>();
            }

            // An explicit handling value passes through unchanged; only Default is replaced using
            // the category's config.
            MultiplayerHandlingOption effectiveHandling =
                ResolveDefaultHandling(category, handling);

            // Fallback chain: the requested actor, then the local player, then the first entry,
            // which has the lowest actor number after sorting. Example: origin actor 3 is dead and
            // filtered out, so the local player becomes the origin instead.
            RtiTargetPlayerInfo originPlayer =
                FindByActorNumber(players, originActorNumber) ??
                FindLocalPlayer(players) ??
                players[0];

            List<RtiTargetPlayerInfo> targets;

            switch (effectiveHandling)
            {
                case MultiplayerHandlingOption.TargetPlayer:
                    reason = "Selected origin player.";
                    targets = new List<RtiTargetPlayerInfo> { originPlayer };
                    break;

                case MultiplayerHandlingOption.RandomPlayer:
                    reason = "Selected random valid player.";
                    // The players list is non-empty at this point, so PickRandom never returns
                    // null here.
                    targets = new List<RtiTargetPlayerInfo> { PickRandom(players) };
                    break;

                case MultiplayerHandlingOption.AllPlayers:
                    if (!protectedAllPlayersHandling)
                    {
                        reason = "Selected all valid players because Protected AllPlayers Handling is disabled.";
                        targets = players;
                    }
                    else
                    {
                        // Config value clamped to zero or more, or 15 when the config cannot be
                        // read.
                        float minimumSeparation = GetProtectedAllPlayersDistance();
                        if (minimumSeparation <= 0f)
                        {
                            reason = "Selected all valid players because Protected AllPlayers Distance is 0.";
                            targets = players;
                        }
                        else
                        {
                            reason =
                                "Selected origin player, then nearest valid players at least " + minimumSeparation.ToString("0.###") + "f away from already selected targets.";
                            // Greedy spacing: the origin is always kept, and other players are
                            // added nearest-first only if they are far enough from everyone
                            // already chosen.
                            targets = SelectSeparatedPlayers(players, originPlayer, minimumSeparation);
                        }
                    }
                    break;

                // Reached for any handling value not listed above; Default itself cannot arrive
                // here because ResolveDefaultHandling always converts it.
                default:
                    reason = "Default handling resolved unexpectedly. Falling back to origin player.";
                    targets = new List<RtiTargetPlayerInfo> { originPlayer };
                    break;
            }

            // Builds one summary string per target for the breadcrumb, skipping null entries.
            var actorNumbers = new List<string>();
            foreach (RtiTargetPlayerInfo playerInfo in targets)
            {
                if (playerInfo == null)
                    continue;

                actorNumbers.Add(playerInfo.ActorNumber + ":" + playerInfo.PlayerName + ":view=" + playerInfo.ViewId + ":dead=" + playerInfo.IsDead + ":local=" + playerInfo.IsLocal + ":host=" + playerInfo.IsHost + ":position=" + playerInfo.Position);
            }
            RtiCrashBreadcrumbs.MarkCurrent("TARGET_RESOLUTION_RETURNED", "category=" + category + "; requestedHandling=" + handling + "; resolvedHandling=" + effectiveHandling + "; originActor=" + originActorNumber + "; protectedAllPlayers=" + protectedAllPlayersHandling + "; validPlayers=" + players.Count + "; targets=" + targets.Count + "[" + string.Join(",", actorNumbers.ToArray()) + "]; reason=" + reason, true);
            return targets;
        }

        /// <summary>
        /// Spacing selection over a caller-supplied list. Unlike ResolveTargets, it applies no dead
        /// or active check; it only drops entries without an avatar.
        /// </summary>
        public static List<RtiTargetPlayerInfo> SelectSeparatedTargets(
            List<RtiTargetPlayerInfo> players,
            int preferredActorNumber,
            float minimumSeparation,
            out string reason)
        {
            reason = "";

            var validPlayers = new List<RtiTargetPlayerInfo>();

            if (players != null)
            {
                foreach (RtiTargetPlayerInfo info in players)
                {
                    if (info == null || info.Avatar == null)
                        continue;

                    validPlayers.Add(info);
                }
            }

            // With zero or one usable entry there is nothing to space, so the filtered list is
            // returned as is.
            if (validPlayers.Count <= 1)
            {
                reason =
                    "Minimum-separation selection returned " +
                    validPlayers.Count +
                    " valid player because no additional filtering was required.";
                return validPlayers;
            }

            // Negative separations are clamped to 0, which then takes the return-everyone branch
            // below.
            minimumSeparation = Math.Max(0f, minimumSeparation);

            if (minimumSeparation <= 0f)
            {
                reason =
                    "Minimum-separation selection returned all " +
                    validPlayers.Count +
                    " valid players because the minimum separation was 0.";
                return validPlayers;
            }

            // Same origin fallback chain as ResolveTargets, applied to the filtered list.
            RtiTargetPlayerInfo originPlayer =
                FindByActorNumber(validPlayers, preferredActorNumber) ??
                FindLocalPlayer(validPlayers) ??
                validPlayers[0];

            List<RtiTargetPlayerInfo> selectedPlayers =
                SelectSeparatedPlayers(
                    validPlayers,
                    originPlayer,
                    minimumSeparation);

            // Example reason: "Selected 2 of 4 players using a minimum separation of 15f,
            // prioritizing Alice." The origin name is read without a null check; snapshots from
            // BuildPlayerInfo always carry a name.
            reason =
                "Selected " +
                selectedPlayers.Count +
                " of " +
                validPlayers.Count +
                " players using a minimum separation of " +
                minimumSeparation.ToString("0.###") +
                "f, prioritizing " +
                originPlayer.PlayerName +
                ".";

            return selectedPlayers;
        }

        // Only runs on the main thread because it traverses Unity PlayerAvatar objects.
        public static void RefreshCacheOnMainThread(bool force)
        {
            // Off the main thread this returns silently, and callers keep reading the last
            // snapshot.
            if (!MainThreadDispatcher.IsMainThread)
                return;

            float now = Time.realtimeSinceStartup;
            // Example: a refresh at 10.0 s sets the next time to 10.25 s, so a non-forced call at
            // 10.1 s returns without scanning.
            if (!force && now < nextPlayerCacheRefreshRealtime)
                return;
            // The next time is advanced before scanning, so a scan that throws still waits the
            // full interval before retrying.
            nextPlayerCacheRefreshRealtime = now + PlayerCacheRefreshIntervalSeconds;

            var avatars = new List<PlayerAvatar>();
            var seenAvatarIds = new HashSet<int>();

            try
            {
                // This order is only for the scan; the final order comes from the sort in
                // BuildPlayerInfos.
                PlayerAvatar[] objects = UnityEngine.Object.FindObjectsByType<PlayerAvatar>(FindObjectsSortMode.InstanceID);
                if (objects != null)
                {
                    foreach (PlayerAvatar avatar in objects)
                    {
                        if (avatar == null)
                            continue;

                        int avatarId = avatar.GetInstanceID();
                        // HashSet.Add returns false for an instance ID already seen, so each
                        // avatar is added once.
                        if (!seenAvatarIds.Add(avatarId))
                            continue;

                        avatars.Add(avatar);
                    }
                }
            }
            catch (Exception exception)
            {
                // After a failure the cache is still replaced, with whatever avatars were
                // collected before the exception, possibly none.
                Plugin.Log.LogWarning(
                    "RTI failed to refresh the PlayerAvatar cache: " +
                    exception.Message);
            }

            // Stale keys are gathered first and removed in a second pass because a Dictionary
            // cannot be modified while its keys are being enumerated.
            var staleAvatarIds = new List<int>();
            foreach (int avatarId in CachedPhotonViewsByAvatarId.Keys)
            {
                if (!seenAvatarIds.Contains(avatarId))
                    staleAvatarIds.Add(avatarId);
            }

            foreach (int avatarId in staleAvatarIds)
                CachedPhotonViewsByAvatarId.Remove(avatarId);

            // Built outside the lock so the slow Unity and reflection work does not block readers
            // on other threads.
            List<RtiTargetPlayerInfo> playerInfos =
                BuildPlayerInfos(avatars);

            // Both lists are swapped together, so a reader never sees avatars and infos from
            // different scans.
            lock (PlayerCacheLock)
            {
                cachedAvatars = avatars;
                cachedPlayerInfos =
                    ClonePlayerInfos(playerInfos);
            }
        }

        /// <summary>
        /// On the main thread this refreshes first if the throttle allows. On other threads it
        /// returns the last snapshot, possibly empty, with dead players included.
        /// </summary>
        public static List<RtiTargetPlayerInfo> GetAllPlayers()
        {
            if (MainThreadDispatcher.IsMainThread)
                RefreshCacheOnMainThread(false);

            lock (PlayerCacheLock)
            {
                return ClonePlayerInfos(cachedPlayerInfos);
            }
        }

        /// <summary>
        /// Converts avatars to snapshots. An avatar whose BuildPlayerInfo throws is dropped
        /// silently instead of failing the whole refresh.
        /// </summary>
        private static List<RtiTargetPlayerInfo> BuildPlayerInfos(
            List<PlayerAvatar> avatars)
        {
            var infos = new List<RtiTargetPlayerInfo>();

            if (avatars != null)
            {
                foreach (PlayerAvatar avatar in avatars)
                {
                    if (avatar == null)
                        continue;

                    try
                    {
                        infos.Add(BuildPlayerInfo(avatar));
                    }
                    catch
                    {
                    }
                }
            }

            // Orders by actor number, then by name ignoring case. Example: (2,"bob"), (2,"Alice"),
            // (1,"Zed") become Zed, Alice, bob. Actor-0 avatars sort first.
            infos.Sort(delegate (RtiTargetPlayerInfo left, RtiTargetPlayerInfo right)
            {
                int result = left.ActorNumber.CompareTo(right.ActorNumber);

                if (result != 0)
                    return result;

                return string.Compare(
                    left.PlayerName,
                    right.PlayerName,
                    StringComparison.OrdinalIgnoreCase);
            });

            return infos;
        }

        /// <summary>
        /// Field-by-field copy that drops null entries and turns a null source into an empty list;
        /// the Avatar reference is shared, not duplicated.
        /// </summary>
        private static List<RtiTargetPlayerInfo>
        ClonePlayerInfos(List<RtiTargetPlayerInfo> source)
        {
            var clone = new List<RtiTargetPlayerInfo>();

            if (source == null)
                return clone;

            foreach (RtiTargetPlayerInfo info in source)
            {
                if (info == null)
                    continue;

                clone.Add(new RtiTargetPlayerInfo {
                    Avatar = info.Avatar,
                    ActorNumber = info.ActorNumber,
                    ViewId = info.ViewId,
                    PlayerName = info.PlayerName,
                    Position = info.Position,
                    IsLocal = info.IsLocal,
                    IsHost = info.IsHost,
                    IsDead = info.IsDead
                });
            }

            return clone;
        }

        /// <summary>
        /// Unity's null check also treats destroyed avatars as null. activeInHierarchy is only read
        /// on the main thread, so off it inactive avatars still count as valid.
        /// </summary>
        private static List<RtiTargetPlayerInfo> GetValidPlayers()
        {
            List<RtiTargetPlayerInfo> players = GetAllPlayers();
            var valid = new List<RtiTargetPlayerInfo>();

            foreach (RtiTargetPlayerInfo info in players)
            {
                if (info == null || info.Avatar == null)
                    continue;

                if (MainThreadDispatcher.IsMainThread && !info.Avatar.gameObject.activeInHierarchy)
                    continue;

                if (info.IsDead)
                    continue;

                valid.Add(info);
            }

            return valid;
        }

        /// <summary>
        /// Runs only from the main-thread refresh, once per avatar per scan. It reads identity from
        /// Photon and falls back to reflection for the name and life state.
        /// </summary>
        private static RtiTargetPlayerInfo BuildPlayerInfo(PlayerAvatar avatar)
        {
            // PhotonView lookups involve Unity component lookups. Cache the result
            // per avatar so hot-path target resolution does not repeatedly query the
            // same components every frame.
            PhotonView photonView = null;
            int avatarId = avatar.GetInstanceID();
            // A cached null is treated as a miss, so avatars without a PhotonView are looked up
            // again on every refresh.
            if (!CachedPhotonViewsByAvatarId.TryGetValue(avatarId, out photonView) ||
                photonView == null)
            {
                try
                {
                    // The avatar's own object is checked first, then its children, inactive ones
                    // included.
                    photonView = avatar.GetComponent<PhotonView>();
                    if (photonView == null)
                        photonView = avatar.GetComponentInChildren<PhotonView>(true);
                }
                catch
                {
                    photonView = null;
                }

                CachedPhotonViewsByAvatarId[avatarId] = photonView;
            }

            int actorNumber = 0;
            int viewId = 0;
            string playerName = "";
            bool isLocal = false;
            bool isHost = false;
            // Room detection tries SemiFunc, then PhotonNetwork.InRoom if that throws, and finally
            // assumes no room.
            bool inMultiplayerRoom = false;

            try
            {
                inMultiplayerRoom = SemiFunc.IsMultiplayer();
            }
            catch
            {
                try
                {
                    inMultiplayerRoom = PhotonNetwork.InRoom;
                }
                catch
                {
                    inMultiplayerRoom = false;
                }
            }

            if (photonView != null)
            {
                viewId = photonView.ViewID;
                actorNumber = photonView.OwnerActorNr;
                isLocal = photonView.IsMine;

                if (photonView.Owner != null)
                {
                    playerName = photonView.Owner.NickName ?? "";

                    try
                    {
                        // Host means the owner's actor number matches the master client's; if that
                        // read throws, the owner's IsMasterClient flag is used instead.
                        isHost = PhotonNetwork.MasterClient != null &&
                                 photonView.OwnerActorNr == PhotonNetwork.MasterClient.ActorNumber;
                    }
                    catch
                    {
                        isHost = photonView.Owner.IsMasterClient;
                    }
                }
            }

            // Outside a room every avatar is treated as the local host with the local actor
            // number, whatever its PhotonView said.
            if (!inMultiplayerRoom)
            {
                actorNumber = GetLocalActorNumberForDiagnostics();
                isLocal = true;
                isHost = true;
            }
            else
            {
                // Protect against avatars whose PhotonView cannot be read temporarily
                // during join/leave transitions.
                if (!isLocal && PlayerAvatar.instance != null &&
                    object.ReferenceEquals(avatar, PlayerAvatar.instance))
                {
                    isLocal = true;
                }

                // A local avatar whose PhotonView gave no owner number takes the local actor
                // number, so FindByActorNumber can still match it.
                if (actorNumber == 0 && isLocal)
                    actorNumber = GetLocalActorNumberForDiagnostics();

                // Second host check for actor numbers that were filled in above rather than read
                // from an owner.
                if (!isHost && actorNumber > 0)
                {
                    try
                    {
                        isHost = PhotonNetwork.MasterClient != null &&
                                 actorNumber == PhotonNetwork.MasterClient.ActorNumber;
                    }
                    catch
                    {
                    }
                }
            }

            // Name fallback chain: Photon nickname, then a reflected playerName member, then a
            // reflected name member, then the Unity object name.
            if (string.IsNullOrWhiteSpace(playerName))
                playerName = GetReflectedString(avatar, "playerName");

            if (string.IsNullOrWhiteSpace(playerName))
                playerName = GetReflectedString(avatar, "name");

            if (string.IsNullOrWhiteSpace(playerName))
                playerName = avatar.name;

            // Dead if any of the three bool members is true; members that are missing or not bool
            // read as false.
            bool isDead =
                GetReflectedBool(avatar, "isDead") ||
                GetReflectedBool(avatar, "dead") ||
                GetReflectedBool(avatar, "deadSet");

            bool isDisabled =
                isDead ||
                GetReflectedBool(avatar, "isDisabled");

            // Only empty or whitespace names become "Unknown Player".
            string resolvedName =
                string.IsNullOrWhiteSpace(playerName)
                    ? "Unknown Player"
                    : playerName;

            // The death tracker gets the pure death flag, not isDisabled, and is called on every
            // refresh for every avatar built.
            RtiDeathTracker.ObservePlayerLifeState(
                avatar,
                actorNumber,
                resolvedName,
                isDead);

            RtiDeathTracker.ObservePlayerTumbleState(
                avatar,
                actorNumber);

            // Position is captured at refresh time, so distances used for spacing can be up to one
            // throttle interval old.
            return new RtiTargetPlayerInfo {
                Avatar = avatar,
                ActorNumber = actorNumber,
                ViewId = viewId,
                PlayerName = resolvedName,
                Position = avatar.transform.position,
                IsLocal = isLocal,
                IsHost = isHost,
                IsDead = isDisabled
            };
        }

        private static MultiplayerHandlingOption ResolveDefaultHandling(
            RtiTargetCategory category,
            MultiplayerHandlingOption handling)
        {
            if (handling != MultiplayerHandlingOption.Default)
                return handling;

            switch (category)
            {
                // Uses the cast integer value of the config entry rather than the named options
                // used for other categories.
                case RtiTargetCategory.Enemy:
                    // Enemy config value 0 maps to TargetPlayer and any other value maps to
                    // RandomPlayer.
                    return (int)Plugin.EnemySpawnHandling.Value == 0
                        ? MultiplayerHandlingOption.TargetPlayer
                        : MultiplayerHandlingOption.RandomPlayer;

                // Boon defaults come from the boon config; every category other than Enemy and
                // Boon uses the event config.
                case RtiTargetCategory.Boon:
                    return
                        ConvertDefaultHandling(
                            Plugin.DefaultBoonSpawnHandling.Value);

                default:
                    return
                        ConvertDefaultHandling(
                            Plugin.DefaultEventSpawnHandling.Value);
            }
        }

        /// <summary>
        /// Any value not listed, including AllPlayers, maps to AllPlayers.
        /// </summary>
        private static MultiplayerHandlingOption ConvertDefaultHandling(
            MultiplayerDefaultHandlingOption defaultHandling)
        {
            switch (defaultHandling)
            {
                case MultiplayerDefaultHandlingOption.TargetPlayer:
                    return MultiplayerHandlingOption.TargetPlayer;

                case MultiplayerDefaultHandlingOption.RandomPlayer:
                    return MultiplayerHandlingOption.RandomPlayer;

                case MultiplayerDefaultHandlingOption.AllPlayers:
                default:
                    return MultiplayerHandlingOption.AllPlayers;
            }
        }

        /// <summary>
        /// Returns an empty list for a null origin. Otherwise the origin comes first, then other
        /// players in increasing distance from the origin.
        /// </summary>
        private static List<RtiTargetPlayerInfo> SelectSeparatedPlayers(
            List<RtiTargetPlayerInfo> players,
            RtiTargetPlayerInfo originPlayer,
            float minimumSeparation)
        {
            var selected = new List<RtiTargetPlayerInfo>();

            if (originPlayer == null)
                return selected;

            minimumSeparation = Math.Max(0f, minimumSeparation);

            selected.Add(originPlayer);

            var remaining = new List<RtiTargetPlayerInfo>();
            foreach (RtiTargetPlayerInfo info in players)
            {
                // The origin is excluded by avatar reference, so any other snapshot of the same
                // avatar is skipped too.
                if (info == null || ReferenceEquals(info.Avatar, originPlayer.Avatar))
                    continue;

                remaining.Add(info);
            }

            // Distances are recomputed on every comparison; player counts are small, so this stays
            // cheap.
            remaining.Sort(
                delegate (RtiTargetPlayerInfo left, RtiTargetPlayerInfo right)
                {
                    float leftDistance =
                        Vector3.Distance(
                            originPlayer.Position,
                            left.Position);

                    float rightDistance =
                        Vector3.Distance(
                            originPlayer.Position,
                            right.Position);

                    return leftDistance.CompareTo(rightDistance);
                });

            // A candidate must be at least minimumSeparation from every already-selected player,
            // not just the origin. Example with 15 on a line: origin 0, B 10, C 20, D 30 gives
            // origin and C; B is too close to the origin and D is too close to C.
            foreach (RtiTargetPlayerInfo candidate in remaining)
            {
                bool tooClose = false;

                foreach (RtiTargetPlayerInfo chosen in selected)
                {
                    float distance =
                        Vector3.Distance(
                            candidate.Position,
                            chosen.Position);

                    // Strict less-than, so a player exactly minimumSeparation away is still
                    // selected.
                    if (distance < minimumSeparation)
                    {
                        tooClose = true;
                        break;
                    }
                }

                if (!tooClose)
                    selected.Add(candidate);
            }

            return selected;
        }

        /// <summary>
        /// A negative config value becomes 0, which callers treat as "select everyone".
        /// </summary>
        private static float GetProtectedAllPlayersDistance()
        {
            try
            {
                if (Plugin.ProtectedAllPlayersDistance != null)
                    return Math.Max(0f, Plugin.ProtectedAllPlayersDistance.Value);
            }
            catch
            {
            }

            return DefaultAllPlayersMinimumSeparation;
        }

        private static RtiTargetPlayerInfo FindByActorNumber(
            List<RtiTargetPlayerInfo> players,
            int actorNumber)
        {
            // Non-positive actor numbers never match, so players with an unknown actor number (0)
            // cannot be chosen by number.
            if (actorNumber <= 0)
                return null;

            // Returns the first match in list order, so with duplicate actor numbers the sorted
            // order decides which one wins.
            foreach (RtiTargetPlayerInfo info in players)
            {
                if (info.ActorNumber == actorNumber)
                    return info;
            }

            return null;
        }

        /// <summary>
        /// Returns the first IsLocal entry; outside a room every avatar is local, so this is the
        /// first in sort order.
        /// </summary>
        private static RtiTargetPlayerInfo FindLocalPlayer(
            List<RtiTargetPlayerInfo> players)
        {
            foreach (RtiTargetPlayerInfo info in players)
            {
                if (info.IsLocal)
                    return info;
            }

            return null;
        }

        /// <summary>
        /// Returns null only for a null or empty list; Random.Next(count) yields an index from 0 to
        /// count-1.
        /// </summary>
        private static RtiTargetPlayerInfo PickRandom(
            List<RtiTargetPlayerInfo> players)
        {
            if (players == null || players.Count == 0)
                return null;

            lock (RandomLock)
            {
                return players[Random.Next(players.Count)];
            }
        }

        /// <summary>
        /// If the combined host check throws, it falls back to "not multiplayer"; that fallback
        /// call is not guarded and can throw to the caller.
        /// </summary>
        private static bool IsHostOrSingleplayer()
        {
            try
            {
                return SemiFunc.IsMasterClientOrSingleplayer();
            }
            catch
            {
                return !SemiFunc.IsMultiplayer();
            }
        }

        /// <summary>
        /// Looks for an instance property first, then a field, public or not, and returns the
        /// value's ToString. Any null value, missing member or exception gives "", so the caller
        /// moves to its next fallback.
        /// </summary>
        private static string GetReflectedString(
            object target,
            string memberName)
        {
            if (target == null || string.IsNullOrWhiteSpace(memberName))
                return "";

            try
            {
                Type type = target.GetType();

                PropertyInfo property = type.GetProperty(
                    memberName,
                    BindingFlags.Instance |
                    BindingFlags.Public |
                    BindingFlags.NonPublic);

                if (property != null)
                {
                    object value = property.GetValue(target);
                    if (value != null)
                        return value.ToString() ?? "";
                }

                FieldInfo field = type.GetField(
                    memberName,
                    BindingFlags.Instance |
                    BindingFlags.Public |
                    BindingFlags.NonPublic);

                if (field != null)
                {
                    object value = field.GetValue(target);
                    if (value != null)
                        return value.ToString() ?? "";
                }
            }
            catch
            {
            }

            return "";
        }

        /// <summary>
        /// Only members whose declared type is exactly bool are read; anything else, a missing
        /// member, or an exception yields false.
        /// </summary>
        private static bool GetReflectedBool(
            object target,
            string memberName)
        {
            if (target == null || string.IsNullOrWhiteSpace(memberName))
                return false;

            try
            {
                Type type = target.GetType();

                PropertyInfo property = type.GetProperty(
                    memberName,
                    BindingFlags.Instance |
                    BindingFlags.Public |
                    BindingFlags.NonPublic);

                if (property != null && property.PropertyType == typeof(bool))
                    return (bool)property.GetValue(target);

                FieldInfo field = type.GetField(
                    memberName,
                    BindingFlags.Instance |
                    BindingFlags.Public |
                    BindingFlags.NonPublic);

                if (field != null && field.FieldType == typeof(bool))
                    return (bool)field.GetValue(target);
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Two decimals per axis in the current culture. Example: (1.5, 0, -2.25) becomes "(1.50,
        /// 0.00, -2.25)".
        /// </summary>
        private static string FormatVector(Vector3 value)
        {
            return
                "(" +
                value.x.ToString("0.00") +
                ", " +
                value.y.ToString("0.00") +
                ", " +
                value.z.ToString("0.00") +
                ")";
        }
    }
}
