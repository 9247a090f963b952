/*
 * Drives a client scene through typed commands and checks the panels, dropdowns and texts it
 * updates, first against the master server that the base class starts, then against a headless
 * game server and hand-driven peers on loopback. Most checks type a line and then run the loop
 * until a condition holds, so they wait rather than read state at once. The second test adds
 * handlers to the client's static events and collects what they report in one list that later
 * asserts search. Static event handlers stay attached until removed, and this code never removes
 * them.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

public class ClientTests : SceneTest
{
    /// <summary>
    /// xUnit creates a new instance of the class for each fact, so each test builds its own scene.
    /// </summary>
    private readonly ClientScene scene;

    public ClientTests()
    {
        scene = new ClientScene();
        // A single step lets the new scene run its first frame before any command is typed.
        PlayerLoop.Step();
    }

    /// <summary>
    /// Types a line, then runs the loop for up to 5 seconds until the condition holds, and returns
    /// whether it held so the caller can assert it.
    /// </summary>
    private bool Type(string line, System.Func<bool> until)
    {
        scene.Type(line);
        return PlayerLoop.Run(until, 5);
    }

    [Fact]
    public void AccountScreen_RegisterLoginFactionLogout()
    {
        // Registering also logs the user in, so the test waits for the faction dropdown to hold 3
        // options and for a starting balance of 100.
        Assert.True(Type("register alice geheim", () => scene.factionDropdown.options.Count == 3 && scene.balanceText.text == "SKAFF: 100"));
        Assert.True(scene.gamePanel.activeSelf);
        Assert.False(scene.loginPanel.activeSelf);
        Assert.Contains("Gebruiker: alice", scene.userInfoText.text);
        Assert.Equal("user-1", scene.playerPlaceholder.GetComponent<SkaffaTPSController>().PlayerId);
        // The player list shows the new user only after 5 seconds of game time have been advanced
        // and the loop has run again.
        PlayerLoop.AdvanceTime(5f);
        Assert.True(PlayerLoop.Run(() => scene.playersText.text.Contains("alice (Factie 0)"), 5));

        Assert.True(Type("logout", () => scene.loginPanel.activeSelf && !scene.gamePanel.activeSelf));

        // An empty field sends nothing
        scene.Type("login alice");
        // With the password missing, nothing is sent: the button stays interactable and its label
        // stays empty.
        Assert.True(scene.loginButton.interactable);
        Assert.Equal("", scene.loginButton.GetComponentInChildren<TMPro.TextMeshProUGUI>().text);

        // A wrong password keeps the login panel
        Assert.True(Type("login alice fout", () => scene.loginButton.GetComponentInChildren<TMPro.TextMeshProUGUI>().text == "Inloggen"));
        Assert.True(scene.loginPanel.activeSelf);
        // The rejection reaches the console, which the base class captures in log.
        Assert.Contains("Wrong username or password", log.ToString());

        Assert.True(Type("login alice geheim", () => scene.gamePanel.activeSelf && scene.factionDropdown.options.Count == 3));
        Assert.EndsWith("(0 leden)", scene.factionDropdown.options[1].text);
        // Dropdown index 1 stands for faction id 2 here, so index and stored id differ by one.
        Assert.True(Type("faction 1", () => scene.factionDropdown.options[1].text.EndsWith("(1 leden)")));
        Assert.Equal(2, SkaffaNetworkManager.Instance.CurrentUser.factionId);
    }

    [Fact]
    public void ConnectedClient_SeesPlayersChatAndEvents()
    {
        int port = FreePort();
        StartServer(port);
        Assert.True(Type("register alice geheim", () => scene.playerPlaceholder.GetComponent<SkaffaTPSController>().PlayerId == "user-1"));
        UDPGameClient client = scene.client;

        // No answer within the timeout: disconnected
        client.ConnectToServer("127.0.0.1", FreePort());
        // No one listens on the fresh port, so there is no reply; 11 s of game time passes the
        // timeout, and a short run lets the client notice and log it.
        PlayerLoop.AdvanceTime(11f);
        RunFor(0.2f);
        Assert.False(client.IsConnected());
        Assert.Contains("Verbinding timeout", log.ToString());

        // An address that does not resolve: disconnected at once, and the next connect goes on
        client.ConnectToServer("nohost.invalid", port);
        // The host name cannot resolve, so the call fails inside ConnectToServer and the check
        // needs no loop run.
        Assert.False(client.IsConnected());

        int connects = 0, disconnects = 0;
        // The counters are attached only after the failed attempts, so they count just the connect
        // below and what follows it.
        UDPGameClient.OnConnected += () => connects++;
        UDPGameClient.OnDisconnected += () => disconnects++;
        Assert.True(Type($"connect 127.0.0.1 {port}", () => client.IsConnected()));
        Camera camera = Object.FindObjectOfType<Camera>();
        // Once connected, the camera hangs under the local player object, which is named after the
        // user id.
        Assert.Equal("LocalPlayer_user-1", camera.transform.parent.gameObject.name);
        Assert.True(camera.transform.parent.GetComponent<SkaffaTPSController>().enabled);

        // Connected once; a second client goes as a duplicate and tells no one of a disconnect
        new GameObject("UDPGameClient").AddComponent<UDPGameClient>();
        RunFor(0.2f);
        Assert.Equal(1, connects);
        Assert.Equal(0, disconnects);

        List<string> events = new List<string>();
        UDPGameClient.OnPlayerJoined += (id, player) => events.Add("joined " + id);
        UDPGameClient.OnChatMessage += (name, message) => events.Add($"chat {name}: {message}");
        UDPGameClient.OnPlayerLeft += id => events.Add("left " + id);
        UDPGameClient.OnPlayerDied += id => events.Add("died " + id);
        UDPGameClient.OnPlayerRespawned += id => events.Add("respawned " + id);
        UDPGameClient.OnPlayerMoney += (id, money) => events.Add($"money {id} {money}");
        UDPGameClient.OnPlayerInventory += (id, items) => events.Add($"inventory {id} {string.Join(",", items)}");
        UDPGameClient.OnPlayerFaction += (id, faction) => events.Add($"faction {id} {faction}");

        using (Peer bob = new Peer(port, "bob"))
        {
            bob.Join();
            NetworkSyncManager sync = NetworkSyncManager.Instance;
            Assert.True(PlayerLoop.Run(() => Object.FindObjectsOfType<NetworkPlayer>().Any(p => p.username == "bob"), 5));
            Assert.Contains("joined bob", events);
            NetworkPlayer bobPlayer = Object.FindObjectsOfType<NetworkPlayer>().First(p => p.username == "bob");
            // The faction is set by hand so a later assert can show that world updates leave it
            // alone.
            bobPlayer.factionId = 2;
            PlayerLoop.AdvanceTime(5f);
            Assert.True(PlayerLoop.Run(() => scene.playersText.text.Contains("bob"), 5));

            // Chat both ways; an empty message is not sent
            bob.Send("CHAT_MESSAGE", new { message = "hoi" });
            Assert.True(PlayerLoop.Run(() => events.Contains("chat bob: hoi"), 5));
            // The stats string counts packets, so an unchanged string proves the empty chat sent
            // nothing.
            string sent = client.GetNetworkStats();
            client.SendChatMessage("");
            Assert.Equal(sent, client.GetNetworkStats());
            scene.Type("chat hallo bob");
            Assert.NotNull(bob.Expect("CHAT_MESSAGE", p => (string)p["data"]["message"] == "hallo bob"));

            // Positions: sent by hand and by the automatic updates
            scene.Type("move 1 0 0");
            Assert.NotNull(bob.Expect("WORLD_UPDATE", p => p["data"]["players"].Any(q => (string)q["playerId"] == "user-1" && (float)q["position"]["x"] == 1f)));
            PlayerLoop.AdvanceTime(1f);
            // Moving the transform directly and advancing one second shows that the automatic
            // updates pick up x = 3 without any command.
            client.transform.position = new Vector3(3f, 0f, 0f);
            Assert.NotNull(bob.Expect("WORLD_UPDATE", p => p["data"]["players"].Any(q => (string)q["playerId"] == "user-1" && (float)q["position"]["x"] == 3f)));

            // World updates carry no faction: the one held stays
            Assert.Equal(2, bobPlayer.factionId);

            // Past maxViewDistance bob is hidden, but still held
            sync.maxViewDistance = 5f;
            bob.Send("PLAYER_MOVE", new { position = new { x = 20f, y = 0f, z = 0f } });
            Assert.True(PlayerLoop.Run(() => Object.FindObjectsOfType<NetworkPlayer>().Length == 0, 5));
            Assert.Equal(1, sync.GetPlayerCount());

            // Stopped, the world updates that still come add no one; started again, bob is back
            sync.StopSyncing();
            RunFor(0.5f);
            Assert.Equal(0, sync.GetPlayerCount());
            sync.StartSyncing();
            Assert.True(PlayerLoop.Run(() => sync.GetPlayerCount() == 1, 5));
            // A ping above zero shows that round trips were measured during the session.
            Assert.True(client.GetPing() > 0f);

            bob.Send("PLAYER_LEAVE");
            Assert.True(PlayerLoop.Run(() => events.Contains("left bob") && sync.GetPlayerCount() == 0, 5));
        }

        // Own gameplay events; the local player is spawned again on respawn
        client.SendPacket(new GamePacket { type = "PLAYER_MOVE", playerId = "user-1", data = new() { ["damage"] = 100, ["addMoney"] = 25, ["addItem"] = "kaart", ["factionId"] = 3 } });
        Assert.True(PlayerLoop.Run(() => events.Contains("faction user-1 3"), 5));
        Assert.Contains("died user-1", events);
        Assert.Contains("money user-1 25", events);
        Assert.Contains("inventory user-1 kaart", events);
        // Stopping the sync removes the local player and its camera; after 5 s the respawn event
        // spawns both again, even though the sync is still stopped.
        NetworkSyncManager.Instance.StopSyncing();
        RunFor(0.2f);
        Assert.Null(Object.FindObjectOfType<Camera>());
        PlayerLoop.AdvanceTime(5f);
        Assert.True(PlayerLoop.Run(() => events.Contains("respawned user-1") && Object.FindObjectOfType<Camera>() != null, 5));

        // A destroyed manager no longer follows the client's events
        NetworkSyncManager.Instance.StartSyncing();
        // The manager is restarted and then destroyed at once; a later join must spawn no player
        // within a second.
        Object.Destroy(NetworkSyncManager.Instance.gameObject);
        using (Peer carol = new Peer(port, "carol"))
        {
            carol.Join();
            Assert.False(PlayerLoop.Run(() => Object.FindObjectsOfType<NetworkPlayer>().Any(), 1));
        }

        scene.Type("list");
        scene.Type("stats");
        // Both the sent and the received counter must be nonzero after the session.
        Assert.Matches(@"Sent: [1-9]\d* \| Received: [1-9]", client.GetNetworkStats());
        client.Disconnect();
        Assert.False(client.IsConnected());
    }
}
