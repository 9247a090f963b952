/*
 * Starts the dedicated server through its launcher and talks to it with Peer sockets and the
 * master's HTTP API. The tests cover the launcher's start rules, registration with the master,
 * joins and limits, movement checks, gameplay events, chat and bad input. Timing rests on the
 * loop's game clock: AdvanceTime moves time forward so that timeouts, heartbeats and respawns fall
 * due, and a later Run or Expect lets them happen. Replies are read by type through Expect, which
 * keeps other packets for later calls. As a result, the order in which a test reads replies need
 * not match the order they arrive in.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

public class ServerTests : SceneTest
{
    [Fact]
    public void Launcher_WithoutBatchModeOrServerArguments_SwitchesItselfOff()
    {
        GameObject launcher = new GameObject("HeadlessServerLauncher");
        launcher.AddComponent<HeadlessServerLauncher>();
        // With no UNITY_HEADLESS variable and no server arguments, the launcher deactivates its
        // own object within half a second and creates no server.
        RunFor(0.5f);

        Assert.False(launcher.activeSelf);
        Assert.Null(Object.FindObjectOfType<SkaffaCityServer>());
    }

    [Fact]
    public void Launcher_TwoAwakenedTogether_OneStartsTheServer()
    {
        System.Environment.SetEnvironmentVariable("UNITY_HEADLESS", "true");
        System.Environment.SetEnvironmentVariable("SERVER_PORT", FreePort().ToString());
        // Both launchers sit under an inactive parent and wake with one SetActive, so both Awake
        // calls come in the same activation; only one launcher remains, with one running server.
        GameObject scene = new GameObject("Scene");
        scene.SetActive(false);
        foreach (string name in new[] { "HeadlessServerLauncher", "SecondLauncher" })
        {
            GameObject launcher = new GameObject(name);
            launcher.transform.SetParent(scene.transform);
            launcher.AddComponent<HeadlessServerLauncher>();
        }
        scene.SetActive(true);

        Assert.True(PlayerLoop.Run(() => Object.FindObjectOfType<SkaffaCityServer>()?.GetServerStatus().isRunning == true, 10));
        Assert.Single(Object.FindObjectsOfType<HeadlessServerLauncher>());
    }

    [Fact]
    public void HeadlessStart_MasterDown_RunsOnDefaults()
    {
        // This listener accepts connections but never answers, so it acts as an unreachable master
        // while requests queue up to be read afterwards.
        TcpListener deadMaster = new TcpListener(IPAddress.Loopback, 0);
        deadMaster.Start();
        System.Environment.SetEnvironmentVariable("MASTER_SERVER_URL", $"http://127.0.0.1:{((IPEndPoint)deadMaster.LocalEndpoint).Port}");
        System.Environment.SetEnvironmentVariable("SERVER_SECRET", "geheim");
        int port = FreePort();
        SkaffaCityServer server = StartServer(port);
        GameObject second = new GameObject("SecondLauncher");
        second.AddComponent<HeadlessServerLauncher>();
        RunFor(1f);
        string requests = "";
        // The first read of each pending connection takes up to 8192 bytes, enough for the request
        // line and headers the token is searched in.
        while (deadMaster.Pending())
        {
            using (TcpClient caller = deadMaster.AcceptTcpClient())
            {
                byte[] buffer = new byte[8192];
                requests += Encoding.UTF8.GetString(buffer, 0, caller.GetStream().Read(buffer, 0, buffer.Length));
            }
        }
        deadMaster.Stop();

        // The token is signed with the secret and does not carry it
        string token = Encoding.UTF8.GetString(System.Convert.FromBase64String(Regex.Match(requests, @"X-Server-Token: (\S+)").Groups[1].Value));
        Assert.StartsWith($"net-{port}:", token);
        Assert.DoesNotContain("geheim", token);
        Assert.NotNull(server.GetComponent<ServerNetworkManager>());
        // The second launcher's object was destroyed, which Unity's overloaded equality reports as
        // == null.
        Assert.True(second == null);
        Assert.Single(Object.FindObjectsOfType<SkaffaCityServer>());
        // With no config from the master, the defaults of 50 players and a tick rate of 30 hold.
        Assert.Equal(50, server.GetServerStatus().maxPlayers);
        Assert.Equal(30f, server.GetCurrentTickRate());
        Assert.False(server.GetComponent<ServerNetworkManager>().IsConnectedToMaster());
        using (Peer peer = new Peer(port, "p1"))
        {
            peer.Send("PING", new { timestamp = 42 });
            Assert.Equal(42, (int)peer.Expect("PONG")["data"]["timestamp"]);
        }
    }

    [Fact]
    public void Master_ConfigRegistrationLobbyAndShutdown()
    {
        int port = FreePort();
        SkaffaCityServer server = StartServer(port);
        ServerNetworkManager network = server.GetComponent<ServerNetworkManager>();
        // This time the master answers, so the loaded config sets tick rate 20 and the map name.
        Assert.True(PlayerLoop.Run(() => network.IsRegistered() && log.ToString().Contains("[SERVER] ✅ Successfully registered"), 10));
        Assert.Equal(20f, server.GetCurrentTickRate());
        Assert.Contains("Map: SkaffaCity_Main", log.ToString());
        string[] listed = GetFromMaster("/api/v1/servers/discover")["servers"].Select(s => (string)s["id"]).ToArray();
        Assert.Contains($"server-{port}", listed);
        Assert.Contains($"net-{port}", listed);

        // The loaded tick rate drives the tick: about 20 ticks in a second
        int ticks = server.GetServerStatus().tickCount;
        for (int i = 0; i < 100; i++)
        {
            PlayerLoop.AdvanceTime(0.01f);
            PlayerLoop.Step();
        }
        Assert.InRange(server.GetServerStatus().tickCount - ticks, 18, 24);

        // The lobby lists the registered servers and answers joins
        int lobbyPort = FreePort();
        UDPGameServer lobby = new GameObject("UDPGameServer").AddComponent<UDPGameServer>();
        // Port and URL are set right after AddComponent, within the same step, before the loop
        // runs again.
        lobby.listenPort = lobbyPort;
        lobby.masterServerUrl = masterUrl + "/api/v1/servers/discover";
        using (Peer visitor = new Peer(lobbyPort, "visitor"))
        {
            // The lobby first asks the master 15 s after the start
            PlayerLoop.AdvanceTime(15f);
            RunFor(1f);
            visitor.Send("GET_SERVER_LIST");
            Assert.Contains(visitor.Expect("SERVER_LIST")["servers"], s => (string)s["id"] == $"server-{port}");
            visitor.Send("PLAYER_JOIN");
            Assert.Equal("visitor", (string)visitor.Expect("PLAYER_JOINED")["data"]["id"]);
            visitor.Send("PLAYER_LEFT");
            RunFor(0.3f);
            Assert.Contains("PLAYER_LEFT ontvangen", log.ToString());
        }
        Object.Destroy(lobby.gameObject);
        RunFor(0.1f);
        // Binding the lobby port again succeeds only if the destroyed lobby released its socket.
        new UdpClient(lobbyPort).Dispose();

        // Forgotten by the master: the next heartbeat gets 404 and the server registers again
        PostToMaster("/api/v1/internal/servers/unregister", new { serverId = $"net-{port}" });
        PlayerLoop.AdvanceTime(31f);
        // After the jump in time, the loop runs up to 10 s until the server reports itself
        // registered and the master lists net-{port} again.
        Assert.True(PlayerLoop.Run(() => network.IsRegistered() && GetFromMaster("/api/v1/servers/discover")["servers"].Any(s => (string)s["id"] == $"net-{port}"), 10));

        using (Peer peer = new Peer(port, "p1"))
        {
            // A join is reported to the master
            peer.Join();
            // The master's count for this server reaches 1 once the join is reported.
            Assert.True(PlayerLoop.Run(() => (int)GetFromMaster("/api/v1/servers/discover")["servers"].First(s => (string)s["id"] == $"net-{port}")["currentPlayers"] == 1, 5));

            // Registered once, after the config
            Assert.Single(Regex.Matches(log.ToString(), @"\[SERVER\] ✅ Successfully registered with master server"));

            // The receive thread ends at once; the unregister runs to its end
            System.Diagnostics.Stopwatch shutdown = System.Diagnostics.Stopwatch.StartNew();
            // Quitting with a peer still joined must send it SERVER_SHUTDOWN, finish in under a
            // second and leave the master with no servers.
            Application.Quit();
            PlayerLoop.Run();
            Assert.True(shutdown.ElapsedMilliseconds < 1000);
            Assert.NotNull(peer.Expect("SERVER_SHUTDOWN"));
            Assert.Contains("Server stopped gracefully", log.ToString());
            Assert.Contains("Unregistered from master server", log.ToString());
            Assert.Empty(GetFromMaster("/api/v1/servers/discover")["servers"]);
        }
    }

    [Fact]
    public void Join_FullLeaveAndTimeout()
    {
        int port = FreePort();
        SkaffaCityServer server = StartServer(port);
        // The master's config lowers maxPlayers from the default 50 to 16, so the test waits for
        // that before filling the server.
        Assert.True(PlayerLoop.Run(() => server.GetServerStatus().maxPlayers == 16, 10));
        using (Peer a = new Peer(port, "a"))
        using (Peer b = new Peer(port, "b"))
        using (Peer filler = new Peer(port, "filler"))
        {
            Assert.Equal("a", (string)a.Join()["data"]["playerId"]);
            Assert.Equal("b", (string)b.Join()["data"]["playerId"]);
            // Each joined peer hears of later joins, so a receives PLAYER_JOINED for b.
            Assert.Equal("b", (string)a.Expect("PLAYER_JOINED")["data"]["playerId"]);
            Assert.Contains("Player join event: a (a)", log.ToString());

            // Joined again: the old player object goes
            a.Join();
            // Joining again as a leaves two player objects, not three.
            Assert.True(PlayerLoop.Run(() => Object.FindObjectsOfType<ServerPlayerLogic>().Length == 2, 5));

            // One filler socket joins 14 different ids; with a and b that makes 16, the maximum,
            // so the join as late is rejected.
            for (int i = 0; i < 14; i++)
            {
                filler.Send("PLAYER_JOIN", new { username = $"filler{i}" }, $"filler{i}");
            }
            Assert.True(PlayerLoop.Run(() => server.GetPlayerCount() == 16, 5));
            filler.Send("PLAYER_JOIN", new { username = "late" }, "late");
            Assert.Equal("Server is full", (string)filler.Expect("JOIN_REJECTED")["data"]["reason"]);

            a.Send("PLAYER_LEAVE");
            JObject left = b.Expect("PLAYER_LEFT");
            Assert.Equal("a", (string)left["data"]["playerId"]);
            // After a leaves, 15 players remain.
            Assert.Equal(15, server.GetPlayerCount());

            // b stays in touch without moving; the silent fillers time out after 30 s
            PlayerLoop.AdvanceTime(20f);
            b.Send("PLAYER_ACTION", new { action = "wave" });
            RunFor(0.3f);
            PlayerLoop.AdvanceTime(11f);
            JObject timeout = b.Expect("PLAYER_LEFT", p => (string)p["data"]["reason"] == "timeout");
            Assert.StartsWith("filler", (string)timeout["data"]["playerId"]);
            Assert.True(PlayerLoop.Run(() => server.GetPlayerCount() == 1, 5));
            Assert.Single(Object.FindObjectsOfType<ServerPlayerLogic>());
            b.Send("PLAYER_MOVE", new { position = new { x = 1f, y = 0f, z = 0f } });
            // The remaining player still moves, and the world update shows it at x = 1.
            Assert.NotNull(b.Expect("WORLD_UPDATE", p => (float)p["data"]["players"][0]["position"]["x"] == 1f));
            Assert.Contains("Server Stats - Players:", log.ToString());
        }
    }

    [Fact]
    public void Move_SpeedCheckDeathRespawnAndRewards()
    {
        int port = FreePort();
        StartServer(port);
        using (Peer a = new Peer(port, "a"))
        using (Peer watcher = new Peer(port, "watcher"))
        {
            a.Join();
            a.Send("PLAYER_MOVE", new { position = new { x = 1f, y = 0f, z = 0f }, rotation = new { x = 0f, y = 90f, z = 0f } });
            Assert.NotNull(a.Expect("WORLD_UPDATE", p => (float)p["data"]["players"][0]["position"]["x"] == 1f));

            // Far too fast: the old position stays
            RunFor(0.2f);
            a.Send("PLAYER_MOVE", new { position = new { x = 500f, y = 0f, z = 0f } });
            RunFor(0.3f);
            // Clear drops the world updates already queued, so the next one shows the state after
            // the rejected move.
            a.Clear();
            Assert.Equal(1f, (float)a.Expect("WORLD_UPDATE")["data"]["players"][0]["position"]["x"]);

            // GET_PLAYER_LIST is answered with the world, to the asker only
            watcher.Send("GET_PLAYER_LIST");
            Assert.Equal("a", (string)watcher.Expect("WORLD_UPDATE")["data"]["players"][0]["playerId"]);

            // 20 s later, 199 m on: within the speed limit
            PlayerLoop.AdvanceTime(20f);
            a.Send("PLAYER_MOVE", new { position = new { x = 200f, y = 0f, z = 0f } });
            // 199 m over 20 s is just under 10 m/s, and this position is accepted.
            Assert.NotNull(a.Expect("WORLD_UPDATE", p => (float)p["data"]["players"][0]["position"]["x"] == 200f));

            // Gameplay fields ride on a move packet: 100 damage kills, and money, item and faction
            // each come back as their own packet.
            a.Send("PLAYER_MOVE", new { damage = 100, addMoney = 50, addItem = "sword", factionId = 2 });
            Assert.Equal("a", (string)a.Expect("PLAYER_DIED")["data"]["playerId"]);
            Assert.Equal(50, (int)a.Expect("PLAYER_MONEY")["data"]["money"]);
            Assert.Equal("sword", (string)a.Expect("PLAYER_INVENTORY")["data"]["inventory"][0]);
            Assert.Equal(2, (int)a.Expect("PLAYER_FACTION")["data"]["factionId"]);
            // No respawn comes within half a second; after 5 s of game time it arrives, with x
            // within 100 of the spawn at the origin.
            Assert.Null(a.Expect("PLAYER_RESPAWNED", null, 0.5f));
            PlayerLoop.AdvanceTime(5f);
            JObject respawned = a.Expect("PLAYER_RESPAWNED");
            Assert.Equal("a", (string)respawned["data"]["playerId"]);
            Assert.InRange((float)respawned["data"]["position"]["x"], -100f, 100f);

            // The master's player record for a must end up with the same money, item and faction.
            Assert.True(PlayerLoop.Run(() =>
            {
                JToken record = GetFromMaster("/api/v1/players")["players"].FirstOrDefault(p => (string)p["id"] == "a");
                return record != null && (int)record["money"] == 50 && (string)record["inventory"][0] == "sword" && (int)record["factionId"] == 2;
            }, 5));
        }
    }

    [Fact]
    public void ChatActionPingAndBadInput()
    {
        int port = FreePort();
        SkaffaCityServer server = StartServer(port);
        using (Peer a = new Peer(port, "a"))
        using (Peer b = new Peer(port, "b"))
        {
            a.Join();
            b.Join();
            // Of the three chats, only hallo is broadcast: the empty one is dropped, and b's
            // message sent under a's id reaches no one, so each peer gets exactly one chat from a.
            a.Send("CHAT_MESSAGE", new { message = "" });
            a.Send("CHAT_MESSAGE", new { message = "hallo" });
            b.Send("CHAT_MESSAGE", new { message = "namens a" }, "a");
            foreach (Peer peer in new[] { a, b })
            {
                JObject chat = peer.Expect("CHAT_MESSAGE");
                Assert.Equal("hallo", (string)chat["data"]["message"]);
                Assert.Equal("a", (string)chat["data"]["username"]);
                Assert.Null(peer.Expect("CHAT_MESSAGE", null, 0.3f));
            }

            a.Send("PLAYER_ACTION", new { action = "wave" });
            Assert.Equal("wave", (string)b.Expect("PLAYER_ACTION")["data"]["action"]);
            // An action goes to the other players but not back to its sender.
            Assert.Null(a.Expect("PLAYER_ACTION", null, 0.3f));

            a.Send("NO_SUCH_TYPE");
            a.SendRaw("{ not json");
            // The unknown type and the broken JSON are only logged, so the PING after them is
            // still answered.
            a.Send("PING", new { timestamp = 7 });
            Assert.Equal(7, (int)a.Expect("PONG")["data"]["timestamp"]);
            Assert.Contains("Unknown packet type: NO_SUCH_TYPE", log.ToString());
            Assert.Contains("Error processing packet", log.ToString());

            // ServerPacketHandler hands a packet to the server's own handling
            ServerPacketHandler handler = new GameObject("Handler").AddComponent<ServerPacketHandler>();
            // A handler on its own object passes a PING to the running server, which answers at
            // b's endpoint; the player count stays at 2.
            handler.Process(new GamePacket { type = "PING", data = new() { ["timestamp"] = 9 } }, new IPEndPoint(IPAddress.Loopback, ((IPEndPoint)b.socket.Client.LocalEndPoint).Port));
            Assert.Equal(9, (int)b.Expect("PONG")["data"]["timestamp"]);
            Assert.Equal(2, server.GetServerStatus().playerCount);
        }
    }
}
