// Plays the host's part: starts the plug-in as the loader does, spawns what the game would, feeds the
// dagger to a zombie and prints what came back. With --client it runs as a non-host client first.
using System;
using Peak;
using Photon.Pun;
using UnityEngine;

public static class Host {
    public static void StartPlugin() => new GameObject("Loader").AddComponent<ZombieDaggerPlugin>();

    // A bot zombie with a Head and a Torso but no Hip, each part posed apart from the others.
    public static Character SpawnZombie(int viewId, bool mine = true) {
        // The PhotonView and Character go on first and MushroomZombie goes on last. Because Awake
        // runs inside AddComponent, anything that runs when the MushroomZombie wakes already finds
        // the view, the character and both body parts.
        var zombie = new GameObject("Zombie " + viewId);
        PhotonView view = zombie.AddComponent<PhotonView>();
        view.ViewID = viewId;
        // Main passes !client here, so in client mode this client does not own the zombie.
        view.IsMine = mine;
        Character character = zombie.AddComponent<Character>();
        // The zombie is listed in AllBotCharacters and not in AllCharacters.
        // Character.GetCharacterWithPhotonID searches only AllCharacters, so it never finds a
        // zombie by its ViewID.
        Character.AllBotCharacters.Add(character);
        zombie.AddComponent<CharacterInteractible>();
        foreach (BodypartType partType in new[] { BodypartType.Head, BodypartType.Torso }) {
            var part = new GameObject(partType.ToString());
            part.transform.SetParent(zombie.transform);
            part.AddComponent<Bodypart>().partType = partType;
            // Each part gets a distinct pose from its enum value. Head (0) gives i = 1, position
            // (1, 2, 3) and rotation (0, 0.5, 0, 1). Torso (1) gives i = 2, position (2, 4, 6) and
            // rotation (0, 1, 0, 1). Because the poses differ, a copied pose can be matched to its
            // part.
            float i = (int)partType + 1;
            part.transform.SetPositionAndRotation(new Vector3(i, 2 * i, 3 * i), new Quaternion(0, 0.5f * i, 0, 1));
        }
        zombie.AddComponent<MushroomZombie>();
        return character;
    }

    public static Character SpawnPlayer(int viewId) {
        var player = new GameObject("Player " + viewId);
        player.AddComponent<PhotonView>().ViewID = viewId;
        Character character = player.AddComponent<Character>();
        // Players go in AllCharacters, so a view-ID lookup such as the one in
        // RPC_SpawnPetrifiedScout can find them.
        Character.AllCharacters.Add(character);
        player.AddComponent<CharacterInteractible>();
        return character;
    }

    public static void Main(string[] args) {
        // Array.IndexOf returns -1 when the flag is absent, so any position of "--client" selects
        // client mode.
        bool client = Array.IndexOf(args, "--client") >= 0;
        StartPlugin();
        PhotonNetwork.InRoom = true;
        // The network flags are set before anything is spawned or fed, so code that reads them
        // sees the role chosen for this run.
        PhotonNetwork.IsMasterClient = !client;
        Character zombie = SpawnZombie(1001, !client);
        Character player = SpawnPlayer(1);
        Console.WriteLine("Interactible: " + zombie.GetComponent<CharacterInteractible>().IsInteractible(player));
        RitualDaggerFeedBehavior.FeederAction(player, zombie);
        if (client) {
            Report(zombie);
            Console.WriteLine("The request reaches the host:");
            PhotonNetwork.IsMasterClient = true;
            zombie.photonView.IsMine = true;
            zombie.photonView.RPC("RPC_RequestZombieSacrifice", RpcTarget.MasterClient);
        }
        Report(zombie);
    }

    static void Report(Character zombie) {
        Console.WriteLine("Zombie state: " + zombie.GetComponent<MushroomZombie>()._currentState
            + ", active: " + zombie.gameObject.activeSelf);
        // Lists every statue that SpawnStatue added to the zombie, with each statue part's pose
        // and whether its dagger object is active.
        foreach (PetrifiedScout statue in zombie.statues) {
            foreach (Bodypart part in statue.GetComponentsInChildren<Bodypart>(true))
                Console.WriteLine("Statue " + part.partType + ": " + part.transform.position + " " + part.transform.rotation);
            Console.WriteLine("Statue dagger shows: " + statue.daggerTransform.gameObject.activeSelf);
        }
    }
}
