/*
 * Backs the donation and boon effects with reflection-driven helpers. A configured text range such
 * as "2 to 5" is turned into one float. The level's total money is found by reading numeric
 * members off RunManager, the current level, LevelGenerator and, as a last resort, every loaded
 * MonoBehaviour whose type or object name looks both level- and money-related. A hit from that
 * last scan is stored in the cachedDonationMoney fields with the level key; the cache is tried
 * first and dropped when the level key changes. A spawned valuable gets its dollar value through
 * direct member writes, a local call of DollarValueSetRPC, a second round of writes and a Photon
 * broadcast, while item selection picks a name from common/rare lists or by weights and resolves
 * it to an Item.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using BepInEx;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RepoTwitchIntegration
{
    public static partial class RepoBoonExecutor
    {
        /// <summary>
        /// Turns a raw donation amount into a float. Boxed float, double, int and long are taken
        /// directly, and anything else is parsed from its ToString text with float.TryParse. A null
        /// input returns false with value 0.
        /// </summary>
        private static bool TryDonationValueToFloat(object? rawValue, out float value)
        {
            value = 0f;

            if (rawValue == null)
            {
                return false;
            }

            if (rawValue is float numericFloat)
            {
                value = numericFloat;
                return true;
            }

            if (rawValue is double numericDouble)
            {
                // A double outside the float range becomes positive or negative infinity through
                // this cast.
                value = (float)numericDouble;
                return true;
            }

            if (rawValue is int numericInt)
            {
                value = numericInt;
                return true;
            }

            if (rawValue is long numericLong)
            {
                value = numericLong;
                return true;
            }

            // Covers boxed strings and other numeric types such as short or decimal; text that
            // does not parse leaves value at 0 and returns false.
            return float.TryParse(rawValue.ToString(), out value);
        }

        /// <summary>
        /// Reads a config value that is either one number or a min-max range and returns one float
        /// from it; on any failure selectedValue keeps fallbackValue and report says which part
        /// failed.
        /// </summary>
        private static bool TryPickFloatFromConfigRange(string rawValue, float fallbackValue, out float selectedValue, out string report)
        {
            selectedValue = fallbackValue;
            report = "";

            // A blank setting is replaced by the fallback written in invariant culture with up to
            // three decimals, so fallback 1.5 becomes "1.5" and is then parsed like any configured
            // single value.
            string cleaned = string.IsNullOrWhiteSpace(rawValue) ? fallbackValue.ToString("0.###", CultureInfo.InvariantCulture) : rawValue.Trim();

            // Normalises separators to one hyphen and removes every remaining space: "2 to 5" and
            // "2 – 5" both become "2-5", and "10 - 20" becomes "10-20".
            cleaned = cleaned
                .Replace(" to ", "-", StringComparison.OrdinalIgnoreCase)
                .Replace(" – ", "-")
                .Replace(" — ", "-")
                .Replace(" ", "");

            // Empty pieces are dropped, so "-" alone gives no parts and "3-" leaves just the
            // minimum; any parts past the second are ignored.
            string[] parts = cleaned.Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries);

            if (parts.Length == 0)
            {
                report = "No numeric range parts were found. Raw value: " + rawValue;
                return false;
            }

            if (!RtiMimicEventOptions.TryParseFloat(parts[0], out float firstValue))
            {
                report = "Could not parse minimum value. Raw value: " + rawValue;
                return false;
            }

            // With only one part the maximum equals the minimum, which sends the value through the
            // single-value branch below.
            float secondValue = firstValue;

            if (parts.Length >= 2 && !RtiMimicEventOptions.TryParseFloat(parts[1], out secondValue))
            {
                report = "Could not parse maximum value. Raw value: " + rawValue;
                return false;
            }

            // Reversed ranges are accepted: "8-3" is swapped to minimum 3 and maximum 8.
            if (secondValue < firstValue)
            {
                float temp = firstValue;
                firstValue = secondValue;
                secondValue = temp;
            }

            // Bounds closer than 0.001 are treated as one value, so the result is exactly the
            // minimum instead of a random draw across a negligible span.
            if (Mathf.Abs(secondValue - firstValue) < 0.001f)
            {
                selectedValue = firstValue;
                report = "Selected single configured value: " + selectedValue.ToString("0.###");
                return true;
            }

            // UnityEngine.Random.Range with float arguments can return either bound, so "2-5"
            // yields any value from 2 to 5 inclusive.
            selectedValue = UnityEngine.Random.Range(firstValue, secondValue);

            report =
                "Selected random value from configured range.\n" +
                "    Raw value: " + rawValue + "\n" +
                "    Minimum: " + firstValue.ToString("0.###") + "\n" +
                "    Maximum: " + secondValue.ToString("0.###") + "\n" +
                "    Selected: " + selectedValue.ToString("0.###");

            return true;
        }

        /// <summary>
        /// Finds a positive total-money figure for the current level. It tries the cached behaviour
        /// member, then preferred member names on the run and level objects, then any likely-named
        /// member on those objects, and finally a scan of loaded behaviours. The first positive
        /// value wins, and report records which path produced it.
        /// </summary>
        private static bool TryGetTotalMoneyAvailableInLevel(out float totalMoneyAvailableInLevel, out string report)
        {
            totalMoneyAvailableInLevel = 0f;
            report = "";

            // Only the level key from the snapshot is used; it decides whether the cached
            // behaviour still belongs to the current level.
            RtiPlayableLevelGate.TryGetSnapshot(out string currentLevelKey, out _);

            // The cache is used only when it was recorded for the current level key, its member
            // still reads as a number and that number is above zero; a zero or unreadable value
            // falls through to a fresh search without clearing the cache.
            if (cachedDonationMoneyBehaviour != null
                && !string.IsNullOrWhiteSpace(cachedDonationMoneyMemberName)
                && string.Equals(cachedDonationMoneyLevelKey, currentLevelKey, StringComparison.OrdinalIgnoreCase)
                && TryGetNumericMemberValue(
                    cachedDonationMoneyBehaviour,
                    cachedDonationMoneyMemberName,
                    out float cachedValue,
                    out string cachedMemberReport)
                && cachedValue > 0f)
            {
                totalMoneyAvailableInLevel = cachedValue;
                report =
                    "Resolved from cached loaded behaviour member.\n" +
                    "    Object: " + cachedDonationMoneyBehaviour.gameObject.name + "\n" +
                    "    Type: " + cachedDonationMoneyBehaviour.GetType().FullName + "\n" +
                    "    Member: " + cachedDonationMoneyMemberName + "\n" +
                    "    Member report: " + cachedMemberReport;
                return true;
            }

            // Entering a new level drops the cached behaviour and records the new key, so a
            // behaviour from the previous level is not read again; a null key is stored as an
            // empty string.
            if (!string.Equals(cachedDonationMoneyLevelKey, currentLevelKey, StringComparison.OrdinalIgnoreCase))
            {
                cachedDonationMoneyBehaviour = null;
                cachedDonationMoneyMemberName = "";
                cachedDonationMoneyLevelKey = currentLevelKey ?? "";
            }

            // Candidates are checked in insertion order, so RunManager wins over its current
            // level, which wins over LevelGenerator, when several expose a positive value.
            List<object> candidateObjects = new List<object>();

            if (RunManager.instance != null)
            {
                candidateObjects.Add(RunManager.instance);

                if (RunManager.instance.levelCurrent != null)
                {
                    candidateObjects.Add(RunManager.instance.levelCurrent);
                }
            }

            if (LevelGenerator.Instance != null)
            {
                candidateObjects.Add(LevelGenerator.Instance);
            }

            // Exact, case-sensitive names tried on each candidate in this order; the first one
            // that reads as a positive number ends the search.
            string[] preferredMemberNames =
            {
                "TotalMoneyAvailableInLevel",
                "totalMoneyAvailableInLevel",
                "totalMoneyAvailable",
                "TotalMoneyAvailable",
                "moneyAvailable",
                "MoneyAvailable",
                "valuableTotal",
                "ValuableTotal",
                "totalValue",
                "TotalValue",
                "totalMoney",
                "TotalMoney"
            };

            foreach (object candidate in candidateObjects)
            {
                if (candidate == null)
                {
                    continue;
                }

                foreach (string memberName in preferredMemberNames)
                {
                    if (!TryGetNumericMemberValue(candidate, memberName, out float value, out string memberReport))
                    {
                        continue;
                    }

                    // Zero and negative readings are skipped, so a member that exists but holds no
                    // amount does not count as a result.
                    if (value <= 0f)
                    {
                        continue;
                    }

                    totalMoneyAvailableInLevel = value;

                    report =
                        "Resolved from preferred member.\n" +
                        "    Object: " + candidate.GetType().Name + "\n" +
                        "    Member: " + memberName + "\n" +
                        "    Member report: " + memberReport;

                    return true;
                }
            }

            // Second pass over the same candidates using the IsLikelyTotalMoneyName heuristic;
            // nothing found by this pass or the previous one is cached.
            foreach (object candidate in candidateObjects)
            {
                if (candidate == null)
                {
                    continue;
                }

                if (!TryFindLikelyTotalMoneyMember(candidate, out float likelyValue, out string memberName, out string likelyReport))
                {
                    continue;
                }

                if (likelyValue <= 0f)
                {
                    continue;
                }

                totalMoneyAvailableInLevel = likelyValue;

                report =
                    "Resolved from likely money/value member.\n" +
                    "    Object: " + candidate.GetType().Name + "\n" +
                    "    Member report: " + likelyReport;

                return true;
            }

            // Last resort, and the only path that writes the cache, so later calls in the same
            // level can skip the scan.
            if (TryGetTotalMoneyAvailableFromLoadedBehaviours(out totalMoneyAvailableInLevel, out string loadedBehaviourReport))
            {
                report = loadedBehaviourReport;
                return true;
            }

            // The loaded-behaviour report is appended so the log shows which candidates were
            // examined and rejected.
            report =
                "Could not find TotalMoneyAvailableInLevel on RunManager, current level, LevelGenerator, or loaded level/value managers.\n" +
                "    Loaded behaviour scan: " + loadedBehaviourReport;

            return false;
        }

        /// <summary>
        /// Scans every loaded MonoBehaviour, inactive ones included, for a money total, limited to
        /// behaviours whose type or object name passes DonationTypeCouldHoldTotalMoneyAvailable.
        /// The first positive hit is returned and written into the cache fields along with the
        /// current level key.
        /// </summary>
        private static bool TryGetTotalMoneyAvailableFromLoadedBehaviours(out float totalMoneyAvailableInLevel, out string report)
        {
            totalMoneyAvailableInLevel = 0f;
            report = "";

            StringBuilder scanLog = new StringBuilder();
            MonoBehaviour[] allBehaviours;

            try
            {
                // Sorting by instance ID makes repeated scans visit behaviours in the same order;
                // an enumeration exception is turned into a false result with the message in
                // report.
                allBehaviours = UnityEngine.Object.FindObjectsByType<MonoBehaviour>(
                    FindObjectsInactive.Include,
                    FindObjectsSortMode.InstanceID);
            }
            catch (Exception ex)
            {
                report = "Could not enumerate loaded MonoBehaviours while searching for total money available: " + ex.Message;
                return false;
            }

            // A longer list than the run/level candidates use, adding level- and valuable-oriented
            // spellings; matching is exact and case-sensitive.
            string[] preferredMemberNames =
            {
                "TotalMoneyAvailableInLevel",
                "totalMoneyAvailableInLevel",
                "totalMoneyAvailable",
                "TotalMoneyAvailable",
                "moneyAvailableInLevel",
                "MoneyAvailableInLevel",
                "moneyAvailable",
                "MoneyAvailable",
                "totalValuablesInLevel",
                "TotalValuablesInLevel",
                "totalValuableValueInLevel",
                "TotalValuableValueInLevel",
                "totalValuableValue",
                "TotalValuableValue",
                "valuableTotal",
                "ValuableTotal",
                "totalValueInLevel",
                "TotalValueInLevel",
                "totalValue",
                "TotalValue",
                "levelValue",
                "LevelValue",
                "levelMoney",
                "LevelMoney",
                "levelTotalMoney",
                "LevelTotalMoney"
            };

            foreach (MonoBehaviour behaviour in allBehaviours)
            {
                // Unity's overloaded equality also treats destroyed objects as null, so behaviours
                // destroyed since enumeration are skipped.
                if (behaviour == null)
                {
                    continue;
                }

                // The full type name is preferred, falling back to the short name; it is
                // lower-cased together with the object name by the filter.
                string typeName = behaviour.GetType().FullName ?? behaviour.GetType().Name ?? "";
                string objectName = behaviour.gameObject == null ? "" : behaviour.gameObject.name;

                if (!DonationTypeCouldHoldTotalMoneyAvailable(typeName, objectName))
                {
                    continue;
                }

                // Per behaviour the preferred names are tried before the heuristic scan, and a
                // behaviour yielding nothing positive is logged and passed over.
                foreach (string memberName in preferredMemberNames)
                {
                    if (!TryGetNumericMemberValue(behaviour, memberName, out float value, out string memberReport))
                    {
                        continue;
                    }

                    if (value <= 0f)
                    {
                        continue;
                    }

                    totalMoneyAvailableInLevel = value;
                    cachedDonationMoneyBehaviour = behaviour;
                    cachedDonationMoneyMemberName = memberName;
                    // The key is fetched again here, so the cache is tagged with the level current
                    // at the moment the value was found.
                    RtiPlayableLevelGate.TryGetSnapshot(out cachedDonationMoneyLevelKey, out _);

                    report =
                        "Resolved TotalMoneyAvailableInLevel from loaded behaviour preferred member.\n" +
                        "    Object: " + objectName + "\n" +
                        "    Type: " + typeName + "\n" +
                        "    Member: " + memberName + "\n" +
                        "    Member report: " + memberReport;

                    return true;
                }

                if (TryFindLikelyTotalMoneyMember(behaviour, out float likelyValue, out string likelyMemberName, out string likelyMemberReport)
                    && likelyValue > 0f)
                {
                    totalMoneyAvailableInLevel = likelyValue;

                    cachedDonationMoneyBehaviour = behaviour;
                    cachedDonationMoneyMemberName = likelyMemberName;
                    RtiPlayableLevelGate.TryGetSnapshot(out cachedDonationMoneyLevelKey, out _);

                    report =
                        "Resolved TotalMoneyAvailableInLevel from loaded behaviour likely money/value member.\n" +
                        "    Object: " + objectName + "\n" +
                        "    Type: " + typeName + "\n" +
                        "    Member report: " + likelyMemberReport;

                    return true;
                }

                // The length is checked before appending, so the log stops growing once it reaches
                // 2500 characters and may overshoot by one line.
                if (scanLog.Length < 2500)
                {
                    scanLog.AppendLine("    - Candidate " + objectName + " / " + typeName + " had no usable total money member.");
                }
            }

            report =
                "No loaded behaviour with a likely level/value-manager type exposed a positive total money value.\n" +
                scanLog.ToString().TrimEnd();

            return false;
        }

        /// <summary>
        /// Decides by substring matching on the lower-cased "type object" text: anything mentioning
        /// valuableobject, physgrab, player or enemy is rejected outright, and otherwise both a
        /// money word and a level word must appear. For example "HaulManager" passes through haul
        /// and manager, while "ValueTracker" with an unrelated object name fails for lack of a
        /// level word.
        /// </summary>
        private static bool DonationTypeCouldHoldTotalMoneyAvailable(string typeName, string objectName)
        {
            string text = (typeName + " " + objectName).ToLowerInvariant();

            bool looksLikePlayer = text.Contains("valuableobject")
                || text.Contains("physgrab")
                || text.Contains("player")
                || text.Contains("enemy");

            if (looksLikePlayer)
            {
                return false;
            }

            bool moneyOrValueRelated = text.Contains("valuable")
                || text.Contains("money")
                || text.Contains("dollar")
                || text.Contains("value")
                || text.Contains("haul")
                || text.Contains("quota")
                || text.Contains("extraction");

            // Short words such as run and round match anywhere in the text, including inside
            // longer words.
            bool levelRelated = text.Contains("level")
                || text.Contains("run")
                || text.Contains("director")
                || text.Contains("manager")
                || text.Contains("generator")
                || text.Contains("stats")
                || text.Contains("objective")
                || text.Contains("round");

            return moneyOrValueRelated && levelRelated;
        }

        /// <summary>
        /// Reads an instance field or property of exactly this name, public or not, and converts it
        /// with TryConvertObjectToFloat. A field that exists but does not convert does not end the
        /// lookup; a property of the same name is tried next. Indexed properties are skipped, and
        /// an exception thrown by a getter is not caught here.
        /// </summary>
        private static bool TryGetNumericMemberValue(object target, string memberName, out float value, out string report)
        {
            value = 0f;
            report = "";

            if (target == null || string.IsNullOrWhiteSpace(memberName))
            {
                report = "Target or member name was blank.";
                return false;
            }

            Type type = target.GetType();

            FieldInfo? field = type.GetField(
                memberName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            if (field != null)
            {
                object? rawValue = field.GetValue(target);

                if (TryConvertObjectToFloat(rawValue, out value))
                {
                    // The report rounds to two decimals for display only; value itself keeps full
                    // precision.
                    report = "Read field " + field.Name + " = " + value.ToString("0.##");
                    return true;
                }
            }

            PropertyInfo? property = type.GetProperty(
                memberName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            if (property != null && property.GetIndexParameters().Length == 0)
            {
                object? rawValue = property.GetValue(target);

                if (TryConvertObjectToFloat(rawValue, out value))
                {
                    report = "Read property " + property.Name + " = " + value.ToString("0.##");
                    return true;
                }
            }

            report = "No numeric field/property matched " + memberName + " on " + type.Name + ".";
            return false;
        }

        /// <summary>
        /// Heuristic fallback that walks every instance field, then every instance property, taking
        /// the first whose name passes IsLikelyTotalMoneyName and whose value converts to a
        /// positive number. Reflection does not promise a member order, so when several qualify the
        /// one taken is whichever is listed first.
        /// </summary>
        private static bool TryFindLikelyTotalMoneyMember(object target, out float value, out string memberName, out string report)
        {
            value = 0f;
            memberName = "";
            report = "";

            if (target == null)
            {
                report = "Target was null.";
                return false;
            }

            Type type = target.GetType();

            FieldInfo[] fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            foreach (FieldInfo field in fields)
            {
                if (!IsLikelyTotalMoneyName(field.Name))
                {
                    continue;
                }

                object? rawValue = field.GetValue(target);

                if (TryConvertObjectToFloat(rawValue, out value) && value > 0f)
                {
                    memberName = field.Name;
                    report = "Read likely field " + field.Name + " = " + value.ToString("0.##");
                    return true;
                }
            }

            PropertyInfo[] properties = type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            foreach (PropertyInfo property in properties)
            {
                if (!IsLikelyTotalMoneyName(property.Name))
                {
                    continue;
                }

                // Indexers need arguments and cannot be read with a plain GetValue, so they are
                // passed over.
                if (property.GetIndexParameters().Length != 0)
                {
                    continue;
                }

                object? rawValue = property.GetValue(target);

                if (TryConvertObjectToFloat(rawValue, out value) && value > 0f)
                {
                    memberName = property.Name;
                    report = "Read likely property " + property.Name + " = " + value.ToString("0.##");
                    return true;
                }
            }

            report = "No likely total money/value members found on " + type.Name + ".";
            return false;
        }

        /// <summary>
        /// Requires one word from each group anywhere in the lower-cased name: "totalValue" and
        /// "levelMoney" pass, "moneyDropChance" fails for lack of an amount word, and "totalCount"
        /// fails for lack of a money word.
        /// </summary>
        private static bool IsLikelyTotalMoneyName(string memberName)
        {
            if (string.IsNullOrWhiteSpace(memberName))
            {
                return false;
            }

            string lower = memberName.ToLowerInvariant();

            bool moneyRelated = lower.Contains("money")
                || lower.Contains("value")
                || lower.Contains("valuable");

            bool amountRelated = lower.Contains("total")
                || lower.Contains("available")
                || lower.Contains("level");

            return moneyRelated && amountRelated;
        }

        /// <summary>
        /// Same conversion rules as TryDonationValueToFloat in a different type order; other types
        /// are parsed from their ToString text using the current culture's number format.
        /// </summary>
        private static bool TryConvertObjectToFloat(object? rawValue, out float value)
        {
            value = 0f;

            if (rawValue == null)
            {
                return false;
            }

            if (rawValue is int intValue)
            {
                value = intValue;
                return true;
            }

            if (rawValue is float floatValue)
            {
                value = floatValue;
                return true;
            }

            if (rawValue is double doubleValue)
            {
                value = (float)doubleValue;
                return true;
            }

            if (rawValue is long longValue)
            {
                value = longValue;
                return true;
            }

            if (float.TryParse(rawValue.ToString(), out float parsedValue))
            {
                value = parsedValue;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Pushes a donation amount onto the ValuableObject found for a spawned object through
        /// every route available: direct member writes, a local call of DollarValueSetRPC, a repeat
        /// of the writes, and a Photon broadcast of the same RPC. Returns true if any route took
        /// effect, and report lists the counts and flags.
        /// </summary>
        private static bool TryApplyDonationValueToSpawnedValuable(GameObject spawnedObject, int targetValue, out string report)
        {
            report = "";

            if (spawnedObject == null)
            {
                report = "Spawned object was null.";
                return false;
            }

            // Looked up by the type name "ValuableObject"; a spawn without such a component fails
            // here before any write.
            Component? valuableObject = FindComponentByTypeNameInParentsOrChildren(spawnedObject, "ValuableObject");

            if (valuableObject == null)
            {
                report = "Could not find ValuableObject component on spawned surplus object.";
                return false;
            }

            // The value is floored at 1, so a target of 0 or below applies 1, and the int members
            // receive it rounded, e.g. 250 stays 250.
            float appliedValue = Mathf.Max(1f, targetValue);
            // These counters reflect only the first round of writes; the repeat writes after the
            // direct call are not counted.
            int numericMembersSet = 0;
            int boolMembersSet = 0;
            bool directRpcInvoked = false;
            bool photonRpcBroadcast = false;

            if (TrySetNumericMemberValue(valuableObject, "dollarValueOverride", Mathf.RoundToInt(appliedValue)))
            {
                numericMembersSet++;
            }

            if (TrySetNumericMemberValue(valuableObject, "dollarValueCurrent", Mathf.RoundToInt(appliedValue)))
            {
                numericMembersSet++;
            }

            if (TrySetNumericMemberValue(valuableObject, "dollarValueOriginal", Mathf.RoundToInt(appliedValue)))
            {
                numericMembersSet++;
            }

            if (TrySetBoolMemberValue(valuableObject, "dollarValueSet", true))
            {
                boolMembersSet++;
            }

            // Runs on this machine whether or not a network room exists, with the float value as
            // the first argument.
            directRpcInvoked = TryInvokeDollarValueSetRpcDirect(valuableObject, appliedValue);

            // The same members are written again after the direct call so they end up holding the
            // applied value whatever the invoked method assigned.
            TrySetNumericMemberValue(valuableObject, "dollarValueOverride", Mathf.RoundToInt(appliedValue));
            TrySetNumericMemberValue(valuableObject, "dollarValueCurrent", Mathf.RoundToInt(appliedValue));
            TrySetNumericMemberValue(valuableObject, "dollarValueOriginal", Mathf.RoundToInt(appliedValue));
            TrySetBoolMemberValue(valuableObject, "dollarValueSet", true);

            // Broadcast last, after local state is set; it happens only inside a Photon room.
            photonRpcBroadcast = TryBroadcastDollarValueSetRpc(valuableObject, appliedValue);

            report =
                "Applied Donation value to ValuableObject.\n" +
                "    Object: " + valuableObject.gameObject.name + "\n" +
                "    Target value: " + targetValue + "\n" +
                "    Applied value: " + appliedValue.ToString("0.##") + "\n" +
                "    Numeric members set: " + numericMembersSet + "\n" +
                "    Bool members set: " + boolMembersSet + "\n" +
                "    Direct DollarValueSetRPC invoked: " + directRpcInvoked + "\n" +
                "    Photon DollarValueSetRPC broadcast: " + photonRpcBroadcast;

            return numericMembersSet > 0 || boolMembersSet > 0 || directRpcInvoked || photonRpcBroadcast;
        }

        /// <summary>
        /// Coroutine that waits two frames and then a tenth of a second before applying the value,
        /// so the write lands after the spawned object has been through its first frames; the
        /// outcome is logged only with extended logging on.
        /// </summary>
        private static IEnumerator ApplyDonationValueAfterSpawnDelay(GameObject spawnedObject, int targetValue)
        {
            yield return null;
            yield return null;
            yield return new WaitForSeconds(0.10f);

            // The object may have been destroyed during the wait; Unity's null check catches that
            // and the coroutine ends without applying anything.
            if (spawnedObject == null)
            {
                yield break;
            }

            TryApplyDonationValueToSpawnedValuable(spawnedObject, targetValue, out string delayedReport);

            if (Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "RTI delayed Donation value apply:\n" +
                    "  Object: " + spawnedObject.name + "\n" +
                    "  Target value: " + targetValue + "\n" +
                    "  Report: " + delayedReport);
            }
        }

        /// <summary>
        /// Sets a bool field, or failing that a writable non-indexed bool property, of exactly this
        /// name; the member type must be bool exactly, and a write that throws is swallowed so the
        /// property route can still be tried.
        /// </summary>
        private static bool TrySetBoolMemberValue(object target, string memberName, bool value)
        {
            if (target == null || string.IsNullOrWhiteSpace(memberName))
            {
                return false;
            }

            Type type = target.GetType();

            FieldInfo? field = type.GetField(
                memberName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            if (field != null && field.FieldType == typeof(bool))
            {
                try
                {
                    field.SetValue(target, value);
                    return true;
                }
                catch
                {
                }
            }

            PropertyInfo? property = type.GetProperty(
                memberName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            if (property != null
                && property.CanWrite
                && property.GetIndexParameters().Length == 0
                && property.PropertyType == typeof(bool))
            {
                try
                {
                    property.SetValue(target, value);
                    return true;
                }
                catch
                {
                }
            }

            return false;
        }

        /// <summary>
        /// Calls the component's own DollarValueSetRPC through reflection with no network involved.
        /// Only a method with exactly two parameters is accepted: the first receives the float and
        /// the second its type's default, a zero-initialised instance for a value type or null
        /// otherwise. A missing method, an ambiguous name, a mismatch or an exception in the call
        /// returns false, logged only with extended logging.
        /// </summary>
        private static bool TryInvokeDollarValueSetRpcDirect(Component valuableObject, float value)
        {
            if (valuableObject == null)
            {
                return false;
            }

            Type type = valuableObject.GetType();

            const BindingFlags flags =
                BindingFlags.Instance |
                BindingFlags.Public |
                BindingFlags.NonPublic;

            try
            {
                MethodInfo? method = type.GetMethod("DollarValueSetRPC", flags);

                if (method == null)
                {
                    return false;
                }

                ParameterInfo[] parameters = method.GetParameters();

                if (parameters.Length != 2)
                {
                    return false;
                }

                object? secondParameterValue = null;

                if (parameters[1].ParameterType.IsValueType)
                {
                    secondParameterValue = Activator.CreateInstance(parameters[1].ParameterType);
                }

                // Invoke throws if the first parameter cannot take a float, and the catch below
                // turns that into false.
                method.Invoke(valuableObject, new object?[] { value, secondParameterValue });
                return true;
            }
            catch (Exception ex)
            {
                if (Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogInfo("RTI direct DollarValueSetRPC invoke failed: " + ex.Message);
                }
            }

            return false;
        }

        /// <summary>
        /// Sends DollarValueSetRPC through the nearest PhotonView, searching the component's own
        /// object, then its parents, then its children including inactive ones. RpcTarget.All
        /// includes the local client, so this object receives the call too. True means the RPC was
        /// issued, not that any client handled it; outside a room nothing is sent.
        /// </summary>
        private static bool TryBroadcastDollarValueSetRpc(Component valuableObject, float value)
        {
            if (valuableObject == null)
            {
                return false;
            }

            try
            {
                if (!PhotonNetwork.InRoom)
                {
                    return false;
                }

                PhotonView? photonView = valuableObject.GetComponent<PhotonView>();

                if (photonView == null)
                {
                    photonView = valuableObject.GetComponentInParent<PhotonView>();
                }

                if (photonView == null)
                {
                    photonView = valuableObject.GetComponentInChildren<PhotonView>(true);
                }

                if (photonView == null)
                {
                    return false;
                }

                // The amount goes out as the single RPC argument.
                photonView.RPC("DollarValueSetRPC", RpcTarget.All, value);
                return true;
            }
            catch (Exception ex)
            {
                if (Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogInfo("RTI Photon DollarValueSetRPC broadcast failed: " + ex.Message);
                }
            }

            return false;
        }

        /// <summary>
        /// Invokes the first instance method whose name matches case-insensitively and that takes
        /// zero or one parameter. A zero-parameter match is called without the value; a
        /// one-parameter match gets the value converted by ConvertDonationRuntimeValue. Any
        /// exception, including a failed conversion, returns false without trying further
        /// overloads, and the overload order comes from reflection.
        /// </summary>
        private static bool TryInvokeValueMethod(object target, string methodName, int value)
        {
            if (target == null || string.IsNullOrWhiteSpace(methodName))
            {
                return false;
            }

            try
            {
                Type type = target.GetType();

                MethodInfo[] methods = type.GetMethods(
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                foreach (MethodInfo method in methods)
                {
                    if (!string.Equals(method.Name, methodName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    ParameterInfo[] parameters = method.GetParameters();

                    if (parameters.Length == 0)
                    {
                        method.Invoke(target, null);
                        return true;
                    }

                    if (parameters.Length != 1)
                    {
                        continue;
                    }

                    object? convertedValue = ConvertDonationRuntimeValue(value, parameters[0].ParameterType);
                    method.Invoke(target, new object?[] { convertedValue });

                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Adapts a value to a parameter type: a null target type passes the value through, a null
        /// value becomes the default for value types or null otherwise, an assignable value is
        /// returned unchanged, and common primitives go through Convert. For example int 5 to float
        /// gives 5f, and double 2.5 to int gives 2 because Convert.ToInt32 rounds halves to even.
        /// Anything else goes to Convert.ChangeType, which throws for values it cannot convert.
        /// </summary>
        private static object? ConvertDonationRuntimeValue(object? value, Type? targetType)
        {
            if (targetType == null)
            {
                return value;
            }

            if (value == null)
            {
                return targetType.IsValueType ? Activator.CreateInstance(targetType) : null;
            }

            Type sourceType = value.GetType();

            if (targetType.IsAssignableFrom(sourceType))
            {
                return value;
            }

            if (targetType == typeof(float))
            {
                return Convert.ToSingle(value);
            }

            if (targetType == typeof(double))
            {
                return Convert.ToDouble(value);
            }

            if (targetType == typeof(int))
            {
                return Convert.ToInt32(value);
            }

            if (targetType == typeof(bool))
            {
                return Convert.ToBoolean(value);
            }

            if (targetType == typeof(string))
            {
                return value.ToString() ?? "";
            }

            return Convert.ChangeType(value, targetType);
        }

        /// <summary>
        /// Writes an int into a field or property of exactly this name when its type is int, float
        /// or double, casting as needed. The field is tried first; a missing field, a field of
        /// another type or a failed write moves on to a writable non-indexed property. Members of
        /// other types, such as long, are left unwritten and give false.
        /// </summary>
        private static bool TrySetNumericMemberValue(object target, string memberName, int value)
        {
            if (target == null || string.IsNullOrWhiteSpace(memberName))
            {
                return false;
            }

            Type type = target.GetType();

            FieldInfo? field = type.GetField(
                memberName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            if (field != null)
            {
                try
                {
                    if (field.FieldType == typeof(int))
                    {
                        field.SetValue(target, value);
                        return true;
                    }

                    if (field.FieldType == typeof(float))
                    {
                        field.SetValue(target, (float)value);
                        return true;
                    }

                    if (field.FieldType == typeof(double))
                    {
                        field.SetValue(target, (double)value);
                        return true;
                    }
                }
                catch
                {
                }
            }

            PropertyInfo? property = type.GetProperty(
                memberName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            if (property != null
                && property.CanWrite
                && property.GetIndexParameters().Length == 0)
            {
                try
                {
                    if (property.PropertyType == typeof(int))
                    {
                        property.SetValue(target, value);
                        return true;
                    }

                    if (property.PropertyType == typeof(float))
                    {
                        property.SetValue(target, (float)value);
                        return true;
                    }

                    if (property.PropertyType == typeof(double))
                    {
                        property.SetValue(target, (double)value);
                        return true;
                    }
                }
                catch
                {
                }
            }

            return false;
        }

        /// <summary>
        /// Chooses which configured item to spawn for a boon. Without common/rare selection it
        /// defers to the weighted PickConfiguredAssetName; otherwise it rolls against
        /// RareChancePercent and picks uniformly from the rare or common list. An empty name with a
        /// report is returned when nothing can be picked.
        /// </summary>
        private static string PickConfiguredItemAssetName(BoonDefinition boonDefinition, out string pickReport)
        {
            pickReport = "";

            if (boonDefinition == null)
            {
                pickReport = "Boon definition was null.";
                return "";
            }

            if (!boonDefinition.HasCommonRareAssetSelection)
            {
                return PickConfiguredAssetName(boonDefinition, out pickReport);
            }

            string[] commonAssets = boonDefinition.GetCommonAssetNameList();
            string[] rareAssets = boonDefinition.GetRareAssetNameList();

            // With exact item names, entries that GetViableConfiguredBoonItemNames leaves out are
            // dropped before the roll, so a list emptied here takes part in the fallbacks below.
            if (UsesExactConfiguredItemNames(boonDefinition))
            {
                commonAssets = GetViableConfiguredBoonItemNames(commonAssets);
                rareAssets = GetViableConfiguredBoonItemNames(rareAssets);
            }

            int rareChancePercent = boonDefinition.RareChancePercent;

            if (commonAssets.Length == 0 && rareAssets.Length == 0)
            {
                pickReport = "Common/rare weapon selection was enabled, but both lists were empty.";
                return "";
            }

            // Integer roll from 0 to 99: with a rare chance of 25, rolls 0 to 24 pick the rare
            // list, a 25% chance, and a chance of 100 or more always picks it when it has entries.
            int rareRoll = UnityEngine.Random.Range(0, 100);
            bool useRareList =
                rareAssets.Length > 0
                && rareChancePercent > 0
                && rareRoll < rareChancePercent;

            if (useRareList)
            {
                string rareSelection = PickRandomNameFromList(rareAssets, out int rareIndex);

                pickReport =
                    "Selected from Rare Weapon List.\n" +
                    "  Rare roll: " + rareRoll + "/100\n" +
                    "  Rare chance: " + rareChancePercent + "%\n" +
                    "  Index: " + rareIndex;

                return rareSelection;
            }

            // The rare roll failed or the rare list is empty, so the common list is used whenever
            // it has entries.
            if (commonAssets.Length > 0)
            {
                string commonSelection = PickRandomNameFromList(commonAssets, out int commonIndex);

                pickReport =
                    "Selected from Common Weapon List.\n" +
                    "  Rare roll: " + rareRoll + "/100\n" +
                    "  Rare chance: " + rareChancePercent + "%\n" +
                    "  Index: " + commonIndex;

                return commonSelection;
            }

            // Reached only when the common list is empty and the rare list was not chosen; the
            // rare list is non-empty here because the both-empty case returned earlier.
            string fallbackSelection = PickRandomNameFromList(rareAssets, out int fallbackIndex);

            pickReport =
                "Common Weapon List was empty, so selected from Rare Weapon List as fallback.\n" +
                "  Rare roll: " + rareRoll + "/100\n" +
                "  Rare chance: " + rareChancePercent + "%\n" +
                "  Index: " + fallbackIndex;

            return fallbackSelection;
        }

        /// <summary>
        /// Uniform pick; a null or empty list returns an empty name with index -1.
        /// </summary>
        private static string PickRandomNameFromList(string[] names, out int selectedIndex)
        {
            selectedIndex = -1;

            if (names == null || names.Length == 0)
            {
                return "";
            }

            selectedIndex = UnityEngine.Random.Range(0, names.Length);
            return names[selectedIndex];
        }

        /// <summary>
        /// Picks a name by integer weights paired by index with the asset name list, falling back
        /// to equal odds when there are no weights or they sum to zero or less.
        /// </summary>
        private static string PickConfiguredAssetName(BoonDefinition boonDefinition, out string pickReport)
        {
            pickReport = "";

            if (boonDefinition == null)
            {
                pickReport = "Boon definition was null.";
                return "";
            }

            string[] assetNames = boonDefinition.GetAssetNameList();
            int[] assetWeights = boonDefinition.GetAssetWeightList();

            if (UsesExactConfiguredItemNames(boonDefinition))
            {
                string[] viableAssetNames = GetViableConfiguredBoonItemNames(assetNames);
                // Weights are rebuilt only when filtering removed names and weights exist, keeping
                // each surviving name paired with its own weight; a surviving name with no weight
                // entry gets 0.
                if (viableAssetNames.Length != assetNames.Length && assetWeights.Length > 0)
                {
                    HashSet<string> viableSet = new HashSet<string>(viableAssetNames, StringComparer.Ordinal);
                    List<int> filteredWeights = new List<int>();

                    for (int i = 0; i < assetNames.Length; i++)
                    {
                        if (!viableSet.Contains(assetNames[i]))
                        {
                            continue;
                        }

                        filteredWeights.Add(i < assetWeights.Length ? assetWeights[i] : 0);
                    }

                    assetWeights = filteredWeights.ToArray();
                }

                assetNames = viableAssetNames;
            }

            if (assetNames.Length == 0)
            {
                pickReport = "No available configured items remained for selection.";
                return "";
            }

            if (assetWeights.Length == 0)
            {
                int randomIndex = UnityEngine.Random.Range(0, assetNames.Length);
                pickReport = "Selected randomly with equal weighting. Index: " + randomIndex;
                return assetNames[randomIndex];
            }

            // Only indexes covered by both lists take part and negative weights count as 0, so a
            // name past the end of the weight list is never chosen by weighting.
            int count = Math.Min(assetNames.Length, assetWeights.Length);
            int totalWeight = 0;

            for (int i = 0; i < count; i++)
            {
                totalWeight += Math.Max(0, assetWeights[i]);
            }

            // Only when every weight is zero or negative do all names, including those without
            // weights, get equal odds.
            if (totalWeight <= 0)
            {
                int fallbackIndex = UnityEngine.Random.Range(0, assetNames.Length);
                pickReport = "Configured weights were empty or zero. Selected with equal weighting. Index: " + fallbackIndex;
                return assetNames[fallbackIndex];
            }

            // Walks cumulative weights: with weights [3, 0, 1] the total is 4, rolls 0 to 2 pick
            // index 0, roll 3 picks index 2, and index 1 is never picked.
            int roll = UnityEngine.Random.Range(0, totalWeight);
            int runningWeight = 0;

            for (int i = 0; i < count; i++)
            {
                runningWeight += Math.Max(0, assetWeights[i]);

                if (roll < runningWeight)
                {
                    pickReport =
                        "Selected by configured weighting.\n" +
                        "  Roll: " + roll + "/" + totalWeight + "\n" +
                        "  Index: " + i + "\n" +
                        "  Weight: " + assetWeights[i];

                    return assetNames[i];
                }
            }

            pickReport = "Weighted selection fell through. Using first configured asset.";
            return assetNames[0];
        }

        /// <summary>
        /// Maps a configured name to an Item. Exact-weapon mode hands off entirely to
        /// TryResolveExactConfiguredBoonItem; otherwise the exact name is tried through
        /// RepoEventAssetResolver, then a loose name match, and on failure the report lists similar
        /// available names for the log.
        /// </summary>
        private static bool TryResolveConfiguredItem(string requestedItemName, out Item item, out string resolvedItemName, out string resolveReport, bool exactWeaponName = false)
        {
            if (exactWeaponName)
            {
                return TryResolveExactConfiguredBoonItem(requestedItemName, out item, out resolvedItemName, out resolveReport);
            }

            item = null!;
            resolvedItemName = "";
            resolveReport = "";

            if (string.IsNullOrWhiteSpace(requestedItemName))
            {
                resolveReport = "Requested item name was blank.";
                return false;
            }

            if (RepoEventAssetResolver.TryGetItemByName(requestedItemName, out item))
            {
                resolvedItemName = requestedItemName;
                resolveReport = "Resolved exact configured item name.";
                return true;
            }

            // resolvedItemName then holds the matched name, which may differ from the requested
            // one.
            if (TryFindItemByLooseName(requestedItemName, out item, out resolvedItemName))
            {
                resolveReport = "Exact configured item name did not resolve. Used loose item-name match: " + resolvedItemName;
                return true;
            }

            resolveReport =
                "No exact or loose item match was found.\n" +
                "  Requested item: " + requestedItemName + "\n" +
                "  Similar available item names: " + BuildSimilarItemNameListForLog(requestedItemName);

            return false;
        }
    }
}
