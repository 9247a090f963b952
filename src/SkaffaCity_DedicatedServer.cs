/*
 * Runs a headless UDP game server inside Unity. A background thread blocks on the socket and
 * queues raw datagrams, and a repeating ServerTick on the main thread drains that queue,
 * dispatches each JSON GamePacket by its type, broadcasts periodic WORLD_UPDATE snapshots and
 * drops players silent for more than 30 seconds. Players live in connectedPlayers, keyed by the
 * playerId the client sends; each entry holds the player's endpoint, last transform, and a
 * ServerPlayerLogic plus scene object in customData. Coroutines talk to a master server over HTTP:
 * the config fetch reschedules the tick at the loaded rate and then registers the server, which
 * starts a repeating heartbeat, and player joins and money, inventory and faction changes are
 * posted as they happen. StopServer, reached from destroy, pause or focus loss, announces
 * shutdown, closes the socket and runs the unregister request to its end synchronously.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;

/// <summary>
/// UDP-based Dedicated Server voor SkaffaCity Master-Server Architectuur
/// Draait headless (geen graphics) en ontvangt connecties van reguliere game clients
/// </summary>
public class SkaffaCityServer : MonoBehaviour
{
    /// <summary>
    /// maxPlayers is the join cap, checked against the current player count. The master config can
    /// replace it, and game.maxPlayers takes precedence over network.maxConnections because it is
    /// applied later.
    /// </summary>
    [Header("Server Configuration")]
    [SerializeField] private int maxPlayers = 50;
    /// <summary>
    /// 7001 also acts as the not-set marker: while the port still has this value after argument
    /// parsing, SERVER_PORT can replace it.
    /// </summary>
    [SerializeField] private int serverPort = 7001;
    /// <summary>
    /// Empty means not set; argument parsing then builds a fallback id.
    /// </summary>
    [SerializeField] private string serverId = "";
    /// <summary>
    /// The built-in value is treated like an empty one, so MASTER_SERVER_URL can replace it when no
    /// argument did.
    /// </summary>
    [SerializeField] private string masterServerUrl = "http://master.example:25566";
    /// <summary>
    /// Ticks per second. This sets the ServerTick interval (1 / tickRate), the target frame rate
    /// and the spacing of world updates.
    /// </summary>
    [SerializeField] private float tickRate = 30f;
    /// <summary>
    /// Read only on focus loss, where it makes the server stop.
    /// </summary>
    [SerializeField] private bool headlessMode = true;
    [SerializeField] private bool allowInsecureConnections = true;
    
    [Header("Game Configuration")]
    [SerializeField] private string mapName = "SkaffaCity_Default";
    /// <summary>
    /// Sent to the master on registration; the fetched config can replace it.
    /// </summary>
    [SerializeField] private string gameMode = "default";
    /// <summary>
    /// Only x and z are used here: they bound random spawn positions when no spawn points are set.
    /// </summary>
    [SerializeField] private Vector3 worldSize = new Vector3(2000f, 2000f, 2000f);
    
    /// <summary>
    /// When the prefab is null, each player gets a bare GameObject instead.
    /// </summary>
    [Header("Prefabs")]
    [SerializeField] private GameObject playerPrefab;
    [Header("Speler Spawnpunten (optioneel)")]
    [Tooltip("Optionele spawnpunten voor spelers. Laat leeg voor (0,0,0) of random in worldSize.")]
    public Transform[] spawnPoints;
    
    [Header("Debug")]
    [SerializeField] private bool debugMode = true;
    /// <summary>
    /// When set, the type and endpoint of every sent and received packet are logged.
    /// </summary>
    [SerializeField] private bool logPackets = false;
    
    // Server State
    private bool isRunning;
    /// <summary>
    /// Keyed by the client-supplied playerId, not by endpoint. It is read and written from
    /// main-thread code: the tick, its handlers and the coroutines.
    /// </summary>
    private Dictionary<string, ServerPlayer> connectedPlayers = new Dictionary<string, ServerPlayer>();
    private Dictionary<int, ServerGameObject> gameObjects = new Dictionary<int, ServerGameObject>();
    /// <summary>
    /// Incremented once per ServerTick and used to space world updates.
    /// </summary>
    private int tickCount;
    /// <summary>
    /// realtimeSinceStartup at the previous tick; 0 before the first one.
    /// </summary>
    private float lastTick;
    
    // UDP Networking
    private UdpClient udpServer;
    /// <summary>
    /// Background thread that blocks on udpServer.Receive.
    /// </summary>
    private Thread receiveThread;
    /// <summary>
    /// Guarded by packetQueueLock: the receive thread writes to it and ServerTick drains it.
    /// </summary>
    private Queue<ReceivedPacket> packetQueue = new Queue<ReceivedPacket>();
    private readonly object packetQueueLock = new object();
    
    // Performance tracking
    private float lastStatsUpdate;
    /// <summary>
    /// Per-period counters, reset by LogServerStats; both are only changed on the main thread.
    /// </summary>
    private int packetsReceived;
    private int packetsSent;
    
    #region Unity Lifecycle
    
    /// <summary>
    /// Arguments are parsed first so the startup log and frame-rate setup see the final port and
    /// server id. tickRate is not taken from arguments, so ConfigureUnityForServer uses the
    /// serialized value here.
    /// </summary>
    private void Awake()
    {
        // Parse command line arguments first
        ParseCommandLineArguments();
        
        // Configure Unity for headless server mode
        ConfigureUnityForServer();
        
        // Log startup information after parsing arguments
        LogMessage("SkaffaCity Dedicated Server initializing...");
        LogMessage($"Server ID: {serverId}");
        LogMessage($"Port: {serverPort}");
        LogMessage($"Max Players: {maxPlayers}");
        LogMessage($"Tick Rate: {tickRate} Hz");
        LogMessage($"Map: {mapName}");
    }
    
    /// <summary>
    /// Start runs after Awake, and parsing again re-reads the environment. serverId is already
    /// non-empty from Awake, so the fallback id is not regenerated. LoadConfigurationFromAPI only
    /// starts a coroutine, so StartServer opens the socket in the same frame, before any config
    /// reply arrives.
    /// </summary>
    private void Start()
    {
        // Parse again in Start() to catch any late environment variables
        ParseCommandLineArguments();
        
        // Load configuration from API
        LoadConfigurationFromAPI();
        
        // Start the UDP server
        StartServer();
    }
    
    private void ParseCommandLineArguments()
    {
        // The loop stops one short of the end so args[i + 1] exists; a flag given as the last
        // argument is ignored. A later occurrence of the same flag overwrites an earlier one.
        string[] args = System.Environment.GetCommandLineArgs();
        
        // Parse basic server arguments first (port, serverid, masterurl)
        for (int i = 0; i < args.Length - 1; i++)
        {
            switch (args[i])
            {
                case "-port":
                    // A non-numeric value is skipped and the current port is kept.
                    if (int.TryParse(args[i + 1], out int port))
                    {
                        serverPort = port;
                    }
                    break;
                    
                case "-serverid":
                    serverId = args[i + 1];
                    break;
                    
                case "-masterurl":
                // Both spellings set the same field.
                case "-masterServer":
                    masterServerUrl = args[i + 1];
                    break;
            }
        }
        
        // Set fallback server ID if not provided
        if (string.IsNullOrEmpty(serverId))
        {
            // Fallback id: with SERVER_PORT=7005 this yields "server-7005"; without the variable,
            // the current local DateTime ticks are appended.
            serverId = System.Environment.GetEnvironmentVariable("SERVER_PORT") != null ? 
                      "server-" + System.Environment.GetEnvironmentVariable("SERVER_PORT") :
                      $"server-{System.DateTime.Now.Ticks}";
        }
        
        // Try to get port from environment variable if not set via command line
        if (serverPort == 7001) // Default value
        {
            // Runs only while the port still equals 7001, whether that came from the field default
            // or from a -port argument. SERVER_PORT then replaces it if the value parses as an
            // integer.
            string envPort = System.Environment.GetEnvironmentVariable("SERVER_PORT");
            if (!string.IsNullOrEmpty(envPort) && int.TryParse(envPort, out int port))
            {
                serverPort = port;
            }
        }
        
        // Try to get master server URL from environment if not set
        if (string.IsNullOrEmpty(masterServerUrl) || masterServerUrl == "http://master.example:25566")
        {
            // Replaced only while the URL is empty or still the built-in default, so a -masterurl
            // argument wins over MASTER_SERVER_URL. An unset variable restores the default.
            masterServerUrl = System.Environment.GetEnvironmentVariable("MASTER_SERVER_URL") ?? 
                             "http://master.example:25566";
        }
        
        LogMessage($"� Basic configuration: Port={serverPort}, ServerID={serverId}");
        LogMessage($"🌐 Master Server: {masterServerUrl}");
    }
    
    private void ConfigureUnityForServer()
    {
        // Configure for headless operation
        Application.targetFrameRate = Mathf.RoundToInt(tickRate);
        // vSync is switched off because Unity ignores targetFrameRate while vSyncCount is above
        // zero. The line above ties the frame rate to tickRate, so 30 Hz gives 30 frames per
        // second.
        QualitySettings.vSyncCount = 0;
        // Index 0 is the first entry in the project's quality list; true applies expensive changes
        // such as anti-aliasing at once.
        QualitySettings.SetQualityLevel(0, true); // Lowest quality settings
        
        // Disable unnecessary features for server
        AudioListener.volume = 0f;
        // Keeps the player loop, and with it InvokeRepeating and coroutines, running when the
        // process has no focus.
        Application.runInBackground = true;
        
        LogMessage("Unity configured for dedicated server mode");
    }
    
    /// <summary>
    /// StartCoroutine runs the coroutine up to its first yield before returning, so the GET is
    /// already sent when Start moves on to StartServer.
    /// </summary>
    private void LoadConfigurationFromAPI()
    {
        // Load configuration from Master Server API
        LogMessage("🌐 Loading configuration from API...");
        StartCoroutine(LoadConfigFromAPI());
    }
    
    /// <summary>
    /// GETs this server's config and copies whatever fields are present onto the serialized
    /// settings. In every request outcome, it then restarts the tick at the resulting rate and
    /// starts registration.
    /// </summary>
    private IEnumerator LoadConfigFromAPI()
    {
        // The id settled by argument parsing, or its fallback, is the last path segment.
        string apiUrl = $"{masterServerUrl}/api/v1/servers/config/{serverId}";
        LogMessage($"📡 Fetching configuration from: {apiUrl}");
        
        using (UnityWebRequest request = UnityWebRequest.Get(apiUrl))
        {
            // Use the custom certificate handler for internal API calls
            if (masterServerUrl.StartsWith("https://"))
            {
                // A certificate handler is attached only for https master URLs; plain http
                // requests go out without one.
                request.certificateHandler = new AcceptAllCertificatesSignedWithASpecificKeyPublicKey();
            }
            
            // Set timeout
            request.timeout = 10;
            
            // Suspends the coroutine until the request finishes or its 10-second timeout passes;
            // frames and the server tick continue meanwhile.
            yield return request.SendWebRequest();
            
            if (request.result == UnityWebRequest.Result.Success)
            {
                try
                {
                    // Parse JSON response
                    var response = JsonConvert.DeserializeObject<ServerConfigResponse>(request.downloadHandler.text);
                    
                    // A reply counts only if it deserializes, has success true and carries a
                    // config object; otherwise the current values stay in place.
                    if (response != null && response.success && response.config != null)
                    {
                        var config = response.config;
                        
                        // Apply network settings
                        if (config.network != null)
                        {
                            // Sections are applied in order, so later ones win. For example,
                            // network.tickRate 20 with performance.targetFrameRate 60 ends at 60
                            // Hz.
                            if (config.network.tickRate.HasValue)
                                tickRate = config.network.tickRate.Value;
                            if (config.network.maxConnections.HasValue)
                                maxPlayers = config.network.maxConnections.Value;
                        }
                        
                        // Apply game settings  
                        if (config.game != null)
                        {
                            if (config.game.maxPlayers.HasValue)
                                maxPlayers = config.game.maxPlayers.Value;
                            // Empty strings are skipped, so a blank field does not clear the mode
                            // or map.
                            if (!string.IsNullOrEmpty(config.game.gameMode))
                                gameMode = config.game.gameMode;
                            if (!string.IsNullOrEmpty(config.game.mapName))
                                mapName = config.game.mapName;
                        }
                        
                        // Apply performance settings
                        if (config.performance != null)
                        {
                            if (config.performance.targetFrameRate.HasValue)
                                tickRate = config.performance.targetFrameRate.Value;
                        }
                        
                        LogMessage($"✅ Configuration loaded from API:");
                        LogMessage($"   Max Players: {maxPlayers}");
                        LogMessage($"   Tick Rate: {tickRate} Hz");
                        LogMessage($"   Game Mode: {gameMode}");
                        LogMessage($"   Map: {mapName}");
                    }
                    else
                    {
                        LogMessage($"⚠️ API returned unsuccessful response, using defaults");
                    }
                }
                catch (System.Exception e)
                {
                    LogMessage($"⚠️ Failed to parse configuration from API: {e.Message}");
                    LogMessage($"🔧 Using default configuration values");
                }
            }
            else
            {
                LogMessage($"⚠️ Failed to load configuration from API: {request.error}");
                LogMessage($"🔧 Using default configuration values");
            }
        }
        
        // The tick (and frame rate) follow the tick rate as loaded
        Application.targetFrameRate = Mathf.RoundToInt(tickRate);
        // Removes the ServerTick schedule from StartServer so the tick does not run twice, then
        // reschedules it at the loaded rate. For example, 60 Hz gives an interval of about 0.0167
        // s.
        CancelInvoke(nameof(ServerTick));
        InvokeRepeating(nameof(ServerTick), 0f, 1f / tickRate);
        
        // Continue with server startup regardless of config loading result
        StartCoroutine(RegisterWithMasterServer());
    }
    
    /// <summary>
    /// Posts the server's identity and capacity as JSON. Only a successful reply starts the
    /// heartbeat loop, and registration is attempted once per run.
    /// </summary>
    private IEnumerator RegisterWithMasterServer()
    {
        // maxPlayers and gameMode are read after the config fetch, so the master receives the
        // loaded values.
        var registrationData = new
        {
            serverId = serverId,
            name = $"SkaffaCity Server #{serverPort}",
            ip = "203.0.113.10", // Server IP for master to connect
            port = serverPort,
            maxPlayers = maxPlayers,
            gameMode = gameMode,
            region = "EU-West",
            version = "1.0.0"
        };
        
        string json = JsonConvert.SerializeObject(registrationData);
        string apiUrl = $"{masterServerUrl}/api/v1/servers/register";
        
        // PostWwwForm just creates a POST request; its body and handlers are replaced below with
        // the raw JSON bytes and a buffer for the reply.
        using (UnityWebRequest request = UnityWebRequest.PostWwwForm(apiUrl, ""))
        {
            byte[] bodyRaw = System.Text.Encoding.UTF8.GetBytes(json);
            request.uploadHandler = new UploadHandlerRaw(bodyRaw);
            request.downloadHandler = new DownloadHandlerBuffer();
            request.SetRequestHeader("Content-Type", "application/json");
            
            // Use the custom certificate handler for internal calls
            if (masterServerUrl.StartsWith("https://"))
            {
                request.certificateHandler = new AcceptAllCertificatesSignedWithASpecificKeyPublicKey();
            }
            
            request.timeout = 10;
            
            yield return request.SendWebRequest();
            
            if (request.result == UnityWebRequest.Result.Success)
            {
                LogMessage($"✅ Successfully registered with master server");
                // Start heartbeat after successful registration
                StartCoroutine(SendHeartbeat());
            }
            else
            {
                LogMessage($"⚠️ Failed to register with master server: {request.error}");
            }
        }
    }
    
    /// <summary>
    /// The first heartbeat goes out 120 s after registration. The loop ends at its next check once
    /// StopServer clears isRunning, and also when this object is destroyed, since Unity coroutines
    /// stop with their MonoBehaviour.
    /// </summary>
    private IEnumerator SendHeartbeat()
    {
        while (isRunning)
        {
            yield return new WaitForSeconds(120f); // Heartbeat every 2 minutes
            
            // Send regular heartbeat (no stats)
            var heartbeatData = new
            {
                serverId = serverId,
                playerCount = connectedPlayers.Count,
                status = "online",
                performance = new
                {
                    fps = tickRate,
                    memoryUsage = GC.GetTotalMemory(false) / 1024d / 1024d
                }
            };
            
            // fps reports the configured tickRate, not a measured rate. memoryUsage is managed
            // heap bytes in MiB: 52,428,800 bytes reports 50.0.
            string json = JsonConvert.SerializeObject(heartbeatData);
            string apiUrl = $"{masterServerUrl}/api/v1/servers/heartbeat";
            
            using (UnityWebRequest request = UnityWebRequest.PostWwwForm(apiUrl, ""))
            {
                byte[] bodyRaw = System.Text.Encoding.UTF8.GetBytes(json);
                request.uploadHandler = new UploadHandlerRaw(bodyRaw);
                request.downloadHandler = new DownloadHandlerBuffer();
                request.SetRequestHeader("Content-Type", "application/json");
                
                // Use the custom certificate handler for internal calls
                if (masterServerUrl.StartsWith("https://"))
                {
                    request.certificateHandler = new AcceptAllCertificatesSignedWithASpecificKeyPublicKey();
                }
                
                request.timeout = 5; // Short timeout for heartbeat
                
                yield return request.SendWebRequest();
                
                // Log failed heartbeats only
                if (request.result != UnityWebRequest.Result.Success)
                {
                    LogMessage($"⚠️ Heartbeat failed: {request.error}");
                }
            }
        }
    }
    
    #endregion
    
    #region Server Management
    
    /// <summary>
    /// Opens the UDP socket on serverPort and then starts the receive thread. isRunning must be
    /// true before the thread starts, since the thread's loop exits as soon as it reads false.
    /// </summary>
    private void StartServer()
    {
        try
        {
            // Initialize UDP server
            udpServer = new UdpClient(serverPort);
            isRunning = true;
            
            // Start receive thread
            receiveThread = new Thread(ReceivePackets);
            // A background thread does not keep the process alive when the application exits.
            receiveThread.IsBackground = true;
            receiveThread.Start();
            
            // The tick scheduled next uses the tickRate known now, and LoadConfigFromAPI
            // reschedules it once the config arrives. Stats are first logged 5 s after start, then
            // every 30 s.
            LogMessage($"✅ UDP Server started on port {serverPort}");
            
            // Start main server tick
            InvokeRepeating(nameof(ServerTick), 0f, 1f / tickRate);
            
            // Start performance monitoring
            InvokeRepeating(nameof(LogServerStats), 5f, 30f);
        }
        catch (System.Exception e)
        {
            LogError($"Failed to start server: {e.Message}");
            StopServer();
        }
    }
    
    /// <summary>
    /// Runs on the main thread via InvokeRepeating, and the order matters. Queued packets come
    /// first, so joins and moves from this interval appear in the world update built in the same
    /// tick. The timeout check comes last, against lastSeen values those packets just refreshed.
    /// </summary>
    private void ServerTick()
    {
        if (!isRunning) return;
        
        float currentTime = Time.realtimeSinceStartup;
        // On the first tick lastTick is 0, so deltaTime covers the whole time since startup.
        float deltaTime = currentTime - lastTick;
        lastTick = currentTime;
        
        // tickCount decides which ticks send world updates and is included in them.
        tickCount++;
        
        // Process packets
        ProcessPacketQueue();
        
        // Update game logic
        UpdateGameState(deltaTime);
        
        // Send world updates
        SendWorldUpdates();
        
        // Clean up disconnected players
        CleanupDisconnectedPlayers();
    }
    
    /// <summary>
    /// Drains the whole queue while holding the lock, so the receive thread waits at its own lock
    /// until processing ends. Handling happens here because Instantiate, Destroy and other Unity
    /// calls in the handlers must run on the main thread.
    /// </summary>
    private void ProcessPacketQueue()
    {
        lock (packetQueueLock)
        {
            while (packetQueue.Count > 0)
            {
                var packet = packetQueue.Dequeue();
                ProcessIncomingPacket(packet.data, packet.endPoint);
                // Counts dequeued datagrams, including ones that then fail to parse.
                packetsReceived++;
            }
        }
    }
    
    /// <summary>
    /// Runs on the background thread: it blocks in Receive, then hands each datagram and its sender
    /// to the main thread through the locked queue. Any exception other than a connection reset
    /// ends the loop. When StopServer closes the socket, the blocked Receive throws, and that is
    /// not logged because isRunning is already false.
    /// </summary>
    private void ReceivePackets()
    {
        try
        {
            while (isRunning)
            {
                // Receive overwrites remoteEP with the sender; a new object per loop keeps each
                // queued packet's endpoint separate.
                IPEndPoint remoteEP = new IPEndPoint(IPAddress.Any, 0);
                byte[] data;
                try
                {
                    data = udpServer.Receive(ref remoteEP);
                }
                catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionReset)
                {
                    continue; // A client closed its port after a reply
                }
                
                lock (packetQueueLock)
                {
                    packetQueue.Enqueue(new ReceivedPacket
                    {
                        data = data,
                        endPoint = remoteEP
                    });
                }
            }
        }
        catch (System.Exception e)
        {
            if (isRunning)
            {
                LogError($"Receive thread error: {e.Message}");
            }
        }
    }
    
    
    /// <summary>
    /// Each datagram must be a single UTF-8 JSON GamePacket. A parse or handler exception is logged
    /// and only that packet is lost, so the queue drain goes on.
    /// </summary>
    private void ProcessIncomingPacket(byte[] data, IPEndPoint clientEndPoint)
    {
        try
        {
            var jsonString = Encoding.UTF8.GetString(data);
            var packet = JsonConvert.DeserializeObject<GamePacket>(jsonString);
            
            if (logPackets)
            {
                LogMessage($"📦 Received: {packet.type} from {clientEndPoint}");
            }
            
            HandlePacket(packet, clientEndPoint);
        }
        catch (System.Exception e)
        {
            LogError($"Error processing packet: {e.Message}");
        }
    }
    
    /// <summary>
    /// clientKey is the sender's address and port as text. The move, action, chat and leave
    /// handlers compare it with the endpoint stored at join and ignore the packet if it differs.
    /// PING and GET_PLAYER_LIST are answered for any sender, joined or not.
    /// </summary>
    public void HandlePacket(GamePacket packet, IPEndPoint clientEndPoint)
    {
        string clientKey = clientEndPoint.ToString();
        
        // Handle different packet types
        switch (packet.type)
        {
            case "PLAYER_JOIN":
                HandlePlayerJoin(packet, clientEndPoint, clientKey);
                break;
                
            case "PLAYER_MOVE":
                HandlePlayerMove(packet, clientKey);
                break;
                
            case "PLAYER_ACTION":
                HandlePlayerAction(packet, clientKey);
                break;
                
            case "PING":
                HandlePing(packet, clientEndPoint);
                break;
                
            case "PLAYER_LEAVE":
                HandlePlayerLeave(packet, clientKey);
                break;
                
            case "CHAT_MESSAGE":
                HandleChatMessage(packet, clientKey);
                break;
                
            case "GET_PLAYER_LIST":
                // Answers only the asker, with the same snapshot the periodic broadcast uses.
                SendPacket(clientEndPoint, CreateWorldUpdatePacket());
                break;
                
            default:
                LogMessage($"Unknown packet type: {packet.type}");
                break;
        }
    }
    
    /// <summary>
    /// Builds the server-side player: it picks a spawn, tells the master, replaces any earlier
    /// object under the same id, and creates and wires a ServerPlayerLogic. Finally it records the
    /// entry and greets the joiner and the others.
    /// </summary>
    private void HandlePlayerJoin(GamePacket packet, IPEndPoint clientEndPoint, string clientKey)
    {
        // With maxPlayers 50 and 50 entries, the next join gets JOIN_REJECTED and nothing is
        // created.
        if (connectedPlayers.Count >= maxPlayers)
        {
            SendPacket(clientEndPoint, new GamePacket
            {
                type = "JOIN_REJECTED",
                data = new Dictionary<string, object> { ["reason"] = "Server is full" }
            });
            return;
        }
        
        // The id is taken as sent by the client and becomes the dictionary key.
        string newPlayerId = packet.playerId;
        // Null data gives "Unknown"; otherwise the string form of the username value is used.
        string username = packet.data?["username"]?.ToString() ?? "Unknown";
        
        // Determine a spawn position before creating the gameplay player so
        // the master server can persist the correct location.
        Vector3 spawnPosition;
        // Configured spawn points take priority, picked with the int Range overload, whose upper
        // bound is exclusive.
        if (spawnPoints != null && spawnPoints.Length > 0)
        {
            int randomIndex = UnityEngine.Random.Range(0, spawnPoints.Length);
            spawnPosition = spawnPoints[randomIndex].position;
        }
        else
        {
            // Without spawn points, the spawn is random in the XZ plane inside worldSize, with a
            // 2-unit margin, at height 1.5. The default size of 2000 gives x and z from -998 to
            // 998.
            spawnPosition = new Vector3(UnityEngine.Random.Range(-worldSize.x / 2f + 2f, worldSize.x / 2f - 2f), 1.5f,
                UnityEngine.Random.Range(-worldSize.z / 2f + 2f, worldSize.z / 2f - 2f));
        }
        
        // Sync player join with master server BEFORE creating the gameplay player so
        // the master server has the same authoritative spawn position.
        StartCoroutine(SyncPlayerJoinWithMaster(newPlayerId, username, spawnPosition));

        // Joined again under the same id: the old player object goes
        if (connectedPlayers.TryGetValue(newPlayerId, out ServerPlayer oldPlayer))
        {
            // This method stores the player's scene object under "prefab" on every join; Destroy
            // takes effect at the end of the frame.
            Destroy(oldPlayer.customData["prefab"] as GameObject);
        }
        
        // Create new server player
        GameObject playerObj = null;
        ServerPlayerLogic playerLogic = null;
        
        // The prefab instance is stripped of cameras, canvases and audio listeners, so nothing
        // renders or listens on the server. Camera and canvas removal takes their whole child
        // objects with them.
        if (playerPrefab != null)
        {
            playerObj = Instantiate(playerPrefab, spawnPosition, Quaternion.identity);
            playerObj.name = $"Player_{newPlayerId}";
            
            // Strip physical presence for headless server
            
            // 1. Remove Cameras
            foreach (var cam in playerObj.GetComponentsInChildren<Camera>()) Destroy(cam.gameObject);
            
            // 2. Remove Canvases (UI)
            foreach (var canvas in playerObj.GetComponentsInChildren<Canvas>()) Destroy(canvas.gameObject);
            
            // 3. Remove Audio Listeners
            foreach (var listener in playerObj.GetComponentsInChildren<AudioListener>()) Destroy(listener);
            
            // The controller gets the id, name and spawn position but is disabled, so it does not
            // act on input here; movement arrives through ServerPlayerLogic from move packets.
            var controller = playerObj.GetComponent<SkaffaTPSController>();
            if (controller != null)
            {
                controller.PlayerId = newPlayerId;
                controller.username = username;
                controller.transform.position = spawnPosition;
                controller.enabled = false; // Disable local input; the server drives it via packets.
            }
            
            playerLogic = playerObj.GetComponent<ServerPlayerLogic>();
        }
        else
        {
            // Headless server: a plain object, no visuals needed
            playerObj = new GameObject($"Player_{newPlayerId}");
            playerObj.transform.position = spawnPosition;
        }
        
        // Both branches end with a ServerPlayerLogic on the object, so later customData["logic"]
        // lookups find a component.
        if (playerLogic == null)
        {
            playerLogic = playerObj.AddComponent<ServerPlayerLogic>();
        }
        playerLogic.playerId = newPlayerId;
        playerLogic.SetUsername(username);
        
        // Each money, inventory or faction event runs two handlers: an HTTP post to the master,
        // and a packet to the endpoint this join came from, which the lambdas capture.
        if (playerLogic != null)
        {
            // Hook events for API synchronization
            playerLogic.OnMoneyChanged += (pl, money) => StartCoroutine(SyncPlayerMoneyWithMaster(pl.playerId, pl.username, money));
            playerLogic.OnInventoryChanged += (pl, inv) => StartCoroutine(SyncPlayerInventoryWithMaster(pl.playerId, pl.username, inv));
            playerLogic.OnFactionChanged += (pl, faction) => StartCoroutine(SyncPlayerFactionWithMaster(pl.playerId, pl.username, faction));
            
            // Tell the player about its own changes
            playerLogic.OnMoneyChanged += (pl, money) => SendPlayerUpdate(clientEndPoint, pl, "PLAYER_MONEY", "money", money);
            playerLogic.OnInventoryChanged += (pl, inv) => SendPlayerUpdate(clientEndPoint, pl, "PLAYER_INVENTORY", "inventory", inv);
            playerLogic.OnFactionChanged += (pl, faction) => SendPlayerUpdate(clientEndPoint, pl, "PLAYER_FACTION", "factionId", faction);
            
            // Hook gameplay events
            playerLogic.OnDeath += OnPlayerDeath;
            playerLogic.OnRespawn += OnPlayerRespawn;
            playerLogic.OnJoin += OnPlayerJoinEvent;
            playerLogic.OnLeave += OnPlayerLeave;
        }
        
        // Indexing assigns rather than adds, so a duplicate id overwrites the old entry. lastSeen
        // starts now, so the client has 30 s to send a move or action before the timeout cleanup
        // removes it.
        connectedPlayers[newPlayerId] = new ServerPlayer
        {
            playerId = newPlayerId,
            username = username,
            endPoint = clientEndPoint,
            position = spawnPosition,
            rotation = Vector3.zero,
            lastSeen = Time.realtimeSinceStartup,
            customData = new Dictionary<string, object> { ["logic"] = playerLogic, ["prefab"] = playerObj }
        };
        LogMessage($"✅ Player joined: {username} ({newPlayerId})");
        // FindObjectOfType searches the scene on each call; the notification is skipped when no
        // ServerNetworkManager exists.
        FindObjectOfType<ServerNetworkManager>()?.NotifyPlayerJoined(newPlayerId, username);
        
        // The joiner gets WELCOME and everyone else gets PLAYER_JOINED, both with the same data;
        // the exclusion is by playerId.
        var joinData = new Dictionary<string, object> { ["playerId"] = newPlayerId, ["username"] = username };
        SendPacket(clientEndPoint, new GamePacket { type = "WELCOME", playerId = newPlayerId, data = joinData });
        BroadcastToOthers(newPlayerId, new GamePacket { type = "PLAYER_JOINED", playerId = newPlayerId, data = joinData });
    }
    
    /// <summary>
    /// Sends one changed value to a single endpoint under the given key, for example type
    /// PLAYER_MONEY with data { playerId, money: 250 }.
    /// </summary>
    private void SendPlayerUpdate(IPEndPoint endPoint, ServerPlayerLogic logic, string type, string key, object value)
    {
        SendPacket(endPoint, new GamePacket
        {
            type = type,
            playerId = logic.playerId,
            data = new Dictionary<string, object> { ["playerId"] = logic.playerId, [key] = value }
        });
    }

    /// <summary>
    /// Posts the new balance with a Unix-seconds timestamp taken when the coroutine starts. The
    /// result is only logged, and each change starts its own coroutine.
    /// </summary>
    private IEnumerator SyncPlayerMoneyWithMaster(string playerId, string username, int money)
    {
        string apiUrl = $"{masterServerUrl}/api/v1/players/money";
        var syncData = new
        {
            id = playerId,
            username = username,
            money = money,
            timestamp = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds()
        };
        string json = JsonConvert.SerializeObject(syncData);
        using (UnityWebRequest req = new UnityWebRequest(apiUrl, "POST"))
        {
            req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");
            req.timeout = 5;
            yield return req.SendWebRequest();
            if (req.result == UnityWebRequest.Result.Success) LogMessage($"[API] Money sync OK: {playerId} => {money}");
            else LogMessage($"[API] Money sync FAIL: {playerId} ({req.responseCode}) {req.error}");
        }
    }

    /// <summary>
    /// The list is serialized to a JSON array when the request is built, so later changes to it do
    /// not alter this body.
    /// </summary>
    private IEnumerator SyncPlayerInventoryWithMaster(string playerId, string username, List<string> inventory)
    {
        string apiUrl = $"{masterServerUrl}/api/v1/players/inventory";
        var syncData = new
        {
            id = playerId,
            username = username,
            inventory = inventory,
            timestamp = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds()
        };
        string json = JsonConvert.SerializeObject(syncData);
        using (UnityWebRequest req = new UnityWebRequest(apiUrl, "POST"))
        {
            req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");
            req.timeout = 5;
            yield return req.SendWebRequest();
            if (req.result == UnityWebRequest.Result.Success) LogMessage($"[API] Inventory sync OK: {playerId}");
            else LogMessage($"[API] Inventory sync FAIL: {playerId} ({req.responseCode}) {req.error}");
        }
    }

    /// <summary>
    /// Posts the faction id under factionId; like the other syncs, the outcome is only logged.
    /// </summary>
    private IEnumerator SyncPlayerFactionWithMaster(string playerId, string username, int faction)
    {
        string apiUrl = $"{masterServerUrl}/api/v1/players/faction";
        var syncData = new
        {
            id = playerId,
            username = username,
            factionId = faction,
            timestamp = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds()
        };
        string json = JsonConvert.SerializeObject(syncData);
        using (UnityWebRequest req = new UnityWebRequest(apiUrl, "POST"))
        {
            req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");
            req.timeout = 5;
            yield return req.SendWebRequest();
            if (req.result == UnityWebRequest.Result.Success) LogMessage($"[API] Faction sync OK: {playerId} => {faction}");
            else LogMessage($"[API] Faction sync FAIL: {playerId} ({req.responseCode}) {req.error}");
        }
    }

    /// <summary>
    /// Posts the spawn as an [x, y, z] array with the join time. The join handler starts this
    /// before creating the player object, but the request completes later, after the player exists.
    /// </summary>
    private IEnumerator SyncPlayerJoinWithMaster(string playerId, string username, Vector3 spawnPos)
    {
        string apiUrl = $"{masterServerUrl}/api/v1/players/sync";
        var syncData = new
        {
            id = playerId,
            username = username,
            position = new float[] { spawnPos.x, spawnPos.y, spawnPos.z },
            lastJoin = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds()
        };
        string json = JsonConvert.SerializeObject(syncData);
        using (UnityWebRequest req = new UnityWebRequest(apiUrl, "POST"))
        {
            req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");
            req.timeout = 5;
            yield return req.SendWebRequest();
            if (req.result == UnityWebRequest.Result.Success) LogMessage($"[API] Player sync OK: {playerId}");
            else LogMessage($"[API] Player sync FAIL: {playerId} ({req.responseCode}) {req.error}");
        }
    }
    
    /// <summary>
    /// Ignores moves for unknown ids and moves from any endpoint other than the one stored at join.
    /// Position and rotation each keep the logic's current value when missing or not a JSON object,
    /// so a packet may update only one of them.
    /// </summary>
    private void HandlePlayerMove(GamePacket packet, string clientKey)
    {
        if (!connectedPlayers.ContainsKey(packet.playerId) || connectedPlayers[packet.playerId].endPoint.ToString() != clientKey) return;
        
        var player = connectedPlayers[packet.playerId];
        player.lastSeen = Time.realtimeSinceStartup;

        ServerPlayerLogic logic = null;
        if (player.customData != null && player.customData.ContainsKey("logic"))
        {
            logic = player.customData["logic"] as ServerPlayerLogic;
        }

        if (logic != null && packet.data != null)
        {
            Vector3 newPos = logic.serverPosition;
            Vector3 newRot = logic.serverRotation;

            if (packet.data.ContainsKey("position"))
            {
                // Newtonsoft leaves nested objects inside a Dictionary<string, object> as JObject,
                // hence this cast. A missing component is null there, and Convert.ToSingle(null)
                // gives 0.
                var posDict = packet.data["position"] as JObject;
                if (posDict != null)
                {
                    newPos = new Vector3(Convert.ToSingle(posDict["x"]), Convert.ToSingle(posDict["y"]), Convert.ToSingle(posDict["z"]));
                }
            }
            if (packet.data.ContainsKey("rotation"))
            {
                var rotDict = packet.data["rotation"] as JObject;
                if (rotDict != null)
                {
                    newRot = new Vector3(Convert.ToSingle(rotDict["x"]), Convert.ToSingle(rotDict["y"]), Convert.ToSingle(rotDict["z"]));
                }
            }

            // Update position + sync ALS PlayerView!
            logic.SetPosition(newPos, newRot);

            // Update canonical ServerPlayer so gameloop AI / game logic reflects this player properly!
            player.position = logic.serverPosition;
            // The position is read back from the logic after SetPosition, so whatever the logic
            // stored is what WORLD_UPDATE broadcasts.
            player.rotation = logic.serverRotation;

            // Process other Universal Minigame Events from client
            if (packet.data.ContainsKey("damage"))
            {
                // The same packet may carry damage, addMoney, addItem and factionId, each applied
                // through the logic. Convert.ToInt32 rounds half to even, so 12.5 becomes 12 and
                // 13.5 becomes 14.
                logic.TakeDamage(Convert.ToInt32(packet.data["damage"]), "move-packet");
            }
            if (packet.data.ContainsKey("addMoney"))
            {
                logic.AddMoney(Convert.ToInt32(packet.data["addMoney"]));
            }
            if (packet.data.ContainsKey("addItem"))
            {
                logic.AddItem(packet.data["addItem"].ToString());
            }
            if (packet.data.ContainsKey("factionId"))
            {
                logic.SetFaction(Convert.ToInt32(packet.data["factionId"]));
            }
        }
    }
    
    /// <summary>
    /// Broadcast to every connected player, the dead one included.
    /// </summary>
    private void OnPlayerDeath(ServerPlayerLogic logic)
    {
        LogMessage($"☠️ Player dead: {logic.username} ({logic.playerId})");
        
        var deathPacket = new GamePacket
        {
            type = "PLAYER_DIED",
            playerId = logic.playerId,
            data = new Dictionary<string, object> { ["playerId"] = logic.playerId, ["username"] = logic.username }
        };
        BroadcastToAll(deathPacket);
    }

    /// <summary>
    /// Broadcast to every connected player, with the logic's current position after respawn.
    /// </summary>
    private void OnPlayerRespawn(ServerPlayerLogic logic)
    {
        LogMessage($"🔄 Player respawn: {logic.username} ({logic.playerId})");
        
        var respawnPacket = new GamePacket
        {
            type = "PLAYER_RESPAWNED",
            playerId = logic.playerId,
            data = new Dictionary<string, object> { ["playerId"] = logic.playerId, ["username"] = logic.username, ["position"] = logic.serverPosition }
        };
        BroadcastToAll(respawnPacket);
    }

    private void OnPlayerJoinEvent(ServerPlayerLogic logic)
    {
        LogMessage($"👤 Player join event: {logic.username} ({logic.playerId})");
    }

    private void OnPlayerLeave(ServerPlayerLogic logic)
    {
        LogMessage($"🚪 Player leave event: {logic.username} ({logic.playerId})");
    }
    
    /// <summary>
    /// Refreshes both lastSeen and the logic's own timeout. Then it forwards the received packet
    /// object unchanged to all other players, so its type and data are exactly what the client
    /// sent.
    /// </summary>
    private void HandlePlayerAction(GamePacket packet, string clientKey)
    {
        if (!connectedPlayers.ContainsKey(packet.playerId) || connectedPlayers[packet.playerId].endPoint.ToString() != clientKey) return;
        
        // Update player's last seen time
        connectedPlayers[packet.playerId].lastSeen = Time.realtimeSinceStartup;
        (connectedPlayers[packet.playerId].customData["logic"] as ServerPlayerLogic)?.RefreshTimeout();
        
        // Broadcast action to other players
        BroadcastToOthers(packet.playerId, packet);
    }
    
    /// <summary>
    /// The message is the string form of whatever value was sent, and null or whitespace-only text
    /// is dropped. The broadcast uses the stored username, not one from the packet, reaches the
    /// sender too, and carries a server timestamp in Unix milliseconds.
    /// </summary>
    private void HandleChatMessage(GamePacket packet, string clientKey)
    {
        if (!connectedPlayers.ContainsKey(packet.playerId) || connectedPlayers[packet.playerId].endPoint.ToString() != clientKey) return;
        
        var player = connectedPlayers[packet.playerId];
        string message = packet.data != null && packet.data.ContainsKey("message") ? 
                        packet.data["message"].ToString() : "";
        
        // Skip empty messages
        if (string.IsNullOrWhiteSpace(message)) return;
        
        // Broadcast chat message to all players
        var chatPacket = new GamePacket
        {
            type = "CHAT_MESSAGE",
            playerId = player.playerId,
            data = new Dictionary<string, object>
            {
                ["username"] = player.username,
                ["message"] = message,
                ["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            }
        };
        
        BroadcastToAll(chatPacket);
    }
    
    /// <summary>
    /// Sends the client's data back unchanged with no playerId; chat and ping do not refresh
    /// lastSeen.
    /// </summary>
    private void HandlePing(GamePacket packet, IPEndPoint clientEndPoint)
    {
        // Respond with pong
        SendPacket(clientEndPoint, new GamePacket
        {
            type = "PONG",
            data = packet.data
        });
    }
    
    /// <summary>
    /// The scene object is destroyed and the entry removed before PLAYER_LEFT is broadcast, so the
    /// leaving player is not among the recipients.
    /// </summary>
    private void HandlePlayerLeave(GamePacket packet, string clientKey)
    {
        if (connectedPlayers.ContainsKey(packet.playerId) && connectedPlayers[packet.playerId].endPoint.ToString() == clientKey)
        {
            var player = connectedPlayers[packet.playerId];
            
            // Aggressively strip the Unity Player prefab on disconnect
            if (player.customData != null && player.customData.ContainsKey("prefab"))
            {
                GameObject playerPrefabObj = player.customData["prefab"] as GameObject;
                if (playerPrefabObj != null)
                {
                    Destroy(playerPrefabObj);
                }
            }
            
            connectedPlayers.Remove(packet.playerId);
            LogMessage($"👋 Player left: {player.username} ({packet.playerId}) (Prefab cleaned)");
            FindObjectOfType<ServerNetworkManager>()?.NotifyPlayerLeft(packet.playerId, player.username);
            
            // Broadcast to others
            var leavePacket = new GamePacket
            {
                type = "PLAYER_LEFT",
                playerId = packet.playerId,
                data = new Dictionary<string, object> { ["playerId"] = packet.playerId, ["username"] = player.username }
            };
            
            BroadcastToAll(leavePacket);
        }
    }
    
    private void UpdateGameState(float deltaTime)
    {
        foreach (var gameObj in gameObjects.Values)
        {
        }
    }
    
    /// <summary>
    /// Broadcasts on every Nth tick, where N = max(1, (int)(tickRate / 10)). At 30 Hz, N is 3,
    /// giving 10 updates per second. At 5 Hz, (int)0.5 is 0, raised to 1, so every tick sends.
    /// </summary>
    private void SendWorldUpdates()
    {
        // Only send updates if there are players
        if (connectedPlayers.Count == 0) return;
        
        // Reduce update frequency to every few ticks to avoid spam
        if (tickCount % Mathf.Max(1, (int)(tickRate / 10f)) != 0) return;
        
        // Create world state packet
        var worldUpdatePacket = CreateWorldUpdatePacket();
        
        BroadcastToAll(worldUpdatePacket);
    }
    
    /// <summary>
    /// ToArray fixes the player list when the packet is built, so later moves do not change it.
    /// Coordinates go out as {x, y, z} objects, the shape HandlePlayerMove reads.
    /// </summary>
    private GamePacket CreateWorldUpdatePacket()
    {
        return new GamePacket
        {
            type = "WORLD_UPDATE",
            data = new Dictionary<string, object>
            {
                ["tick"] = tickCount,
                ["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                ["players"] = connectedPlayers.Values.Select(p => new
                {
                    playerId = p.playerId,
                    username = p.username,
                    position = new { x = p.position.x, y = p.position.y, z = p.position.z },
                    rotation = new { x = p.rotation.x, y = p.rotation.y, z = p.rotation.z }
                }).ToArray()
            }
        };
    }
    
    /// <summary>
    /// Collects expired ids first and removes them afterwards, because removing from a Dictionary
    /// while enumerating it throws. Only joins, moves and actions refresh lastSeen.
    /// </summary>
    private void CleanupDisconnectedPlayers()
    {
        float currentTime = Time.realtimeSinceStartup;
        var playersToRemove = new List<string>();
        
        foreach (var kvp in connectedPlayers)
        {
            // The comparison is strict. With lastSeen at 100.0, the player is kept at 130.0 (30 is
            // not above 30) and dropped at 130.5.
            if (currentTime - kvp.Value.lastSeen > 30f) // 30 second timeout
            {
                playersToRemove.Add(kvp.Key);
            }
        }
        
        foreach (var playerId in playersToRemove)
        {
            var player = connectedPlayers[playerId];
            connectedPlayers.Remove(playerId);
            LogMessage($"⏰ Player timed out: {player.username} ({playerId})");
            FindObjectOfType<ServerNetworkManager>()?.NotifyPlayerLeft(playerId, player.username);
            
            var timeoutPacket = new GamePacket
            {
                type = "PLAYER_LEFT",
                playerId = playerId,
                data = new Dictionary<string, object> { 
                    ["playerId"] = playerId,
                    ["username"] = player.username,
                    ["reason"] = "timeout"
                }
            };
            
            BroadcastToAll(timeoutPacket);
        }
    }
    
    #endregion
    
    #region Network Communication (UDP-Based)
    
    /// <summary>
    /// Each outgoing packet is the whole GamePacket as UTF-8 JSON in one datagram. Exceptions are
    /// logged and swallowed, so a broadcast goes on to the remaining players.
    /// </summary>
    private void SendPacket(IPEndPoint endPoint, GamePacket packet)
    {
        try
        {
            string json = JsonConvert.SerializeObject(packet);
            byte[] data = System.Text.Encoding.UTF8.GetBytes(json);
            
            udpServer.Send(data, data.Length, endPoint);
            packetsSent++;
            
            if (logPackets)
            {
                LogMessage($"📤 Sent: {packet.type} to {endPoint}");
            }
        }
        catch (System.Exception e)
        {
            LogError($"Error sending packet: {e.Message}");
        }
    }
    
    /// <summary>
    /// Iterates the live dictionary; SendPacket does not modify it, so the enumeration is not
    /// disturbed.
    /// </summary>
    private void BroadcastToAll(GamePacket packet)
    {
        foreach (var player in connectedPlayers.Values)
        {
            SendPacket(player.endPoint, packet);
        }
    }
    
    /// <summary>
    /// The exclusion is by playerId, matching the dictionary key.
    /// </summary>
    private void BroadcastToOthers(string excludePlayerId, GamePacket packet)
    {
        foreach (var player in connectedPlayers.Values)
        {
            if (player.playerId != excludePlayerId)
            {
                SendPacket(player.endPoint, packet);
            }
        }
    }
    
    #endregion
    
    #region Performance & Monitoring
    
    /// <summary>
    /// Rates are counts since the previous call divided by the real time elapsed; 900 packets over
    /// 30 s prints 30.0/s. The first call, 5 s in, measures from startup because lastStatsUpdate
    /// starts at 0. The uptime format shows only the hours component, so days are not shown.
    /// </summary>
    private void LogServerStats()
    {
        float currentTime = Time.realtimeSinceStartup;
        float deltaTime = currentTime - lastStatsUpdate;
        
        float packetsPerSecond = packetsReceived / deltaTime;
        float sentPacketsPerSecond = packetsSent / deltaTime;
        
        LogMessage($"📊 Server Stats - Players: {connectedPlayers.Count}/{maxPlayers} | " +
                  $"Packets In: {packetsPerSecond:F1}/s | Packets Out: {sentPacketsPerSecond:F1}/s | " +
                  $"Tick: {tickCount} | Uptime: {TimeSpan.FromSeconds(currentTime):hh\\:mm\\:ss}");
        
        packetsReceived = 0;
        packetsSent = 0;
        lastStatsUpdate = currentTime;
    }
    
    #endregion
    
    #region Server Shutdown
    
    /// <summary>
    /// The isRunning guard means only the first of OnDestroy, pause and focus loss does the work.
    /// isRunning goes false before the socket closes, which ends the receive and heartbeat loops
    /// and keeps the thread's closing exception out of the log. The shutdown notice goes out while
    /// the socket is still open.
    /// </summary>
    private void StopServer()
    {
        if (!isRunning) return;
        
        LogMessage("🛑 Shutting down server...");
        isRunning = false;
        
        // Notify all clients server is shutting down
        var shutdownPacket = new GamePacket
        {
            type = "SERVER_SHUTDOWN",
            data = new Dictionary<string, object> { ["reason"] = "Server is shutting down" }
        };
        
        BroadcastToAll(shutdownPacket);
        
        // Close UDP client (this ends a blocked Receive)
        udpServer?.Close();
        udpServer?.Dispose();
        
        // Stop receive thread
        if (receiveThread != null && receiveThread.IsAlive)
        {
            // Waits at most one second for the receive thread to finish.
            receiveThread.Join(1000);
        }
        
        // Unregister from master server (run to its end here: a coroutine stops with a destroyed object)
        IEnumerator unregister = UnregisterFromMasterServer();
        // Steps the unregister iterator by hand and spins on each yielded AsyncOperation until
        // isDone. This blocks the main thread for up to the request's 5-second timeout.
        while (unregister.MoveNext())
        {
            SpinWait.SpinUntil(() => !(unregister.Current is AsyncOperation operation) || operation.isDone);
        }
        
        LogMessage("✅ Server stopped gracefully");
    }
    
    /// <summary>
    /// Posts serverId with status offline; the reply is not inspected.
    /// </summary>
    private IEnumerator UnregisterFromMasterServer()
    {
        var unregisterData = new
        {
            serverId = serverId,
            status = "offline"
        };
        
        string json = JsonConvert.SerializeObject(unregisterData);
        byte[] bodyRaw = System.Text.Encoding.UTF8.GetBytes(json);
        
        using (UnityWebRequest request = new UnityWebRequest($"{masterServerUrl}/api/v1/internal/servers/unregister", "POST"))
        {
            request.uploadHandler = new UploadHandlerRaw(bodyRaw);
            request.downloadHandler = new DownloadHandlerBuffer();
            request.SetRequestHeader("Content-Type", "application/json");
            request.timeout = 5;
            
            yield return request.SendWebRequest();
        }
    }
    
    #endregion
    
    #region Unity Lifecycle (Cleanup)
    
    private void OnDestroy()
    {
        StopServer();
    }
    
    private void OnApplicationPause(bool pauseStatus)
    {
        if (pauseStatus)
        {
            StopServer();
        }
    }
    
    /// <summary>
    /// Focus loss stops the server only when headlessMode is set, whereas a pause stops it
    /// regardless.
    /// </summary>
    private void OnApplicationFocus(bool hasFocus)
    {
        if (!hasFocus && headlessMode)
        {
            StopServer();
        }
    }
    
    #endregion
    
    #region Helper Methods
    
    /// <summary>
    /// Writes to standard output with a local HH:mm:ss.fff time prefix, using Console rather than
    /// Unity's Debug log.
    /// </summary>
    private void LogMessage(string message)
    {
        string timestamp = System.DateTime.Now.ToString("HH:mm:ss.fff");
        Console.WriteLine($"[{timestamp}] [SERVER] {message}");
    }
    
    private void LogError(string message)
    {
        string timestamp = System.DateTime.Now.ToString("HH:mm:ss.fff");
        Console.WriteLine($"[{timestamp}] [SERVER ERROR] {message}");
    }
    
    // Public methods for external access
    public int GetPlayerCount() => connectedPlayers.Count;
    public float GetCurrentTickRate() => tickRate;
    
    /// <summary>
    /// uptime is seconds since the application started, not since StartServer.
    /// </summary>
    public ServerStatus GetServerStatus()
    {
        return new ServerStatus
        {
            serverId = serverId,
            isRunning = isRunning,
            playerCount = connectedPlayers.Count,
            maxPlayers = maxPlayers,
            uptime = Time.realtimeSinceStartup,
            tickCount = tickCount,
            tickRate = tickRate,
            port = serverPort
        };
    }
    
    #endregion
}

/// <summary>
/// Per-player record kept in connectedPlayers. endPoint is both the send target and the identity
/// check for later packets. lastSeen is in realtimeSinceStartup seconds for the 30-second timeout.
/// customData holds the ServerPlayerLogic under "logic" and the scene object under "prefab".
/// </summary>
[Serializable]
public class ServerPlayer
{
    public string playerId;
    public string username;
    public IPEndPoint endPoint;
    public Vector3 position;
    public Vector3 rotation;
    public float lastSeen;
    public Dictionary<string, object> customData;
}

[Serializable]
public class ServerGameObject
{
}

/// <summary>
/// Hand-off from the receive thread to the main thread: the raw datagram bytes and the sender
/// filled in by UdpClient.Receive.
/// </summary>
public class ReceivedPacket
{
    public byte[] data;
    public IPEndPoint endPoint;
}

/// <summary>
/// Snapshot built by GetServerStatus from the server's fields at call time.
/// </summary>
[Serializable]
public class ServerStatus
{
    public string serverId;
    public bool isRunning;
    public int playerCount;
    public int maxPlayers;
    public float uptime;
    public int tickCount;
    public float tickRate;
    public int port;
}
