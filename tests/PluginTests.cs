using System;
using System.IO;
using System.Linq;
using Peak;
using Photon.Pun;
using UnityEngine;
using Xunit;

// One class, so the tests run one at a time: the plug-in's sets and the network flags are static, and
// each test has its own ViewIDs.
public class PluginTests {
    /// <summary>
    /// Static field initializers run before the static constructor body, so this player (ViewID
    /// 2000) exists in AllCharacters before the plug-in starts.
    /// </summary>
    static readonly Character Feeder = Host.SpawnPlayer(2000);

    static PluginTests() => Host.StartPlugin();

    static string Capture(Action action) {
        TextWriter console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        // The console is restored in finally, so output after a throwing action is not lost into
        // the captured writer.
        try { action(); } finally { Console.SetOut(console); }
        return output.ToString();
    }

    static void Network(bool inRoom, bool host) {
        PhotonNetwork.InRoom = inRoom;
        PhotonNetwork.IsMasterClient = host;
    }

    static void Feed(Character zombie) => RitualDaggerFeedBehavior.FeederAction(Feeder, zombie);

    [Fact]
    public void ZombieWakingAfterLoadHasNetwork() {
        // The zombie is spawned after the plug-in has started, and the network component must
        // already be on it.
        Assert.NotNull(Host.SpawnZombie(2001).GetComponent<ZombieSacrificeNetwork>());
    }

    [Fact]
    public void OnlyLivingZombiesBecomeInteractible() {
        Character player = Host.SpawnPlayer(2101), zombie = Host.SpawnZombie(2102), dead = Host.SpawnZombie(2103);
        dead.data.dead = true;
        Assert.True(zombie.GetComponent<CharacterInteractible>().IsInteractible(player));
        Assert.False(dead.GetComponent<CharacterInteractible>().IsInteractible(player));
        // A player has no MushroomZombie, so the player is not interactible even when a zombie is
        // the interactor.
        Assert.False(player.GetComponent<CharacterInteractible>().IsInteractible(zombie));
    }

    [Fact]
    public void HostKillsZombieOnceLeavingStatueNotSkeleton() {
        Network(true, true);
        Character zombie = Host.SpawnZombie(2201);
        // The zombie is fed twice, yet Assert.Single below requires exactly one statue, so the
        // second feed must not kill the zombie again.
        string log = Capture(() => { Feed(zombie); Feed(zombie); });
        Assert.Equal(MushroomZombie.State.Special, zombie.GetComponent<MushroomZombie>()._currentState);
        Assert.False(zombie.gameObject.activeSelf);
        Assert.Single(zombie.statues);
        Assert.DoesNotContain("Skeleton", log);

        // The level loads again and its zombies take the same scene ViewID.
        Assert.Contains("Skeleton", Capture(() => Host.SpawnZombie(2201).GetComponent<MushroomZombie>().RPC_SpawnSkelly()));
        Character reloaded = Host.SpawnZombie(2201);
        Feed(reloaded);
        Assert.Single(reloaded.statues);
    }

    [Fact]
    public void HostLeavesForeignAndDyingZombiesAlone() {
        Network(true, true);
        Character foreign = Host.SpawnZombie(2301, mine: false), dying = Host.SpawnZombie(2302);
        // A zombie already in the Special state counts as dying and must not be sacrificed.
        dying.GetComponent<MushroomZombie>()._currentState = MushroomZombie.State.Special;
        Assert.Contains("does not own", Capture(() => Feed(foreign)));
        Feed(dying);
        Assert.All(new[] { foreign, dying }, zombie => {
            Assert.True(zombie.gameObject.activeSelf);
            Assert.Empty(zombie.statues);
        });
    }

    [Fact]
    public void ClientRequestsInRoomAndOnlyHostActsOnIt() {
        Network(false, false);
        Character zombie = Host.SpawnZombie(2401, mine: false);
        // The client is outside a room, so the feed must log no request attempts.
        string outside = Capture(() => Feed(zombie));
        Assert.DoesNotContain("attempt", outside);
        Network(true, false);
        string inRoom = Capture(() => Feed(zombie));
        // Counts the captured lines that contain the attempt text. Exactly five are required for
        // one feed while a non-host client is in the room.
        Assert.Equal(5, inRoom.Split('\n').Count(line => line.Contains("Sacrifice request attempt")));
        // A client's feed must not deactivate the zombie itself.
        Assert.True(zombie.gameObject.activeSelf);

        Network(true, true);
        // Plays the host receiving the request: host flags and ownership are set, then the RPC is
        // delivered locally.
        zombie.photonView.IsMine = true;
        zombie.photonView.RPC("RPC_RequestZombieSacrifice", RpcTarget.MasterClient);
        Assert.False(zombie.gameObject.activeSelf);
        Assert.Single(zombie.statues);
    }

    [Fact]
    public void ZombieStatueTakesZombiePoseAndDaggerOnlyForDaggerKills() {
        Network(true, true);
        Character zombie = Host.SpawnZombie(2501);
        Feed(zombie);
        PetrifiedScout statue = Assert.Single(zombie.statues);
        Bodypart[] zombieParts = zombie.GetComponentsInChildren<Bodypart>(true);
        foreach (Bodypart part in statue.GetComponentsInChildren<Bodypart>(true)) {
            // The zombie has no Hip, so the statue's Hip is compared with a fresh Transform. That
            // Transform holds the defaults, position (0, 0, 0) and rotation (0, 0, 0, 1).
            Transform pose = zombieParts.FirstOrDefault(p => p.partType == part.partType)?.transform ?? new GameObject().transform;
            Assert.Equal(pose.position, part.transform.position);
            Assert.Equal(pose.rotation, part.transform.rotation);
        }
        Assert.True(statue.daggerTransform.gameObject.activeSelf);

        Character other = Host.SpawnZombie(2502);
        // Calls SpawnStatue directly with killedByDagger false, so the statue's dagger object must
        // end up inactive.
        other.SpawnStatue(false);
        Assert.False(other.statues[0].daggerTransform.gameObject.activeSelf);
        // The new player 2503 is in AllCharacters, so RPC_SpawnPetrifiedScout finds it by ViewID
        // and names it in the log.
        Assert.Contains("Statue set up for player Player 2503", Capture(() => Host.SpawnPlayer(2503).SpawnStatue(true)));
    }
}
