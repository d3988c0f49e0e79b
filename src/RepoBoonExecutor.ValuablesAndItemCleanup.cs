/*
 * Resolves donation surplus valuables and configured valuables into network prefab references,
 * spawns Medkit boon items at the target players, records spawned items in the game's owned-item
 * counts, and schedules or runs cleanup of configured boon items. Surplus lookup scans every
 * loaded GameObject for an exact normalized name, falling back to a tier match; the object found
 * can then be registered with REPOLib's NetworkPrefabs under "Valuables/<name>". Configured
 * valuables are resolved first through RepoEventAssetResolver, then through progressively looser
 * name matching over Valuables.AllValuables. Cleanup is chosen per boon: permanent, bound to the
 * level, or timed through a coroutine on MainThreadDispatcher, which first tries the game's
 * DestroyPhysGrabObject method and then falls back. Several helpers only build diagnostic strings
 * for logs.
 */
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace RepoTwitchIntegration
{
    public static partial class RepoBoonExecutor
    { 
        /// <summary>
        /// Returns a PrefabRef for the valuable inside prefabObject, registering it if needed. The
        /// registered prefab is whichever GameObject carries the ValuableObject (the object itself,
        /// else its first child match, inactive ones included), so it may be a child of
        /// prefabObject. Succeeds in three cases: the ID was already registered, registration
        /// returned a valid ref, or registration returned an invalid ref but a later lookup finds
        /// the ID.
        /// </summary>
        private static bool TryRegisterDonationSurplusPrefabObject(GameObject prefabObject,string source,out PrefabRef valuableRef,out string resolvedValuableName,out string report)
        {
            // Outputs are assigned up front so every early return leaves them non-null.
            valuableRef=null; resolvedValuableName=""; report="";
            if(prefabObject==null) { report="Prefab object was null."; return false; }
            ValuableObject valuableObject=prefabObject.GetComponent<ValuableObject>();
            if(valuableObject==null) valuableObject=prefabObject.GetComponentInChildren<ValuableObject>(true);
            if(valuableObject==null) { report="Object did not contain a ValuableObject component.\n    Source: "+source+"\n    Object: "+prefabObject.name; return false; }
            GameObject valuablePrefab=valuableObject.gameObject;
            // Renames the live object, not a copy: "Surplus Valuable Small(Clone)" becomes
            // "Surplus Valuable Small", giving the ID "Valuables/Surplus Valuable Small". A blank
            // cleaned name leaves the original name in place.
            string cleanObjectName=StripDonationCloneSuffix(valuablePrefab.name);
            if(!string.IsNullOrWhiteSpace(cleanObjectName)) valuablePrefab.name=cleanObjectName;
            string networkPrefabId="Valuables/"+valuablePrefab.name;
            PrefabRef existingPrefabRef=null;
            // An existing valid registration under the same ID is reused, so repeated calls do not
            // register the prefab twice.
            if(NetworkPrefabs.TryGetNetworkPrefabRef(networkPrefabId,out existingPrefabRef)&&existingPrefabRef!=null&&existingPrefabRef.IsValid())
            {
                valuableRef=existingPrefabRef;
                // The PrefabRef's own name is preferred; the object name is used only when that
                // name is blank.
                resolvedValuableName=string.IsNullOrWhiteSpace(existingPrefabRef.PrefabName)?valuablePrefab.name:existingPrefabRef.PrefabName;
                report="Donation surplus network prefab was already registered.\n    Source: "+source+"\n    Prefab ID: "+networkPrefabId+"\n    Prefab name: "+resolvedValuableName;
                return true;
            }
            Utilities.FixAudioMixerGroups(valuablePrefab);
            PrefabRef registeredPrefabRef=NetworkPrefabs.RegisterNetworkPrefab(networkPrefabId,valuablePrefab);
            // An invalid result is not yet treated as failure, because the ID is looked up once
            // more below.
            if(registeredPrefabRef==null||!registeredPrefabRef.IsValid())
            {
                existingPrefabRef=null;
                if(NetworkPrefabs.TryGetNetworkPrefabRef(networkPrefabId,out existingPrefabRef)&&existingPrefabRef!=null&&existingPrefabRef.IsValid())
                {
                    valuableRef=existingPrefabRef;
                    resolvedValuableName=string.IsNullOrWhiteSpace(existingPrefabRef.PrefabName)?valuablePrefab.name:existingPrefabRef.PrefabName;
                    report="NetworkPrefabs.RegisterNetworkPrefab did not return a valid PrefabRef, but the network prefab now exists.\n    Source: "+source+"\n    Prefab ID: "+networkPrefabId+"\n    Prefab name: "+resolvedValuableName;
                    return true;
                }
                // Only reached when registration returned nothing usable and the ID is still
                // absent.
                report="NetworkPrefabs.RegisterNetworkPrefab did not return a valid PrefabRef.\n    Source: "+source+"\n    Object: "+valuablePrefab.name+"\n    Prefab ID: "+networkPrefabId;
                return false;
            }
            valuableRef=registeredPrefabRef; resolvedValuableName=string.IsNullOrWhiteSpace(registeredPrefabRef.PrefabName)?valuablePrefab.name:registeredPrefabRef.PrefabName;
            report="Registered Donation surplus as a network prefab only.\n    Source: "+source+"\n    Object: "+valuablePrefab.name+"\n    Prefab ID: "+networkPrefabId+"\n    Resolved name: "+resolvedValuableName;
            return true;
        }

        /// <summary>
        /// Resources.FindObjectsOfTypeAll returns every loaded GameObject, including inactive ones
        /// and prefab assets, not only active scene objects. The first usable object whose
        /// normalized name equals the requested key wins at once. Otherwise the last usable tier
        /// match seen in iteration order is returned.
        /// </summary>
        private static bool TryFindDonationSurplusSceneObject(string requestedValuableName,out GameObject sceneObject,out string report)
        {
            sceneObject=null;
            report="";
            string requestedKey=NormalizeAssetLookupKey(requestedValuableName);
            // The tier token is empty when the name names no tier, which turns off the tier
            // fallback below.
            string requestedTier=GetDonationSurplusTierToken(requestedValuableName);
            GameObject bestTierObject=null;
            GameObject bestExactObject=null;

            GameObject[] allObjects=Resources.FindObjectsOfTypeAll<GameObject>();
            foreach(GameObject candidate in allObjects)
            {
                if(candidate==null)
                    continue;

                // The usability filter is applied before any name comparison, so unusable objects
                // can never be exact or tier matches.
                if(!DonationSurplusObjectLooksUsable(candidate))
                    continue;

                string candidateName=StripDonationCloneSuffix(candidate.name);
                string candidateKey=NormalizeAssetLookupKey(candidateName);

                // A blank requested key never counts as an exact match, even against a candidate
                // whose key is also blank.
                if(!string.IsNullOrWhiteSpace(requestedKey)&&string.Equals(candidateKey,requestedKey,StringComparison.OrdinalIgnoreCase))
                {
                    bestExactObject=candidate;
                    break;
                }

                // There is no break here: a later tier match overwrites an earlier one, and the
                // loop keeps looking for an exact match.
                if(!string.IsNullOrWhiteSpace(requestedTier)&&NameLooksLikeDonationSurplusTier(candidateName,requestedTier))
                {
                    bestTierObject=candidate;
                }
            }

            // An exact match always takes priority over a tier match, whatever their order in the
            // scan.
            if(bestExactObject!=null)
            {
                sceneObject=bestExactObject;
                report="Found exact scene surplus match: "+FormatDonationSurplusSceneObject(sceneObject);
                return true;
            }

            if(bestTierObject!=null)
            {
                sceneObject=bestTierObject;
                report="Found tier scene surplus match: "+FormatDonationSurplusSceneObject(sceneObject);
                return true;
            }

            // The diagnostics list every loaded object named "surplus", without the usability
            // filter, so objects rejected above can still appear.
            report="No usable scene surplus object matched requested value.\n"+
                "    Requested valuable: "+requestedValuableName+"\n"+
                "    Requested tier token: "+requestedTier+"\n"+
                "    Nearby scene surplus candidates: "+BuildDonationSurplusSceneDiagnostics(requestedValuableName);
            return false;
        }

        /// <summary>
        /// An object is usable only if its cleaned name contains "surplus" (any case) and it or a
        /// child has a ValuableObject. It must also have a component named SurplusValuable on
        /// itself, a parent or a child, or else have a name containing "Surplus Valuable".
        /// </summary>
        private static bool DonationSurplusObjectLooksUsable(GameObject candidate)
        {
            if(candidate==null)
                return false;

            string name=StripDonationCloneSuffix(candidate.name);
            if(name.IndexOf("surplus",StringComparison.OrdinalIgnoreCase)<0)
                return false;

            ValuableObject valuable=candidate.GetComponent<ValuableObject>();
            if(valuable==null)
                valuable=candidate.GetComponentInChildren<ValuableObject>(true);

            if(valuable==null)
                return false;

            Component surplusValuable=FindComponentByTypeNameInParentsOrChildren(candidate,"SurplusValuable");
            if(surplusValuable!=null)
                return true;

            return name.IndexOf("Surplus Valuable",StringComparison.OrdinalIgnoreCase)>=0;
        }

        /// <summary>
        /// True only for a valid ref whose Prefab is non-null and carries a ValuableObject on its
        /// root or on any child, inactive ones included.
        /// </summary>
        private static bool PrefabRefHasValuableObject(PrefabRef prefabRef)
        {
            if(prefabRef==null||!prefabRef.IsValid())
                return false;

            GameObject prefab=prefabRef.Prefab;

            if(prefab==null)
                return false;

            if(prefab.GetComponent<ValuableObject>()!=null)
                return true;

            return prefab.GetComponentInChildren<ValuableObject>(true)!=null;
        }

        /// <summary>
        /// Builds lookup IDs in a fixed order: for "X" the result is "X", "Valuables/X",
        /// "Valuables/Surplus/X", "Surplus/X". Duplicates that differ only in case are dropped.
        /// </summary>
        private static string[] BuildDonationSurplusResourceIds(string requestedValuableName)
        {
            string cleanName=StripDonationCloneSuffix(requestedValuableName);
            List<string> ids=new List<string>();

            AddUniqueDonationResourceId(ids,cleanName);
            AddUniqueDonationResourceId(ids,"Valuables/"+cleanName);
            AddUniqueDonationResourceId(ids,"Valuables/Surplus/"+cleanName);
            AddUniqueDonationResourceId(ids,"Surplus/"+cleanName);

            return ids.ToArray();
        }

        /// <summary>
        /// Values are trimmed before the case-insensitive comparison, so " x " and "X" count as the
        /// same ID. A null list or a blank value adds nothing.
        /// </summary>
        private static void AddUniqueDonationResourceId(List<string> ids,string value)
        {
            if(ids==null||string.IsNullOrWhiteSpace(value))
                return;

            string trimmed=value.Trim();
            foreach(string existing in ids)
            {
                if(string.Equals(existing,trimmed,StringComparison.OrdinalIgnoreCase))
                    return;
            }

            ids.Add(trimmed);
        }

        /// <summary>
        /// Joins formatted descriptions of loaded objects whose cleaned names contain "surplus",
        /// separated by " | ". It stops after 20 entries and appends " | ..." once the 20th is
        /// reached. It returns "none found" when there are none.
        /// </summary>
        private static string BuildDonationSurplusSceneDiagnostics(string requestedValuableName)
        {
            StringBuilder sb=new StringBuilder();
            int count=0;

            GameObject[] allObjects=Resources.FindObjectsOfTypeAll<GameObject>();
            foreach(GameObject candidate in allObjects)
            {
                if(candidate==null)
                    continue;

                string candidateName=StripDonationCloneSuffix(candidate.name);
                if(candidateName.IndexOf("surplus",StringComparison.OrdinalIgnoreCase)<0)
                    continue;

                if(sb.Length>0)
                    sb.Append(" | ");

                sb.Append(FormatDonationSurplusSceneObject(candidate));
                count++;

                if(count>=20)
                {
                    sb.Append(" | ...");
                    break;
                }
            }

            if(sb.Length==0)
                return "none found";

            return sb.ToString();
        }

        /// <summary>
        /// Produces "name [scene=..., active=..., viewId=...]". The view ID is 0 when neither the
        /// object nor any child has a PhotonView.
        /// </summary>
        private static string FormatDonationSurplusSceneObject(GameObject gameObject)
        {
            if(gameObject==null)
                return "null";

            string sceneName="no scene";
            // Any exception while reading the scene is swallowed, and the label stays "no scene";
            // prefab assets with no valid scene also keep that label.
            try
            {
                if(gameObject.scene.IsValid())
                    sceneName=gameObject.scene.name;
            }
            catch
            {
            }

            PhotonView view=gameObject.GetComponent<PhotonView>();
            if(view==null)
                view=gameObject.GetComponentInChildren<PhotonView>(true);

            int viewId=view==null?0:view.ViewID;

            return gameObject.name+" [scene="+sceneName+", active="+gameObject.activeInHierarchy+", viewId="+viewId+"]";
        }

        /// <summary>
        /// Strips repeated trailing "(Clone)" markers in any case, trimming between passes. "Box
        /// (Clone)(Clone)" becomes "Box (Clone)", then "Box". Null or whitespace input returns an
        /// empty string.
        /// </summary>
        private static string StripDonationCloneSuffix(string value)
        {
            if(string.IsNullOrWhiteSpace(value))
                return "";

            string trimmed=value.Trim();
            while(trimmed.EndsWith("(Clone)",StringComparison.OrdinalIgnoreCase))
                trimmed=trimmed.Substring(0,trimmed.Length-"(Clone)".Length).Trim();

            return trimmed;
        }

        /// <summary>
        /// Checks run in a fixed order, and the first hit wins: "big"/"large", then "medium"/"mid",
        /// then "small". A key containing both "big" and "small" therefore gives "big". Contains
        /// here is case-sensitive, so the result depends on the casing that NormalizeAssetLookupKey
        /// produces.
        /// </summary>
        private static string GetDonationSurplusTierToken(string value)
        {
            string key=NormalizeAssetLookupKey(value);
            if(key.Contains("big")||key.Contains("large"))
                return "big";

            if(key.Contains("medium")||key.Contains("mid"))
                return "medium";

            if(key.Contains("small"))
                return "small";

            return "";
        }

        /// <summary>
        /// The candidate's normalized key must contain "surplus" and one of the same words that
        /// produce the requested token in GetDonationSurplusTierToken. Any other token returns
        /// false.
        /// </summary>
        private static bool NameLooksLikeDonationSurplusTier(string candidateName,string requestedTier)
        {
            if(string.IsNullOrWhiteSpace(candidateName)||string.IsNullOrWhiteSpace(requestedTier))
                return false;

            string candidate=NormalizeAssetLookupKey(candidateName);
            if(!candidate.Contains("surplus"))
                return false;

            if(requestedTier=="big")
                return candidate.Contains("big")||candidate.Contains("large");

            if(requestedTier=="medium")
                return candidate.Contains("medium")||candidate.Contains("mid");

            if(requestedTier=="small")
                return candidate.Contains("small");

            return false;
        }

        /// <summary>
        /// Uses the game's SemiFunc check first. If that throws, it falls back to whether Photon is
        /// in a room. If both throw, the session is treated as not multiplayer.
        /// </summary>
        private static bool IsCurrentSessionMultiplayer()
        {
            try
            {
                return SemiFunc.IsMultiplayer();
            }
            catch
            {
                try
                {
                    return PhotonNetwork.InRoom;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// The exact resolver lookup is tried first and reports the requested name unchanged as the
        /// resolved name. The loose match reports the PrefabName it found. On failure the report
        /// carries a list of similar names, for logging only.
        /// </summary>
        private static bool TryResolveConfiguredValuable(string requestedValuableName,out PrefabRef valuableRef,out string resolvedValuableName,out string resolveReport)
        {
            valuableRef=null;
            resolvedValuableName="";
            resolveReport="";

            if(string.IsNullOrWhiteSpace(requestedValuableName))
            {
                resolveReport="Requested valuable name was blank.";
                return false;
            }

            if(RepoEventAssetResolver.TryGetValuableByName(requestedValuableName,out valuableRef))
            {
                resolvedValuableName=requestedValuableName;
                resolveReport="Resolved exact configured valuable name.";
                return true;
            }

            if(TryFindValuableByLooseName(requestedValuableName,out valuableRef,out resolvedValuableName))
            {
                resolveReport="Exact configured valuable name did not resolve. Used loose valuable-name match: "+resolvedValuableName;
                return true;
            }

            resolveReport=
                "No exact or loose valuable match was found.\n"+
                "  Requested valuable: "+requestedValuableName+"\n"+
                "  Similar available valuable names: "+BuildSimilarValuableNameListForLog(requestedValuableName);

            return false;
        }

        /// <summary>
        /// Makes three full passes over Valuables.AllValuables, each returning its first hit in
        /// list order: equal normalized keys, then HasStrongTokenMatch, then containment of one key
        /// in the other. Because each pass finishes before the next begins, a key-equal entry late
        /// in the list beats a token match earlier in it.
        /// </summary>
        private static bool TryFindValuableByLooseName(string requestedValuableName,out PrefabRef valuableRef,out string resolvedValuableName)
        {
            valuableRef=null;
            resolvedValuableName="";

            if(Valuables.AllValuables==null)
            {
                Plugin.Log.LogWarning("Valuables.AllValuables is null.");
                return false;
            }

            string requestedKey=NormalizeAssetLookupKey(requestedValuableName);
            // A name that normalizes to blank is rejected before any pass, so containment cannot
            // match everything.
            if(string.IsNullOrWhiteSpace(requestedKey))
                return false;

            foreach(PrefabRef candidate in Valuables.AllValuables)
            {
                if(candidate==null||string.IsNullOrWhiteSpace(candidate.PrefabName))
                    continue;

                string candidateKey=NormalizeAssetLookupKey(candidate.PrefabName);
                if(string.Equals(candidateKey,requestedKey,StringComparison.OrdinalIgnoreCase))
                {
                    valuableRef=candidate;
                    resolvedValuableName=candidate.PrefabName;
                    return true;
                }
            }

            foreach(PrefabRef candidate in Valuables.AllValuables)
            {
                if(candidate==null||string.IsNullOrWhiteSpace(candidate.PrefabName))
                    continue;

                if(HasStrongTokenMatch(requestedValuableName,candidate.PrefabName))
                {
                    valuableRef=candidate;
                    resolvedValuableName=candidate.PrefabName;
                    return true;
                }
            }

            foreach(PrefabRef candidate in Valuables.AllValuables)
            {
                if(candidate==null||string.IsNullOrWhiteSpace(candidate.PrefabName))
                    continue;

                string candidateKey=NormalizeAssetLookupKey(candidate.PrefabName);
                // The loosest rule accepts the first entry whose key contains the requested key,
                // or is contained in it.
                if(candidateKey.Contains(requestedKey)||requestedKey.Contains(candidateKey))
                {
                    valuableRef=candidate;
                    resolvedValuableName=candidate.PrefabName;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// For each configured asset name, produces "name -&gt; similar names", with entries joined
        /// by " | ". An empty asset list returns a fixed message rather than "none found".
        /// </summary>
        private static string BuildLikelyConfiguredValuableListForLog(BoonDefinition boonDefinition)
        {
            if(boonDefinition==null)
                return "Boon definition was null.";

            string[] assetNames=boonDefinition.GetAssetNameList();
            if(assetNames.Length==0)
                return "No configured valuable asset names.";

            StringBuilder sb=new StringBuilder();
            foreach(string assetName in assetNames)
            {
                string similarNames=BuildSimilarValuableNameListForLog(assetName);
                if(sb.Length>0)
                    sb.Append(" | ");

                sb.Append(assetName);
                sb.Append(" -> ");
                sb.Append(similarNames);
            }

            if(sb.Length==0)
                return "none found";

            return sb.ToString();
        }

        /// <summary>
        /// A candidate counts as similar when either normalized key contains the other, or when
        /// SharesAnyLookupToken finds a common token. Every similar name is listed, with no cap,
        /// joined by "; ".
        /// </summary>
        private static string BuildSimilarValuableNameListForLog(string requestedValuableName)
        {
            if(Valuables.AllValuables==null)
                return "Valuables.AllValuables was null.";

            string requestedKey=NormalizeAssetLookupKey(requestedValuableName);
            if(string.IsNullOrWhiteSpace(requestedKey))
                return "requested valuable name was blank";

            StringBuilder sb=new StringBuilder();
            foreach(PrefabRef candidate in Valuables.AllValuables)
            {
                if(candidate==null||string.IsNullOrWhiteSpace(candidate.PrefabName))
                    continue;

                string candidateName=candidate.PrefabName;
                string candidateKey=NormalizeAssetLookupKey(candidateName);

                bool similar=candidateKey.Contains(requestedKey)||requestedKey.Contains(candidateKey);
                similar=similar||SharesAnyLookupToken(requestedValuableName,candidateName);

                if(!similar)
                    continue;

                if(sb.Length>0)
                    sb.Append("; ");

                sb.Append(candidateName);
            }

            if(sb.Length==0)
                return "none found";

            return sb.ToString();
        }

        /// <summary>
        /// For each non-null target it computes a point in front of the player and moves it to a
        /// safe medium-item spot nearby. It then plays the VFX there, spawns and lifts the item,
        /// stabilizes it, and adds one to the native owned count. Null targets and null spawns are
        /// counted as skipped. A persistence failure is only logged, and the item still counts as
        /// spawned. The call succeeds when at least one item spawned.
        /// </summary>
        private static bool TryExecuteMedkitBoon(BoonDefinition boonDefinition,TriggerResult result,List<RtiTargetPlayerInfo> targets,string targetReason,out string message)
        {
            message="";

            // Fails with the message from CanExecuteBoons before any item is chosen or spawned.
            if(!CanExecuteBoons(out message))
                return false;

            if(targets==null||targets.Count==0)
            {
                message="Could not execute Medkit boon because no targets were provided.";
                return false;
            }

            string requestedItemName;
            string selectedTierName;
            // The item name and tier are chosen once, so every target receives the same item.
            requestedItemName=ChooseMedkitItemName(boonDefinition,out selectedTierName);

            if(!TryResolveMedkitItem(requestedItemName,selectedTierName,out Item itemDefinition,out string resolvedItemName,out string resolveReport))
            {
                message="Could not resolve Medkit item.\n"+
                        "  Requested item: "+requestedItemName+"\n"+
                        "  Selected tier: "+selectedTierName+"\n"+
                        "  Resolve report: "+resolveReport;
                return false;
            }

            int spawnedCount=0;
            int skippedCount=0;
            int persistentCount=0;
            int persistentFailedCount=0;
            Vector3 lastSpawnPosition=Vector3.zero;

            foreach(RtiTargetPlayerInfo target in targets)
            {
                if(target==null)
                {
                    skippedCount++;
                    continue;
                }

                Vector3 preferredSpawnPosition=GetBoonItemSpawnPositionInFrontOfTarget(target);
                Vector3 medkitSpawnPosition=RtiSpawnPlacementResolver.ResolveNearTarget(target,preferredSpawnPosition,RtiSafeSpawnPlacementSize.MediumItem,"Medkit boon",out string placementReport);
                // VFX plays and is broadcast before the spawn, so it also appears for a target
                // whose spawn returns null.
                PlayAndSyncBoonObjectVfx(boonDefinition,result,medkitSpawnPosition,"Medkit boon");

                Quaternion spawnRotation=GetBoonObjectSpawnRotation(target);
                GameObject spawnedObject=Items.SpawnItem(itemDefinition,medkitSpawnPosition,spawnRotation);
                ApplyBoonSpawnedItemLift(spawnedObject,medkitSpawnPosition);
                RtiSpawnPlacementResolver.StabilizeSpawnedObject(spawnedObject);

                // The placement report is logged only when extended logging is enabled.
                if(Plugin.ExtendedLogging.Value)
                    Plugin.Log.LogInfo("RTI safe spawn placement used for Medkit boon.\n  "+placementReport);

                if(spawnedObject==null)
                {
                    skippedCount++;
                    continue;
                }

                // Medkits register persistence for every spawn, without consulting
                // ShouldRegisterConfiguredItemAsPersistent.
                if(TryRegisterSpawnedItemAsPersistent(itemDefinition,boonDefinition.Name,resolvedItemName,result,out string persistenceReport))
                {
                    persistentCount++;
                }
                else
                {
                    persistentFailedCount++;
                    Plugin.Log.LogWarning(
                        "RTI spawned a Medkit boon item, but native item persistence registration failed.\n"+
                        "  Item: "+resolvedItemName+"\n"+
                        "  Object: "+spawnedObject.name+"\n"+
                        "  Reason: "+persistenceReport);
                }

                spawnedCount++;
                // Only the position of the last successful spawn is kept for the summary message.
                lastSpawnPosition=medkitSpawnPosition;
            }

            if(spawnedCount<=0)
            {
                message="Medkit boon attempted to spawn but Items.SpawnItem returned null for every target.";
                return false;
            }

            message=
                "Executed Medkit boon:\n"+
                "  Requested item: "+requestedItemName+"\n"+
                "  Resolved item: "+resolvedItemName+"\n"+
                "  Selected tier: "+selectedTierName+"\n"+
                "  User: "+result.User+"\n"+
                "  Target reason: "+targetReason+"\n"+
                "  Targets: "+FormatBoonTargetsForLog(targets)+"\n"+
                "  Spawned objects: "+spawnedCount+"\n"+
                "  Skipped targets: "+skippedCount+"\n"+
                "  Persistent registrations: "+persistentCount+"\n"+
                "  Persistent registration failures: "+persistentFailedCount+"\n"+
                "  Spawn behaviour: in front of target player, close range, lifted above ground\n"+
                "  Last spawn position: "+lastSpawnPosition;
            return true;
        }

        /// <summary>
        /// Boons whose command is not one of the cleanup-scheduled commands always persist. For
        /// those that are, only Permanent cleanup mode persists, so Level and timed items are not
        /// added to the owned counts. A null definition returns false.
        /// </summary>
        private static bool ShouldRegisterConfiguredItemAsPersistent(BoonDefinition boonDefinition)
        {
            if(boonDefinition==null)
                return false;

            if(!ShouldScheduleConfiguredItemCleanup(boonDefinition))
                return true;

            return boonDefinition.CleanupMode==BoonSpawnedItemCleanupMode.Permanent;
        }

        /// <summary>
        /// Adds one to the game's itemsPurchased count for the item's native key. This runs only on
        /// the master client or in singleplayer, and needs both StatsManager and PunManager
        /// instances. The key must be the Item's name and must already exist in itemDictionary.
        /// Example: a previous count of 2 stores 3.
        /// </summary>
        private static bool TryRegisterSpawnedItemAsPersistent(Item item,string boonName,string resolvedItemName,TriggerResult result,out string report)
        {
            report="";

            if(item==null)
            {
                report="Item definition was null.";
                return false;
            }

            if(!SemiFunc.IsMasterClientOrSingleplayer())
            {
                report="Only the master client or singleplayer can register native item persistence.";
                return false;
            }

            StatsManager stats=StatsManager.instance;
            PunManager punManager=PunManager.instance;

            if(stats==null)
            {
                report="StatsManager.instance was null.";
                return false;
            }

            if(punManager==null)
            {
                report="PunManager.instance was null.";
                return false;
            }

            string itemKey=item.name ?? "";
            if(string.IsNullOrWhiteSpace(itemKey))
            {
                report="The native Item definition name was blank.";
                return false;
            }

            if(stats.itemDictionary==null||!stats.itemDictionary.TryGetValue(itemKey,out Item dictionaryItem)||dictionaryItem==null)
            {
                report="The native item dictionary did not contain the Item definition key '"+itemKey+"'.";
                return false;
            }

            // A key missing from itemsPurchased counts as 0, so the first registration writes 1.
            int previousCount=stats.itemsPurchased.GetValueOrDefault(itemKey,0);
            // Refuses to increment at Int32.MaxValue, because adding one would overflow to a
            // negative count.
            if(previousCount==int.MaxValue)
            {
                report="The native owned-item count was already Int32.MaxValue.";
                return false;
            }

            int updatedCount=previousCount+1;
            // Writes the local stats dictionary first. In multiplayer the same value is then sent
            // through PunManager so other clients hold the same count.
            stats.DictionaryUpdateValue("itemsPurchased",itemKey,updatedCount);

            if(SemiFunc.IsMultiplayer())
                punManager.UpdateStat("itemsPurchased",itemKey,updatedCount);

            report=
                "Registered native item persistence.\n"+
                "    Boon: "+boonName+"\n"+
                "    Resolved item: "+resolvedItemName+"\n"+
                "    Native item key: "+itemKey+"\n"+
                "    Previous owned count: "+previousCount+"\n"+
                "    Updated owned count: "+updatedCount+"\n"+
                "    User: "+(result==null?"":result.User)+"\n"+
                "    Trigger ID: "+(result==null?"":result.TriggerId)+"\n"+
                "    Multiplayer sync sent: "+SemiFunc.IsMultiplayer();

            if(Plugin.ExtendedLogging.Value)
                Plugin.Log.LogInfo(report);

            return true;
        }

        /// <summary>
        /// Does nothing unless the boon's command is one of the cleanup-scheduled ones. Permanent
        /// mode only logs, and Level mode hands the object to RtiLevelBoundItemCleanupManager. Any
        /// other mode starts a timer from DurationSeconds.
        /// </summary>
        private static void ScheduleConfiguredItemCleanup(GameObject spawnedObject,BoonDefinition boonDefinition,TriggerResult result,string resolvedItemName)
        {
            if(spawnedObject==null||boonDefinition==null)
                return;

            if(!ShouldScheduleConfiguredItemCleanup(boonDefinition))
                return;

            BoonSpawnedItemCleanupMode cleanupMode=boonDefinition.CleanupMode;

            if(cleanupMode==BoonSpawnedItemCleanupMode.Permanent)
            {
                if(Plugin.ExtendedLogging.Value)
                {
                    Plugin.Log.LogInfo(
                        "RTI configured item cleanup skipped because cleanup mode is Permanent.\n"+
                        "  Boon: "+boonDefinition.Name+"\n"+
                        "  Item: "+resolvedItemName+"\n"+
                        "  Object: "+spawnedObject.name+"\n"+
                        "  User: "+(result==null?"":result.User)+"\n"+
                        "  Trigger ID: "+(result==null?"":result.TriggerId));
                }

                return;
            }

            if(cleanupMode==BoonSpawnedItemCleanupMode.Level)
            {
                RtiLevelBoundItemCleanupManager.Register(
                    spawnedObject,
                    boonDefinition.Name,
                    resolvedItemName,
                    result==null?"":result.User,
                    result==null?"":result.TriggerId);

                return;
            }

            // Negative durations clamp to 0, and a duration of 0 schedules nothing, so the item
            // stays. With 30 the coroutine destroys it after 30 seconds.
            float cleanupDelaySeconds=Math.Max(0f,boonDefinition.DurationSeconds);
            if(cleanupDelaySeconds<=0f)
                return;

            MainThreadDispatcher.StartRoutine(CleanupConfiguredItemAfterDelay(
                spawnedObject,
                cleanupDelaySeconds,
                boonDefinition.Name,
                resolvedItemName,
                result==null?"":result.User,
                result==null?"":result.TriggerId));
        }

        private static bool ShouldScheduleConfiguredItemCleanup(BoonDefinition boonDefinition)
        {
            if(boonDefinition==null)
                return false;

            // A null command is treated as empty, and the comparison ignores case, so "BoonWizard"
            // matches.
            string command=boonDefinition.Command??"";

            return string.Equals(command,"boonsoldier",StringComparison.OrdinalIgnoreCase)||
                   string.Equals(command,"boonwizard",StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Plays the spawn VFX locally and broadcasts it with the user, trigger ID and position.
        /// Nothing plays when the definition is null or PlayVfx is off.
        /// </summary>
        private static void PlayAndSyncBoonObjectVfx(BoonDefinition boonDefinition,TriggerResult result,Vector3 position,string context)
        {
            if(boonDefinition==null)
                return;

            if(!boonDefinition.PlayVfx)
                return;

            RepoBoonPresentation.PlayBoonObjectSpawnVfx(position);

            RtiNetworkManager.BroadcastBoonVfxSync(
                context,
                result==null?"":result.User,
                result==null?"":result.TriggerId,
                position,
                0,
                "");
        }

        /// <summary>
        /// Waits at least 0.1 seconds, then runs the shared cleanup routine as a nested coroutine
        /// with the reason "Timer".
        /// </summary>
        private static IEnumerator CleanupConfiguredItemAfterDelay(GameObject spawnedObject,float cleanupDelaySeconds,string boonName,string itemName,string user,string triggerId)
        {
            yield return new WaitForSeconds(Math.Max(0.1f,cleanupDelaySeconds));
            yield return CleanupConfiguredItemNowRoutine(spawnedObject,boonName,itemName,user,triggerId,"Timer");
        }

        /// <summary>
        /// Returns immediately; the destroy happens in a coroutine. cleanupReason is used only in
        /// log output.
        /// </summary>
        internal static void CleanupConfiguredItemNow(GameObject spawnedObject,string boonName,string itemName,string user,string triggerId,string cleanupReason)
        {
            MainThreadDispatcher.StartRoutine(CleanupConfiguredItemNowRoutine(spawnedObject,boonName,itemName,user,triggerId,cleanupReason));
        }

        /// <summary>
        /// Picks the best root object and asks any of its components to run DestroyPhysGrabObject.
        /// After one frame, if the root is gone, it stops. Otherwise, when no such method was found
        /// or the object survived, it destroys the root directly.
        /// </summary>
        private static IEnumerator CleanupConfiguredItemNowRoutine(GameObject spawnedObject,string boonName,string itemName,string user,string triggerId,string cleanupReason)
        {
            if(spawnedObject==null)
                yield break;

            GameObject cleanupRoot=GetBestConfiguredItemCleanupRoot(spawnedObject);
            if(cleanupRoot==null)
                yield break;

            // The name is captured now, because it cannot be read from the object once destroyed.
            string objectName=cleanupRoot.name;

            // Prefer the game's own physics-object destroy path first.
            bool invokedGameDestroy=TryInvokeNoArgumentMethodOnAnyComponent(
                cleanupRoot,
                "DestroyPhysGrabObject",
                out string invokedMethodOwner);

            if(invokedGameDestroy)
            {
                // A Unity destroy takes effect only after the current frame, so the null check
                // waits one frame.
                yield return null;

                // Unity's overloaded == reports a destroyed object as null, and that is how a
                // successful game destroy is detected.
                if(cleanupRoot==null)
                {
                    if(Plugin.ExtendedLogging.Value)
                    {
                        Plugin.Log.LogInfo(
                            "RTI configured item cleanup completed through game destroy method.\n"+
                            "  Reason: "+cleanupReason+"\n"+
                            "  Boon: "+boonName+"\n"+
                            "  Item: "+itemName+"\n"+
                            "  Object: "+objectName+"\n"+
                            "  Method owner: "+invokedMethodOwner+"\n"+
                            "  User: "+user+"\n"+
                            "  Trigger ID: "+triggerId);
                    }

                    yield break;
                }
            }

            // Reached when the game method was missing or left the object alive; the log below
            // records which path was taken.
            DestroyConfiguredItemObject(cleanupRoot);

            if(Plugin.ExtendedLogging.Value)
            {
                Plugin.Log.LogInfo(
                    "RTI configured item cleanup destroyed item.\n"+
                    "  Reason: "+cleanupReason+"\n"+
                    "  Boon: "+boonName+"\n"+
                    "  Item: "+itemName+"\n"+
                    "  Object: "+objectName+"\n"+
                    "  Used game destroy method first: "+invokedGameDestroy+"\n"+
                    "  Method owner: "+invokedMethodOwner+"\n"+
                    "  User: "+user+"\n"+
                    "  Trigger ID: "+triggerId);
            }
        }

        /// <summary>
        /// Prefers the GameObject holding a component named PhysGrabObject, searched on the object,
        /// its parents, then its children. Next it takes a PhotonView on the object, then a parent,
        /// then a child. Failing both, it uses the spawned object itself.
        /// </summary>
        private static GameObject GetBestConfiguredItemCleanupRoot(GameObject spawnedObject)
        {
            if(spawnedObject==null)
                return null;

            Component physGrabObject=FindComponentByTypeNameInParentsOrChildren(spawnedObject,"PhysGrabObject");
            if(physGrabObject!=null)
                return physGrabObject.gameObject;

            PhotonView photonView=spawnedObject.GetComponent<PhotonView>();
            if(photonView==null)
                photonView=spawnedObject.GetComponentInParent<PhotonView>();

            if(photonView==null)
                photonView=spawnedObject.GetComponentInChildren<PhotonView>(true);

            if(photonView!=null)
                return photonView.gameObject;

            return spawnedObject;
        }

        /// <summary>
        /// Matches components by type-name string rather than by compile-time type. It searches the
        /// root first, then its parents, then its children, inactive ones included, and returns the
        /// first match. GetComponentsInParent also includes the root, so the root's components are
        /// checked twice, with the same result.
        /// </summary>
        private static Component FindComponentByTypeNameInParentsOrChildren(GameObject root,string typeName)
        {
            if(root==null||string.IsNullOrWhiteSpace(typeName))
                return null;

            Component[] components=root.GetComponents<Component>();
            foreach(Component component in components)
            {
                if(ComponentTypeNameMatches(component,typeName))
                    return component;
            }

            Component[] parentComponents=root.GetComponentsInParent<Component>(true);
            foreach(Component component in parentComponents)
            {
                if(ComponentTypeNameMatches(component,typeName))
                    return component;
            }

            Component[] childComponents=root.GetComponentsInChildren<Component>(true);
            foreach(Component component in childComponents)
            {
                if(ComponentTypeNameMatches(component,typeName))
                    return component;
            }

            return null;
        }

        /// <summary>
        /// Either the short or the fully qualified type name may match, ignoring case, so
        /// "PhysGrabObject" matches regardless of namespace.
        /// </summary>
        private static bool ComponentTypeNameMatches(Component component,string typeName)
        {
            if(component==null||string.IsNullOrWhiteSpace(typeName))
                return false;

            Type type=component.GetType();

            return string.Equals(type.Name,typeName,StringComparison.OrdinalIgnoreCase)||
                   string.Equals(type.FullName,typeName,StringComparison.OrdinalIgnoreCase);
        }
    }
}
