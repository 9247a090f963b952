/*
 * Connects a Unity scene to a game server over UDP using JSON packets, keeps a table of the other
 * players, and reports what happens through static events. ConnectToServer starts a coroutine that
 * opens a socket, resolves the host to IPv4, starts the receive loop and sends PLAYER_JOIN. The
 * link counts as made only when a PLAYER_JOINED or WELCOME packet carries this client's own id;
 * that sets isConnected, and then the ping and position loops start. Incoming datagrams are
 * handled on the main thread and sent by their "type" to handlers that update remotePlayers and
 * raise events. Until isConnected is set, SendPacket drops every packet except PLAYER_JOIN, and
 * Disconnect resets the state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using UnityEngine;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Debug = UnityEngine.Debug;

public class UDPGameClient : MonoBehaviour
{
    // Publieke methode om playerId en playerUsername opnieuw op te halen
    public void RefreshPlayerInfo()
    {
        // Re-reads the id and name from GameManager. Join, move, ping and chat packets all carry
        // playerId, and HandlePlayerJoined compares incoming ids with it to recognise the local
        // player.
        playerId = GameManager.GetCurrentPlayerId();
        playerUsername = GameManager.GetPlayerUsername();
        LogMessage($"[UDPGameClient] Player info refreshed: playerId={playerId}, playerUsername={playerUsername}");
    }
    /// <summary>
    /// Writes straight to the socket instead of going through SendPacket. It therefore works before
    /// isConnected is set, and it isn't counted in packetsSent. Without a socket it returns
    /// silently.
    /// </summary>
    public void RequestPlayerList()
    {
        if (udpClient == null)
        {
            return;
        }
        // Serializes to a flat object with only type and playerId, with no data field.
        var req = new { type = "GET_PLAYER_LIST", playerId = playerId };
        string json = JsonConvert.SerializeObject(req);
        byte[] data = Encoding.UTF8.GetBytes(json);
        udpClient.Send(data, data.Length, serverEndPoint);
        LogMessage("GET_PLAYER_LIST verzonden via UDP");
    }

    /// <summary>
    /// Sends on every call, with no distance threshold as in SendPositionUpdates. The nested float
    /// dictionaries become {"x","y","z"} JSON objects, the same shape HandlePlayerMoved and
    /// HandleWorldUpdate read.
    /// </summary>
    public void SendPlayerPosition(Vector3 position, Vector3 rotation)
    {
        if (udpClient == null || !isConnected)
            return;
        var packet = new GamePacket
        {
            type = "PLAYER_MOVE",
            playerId = playerId,
            data = new Dictionary<string, object>
            {
                { "position", new Dictionary<string, float>
                    {
                        { "x", position.x },
                        { "y", position.y },
                        { "z", position.z }
                    }
                },
                { "rotation", new Dictionary<string, float>
                    {
                        { "x", rotation.x },
                        { "y", rotation.y },
                        { "z", rotation.z }
                    }
                }
            }
        };
        SendPacket(packet);
    }
    /// <summary>
    /// ConnectToServer overwrites the address and port, so these Inspector values serve only as
    /// defaults.
    /// </summary>
    [Header("UDP Connection Settings")]
    [SerializeField] private string gameServerAddress = "localhost";
    [SerializeField] private int gameServerPort = 7001;
    /// <summary>
    /// pingInterval is the number of seconds between PING packets; connectionTimeout is the number
    /// of seconds to wait for the join confirmation.
    /// </summary>
    [SerializeField] private float pingInterval = 5f;
    [SerializeField] private float connectionTimeout = 10f;

    [Header("Player Settings")]
    [SerializeField] private string playerId;
    [SerializeField] private string playerUsername;

    [Header("Debug")]
    [SerializeField] private bool debugMode = true;

    private static UDPGameClient _instance;
    /// <summary>
    /// Receives a new list holding all known remote players after each WORLD_UPDATE is applied.
    /// </summary>
    public static event Action<List<RemotePlayer>> OnWorldUpdateReceived;
    /// <summary>
    /// Returns the existing instance, finds one in the scene, or creates a new GameObject with this
    /// component. For a new object, Awake runs inside AddComponent while _instance is still null,
    /// so Awake registers it and keeps it across scene loads.
    /// </summary>
    public static UDPGameClient Instance
    {
        get
        {
            if (_instance == null)
            {
                _instance = FindObjectOfType<UDPGameClient>();
                if (_instance == null)
                {
                    GameObject go = new GameObject("UDPGameClient");
                    _instance = go.AddComponent<UDPGameClient>();
                }
            }
            return _instance;
        }
    }

    private UdpClient udpClient;
    private IPEndPoint serverEndPoint;
    private bool isConnected = false;
    private bool isConnecting = false;
    /// <summary>
    /// Keyed by player id and never holds the local id, because both HandlePlayerJoined and
    /// HandleWorldUpdate skip it. The entries are changed in place, so RemotePlayer references
    /// handed out through events show later movement.
    /// </summary>
    private Dictionary<string, RemotePlayer> remotePlayers = new Dictionary<string, RemotePlayer>();
    
    /// <summary>
    /// These are the baselines for the change thresholds in SendPositionUpdates. They are updated
    /// only when a move is sent, and they start at zero, so the first tick sends if the object
    /// isn't at the origin.
    /// </summary>
    private Vector3 lastSentPosition;
    private Vector3 lastSentRotation;
    private float lastPositionUpdate;
    private int packetsSent = 0;
    private int packetsReceived = 0;
    /// <summary>
    /// lastPingTime is the Unix time in milliseconds of the latest PING; currentPing is half of the
    /// round trip measured in HandlePong.
    /// </summary>
    private long lastPingTime;
    private float currentPing;

    public static event Action OnConnected;
    public static event Action OnDisconnected;
    public static event Action<string, string> OnChatMessage;
    public static event Action<string, RemotePlayer> OnPlayerJoined;
    public static event Action<string> OnPlayerLeft;

    /// <summary>
    /// The first instance survives scene loads, and any later duplicate destroys its own
    /// GameObject. OnDestroy on that duplicate then returns early, so the live connection stays
    /// open.
    /// </summary>
    void Awake()
    {
        if (_instance == null)
        {
            _instance = this;
            DontDestroyOnLoad(gameObject);
        }
        else if (_instance != this)
        {
            Destroy(gameObject);
        }
    }

    void Start()
    {

        // Haal altijd de actuele playerId en username op uit GameManager
        playerId = GameManager.GetCurrentPlayerId();
        playerUsername = GameManager.GetPlayerUsername();

        LogMessage($"UDP Game Client geïnitialiseerd. playerId={playerId}, playerUsername={playerUsername}");
    }

    /// <summary>
    /// Calls made while a connection attempt is running or already made are ignored, which stops a
    /// second socket and a second set of loops from starting.
    /// </summary>
    public void ConnectToServer(string serverAddress, int serverPort)
    {
        if (isConnecting || isConnected)
        {
            LogMessage("Al verbonden of bezig met verbinden");
            return;
        }

        gameServerAddress = serverAddress;
        gameServerPort = serverPort;

        StartCoroutine(ConnectToServerCoroutine());
    }

    IEnumerator ConnectToServerCoroutine()
    {
        isConnecting = true;
        
        LogMessage($"Verbinding maken met game server: {gameServerAddress}:{gameServerPort}");
        
        // Port 0 lets the OS pick a free local port. The socket is IPv4, which is why
        // ResolveHostname keeps only InterNetwork addresses.
        udpClient = new UdpClient(0);
        // ResolveHostname returns the name unchanged when it finds no IPv4 address, so an
        // unresolvable hostname fails TryParse here. Disconnect then still raises OnDisconnected.
        if (!IPAddress.TryParse(ResolveHostname(gameServerAddress), out IPAddress serverAddress))
        {
            LogError($"❌ Onbekend server adres: {gameServerAddress}");
            Disconnect();
            isConnecting = false;
            yield break;
        }
        serverEndPoint = new IPEndPoint(serverAddress, gameServerPort);
        
        // The receive loop starts before PLAYER_JOIN goes out; the reply it picks up is what sets
        // isConnected.
        StartCoroutine(ReceivePackets());
        
        // Stuur join packet
        var joinPacket = new GamePacket
        {
            type = "PLAYER_JOIN",
            playerId = playerId,
            data = new Dictionary<string, object>
            {
                { "username", playerUsername },
                { "timestamp", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() }
            }
        };
        // SendPacket lets this packet through even though isConnected is still false.
        SendPacket(joinPacket);
        
        // Counts down by frame time. For example, 10 s at 60 fps is about 600 frames, and the wait
        // ends early once a handler sets isConnected.
        float timeout = connectionTimeout;
        while (timeout > 0 && !isConnected)
        {
            timeout -= Time.deltaTime;
            yield return null;
        }
        
        if (isConnected)
        {
            LogMessage("✅ Succesvol verbonden met game server!");
            // Both loops run while isConnected is true and stop by themselves after Disconnect.
            StartCoroutine(PingServer());
            StartCoroutine(SendPositionUpdates());
        }
        else
        {
            LogError("❌ Verbinding timeout!");
            Disconnect();
        }
        
        // Cleared only after the wait has ended, so ConnectToServer keeps rejecting calls for the
        // whole attempt.
        isConnecting = false;
    }

    /// <summary>
    /// "localhost" is mapped directly. Any other name is resolved through DNS and the first IPv4
    /// address is used. On failure, or when no IPv4 address is found, the input comes back
    /// unchanged, which still works when it is already an IP literal.
    /// </summary>
    string ResolveHostname(string hostname)
    {
        // Als het localhost is, gebruik 127.0.0.1
        if (hostname == "localhost")
        {
            return "127.0.0.1";
        }
        
        // Anders probeer DNS resolution
        try
        {
            IPAddress[] addresses = Dns.GetHostAddresses(hostname);
            IPAddress address = Array.Find(addresses, a => a.AddressFamily == AddressFamily.InterNetwork); // De socket is IPv4
            if (address != null)
            {
                return address.ToString();
            }
        }
        catch (Exception ex)
        {
            LogError($"Hostname resolve fout: {ex.Message}");
        }
        
        return hostname;
    }

    /// <summary>
    /// Polls one ReceiveAsync task per frame, so HandleIncomingPacket and the Unity calls it makes,
    /// such as Time.time, run on the main thread. The loop ends when udpClient is null or a receive
    /// fails with anything but a connection reset.
    /// </summary>
    IEnumerator ReceivePackets()
    {
        while (udpClient != null)
        {
            var receiveTask = udpClient.ReceiveAsync();
            
            // Wacht tot er een bericht is
            while (!receiveTask.IsCompleted)
            {
                yield return null;
            }
            
            try
            {
                // Result wraps a failed receive in an AggregateException, which is why the first
                // catch looks at InnerException.
                UdpReceiveResult result = receiveTask.Result;
                packetsReceived++;
                string json = Encoding.UTF8.GetString(result.Buffer);
                HandleIncomingPacket(json);
            }
            catch (Exception ex) when (ex.InnerException is SocketException socketError && socketError.SocketErrorCode == SocketError.ConnectionReset)
            {
                continue; // De server-poort was even onbereikbaar: blijf ontvangen
            }
            catch (Exception ex)
            {
                // Any other failure ends the loop; a new loop starts only with the next connection
                // attempt.
                LogError($"UDP receive error: {ex.Message}");
                break;
            }
        }
    }

    /// <summary>
    /// Parses the datagram twice: first into a loose dictionary to read "type", then into
    /// GamePacket for the handler. Nested objects and arrays inside data stay as JObject or JArray,
    /// which is why the handlers cast with "as". Errors in parsing or in a handler are logged here,
    /// so one bad packet doesn't stop ReceivePackets.
    /// </summary>
    void HandleIncomingPacket(string json)
    {
        try
        {
            var packet = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
            if (packet == null || !packet.ContainsKey("type")) return;
            
            // The type must match one of the cases exactly, including case.
            string type = packet["type"].ToString();
            
            switch (type)
            {
                case "PLAYER_JOINED":
                    HandlePlayerJoined(JsonConvert.DeserializeObject<GamePacket>(json));
                    break;

                case "WORLD_UPDATE":
                    HandleWorldUpdate(JsonConvert.DeserializeObject<GamePacket>(json));
                    break;

                case "PLAYER_MOVED":
                    HandlePlayerMoved(JsonConvert.DeserializeObject<GamePacket>(json));
                    break;

                // HandlePlayerJoined reads the id from data and may set isConnected. This check
                // instead uses the top-level playerId and fires OnPlayerJoined for the local
                // player at the origin.
                case "WELCOME":
                    var welcomePacket = JsonConvert.DeserializeObject<GamePacket>(json);
                    HandlePlayerJoined(welcomePacket);
                    // Trigger OnPlayerJoined als het de eigen speler is
                    if (welcomePacket.playerId == playerId)
                    {
                        var localPlayer = new RemotePlayer
                        {
                            playerId = welcomePacket.playerId,
                            username = playerUsername,
                            position = Vector3.zero,
                            rotation = Vector3.zero,
                            lastUpdate = Time.time
                        };
                        OnPlayerJoined?.Invoke(welcomePacket.playerId, localPlayer);
                        LogMessage($"[UDPGameClient] OnPlayerJoined getriggerd voor eigen speler na WELCOME: {playerUsername} ({playerId})");
                    }
                    break;

                case "PLAYER_LEFT":
                    HandlePlayerLeft(JsonConvert.DeserializeObject<GamePacket>(json));
                    break;
                
                case "CHAT_MESSAGE":
                    HandleChatMessage(JsonConvert.DeserializeObject<GamePacket>(json));
                    break;
                
                case "PONG":
                    HandlePong(JsonConvert.DeserializeObject<GamePacket>(json));
                    break;

                case "PLAYER_DIED":
                    HandlePlayerDied(JsonConvert.DeserializeObject<GamePacket>(json));
                    break;
                case "PLAYER_RESPAWNED":
                    HandlePlayerRespawned(JsonConvert.DeserializeObject<GamePacket>(json));
                    break;
                case "PLAYER_INVENTORY":
                    HandlePlayerInventory(JsonConvert.DeserializeObject<GamePacket>(json));
                    break;
                case "PLAYER_MONEY":
                    HandlePlayerMoney(JsonConvert.DeserializeObject<GamePacket>(json));
                    break;
                case "PLAYER_FACTION":
                    HandlePlayerFaction(JsonConvert.DeserializeObject<GamePacket>(json));
                    break;

                default:
                    LogMessage($"Onbekend UDP packet type: {type}");
                    break;
            }
        }
        catch (Exception ex)
        {
            LogError($"Fout bij verwerken UDP packet: {ex.Message}");
        }
    }

    /// <summary>
    /// Each of these events passes the id from data["playerId"], or an empty string when that key
    /// is missing.
    /// </summary>
    public static event Action<string> OnPlayerDied;
    public static event Action<string> OnPlayerRespawned;
    public static event Action<string, List<string>> OnPlayerInventory;
    public static event Action<string, int> OnPlayerMoney;
    public static event Action<string, int> OnPlayerFaction;

    private void HandlePlayerDied(GamePacket packet)
    {
        if (packet.data == null) return;
        string id = packet.data.ContainsKey("playerId") ? packet.data["playerId"].ToString() : "";
        LogMessage($"PLAYER_DIED: {id}");
        OnPlayerDied?.Invoke(id);
    }

    private void HandlePlayerRespawned(GamePacket packet)
    {
        if (packet.data == null) return;
        string id = packet.data.ContainsKey("playerId") ? packet.data["playerId"].ToString() : "";
        LogMessage($"PLAYER_RESPAWNED: {id}");
        OnPlayerRespawned?.Invoke(id);
    }

    /// <summary>
    /// A missing inventory key, or one whose value isn't an array, gives an empty list. Each
    /// element is passed on as its ToString text.
    /// </summary>
    private void HandlePlayerInventory(GamePacket packet)
    {
        if (packet.data == null) return;
        string id = packet.data.ContainsKey("playerId") ? packet.data["playerId"].ToString() : "";
        List<string> inventory = new List<string>();
        if (packet.data.ContainsKey("inventory"))
        {
            var invArr = packet.data["inventory"] as Newtonsoft.Json.Linq.JArray;
            if (invArr != null)
            {
                foreach (var item in invArr)
                    inventory.Add(item.ToString());
            }
        }
        LogMessage($"PLAYER_INVENTORY: {id} => {string.Join(",", inventory)}");
        OnPlayerInventory?.Invoke(id, inventory);
    }

    private void HandlePlayerMoney(GamePacket packet)
    {
        if (packet.data == null) return;
        string id = packet.data.ContainsKey("playerId") ? packet.data["playerId"].ToString() : "";
        // A missing value counts as 0. A value beyond the int range throws, and the catch in
        // HandleIncomingPacket then logs it without raising the event.
        int money = packet.data.ContainsKey("money") ? Convert.ToInt32(packet.data["money"]) : 0;
        LogMessage($"PLAYER_MONEY: {id} => {money}");
        OnPlayerMoney?.Invoke(id, money);
    }

    private void HandlePlayerFaction(GamePacket packet)
    {
        if (packet.data == null) return;
        string id = packet.data.ContainsKey("playerId") ? packet.data["playerId"].ToString() : "";
        int faction = packet.data.ContainsKey("factionId") ? Convert.ToInt32(packet.data["factionId"]) : 0;
        LogMessage($"PLAYER_FACTION: {id} => {faction}");
        OnPlayerFaction?.Invoke(id, faction);
    }

    /// <summary>
    /// "id" wins over "playerId", which matches the PLAYER_JOINED reply from UDPGameServer that
    /// puts the sender's id in data.id. The local id while not yet connected marks the connection
    /// as made. An unknown other id is added and announced. A repeated join, or the local id after
    /// connecting, changes nothing.
    /// </summary>
    void HandlePlayerJoined(GamePacket packet)
    {
        if (packet.data == null) return;
        string joinedPlayerId = "";
        string username = "Unknown";

        // DEBUG: log ontvangen packet
        try {
            // Logging is wrapped in an empty catch, so a serialization failure can't stop the join
            // from being handled.
            var debugJson = JsonConvert.SerializeObject(packet);
            LogMessage("[DEBUG] PLAYER_JOINED ontvangen: " + debugJson);
        } catch {}

        // Ondersteun zowel 'id' als 'playerId' in het packet
        if (packet.data.ContainsKey("id"))
            joinedPlayerId = packet.data["id"].ToString();
        else if (packet.data.ContainsKey("playerId"))
            joinedPlayerId = packet.data["playerId"].ToString();

        if (packet.data.ContainsKey("username"))
            username = packet.data["username"].ToString();

        LogMessage($"HandlePlayerJoined: joinedPlayerId={joinedPlayerId}, playerId={playerId}");

        if (joinedPlayerId == playerId && !isConnected)
        {
            isConnected = true;
            LogMessage($"Verbonden met game server als speler {username} ({joinedPlayerId})");
            OnConnected?.Invoke();
        }
        else if (joinedPlayerId != playerId && !remotePlayers.ContainsKey(joinedPlayerId))
        {
            var newPlayer = new RemotePlayer
            {
                playerId = joinedPlayerId,
                username = username,
                position = Vector3.zero,
                rotation = Vector3.zero,
                lastUpdate = Time.time
            };
            remotePlayers[joinedPlayerId] = newPlayer;
            OnPlayerJoined?.Invoke(joinedPlayerId, newPlayer);
            LogMessage($"Speler joined: {username} ({joinedPlayerId})");
        }
    }

    /// <summary>
    /// Only players already in remotePlayers are removed and announced; unknown ids are ignored.
    /// </summary>
    void HandlePlayerLeft(GamePacket packet)
    {
        if (packet.data == null) return;
        string leftPlayerId = packet.data.ContainsKey("playerId") ? packet.data["playerId"].ToString() : "";
        
        if (remotePlayers.ContainsKey(leftPlayerId))
        {
            remotePlayers.Remove(leftPlayerId);
            OnPlayerLeft?.Invoke(leftPlayerId);
            LogMessage($"Speler left: {leftPlayerId}");
        }
    }

    /// <summary>
    /// Updates only remote players that are already known; unlike HandleWorldUpdate it never adds
    /// one. Convert.ToSingle turns a missing axis, which arrives as null, into 0.
    /// </summary>
    void HandlePlayerMoved(GamePacket packet)
    {
        if (packet.data == null) return;
        string movedPlayerId = packet.data.ContainsKey("playerId") ? packet.data["playerId"].ToString() : "";
        
        if (movedPlayerId != playerId && remotePlayers.ContainsKey(movedPlayerId))
        {
            var player = remotePlayers[movedPlayerId];
            
            if (packet.data.ContainsKey("position"))
            {
                var posDict = packet.data["position"] as JObject;
                if (posDict != null)
                {
                    player.position = new Vector3(
                        Convert.ToSingle(posDict["x"]),
                        Convert.ToSingle(posDict["y"]),
                        Convert.ToSingle(posDict["z"])
                    );
                }
            }
            
            if (packet.data.ContainsKey("rotation"))
            {
                var rotDict = packet.data["rotation"] as JObject;
                if (rotDict != null)
                {
                    player.rotation = new Vector3(
                        Convert.ToSingle(rotDict["x"]),
                        Convert.ToSingle(rotDict["y"]),
                        Convert.ToSingle(rotDict["z"])
                    );
                }
            }
            
            player.lastUpdate = Time.time;
        }
    }

    /// <summary>
    /// A missing username falls back to "Unknown" and a missing message to an empty string.
    /// </summary>
    void HandleChatMessage(GamePacket packet)
    {
        if (packet.data == null) return;
        string senderId = packet.data.ContainsKey("playerId") ? packet.data["playerId"].ToString() : "";
        string username = packet.data.ContainsKey("username") ? packet.data["username"].ToString() : "Unknown";
        string message = packet.data.ContainsKey("message") ? packet.data["message"].ToString() : "";
        
        OnChatMessage?.Invoke(username, message);
        LogMessage($"[CHAT] {username}: {message}");
    }

    /// <summary>
    /// Measures against the latest PING sent, not per packet. For example, a PING sent at 1000 ms
    /// and a PONG received at 1080 ms give a ping of 40 ms.
    /// </summary>
    void HandlePong(GamePacket packet)
    {
        if (packet.data != null && packet.data.ContainsKey("timestamp"))
        {
            long serverTimestamp = Convert.ToInt64(packet.data["timestamp"]);
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            currentPing = (now - lastPingTime) / 2f;
        }
    }

    /// <summary>
    /// Before confirmation only PLAYER_JOIN passes. Send errors are logged, not thrown, and
    /// packetsSent counts only the sends that succeed. PING and PLAYER_MOVE are left out of the log
    /// because they repeat often.
    /// </summary>
    public void SendPacket(GamePacket packet)
    {
        if (udpClient == null) return;
        if (!isConnected && packet.type != "PLAYER_JOIN") return;
        
        try
        {
            string json = JsonConvert.SerializeObject(packet);
            byte[] data = Encoding.UTF8.GetBytes(json);
            udpClient.Send(data, data.Length, serverEndPoint);
            packetsSent++;
            
            if (debugMode && packet.type != "PING" && packet.type != "PLAYER_MOVE")
            {
                LogMessage($"Packet verzonden: {packet.type}");
            }
        }
        catch (Exception ex)
        {
            LogError($"Send packet error: {ex.Message}");
        }
    }

    /// <summary>
    /// Adds unknown players silently, without raising OnPlayerJoined, and overwrites position and
    /// rotation of each entry. An explicit float cast of a missing axis throws, so one malformed
    /// entry stops the rest of the update and the broadcast, while the entries before it stay
    /// applied.
    /// </summary>
    void HandleWorldUpdate(GamePacket packet)
    {
        if (packet.data == null || !packet.data.ContainsKey("players")) return;
        try
        {
            var playersObj = packet.data["players"] as JArray;
            if (playersObj == null) return;
            foreach (var entry in playersObj)
            {
                // entry is JObject met playerId, username, position, rotation
                var playerId = entry["playerId"]?.ToString();
                if (string.IsNullOrEmpty(playerId) || playerId == this.playerId) continue;

                if (!remotePlayers.ContainsKey(playerId))
                {
                    remotePlayers[playerId] = new RemotePlayer
                    {
                        playerId = playerId,
                        username = entry["username"]?.ToString() ?? playerId,
                        position = Vector3.zero,
                        rotation = Vector3.zero,
                        lastUpdate = Time.time
                    };
                }
                var player = remotePlayers[playerId];
                var posToken = entry["position"];
                var rotToken = entry["rotation"];
                if (posToken != null)
                {
                    player.position = new Vector3(
                        (float)posToken["x"],
                        (float)posToken["y"],
                        (float)posToken["z"]
                    );
                }
                if (rotToken != null)
                {
                    player.rotation = new Vector3(
                        (float)rotToken["x"],
                        (float)rotToken["y"],
                        (float)rotToken["z"]
                    );
                }
                player.lastUpdate = Time.time;
            }
            // Broadcast wereldstate
            OnWorldUpdateReceived?.Invoke(new List<RemotePlayer>(remotePlayers.Values));
        }
        catch (Exception ex)
        {
            LogError($"WORLD_UPDATE parse error: {ex.Message}");
        }
    }

    /// <summary>
    /// The first PING goes out as soon as the connection is confirmed, then once every pingInterval
    /// seconds. Each send overwrites lastPingTime.
    /// </summary>
    IEnumerator PingServer()
    {
        while (isConnected)
        {
            lastPingTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            
            var pingPacket = new GamePacket
            {
                type = "PING",
                playerId = playerId,
                data = new Dictionary<string, object>
                {
                    { "timestamp", lastPingTime }
                }
            };
            SendPacket(pingPacket);
            
            yield return new WaitForSeconds(pingInterval);
        }
    }

    /// <summary>
    /// Reads this component's own transform every 0.05 s. A move is sent when the position is more
    /// than 0.1 units from the last sent one, or when the Euler angles differ by more than 1 as a
    /// vector. Slow drift builds up: at 0.05 units per tick, ticks 1 and 2 give 0.05 and 0.10, and
    /// tick 3 gives 0.15, so every third tick sends.
    /// </summary>
    IEnumerator SendPositionUpdates()
    {
        while (isConnected)
        {
            if (Vector3.Distance(transform.position, lastSentPosition) > 0.1f ||
                Vector3.Distance(transform.eulerAngles, lastSentRotation) > 1f)
            {
                var movePacket = new GamePacket
                {
                    type = "PLAYER_MOVE",
                    playerId = playerId,
                    data = new Dictionary<string, object>
                    {
                        { "position", new Dictionary<string, object> 
                            { 
                                { "x", transform.position.x },
                                { "y", transform.position.y },
                                { "z", transform.position.z }
                            } 
                        },
                        { "rotation", new Dictionary<string, object> 
                            { 
                                { "x", transform.eulerAngles.x },
                                { "y", transform.eulerAngles.y },
                                { "z", transform.eulerAngles.z }
                            } 
                        }
                    }
                };
                
                SendPacket(movePacket);
                lastSentPosition = transform.position;
                lastSentRotation = transform.eulerAngles;
            }
            
            yield return new WaitForSeconds(0.05f); // 20 updates/sec
        }
    }

    /// <summary>
    /// Does nothing while not connected or when the message is empty.
    /// </summary>
    public void SendChatMessage(string message)
    {
        if (!isConnected || string.IsNullOrEmpty(message)) return;
        
        var chatPacket = new GamePacket
        {
            type = "CHAT_MESSAGE",
            playerId = playerId,
            data = new Dictionary<string, object>
            {
                { "message", message }
            }
        };
        SendPacket(chatPacket);
    }

    /// <summary>
    /// Also runs when no connection was made. It closes any socket, clears remotePlayers and always
    /// raises OnDisconnected. The ping and position loops stop at their next isConnected check.
    /// </summary>
    public void Disconnect()
    {
        LogMessage("Disconnecting van game server... (Disconnect() direct aangeroepen)");
        
        isConnected = false;
        
        if (udpClient != null)
        {
            udpClient.Close();
            udpClient = null;
        }
        
        remotePlayers.Clear();
        
        OnDisconnected?.Invoke();
        LogMessage("✅ Disconnected van game server");
    }

    // Public getters
    public Dictionary<string, RemotePlayer> GetRemotePlayers() => remotePlayers;
    public bool IsConnected() => isConnected;
    public float GetPing() => currentPing;
    /// <summary>
    /// Ping is rounded to whole milliseconds by F0, giving for example "Ping: 40ms | Sent: 12 |
    /// Received: 30 | Players: 2".
    /// </summary>
    public string GetNetworkStats()
    {
        return $"Ping: {currentPing:F0}ms | Sent: {packetsSent} | Received: {packetsReceived} | Players: {remotePlayers.Count}";
    }

    /// <summary>
    /// Writes only when debugMode is on, while LogError always writes.
    /// </summary>
    void LogMessage(string message)
    {
        if (debugMode) Debug.Log($"[UDPGameClient] {message}");
    }

    void LogError(string error)
    {
        Debug.LogError($"[UDPGameClient] {error}");
    }

    /// <summary>
    /// Destroying the registered instance disconnects, which also raises OnDisconnected.
    /// </summary>
    void OnDestroy()
    {
        if (_instance != this) return; // Een vernietigd duplicaat: de echte client blijft verbonden
        LogMessage("[OnDestroy] Disconnect() wordt aangeroepen");
        Disconnect();
    }

    /// <summary>
    /// Pausing while connected disconnects. Unpausing does nothing here, so a new ConnectToServer
    /// call is needed.
    /// </summary>
    void OnApplicationPause(bool pauseStatus)
    {
        if (pauseStatus && isConnected)
        {
            LogMessage("[OnApplicationPause] Disconnect() wordt aangeroepen");
            Disconnect();
        }
    }
}

/// <summary>
/// This is the wire format: the type string, the sender id, and a free-form data map that
/// Newtonsoft serializes as a nested JSON object.
/// </summary>
[Serializable]
public class GamePacket
{
         public string type;         // Packet type
         public string playerId;     // Speler ID
         public Dictionary<string, object> data; // Data payload
}

/// <summary>
/// Changed in place by the move and world-update handlers. lastUpdate holds the Time.time of the
/// latest change.
/// </summary>
[Serializable]
public class RemotePlayer
{
         public string playerId;
         public string username;
         public Vector3 position;
         public Vector3 rotation;
         public float lastUpdate;
}
