using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace RepoTwitchIntegration
{
    /// <summary>
    /// Configurable options for the Moshpit RTI event. Moshpit is the music-rave
    /// event: boombox music, affected players freak out, can't grab/drop for the
    /// duration, and their head randomly bangs.
    ///
    /// Banana Mode is controlled by the HOST. On the host it selects Moshpit
    /// banana songs for every player instead of native Repo boombox music.
    /// That host decision is carried through the Moshpit item payload, so clients
    /// cannot override it with their own local config.
    /// </summary>
    internal static class RtiMoshpitEventOptions
    {
        /// <summary>
        /// The Music Volume description quotes both fade times, so keep that text in step with
        /// these values. MusicFadeOutSeconds also feeds GetRequiredBananaSongPlaybackSeconds.
        /// </summary>
        public const float MusicFadeInSeconds = 0.35f;
        public const float MusicFadeOutSeconds = 1.5f;
        public const float DefaultHeadbangAngularSpeed = 15f;
        /// <summary>
        /// These extra seconds are added to the required playback, so a clip that is only just long
        /// enough still covers the fade-out.
        /// </summary>
        private const float BananaSongStartSafetyMarginSeconds = 0.15f;

        // Configured BPM values are clamped to this musically useful range.
        private const float MinimumUsefulBananaSongBpm = 20f;
        /// <summary>
        /// This range is applied in four places: BPM parsing, BPM lookup, headbang speed and log
        /// formatting.
        /// </summary>
        private const float MaximumUsefulBananaSongBpm = 400f;

        private static ConfigEntry<bool> bananaModeEnabledConfig;

        private static ConfigEntry<int> musicVolumeConfig;
        /// <summary>
        /// Tokens in this string are split on ; , | and whitespace-control characters alike. A song
        /// is therefore paired with its BPM by token order, not by which separator sits between
        /// them.
        /// </summary>
        private const string DefaultBananaSongAssetNames =
             "RTI_BananaSong_01;182;RTI_BananaSong_02;140;RTI_BananaSong_03;105;RTI_BananaSong_04;180,RTI_BananaSong_05;101";

        /// <summary>
        /// Effective Moshpit music volume. 0 is muted, 100 is normal full volume,
        /// and values above 100 add boost for native boombox music.
        /// </summary>
        public static int MusicVolume => Mathf.Clamp(musicVolumeConfig?.Value ?? 100, 0, 1000);

        public static bool BananaModeEnabled => bananaModeEnabledConfig?.Value ?? true;

        /// <summary>
        /// Backwards-compatible property name used by existing Moshpit code.
        /// The config key is now named Banana Mode because Moshpit uses banana
        /// songs when this is enabled.
        /// </summary>
        public static bool BananaSongsEnabled => BananaModeEnabled;

        /// <summary>
        /// List of Unity AudioClip asset names that Moshpit can use when Banana
        /// Mode is enabled. Song records can optionally include a BPM value
        /// after their asset name, separated by a semicolon/comma/pipe, for example:
        /// RTI_BananaSong_Chaos;128,RTI_BananaSong_Drive;174.
        /// Multiple song records are separated by commas, semicolons, pipes, or newlines.
        /// The asset names must match AudioClip asset names embedded in REPO.
        /// </summary>
        public static string BananaSongAssetNames => DefaultBananaSongAssetNames;

        /// <summary>
        /// Returns how much of a selected banana song must exist after the
        /// Moshpit offset. Moshpit music fades out at the end of the event, so
        /// the required playback is event duration + fade-out + a small safety
        /// margin. For example, a 60-second Moshpit requires 61.65s.
        /// </summary>
        public static float GetRequiredBananaSongPlaybackSeconds(float eventDuration)
        {
            // The event duration is floored at 0.1, so a zero or negative duration still requires
            // 0.1 + 1.5 + 0.15 = 1.75 seconds.
            return Mathf.Max(0.1f, eventDuration) + MusicFadeOutSeconds + BananaSongStartSafetyMarginSeconds;
        }

        /// <summary>
        /// Returns names in config order. Repeated names are merged case-insensitively during
        /// parsing, so each name appears only once.
        /// </summary>
        public static List<string> GetBananaSongAssetNames()
        {
            List<string> result = new List<string>();
            List<BananaSongConfigRecord> records = GetBananaSongConfigRecords();

            foreach (BananaSongConfigRecord record in records)
            {
                if (record == null || string.IsNullOrWhiteSpace(record.AssetName))
                    continue;

                result.Add(record.AssetName);
            }

            return result;
        }

        /// <summary>
        /// The match is trimmed and case-insensitive. Returns false for unknown names and for songs
        /// with no BPM, so a true result always carries a BPM from 20 to 400. The config string is
        /// re-parsed on every call.
        /// </summary>
        public static bool TryGetBananaSongBpmForAssetName(string assetName, out float bpm)
        {
            bpm = 0f;
            if (string.IsNullOrWhiteSpace(assetName))
                return false;

            List<BananaSongConfigRecord> records = GetBananaSongConfigRecords();
            foreach (BananaSongConfigRecord record in records)
            {
                if (record == null || string.IsNullOrWhiteSpace(record.AssetName))
                    continue;

                if (!string.Equals(record.AssetName, assetName.Trim(), StringComparison.OrdinalIgnoreCase))
                    continue;

                if (record.Bpm <= 0.001f)
                    return false;

                bpm = Mathf.Clamp(record.Bpm, MinimumUsefulBananaSongBpm, MaximumUsefulBananaSongBpm);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Zero or negative BPM falls back to DefaultHeadbangAngularSpeed.
        /// </summary>
        public static float GetHeadbangAngularSpeedForBpm(float bpm)
        {
            if (bpm <= 0.001f)
                return DefaultHeadbangAngularSpeed;

            float clampedBpm = Mathf.Clamp(bpm, MinimumUsefulBananaSongBpm, MaximumUsefulBananaSongBpm);
            // Converts beats per minute to an angular speed in radians per
            // second for the headbang oscillation.
            return Mathf.Clamp(clampedBpm / 60f * Mathf.PI * 2f, 0.1f, 60f);
        }

        public static string FormatBpmForLog(float bpm)
        {
            if (bpm <= 0.001f)
                return "not configured";

            // Invariant culture keeps the decimal point the same in logs on every locale.
            return Mathf.Clamp(bpm, MinimumUsefulBananaSongBpm, MaximumUsefulBananaSongBpm)
                .ToString("0.###", CultureInfo.InvariantCulture);
        }

        public static bool TryPickBananaSongAssetName(out string assetName, out string report)
        {
            // A required playback of 0 lets every loaded clip count as full-length, so the pick is
            // uniform across all loadable songs.
            return TryPickBananaSongAssetName(0f, out assetName, out _, out report);
        }

        public static bool TryPickBananaSongAssetName(float requiredPlaybackSeconds,
            out string assetName, out float startTime, out string report)
        {
            return TryPickBananaSongAssetName(requiredPlaybackSeconds, out assetName, out startTime, out _, out report);
        }

        /// <summary>
        /// Returns false only when Banana Mode is off, no records exist, or no clip loads.
        /// Otherwise it returns true even when no clip is long enough. The report is always set.
        /// </summary>
        public static bool TryPickBananaSongAssetName(float requiredPlaybackSeconds,
            out string assetName, out float startTime, out float bpm, out string report)
        {
            assetName = "";
            startTime = 0f;
            bpm = 0f;
            report = "";

            // Host-only finalizer. Clients never roll this; they use the asset
            // name already embedded in the event params.
            if (!BananaSongsEnabled)
            {
                report = "Moshpit Banana Mode is disabled by the Event - Moshpit config.";
                return false;
            }

            List<BananaSongConfigRecord> records = GetBananaSongConfigRecords();
            if (records.Count == 0)
            {
                report = "Banana Mode is enabled, but no Moshpit banana song asset names were configured.";
                return false;
            }

            List<BananaSongCandidate> loadedCandidates = new List<BananaSongCandidate>();
            List<BananaSongCandidate> fullLengthCandidates = new List<BananaSongCandidate>();
            StringBuilder missing = new StringBuilder();
            // A negative requirement is treated as 0.
            float requiredPlayback = Mathf.Max(0f, requiredPlaybackSeconds);
            foreach (BananaSongConfigRecord record in records)
            {
                if (record == null || string.IsNullOrWhiteSpace(record.AssetName))
                    continue;

                string normalizedAssetName = record.AssetName.Trim();
                // The clip is loaded here only to measure its length. Names that fail to load are
                // collected for the report instead of aborting the pick.
                AudioClip candidateClip = RepoAssets.LoadAssetExact<AudioClip>(normalizedAssetName);
                if (candidateClip == null)
                {
                    missing.AppendLine("Missing AudioClip asset: " + normalizedAssetName);
                    continue;
                }

                float length = 0f;
                // If reading the length throws, the clip counts as 0 seconds long. It stays
                // selectable, but only ahead of nothing longer.
                try { length = Mathf.Max(0f, candidateClip.length); }
                catch { length = 0f; }

                BananaSongCandidate candidate = new BananaSongCandidate
                {
                    AssetName = normalizedAssetName,
                    Clip = candidateClip,
                    Length = length,
                    Bpm = record.Bpm
                };
                loadedCandidates.Add(candidate);

                // The 0.001 tolerance lets a clip exactly as long as required qualify despite
                // float rounding.
                if (length + 0.001f >= requiredPlayback)
                    fullLengthCandidates.Add(candidate);
            }

            if (loadedCandidates.Count == 0)
            {
                report = "Banana Mode is enabled, but no configured Moshpit banana AudioClip asset could be loaded. Attempts: " + missing.ToString().TrimEnd();
                return false;
            }

            BananaSongCandidate selectedCandidate;
            if (fullLengthCandidates.Count > 0)
            {
                // Random.Range with int arguments excludes the upper bound, so every long-enough
                // candidate is equally likely. A single candidate skips the random call.
                int index = fullLengthCandidates.Count == 1 ? 0 : UnityEngine.Random.Range(0, fullLengthCandidates.Count);
                selectedCandidate = fullLengthCandidates[index];
            }
            else
            {
                // Fallback when nothing covers the required playback. The longest loaded clip
                // wins.
                selectedCandidate = PickLongestBananaSongCandidate(loadedCandidates);
            }

            assetName = selectedCandidate.AssetName;

            // Banana songs always play from 0 seconds. The BPM config is the
            // tuning source for Moshpit's headbang rate; it no longer routes
            // between separate start-time lists. Candidate selection already
            // prefers configured songs that are long enough for the Moshpit
            // duration plus fade-out, so no rolled offset is needed here.
            startTime = 0f;
            bpm = selectedCandidate.Bpm;

            // Recomputed for the report only. It is false exactly when the longest-clip fallback
            // was taken.
            bool endsBeforeEvent = selectedCandidate.Length + 0.001f >= requiredPlayback;
            StringBuilder sb = new StringBuilder();
            sb.Append("Selected host-authoritative banana song asset.");
            sb.Append(" Asset: "); sb.Append(selectedCandidate.AssetName);
            sb.Append("; Clip: ");
            sb.Append(selectedCandidate.Clip == null ? "unknown" : selectedCandidate.Clip.name);
            sb.Append("; Length: "); sb.Append(selectedCandidate.Length.ToString("0.###"));
            sb.Append("s; Required playback: "); sb.Append(requiredPlayback.ToString("0.###"));
            sb.Append("s; Start time forced to beginning: ");
            sb.Append(startTime.ToString("0.###"));
            sb.Append("s; BPM: ");
            sb.Append(FormatBpmForLog(bpm));
            sb.Append("; Headbang angular speed: ");
            sb.Append(GetHeadbangAngularSpeedForBpm(bpm).ToString("0.###"));
            sb.Append("; End-before-event avoided: "); sb.Append(endsBeforeEvent);
            if (!endsBeforeEvent)
            {
                sb.Append(". No configured banana song was long enough to cover the full Moshpit duration plus fade-out, so the longest available clip was selected from the beginning.");
            }
            string missingText = missing.ToString().TrimEnd();
            if (!string.IsNullOrWhiteSpace(missingText))
            {
                sb.Append(" Missing assets: ");
                sb.Append(missingText);
            }
            report = sb.ToString();
            return true;
        }

        public static AudioClip TryPickBananaSongClip(out string report)
        {
            float startTime;
            return TryPickBananaSongClip(0f, out startTime, out _, out report);
        }

        public static AudioClip TryPickBananaSongClip(float requiredPlaybackSeconds, out float startTime, out string report)
        {
            float bpm;
            return TryPickBananaSongClip(requiredPlaybackSeconds, out startTime, out bpm, out report);
        }

        /// <summary>
        /// Picks a name, then loads it through the same path clients use, passing true because the
        /// host's own pick implies Banana Mode is on. The clip is loaded a second time by name.
        /// </summary>
        public static AudioClip TryPickBananaSongClip(float requiredPlaybackSeconds, out float startTime, out float bpm, out string report)
        {
            startTime = 0f;
            bpm = 0f;
            report = "";

            string selectedAssetName;
            string pickReport;
            if (!TryPickBananaSongAssetName(requiredPlaybackSeconds, out selectedAssetName, out startTime, out bpm, out pickReport))
            {
                report = pickReport;
                return null;
            }

            string loadReport;
            AudioClip clip = TryLoadBananaSongClip(true, selectedAssetName, out loadReport);
            if (clip != null)
            {
                startTime = ClampBananaSongStartTime(startTime, clip, requiredPlaybackSeconds);
            }

            // The pick report and the load report are joined, so a load failure still shows what
            // was picked.
            report = pickReport + " " + loadReport;
            return clip;
        }

        /// <summary>
        /// Loader used on each client. It obeys the host's flag and asset name carried in the
        /// payload and ignores the local Banana Mode setting. A null return means native boombox
        /// music is used, as each report states.
        /// </summary>
        public static AudioClip TryLoadBananaSongClip(bool hostBananaModeEnabled, string hostSelectedAssetName, out string report)
        {
            report = "";

            if (!hostBananaModeEnabled)
            {
                report = "Banana Mode is disabled by the host. Native boombox music will be used.";
                return null;
            }

            if (string.IsNullOrWhiteSpace(hostSelectedAssetName))
            {
                report = "Banana Mode is enabled by the host, but no host-selected Moshpit song asset was provided. Native boombox music will be used.";
                return null;
            }

            string normalizedAssetName = hostSelectedAssetName.Trim();

            // The asset name must match exactly, and a clip the host could load may still be
            // absent on this client.
            AudioClip clip = RepoAssets.LoadAssetExact<AudioClip>(normalizedAssetName);
            if (clip == null)
            {
                report = "Banana Mode is enabled by the host, but this client could not load the selected Moshpit AudioClip asset: " + normalizedAssetName +
                         ". Native boombox music will be used.";
                return null;
            }

            report = "Loaded host-authoritative banana song audio clip. Asset: " + normalizedAssetName +
                     "; Clip: " + clip.name +
                     "; Length: " + clip.length.ToString("0.###") + "s.";
            return clip;
        }

        /// <summary>
        /// Returns the start offset for a banana song. Banana songs always
        /// start from the beginning, so this is always 0.
        /// </summary>
        public static float PickSafeBananaSongStartTime(float clipLength, float requiredPlaybackSeconds)
        {
            // Banana songs always start at 0 seconds. BPM config is only used
            // to tune the headbang speed, and the host picks a matching asset.
            return 0f;
        }

        public static float ClampBananaSongStartTime(float requestedStartTime, AudioClip clip, float requiredPlaybackSeconds)
        {
            // Banana songs always play from 0 seconds. This intentionally avoids
            // the older BPM-specific start-time lists because they were too
            // restrictive for the rolled song set.
            return 0f;
        }

        /// <summary>
        /// The caller guarantees a non-empty list, because it runs only after the loaded-candidates
        /// count check. The strict &gt; keeps the earliest candidate when lengths tie.
        /// </summary>
        private static BananaSongCandidate PickLongestBananaSongCandidate(List<BananaSongCandidate> candidates)
        {
            BananaSongCandidate best = candidates[0];
            foreach (BananaSongCandidate candidate in candidates)
            {
                if (candidate == null)
                    continue;

                if (candidate.Length > best.Length)
                    best = candidate;
            }

            return best;
        }

        private sealed class BananaSongCandidate
        {
            public string AssetName { get; set; } = "";
            public AudioClip Clip { get; set; } = null;
            public float Length { get; set; }
            public float Bpm { get; set; }
        }

        private sealed class BananaSongConfigRecord
        {
            public string AssetName { get; set; } = "";
            public float Bpm { get; set; }
        }

        /// <summary>
        /// Tokens are read in order. A numeric token sets the BPM of the most recent song name, and
        /// a number before any name is dropped. A later number overwrites an earlier one. A
        /// repeated name, matched case-insensitively, reuses its first record instead of adding a
        /// new one. A purely numeric asset name can never be recorded, because it parses as a BPM.
        /// </summary>
        private static List<BananaSongConfigRecord> GetBananaSongConfigRecords()
        {
            List<BananaSongConfigRecord> records = new List<BananaSongConfigRecord>();

            string raw = BananaSongAssetNames;
            if (string.IsNullOrWhiteSpace(raw))
                return records;

            // \r and \t are split on as well, so CRLF line endings and tabs do not end up inside
            // asset names.
            string[] rawTokens = raw.Split(new[] { ';', ',', '|', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            BananaSongConfigRecord current = null;

            // Supports simple entries like:
            // RTI_BananaSong_Chaos;128,RTI_BananaSong_Drive;174
            // and also standalone BPM-looking tokens after a song asset name so
            // old comma-separated config strings still parse.
            // BPM lives here in config instead of a separate start-time list,
            // because banana songs always start at 0 seconds now.
            foreach (string token in rawTokens)
            {
                string value = token.Trim();
                if (string.IsNullOrWhiteSpace(value))
                    continue;

                // A literal "bpm" label token is skipped. Numeric tokens are
                // applied as the BPM of the most recent song asset name.
                if (string.Equals(value, "bpm", StringComparison.OrdinalIgnoreCase))
                    continue;

                float parsedBpm;
                if (TryParseBpmToken(value, out parsedBpm))
                {
                    if (current != null)
                        current.Bpm = parsedBpm;
                    continue;
                }

                // For example, "A;120;a;90" yields one record, "A", with BPM 90.
                BananaSongConfigRecord existing = FindBananaSongConfigRecord(records, value);
                if (existing == null)
                {
                    existing = new BananaSongConfigRecord { AssetName = value, Bpm = 0f };
                    records.Add(existing);
                }
                current = existing;
            }

            return records;
        }

        private static BananaSongConfigRecord FindBananaSongConfigRecord(List<BananaSongConfigRecord> records, string assetName)
        {
            if (records == null || string.IsNullOrWhiteSpace(assetName))
                return null;

            foreach (BananaSongConfigRecord record in records)
            {
                if (record == null || string.IsNullOrWhiteSpace(record.AssetName))
                    continue;

                if (string.Equals(record.AssetName, assetName.Trim(), StringComparison.OrdinalIgnoreCase))
                    return record;
            }

            return null;
        }

        private static bool TryParseBpmToken(string value, out float bpm)
        {
            bpm = 0f;
            if (string.IsNullOrWhiteSpace(value))
                return false;

            string normalized = value.Trim();
            // Invariant culture is tried first, so "128.5" parses on every locale.
            // NumberStyles.Float also accepts exponents, so "1e2" reads as 100.
            if (!(float.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out bpm) ||
                  float.TryParse(normalized, out bpm)))
            {
                return false;
            }

            // A token of 0 or below returns false, so the caller then treats it as an asset name.
            if (bpm <= 0.001f)
            {
                bpm = 0f;
                return false;
            }

            // For example, 10 becomes 20 and 500 becomes 400.
            bpm = Mathf.Clamp(bpm, MinimumUsefulBananaSongBpm, MaximumUsefulBananaSongBpm);
            return true;
        }

        public static void BindConfigs(ConfigFile config)
        {
            // This option only takes effect when the HOST starts the Moshpit
            // event. The host value is snapshotted into the item payload and all
            // clients obey that payload, rather than applying their own local
            // file value.
            bananaModeEnabledConfig = ConfigFileOrderManager.Bind(config, "Event - Moshpit", "Banana Mode", true,
                "Host-authoritative. If enabled on the host, Moshpit uses Banana songs for every player. If disabled on the host, Moshpit uses vanilla boombox music for every player. Client-local values do not control the active effect.");

            musicVolumeConfig = ConfigFileOrderManager.Bind(config, "Event - Moshpit", "Music Volume", 150,
                new ConfigDescription("Volume applied to the Moshpit boombox music. 0 is muted, 100 is normal full volume. Values above 100 add layered boost AudioSources for native boombox music. Banana Mode songs are kept on a single AudioSource and capped at normal full volume to avoid first-play phasing/double-track artefacts. The audible range is hardcoded from the Moshpit effect radius: full volume inside the radius, half volume 1 unit beyond it, and silent 5 units after that. Moshpit music fades in over 0.35 seconds and fades out over 1.5 seconds."));
        }
    }
}
