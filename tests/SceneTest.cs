/*
 * Base class for the scene tests, with one scene per test. Each instance captures console output
 * in log, starts a master server on a free loopback TCP port and sets MASTER_SERVER_URL to it.
 * Dispose resets the loop, stops the master, restores the console and clears every environment
 * variable the tests set. The assembly attribute runs tests one at a time, which this needs
 * because the console, the environment and the loop are shared by the whole process. Helpers start
 * a headless game server through its launcher, call the master over HTTP and run the loop for a
 * time, and Peer sends and reads JSON datagrams the way a client does.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// One scene a test, on the engine stand-in's loop, with the master stand-in on a free port of 127.0.0.1
/// </summary>
public abstract class SceneTest : IDisposable
{
    /// <summary>
    /// These are all the environment variables a test may set; Dispose clears each one so the next
    /// test starts without them.
    /// </summary>
    private static readonly string[] settings = { "UNITY_HEADLESS", "SERVER_PORT", "SKAFFA_SERVER_ID", "MASTER_SERVER_URL", "SERVER_SECRET" };
    protected readonly StringWriter log = new StringWriter();
    protected readonly string masterUrl;
    private readonly MasterServer master;
    private readonly TextWriter console = Console.Out;

    protected SceneTest()
    {
        // The synchronized wrapper keeps writes from several threads from interleaving inside log.
        Console.SetOut(TextWriter.Synchronized(log));
        // Binding port 0 lets the OS pick a free port, and the probe is stopped at once so the
        // master can bind that port.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        masterUrl = $"http://127.0.0.1:{port}";
        master = new MasterServer(port);
        master.Start();
        Environment.SetEnvironmentVariable("MASTER_SERVER_URL", masterUrl);
    }

    public void Dispose()
    {
        PlayerLoop.Reset();
        master.Stop();
        Console.SetOut(console);
        foreach (string name in settings)
        {
            Environment.SetEnvironmentVariable(name, null);
        }
    }

    protected static int FreePort()
    {
        // Binding UDP port 0 yields a free port, and the socket is closed on return so the caller
        // can bind that port.
        using (UdpClient socket = new UdpClient(0))
        {
            return ((IPEndPoint)socket.Client.LocalEndPoint).Port;
        }
    }

    /// <summary>
    /// The dedicated server as HeadlessServerLauncher creates it in batch mode; its players spawn at the origin
    /// </summary>
    protected SkaffaCityServer StartServer(int port)
    {
        // These variables make the launcher start a headless server on the port with id
        // net-{port}; the loop then runs up to 10 s until a running server exists.
        Environment.SetEnvironmentVariable("UNITY_HEADLESS", "true");
        Environment.SetEnvironmentVariable("SERVER_PORT", port.ToString());
        Environment.SetEnvironmentVariable("SKAFFA_SERVER_ID", $"net-{port}");
        new GameObject("HeadlessServerLauncher").AddComponent<HeadlessServerLauncher>();
        Assert.True(PlayerLoop.Run(() => UnityEngine.Object.FindObjectOfType<SkaffaCityServer>()?.GetServerStatus().isRunning == true, 10));
        SkaffaCityServer server = UnityEngine.Object.FindObjectOfType<SkaffaCityServer>();
        // A single spawn point at the origin, so spawned and respawned players start there.
        server.spawnPoints = new[] { new GameObject("Spawn").transform };
        return server;
    }

    protected JObject GetFromMaster(string path)
    {
        using (HttpClient http = new HttpClient())
        {
            // Blocking on Result keeps the tests synchronous; GetStringAsync throws on a
            // non-success status.
            return JObject.Parse(http.GetStringAsync(masterUrl + path).Result);
        }
    }

    protected void PostToMaster(string path, object body)
    {
        using (HttpClient http = new HttpClient())
        {
            // The body is sent as serialized JSON, and the response is disposed without reading
            // its status.
            http.PostAsync(masterUrl + path, new StringContent(JsonConvert.SerializeObject(body))).Result.Dispose();
        }
    }

    protected static void RunFor(float seconds)
    {
        PlayerLoop.Run(null, seconds);
    }

    /// <summary>
    /// A player that sends datagrams by hand, as UDPGameClient sends them
    /// </summary>
    protected class Peer : IDisposable
    {
        public readonly string id;
        /// <summary>
        /// Port 0 binds a free local port, and the server answers to this socket's endpoint.
        /// </summary>
        public readonly UdpClient socket = new UdpClient(0);
        private readonly List<JObject> received = new List<JObject>();
        private readonly int port;

        public Peer(int port, string id)
        {
            this.port = port;
            this.id = id;
        }

        public void Send(string type, object data = null, string playerId = null)
        {
            // playerId falls back to the peer's id, so passing one sends as another player from
            // this socket.
            SendRaw(JsonConvert.SerializeObject(new { type, playerId = playerId ?? id, data }));
        }

        public void SendRaw(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            socket.Send(bytes, bytes.Length, "127.0.0.1", port);
        }

        public JObject Join()
        {
            Send("PLAYER_JOIN", new { username = id });
            // Returns the WELCOME answer, or null if none comes within 5 s.
            return Expect("WELCOME");
        }

        /// <summary>
        /// The first packet of that type (and match) received within the time, taken from what is kept; else null
        /// </summary>
        public JObject Expect(string type, Func<JObject, bool> match = null, float seconds = 5f)
        {
            JObject found = null;
            PlayerLoop.Run(() =>
            {
                IPEndPoint from = null;
                // Every pending datagram is drained into received before the search, so packets of
                // other types wait there for a later Expect.
                while (socket.Available > 0)
                {
                    received.Add(JObject.Parse(Encoding.UTF8.GetString(socket.Receive(ref from))));
                }
                found = received.FirstOrDefault(p => (string)p["type"] == type && (match == null || match(p)));
                return found != null;
            }, seconds);
            // Only the match is removed; when found is null, Remove finds nothing and the list is
            // unchanged.
            received.Remove(found);
            return found;
        }

        public void Clear()
        {
            // Waiting 0.3 s for a type that never comes drains whatever arrived, and then all of
            // it is dropped.
            Expect("NONE", null, 0.3f);
            received.Clear();
        }

        public void Dispose()
        {
            socket.Dispose();
        }
    }
}
