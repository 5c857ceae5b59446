/*
 * Lets a ritual dagger kill a mushroom zombie through the host and spawn a statue in place of a
 * skeleton. Harmony patches attach a ZombieSacrificeNetwork component to each zombie when it wakes
 * or is checked for interaction, and make living zombies interactible. When the dagger's feed
 * action reaches a zombie, the master client processes the sacrifice at once, while other clients
 * send it an RPC up to five times. Processing records the zombie's ViewID in a static set that all
 * zombies share. The prefixes on DestroyZombie, RPC_SpawnSkelly and RPC_SpawnPetrifiedScout read
 * that set to spawn one statue, skip the skeleton and pose the statue like the zombie.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Peak;
using Photon.Pun;
using UnityEngine;

[BepInPlugin("com.mivaro.peak.zombiedagger", "PEAK Zombie Dagger Mod", "1.1.4")]
public class ZombieDaggerPlugin : BaseUnityPlugin {
    void Awake() {
        // PatchAll applies every HarmonyPatch class in this assembly; none of the patches below
        // act without it.
        new Harmony("com.mivaro.peak.zombiedagger").PatchAll();
        Logger.LogInfo("[ZombieDaggerMod] Version 1.1.4 loaded.");
    }
}

[HarmonyPatch(typeof(MushroomZombie), "Awake")]
public static class ZombieNetworkSetupPatch {
    [HarmonyPostfix]
    public static void Postfix(MushroomZombie __instance) {
        // Adding the component at spawn gives the host's copy of the zombie the RPC method before
        // any client request arrives, since PUN looks up RPC methods on components of the
        // PhotonView's object.
        if (__instance != null) ZombieSacrificeNetwork.EnsureInstalled(__instance);
    }
}

[HarmonyPatch(typeof(CharacterInteractible), "IsInteractible")]
public static class MushroomZombieInteractionPatch {
    [HarmonyPostfix]
    public static void Postfix(CharacterInteractible __instance, Character interactor, ref bool __result) {
        if (__instance == null || interactor == null) return;
        Character target = __instance.character;
        if (target == null || target.data.dead) return;
        MushroomZombie zombie = target.GetComponent<MushroomZombie>();
        if (zombie == null) return;
        // This overrides whatever the original check decided, but only for living zombies; dead
        // zombies and other characters keep the original result.
        __result = true;
        ZombieSacrificeNetwork.EnsureInstalled(zombie);
    }
}

[HarmonyPatch(typeof(RitualDaggerFeedBehavior), "FeederAction")]
public static class RitualDaggerZombieFeedPatch {
    [HarmonyPostfix]
    public static void Postfix(Character feeder, Character fedCharacter) {
        if (fedCharacter == null) return;
        MushroomZombie zombie = fedCharacter.GetComponent<MushroomZombie>();
        if (zombie == null || zombie.photonView == null) return;
        ZombieSacrificeNetwork.EnsureInstalled(zombie);
        ZombieSacrificeNetwork network = zombie.GetComponent<ZombieSacrificeNetwork>();
        if (network == null) return;
        // Only the zombie's owner can kill it (ProcessSacrifice checks IsMine), so a client asks
        // the host instead.
        if (PhotonNetwork.IsMasterClient) ZombieSacrificeNetwork.ProcessSacrifice(zombie);
        else network.RequestSacrifice();
    }
}

public class ZombieSacrificeNetwork : MonoBehaviour {
    /// <summary>
    /// Processing blocks re-entry while one sacrifice is running. DaggerSacrificeIds outlives it,
    /// so that the destroy, skeleton and statue prefixes can read it afterwards.
    /// </summary>
    private static readonly HashSet<int> Processing = new HashSet<int>();
    private static readonly HashSet<int> DaggerSacrificeIds = new HashSet<int>();
    private MushroomZombie zombie;
    private bool requestRunning;
    private const int MaxRequestAttempts = 5;
    private const float RetryDelaySeconds = 0.75f;

    void Awake() {
        zombie = GetComponent<MushroomZombie>();
        // A reloaded level gives its zombies the same scene ViewIDs, so a new zombie drops what an
        // earlier one under its id left behind.
        if (zombie != null && zombie.photonView != null) {
            DaggerSacrificeIds.Remove(zombie.photonView.ViewID);
            ZombieDestroyPatch.StatueCreated.Remove(zombie.photonView.ViewID);
        }
    }

    /// <summary>
    /// Adding the component to an active object runs its Awake, which clears stale entries for the
    /// reused ViewID.
    /// </summary>
    public static void EnsureInstalled(MushroomZombie target) {
        if (target == null) return;
        if (target.GetComponent<ZombieSacrificeNetwork>() == null)
            target.gameObject.AddComponent<ZombieSacrificeNetwork>();
    }

    public void RequestSacrifice() {
        // A second dagger hit during an active retry loop does not start a parallel loop.
        if (requestRunning) return;
        if (zombie == null) zombie = GetComponent<MushroomZombie>();
        if (zombie == null || zombie.photonView == null) {
            Debug.LogWarning("[ZombieDaggerMod] Cannot request sacrifice: no PhotonView.");
            return;
        }
        if (!PhotonNetwork.InRoom) {
            Debug.LogWarning("[ZombieDaggerMod] Cannot request sacrifice outside a room.");
            return;
        }
        StartCoroutine(RetrySacrificeRequest());
    }

    private IEnumerator RetrySacrificeRequest() {
        requestRunning = true;
        try {
            // With 5 attempts and 0.75 s between them there are four waits, about 3 s in all, and
            // no wait after the last send. Nothing confirms success to the client, so every
            // attempt is sent unless the zombie, its view or the room is gone. The host drops the
            // duplicates.
            for (int attempt = 1; attempt <= MaxRequestAttempts; attempt++) {
                if (zombie == null || zombie.photonView == null) break;
                if (!PhotonNetwork.InRoom) break;

                // If host migration made this client the master, it processes the zombie locally
                // and stops sending.
                if (PhotonNetwork.IsMasterClient) {
                    ProcessSacrifice(zombie);
                    break;
                }

                int viewId = zombie.photonView.ViewID;
                Debug.Log("[ZombieDaggerMod] Sacrifice request attempt " + attempt + "/" + MaxRequestAttempts
                    + ", ViewID=" + viewId);
                zombie.photonView.RPC("RPC_RequestZombieSacrifice",
                    RpcTarget.MasterClient);

                // Realtime waits are not stretched or frozen by Time.timeScale.
                if (attempt < MaxRequestAttempts) yield return new WaitForSecondsRealtime(RetryDelaySeconds);
            }
        } finally {
            // The flag resets on every exit from the loop, so a later hit can start a new request.
            requestRunning = false;
        }
    }

    [PunRPC]
    public void RPC_RequestZombieSacrifice() {
        // The master may have changed between sending and receiving, so the receiver checks again.
        if (!PhotonNetwork.IsMasterClient) return;
        if (zombie == null) zombie = GetComponent<MushroomZombie>();
        ProcessSacrifice(zombie);
    }

    public static bool WasKilledByDagger(int viewId) {
        return DaggerSacrificeIds.Contains(viewId);
    }

    public static void ProcessSacrifice(MushroomZombie target) {
        if (!PhotonNetwork.IsMasterClient || target == null || target.photonView == null) return;
        int viewId = target.photonView.ViewID;
        // A second dagger hit on the same zombie, or a retried request that arrives after the
        // first was handled, stops here, so a zombie is processed at most once.
        if (Processing.Contains(viewId) || DaggerSacrificeIds.Contains(viewId)) return;
        if (!target.photonView.IsMine) {
            Debug.LogWarning("[ZombieDaggerMod] Host does not own zombie. ID=" + viewId);
            return;
        }
        // A zombie already in the Special state is not sacrificed.
        if (target._currentState == MushroomZombie.State.Special) return;
        Processing.Add(viewId);
        try {
            MethodInfo die = AccessTools.Method(typeof(MushroomZombie), "Die");
            if (die == null) {
                Debug.LogError("[ZombieDaggerMod] Die method not found.");
                return;
            }
            // The id is recorded before Die and DestroyZombie run, so the prefixes they trigger on
            // this machine already find it.
            DaggerSacrificeIds.Add(viewId);
            Debug.Log("[ZombieDaggerMod] Processing dagger sacrifice. ID=" + viewId);
            // AccessTools finds Die even if it is not public, so it is called through reflection.
            die.Invoke(target, null);
            target.DestroyZombie();
        } catch (Exception e) {
            // On failure the id is removed, so a retried request can try again.
            DaggerSacrificeIds.Remove(viewId);
            Debug.LogError("[ZombieDaggerMod] Sacrifice failed. ID=" + viewId + ", Error=" + e);
        } finally {
            // Only Processing is cleared here. The DaggerSacrificeIds entry stays until a new
            // zombie with the same ViewID wakes.
            Processing.Remove(viewId);
        }
    }
}

[HarmonyPatch(typeof(MushroomZombie), "DestroyZombie")]
public static class ZombieDestroyPatch {
    /// <summary>
    /// Holds the ViewIDs that already got a statue, so repeated DestroyZombie calls spawn at most
    /// one.
    /// </summary>
    internal static readonly HashSet<int> StatueCreated = new HashSet<int>();

    [HarmonyPrefix]
    public static bool Prefix(MushroomZombie __instance) {
        if (__instance == null || __instance.photonView == null) return true;
        int viewId = __instance.photonView.ViewID;
        // A statue is spawned only for a dagger kill, on the host that owns the zombie, in the
        // Special state, and the first time. In every other case the original runs unchanged.
        if (!ZombieSacrificeNetwork.WasKilledByDagger(viewId)) return true;
        if (!PhotonNetwork.IsMasterClient || !__instance.photonView.IsMine) return true;
        if (__instance._currentState != MushroomZombie.State.Special) return true;
        // HashSet.Add returns false when the id is already present, so the check and the claim are
        // one step.
        if (!StatueCreated.Add(viewId)) return true;
        try {
            Character character = __instance.GetComponent<Character>();
            if (character == null) {
                // The claim is released when nothing was spawned, so a later call can retry.
                StatueCreated.Remove(viewId);
                return true;
            }
            character.SpawnStatue(true);
            Debug.Log("[ZombieDaggerMod] Dagger statue spawned. ID=" + viewId);
        } catch (Exception e) {
            StatueCreated.Remove(viewId);
            Debug.LogError("[ZombieDaggerMod] Statue creation failed: " + e);
        }
        // Returning true always lets the original DestroyZombie run after the statue is spawned.
        return true;
    }
}

[HarmonyPatch(typeof(MushroomZombie), "RPC_SpawnSkelly")]
public static class PreventZombieSkeletonPatch {
    [HarmonyPrefix]
    public static bool Prefix(MushroomZombie __instance) {
        if (__instance == null || __instance.photonView == null) return true;
        int viewId = __instance.photonView.ViewID;
        // Returning false skips the skeleton spawn, but only where this machine recorded the
        // dagger kill.
        return !ZombieSacrificeNetwork.WasKilledByDagger(viewId);
    }
}

[HarmonyPatch(typeof(PetrifiedScout), "RPC_SpawnPetrifiedScout")]
public static class PetrifiedScoutZombiePosePatch {
    [HarmonyPrefix]
    public static bool Prefix(PetrifiedScout __instance, int characterID, bool killedByDagger) {
        if (__instance == null) return true;
        Character sourceCharacter = null;
        // If the photon lookup fails, bot characters are searched by ViewID.
        if (!Character.GetCharacterWithPhotonID(characterID, out sourceCharacter)) {
            foreach (Character candidate in Character.AllBotCharacters) {
                if (candidate == null || candidate.photonView == null) continue;
                if (candidate.photonView.ViewID == characterID) {
                    sourceCharacter = candidate;
                    break;
                }
            }
        }
        // Statues from non-zombie characters go through the original method untouched.
        if (sourceCharacter == null || sourceCharacter.GetComponent<MushroomZombie>() == null) return true;
        try {
            FieldInfo spawnedField = AccessTools.Field(typeof(PetrifiedScout), "spawnedFromCharacter");
            if (spawnedField != null) spawnedField.SetValue(__instance, sourceCharacter);
            MethodInfo getBodypart = AccessTools.Method(typeof(Character), "GetBodypart");
            if (getBodypart == null) return false;
            // Each statue part, inactive ones included, copies the world position and rotation of
            // the zombie part with the same partType. Parts without a match keep their pose.
            foreach (Bodypart scoutBodypart in __instance.GetComponentsInChildren<Bodypart>(true)) {
                if (scoutBodypart == null) continue;
                Bodypart source = getBodypart.Invoke(sourceCharacter, new object[] {scoutBodypart.partType}) as Bodypart;
                if (source == null) continue;
                scoutBodypart.transform.SetPositionAndRotation(source.transform.position, source.transform.rotation);
            }
            if (__instance.daggerTransform != null) {
                // The dagger on the statue is shown only when the RPC says the kill was by dagger.
                __instance.daggerTransform.gameObject.SetActive(killedByDagger);
            }
            // For zombie sources the original spawn logic is skipped, on success and on failure
            // alike.
            return false;
        } catch (Exception e) {
            Debug.LogError("[ZombieDaggerMod] NPC statue setup failed: " + e);
            return false;
        }
    }
}
