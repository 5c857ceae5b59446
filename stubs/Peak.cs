// Stand-in for the game's own classes: the zombie, characters, the dagger's feed action and statues, each
// doing the game's plain part and leaving a trace. Methods that the plug-in patches and that are called
// directly are kept from inlining, so the patches reach every call.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

namespace Peak {
    public enum BodypartType { Head, Torso, Hip }

    public class Bodypart : MonoBehaviour {
        public BodypartType partType;
    }

    public class CharacterData {
        public bool dead;
    }

    public class Character : MonoBehaviour {
        public static readonly List<Character> AllCharacters = new List<Character>();
        public static readonly List<Character> AllBotCharacters = new List<Character>();
        public readonly CharacterData data = new CharacterData();
        public readonly List<PetrifiedScout> statues = new List<PetrifiedScout>();
        public PhotonView photonView => GetComponent<PhotonView>();

        // Looks among the players only.
        public static bool GetCharacterWithPhotonID(int id, out Character character) {
            character = AllCharacters.Find(c => c.photonView != null && c.photonView.ViewID == id);
            return character != null;
        }

        private Bodypart GetBodypart(BodypartType partType) {
            foreach (Bodypart part in GetComponentsInChildren<Bodypart>(true))
                if (part.partType == partType) return part;
            return null;
        }

        public void SpawnStatue(bool killedByDagger) {
            var statueObject = new GameObject("Statue of " + gameObject.name);
            PetrifiedScout statue = statueObject.AddComponent<PetrifiedScout>();
            var dagger = new GameObject("Dagger");
            dagger.transform.SetParent(statueObject.transform);
            statue.daggerTransform = dagger.transform;
            foreach (BodypartType partType in System.Enum.GetValues<BodypartType>()) {
                var part = new GameObject(partType.ToString());
                part.transform.SetParent(statueObject.transform);
                part.AddComponent<Bodypart>().partType = partType;
            }
            statues.Add(statue);
            statue.RPC_SpawnPetrifiedScout(photonView.ViewID, killedByDagger);
        }
    }

    public class CharacterInteractible : MonoBehaviour {
        public Character character;

        void Awake() {
            character = GetComponent<Character>();
        }

        // The game offers no interaction of its own here.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsInteractible(Character interactor) {
            return false;
        }
    }

    public static class RitualDaggerFeedBehavior {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void FeederAction(Character feeder, Character fedCharacter) {
            Debug.Log(feeder.gameObject.name + " feeds the dagger to " + fedCharacter.gameObject.name + ".");
        }
    }

    public class PetrifiedScout : MonoBehaviour {
        private Character spawnedFromCharacter;
        public Transform daggerTransform;

        [PunRPC]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RPC_SpawnPetrifiedScout(int characterID, bool killedByDagger) {
            Character.GetCharacterWithPhotonID(characterID, out spawnedFromCharacter);
            Debug.Log("Statue set up for player " + (spawnedFromCharacter == null ? "none" : spawnedFromCharacter.gameObject.name) + ".");
        }
    }

    public class MushroomZombie : MonoBehaviour {
        public enum State { Walking, Special }

        public State _currentState;
        public PhotonView photonView => GetComponent<PhotonView>();

        void Awake() {
            _currentState = State.Walking;
        }

        private void Die() {
            _currentState = State.Special;
            RPC_SpawnSkelly();
            DestroyZombie();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DestroyZombie() {
            gameObject.SetActive(false);
        }

        [PunRPC]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RPC_SpawnSkelly() {
            Debug.Log("Skeleton left at " + gameObject.name + ".");
        }
    }
}
