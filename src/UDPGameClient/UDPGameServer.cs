/*
 * Answers small JSON requests on a UDP port from Unity's main thread. GET_SERVER_LIST returns a
 * cached server list. PLAYER_JOIN gets a PLAYER_JOINED GamePacket carrying the sender's playerId
 * in data.id, the field the client's HandlePlayerJoined matches to complete its connection, while
 * PLAYER_LEFT is only logged. A second coroutine replaces the cached list with one fetched over
 * HTTP from a master server. Start launches both loops, and OnDestroy closes the socket.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using Newtonsoft.Json;

public class UDPGameServer : MonoBehaviour
{
    [Header("UDP Server Settings")]
    public int listenPort = 7001;
    public float serverListRefreshInterval = 15f;
    /// <summary>
    /// The refresh loop fetches from this address, and the response must match ServerListResponse.
    /// </summary>
    public string masterServerUrl = "https://masterserver.example:25566/api/v1/servers/discover";

    private UdpClient udpServer;
    /// <summary>
    /// Reused for every receive; Receive overwrites it with the address of each datagram's sender.
    /// </summary>
    private IPEndPoint remoteEP;
    private List<GameServerInfo> cachedServerList = new List<GameServerInfo>();
    private float lastServerListUpdate = 0f;

    void Start()
    {
        udpServer = new UdpClient(listenPort);
        remoteEP = new IPEndPoint(IPAddress.Any, 0);
        StartCoroutine(ListenLoop());
        StartCoroutine(ServerListRefreshLoop());
        Debug.Log($"[UDPGameServer] Luistert op UDP poort {listenPort}");
    }

    /// <summary>
    /// Reads at most one datagram per frame, and only when Available says one is waiting, so
    /// Receive never blocks the main thread. After a connection reset, continue checks again at
    /// once without waiting a frame.
    /// </summary>
    IEnumerator ListenLoop()
    {
        while (true)
        {
            if (udpServer.Available > 0)
            {
                byte[] data;
                try
                {
                    data = udpServer.Receive(ref remoteEP);
                }
                catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset)
                {
                    continue; // Een client sloot zijn poort na een antwoord
                }
                string msg = Encoding.UTF8.GetString(data);
                HandleMessage(msg, remoteEP);
            }
            yield return null;
        }
    }

    void OnDestroy()
    {
        udpServer?.Close();
    }

    void HandleMessage(string msg, IPEndPoint sender)
    {
        try
        {
            // Unknown request types fall through all branches without a reply.
            var req = JsonConvert.DeserializeObject<UDPRequest>(msg);
            if (req.type == "GET_SERVER_LIST")
            {
                // Before the first refresh succeeds, this sends an empty list.
                var response = new UDPResponse { type = "SERVER_LIST", servers = cachedServerList };
                string json = JsonConvert.SerializeObject(response);
                byte[] reply = Encoding.UTF8.GetBytes(json);
                udpServer.Send(reply, reply.Length, sender);
                Debug.Log($"[UDPGameServer] SERVER_LIST verstuurd naar {sender}");
            }
            else if (req.type == "PLAYER_JOIN")
            {
                Debug.Log($"[UDPGameServer] PLAYER_JOIN ontvangen van {sender}");
                // Haal playerId uit het bericht als het beschikbaar is
                string playerId = null;
                try {
                    // UDPRequest holds only type, so the message is parsed a second time to read
                    // playerId. If that fails the id stays null, but the reply is still sent.
                    var dict = JsonConvert.DeserializeObject<Dictionary<string, object>>(msg);
                    if (dict != null && dict.ContainsKey("playerId"))
                        playerId = dict["playerId"].ToString();
                } catch {}

                // PlayerJoin bericht met correcte json + playerId
                string joinMsg = JsonConvert.SerializeObject(new GamePacket
                {
                    type = "PLAYER_JOINED",
                    playerId = playerId,
                    data = new System.Collections.Generic.Dictionary<string, object> {
                        { "message", "Welkom!" },
                        { "id", playerId }
                    }
                });
                byte[] joinReply = Encoding.UTF8.GetBytes(joinMsg);
                udpServer.Send(joinReply, joinReply.Length, sender);
                Debug.Log($"[UDPGameServer] PLAYER_JOINED verstuurd naar {sender}: {joinMsg}");
            }
            else if (req.type == "PLAYER_LEFT")
            {
                Debug.Log($"[UDPGameServer] PLAYER_LEFT ontvangen van {sender}");
            }
        }
        catch (Exception ex)
        {
            Debug.LogError($"[UDPGameServer] Fout bij verwerken bericht: {ex.Message}");
        }
    }

    IEnumerator ServerListRefreshLoop()
    {
        while (true)
        {
            // Time.time starts near 0, so the first fetch happens after about
            // serverListRefreshInterval seconds, not at startup. The interval counts from the end
            // of each fetch and is checked once a second, so the gaps are the interval plus the
            // fetch time plus up to 1 s.
            if (Time.time - lastServerListUpdate > serverListRefreshInterval)
            {
                yield return StartCoroutine(UpdateServerListFromMaster());
                lastServerListUpdate = Time.time;
            }
            yield return new WaitForSeconds(1f);
        }
    }

    IEnumerator UpdateServerListFromMaster()
    {
        using (UnityWebRequest req = UnityWebRequest.Get(masterServerUrl))
        {
            yield return req.SendWebRequest();
            if (req.result == UnityWebRequest.Result.Success)
            {
                try
                {
                    var root = JsonConvert.DeserializeObject<ServerListResponse>(req.downloadHandler.text);
                    if (root != null && root.servers != null)
                    {
                        // The list is replaced only by a parsed response whose servers is not
                        // null; on any failure the previous list stays cached.
                        cachedServerList = root.servers;
                        Debug.Log($"[UDPGameServer] Serverlijst vernieuwd ({cachedServerList.Count} servers)");
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogError($"[UDPGameServer] JSON parse error: {ex.Message}");
                }
            }
            else
            {
                Debug.LogError($"[UDPGameServer] Kan serverlijst niet ophalen: {req.error}");
            }
        }
    }

    [Serializable]
    public class UDPRequest
    {
        public string type;
    }

    [Serializable]
    public class UDPResponse
    {
        public string type;
        public List<GameServerInfo> servers;
    }

    [Serializable]
    public class ServerListResponse
    {
        public bool success;
        public List<GameServerInfo> servers;
    }

    /// <summary>
    /// Filled by Newtonsoft from the master server JSON and sent back unchanged inside SERVER_LIST
    /// replies.
    /// </summary>
    [Serializable]
    public class GameServerInfo
    {
        public string id;
        public string name;
        public string ip;
        public int port;
        public int currentPlayers;
        public int maxPlayers;
        public string gameMode;
        public string region;
        public string status;
        public string lastHeartbeat;
    }
}
