/*
 * Registers this dedicated server with a master server over HTTP, keeps it listed with periodic
 * heartbeats, reports player joins and leaves, and unregisters when destroyed. Start finds the
 * SkaffaCityServer, reads identity and limits from environment variables, and starts the
 * registration coroutine. That coroutine retries until a reply reports success, then starts the
 * heartbeat loop and posts the status online. The isRegistered flag links the loops: heartbeats
 * run only while it holds, and a 404 heartbeat clears it and restarts registration. Every request
 * is a JSON POST with an X-Server-Token header from GenerateServerToken and a certificate handler
 * set in ConfigureWebRequest.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.Networking;
using Newtonsoft.Json;

/// <summary>
/// Server-side network manager that communicates with the master server
/// Handles server registration, heartbeat and status updates with the master server
/// </summary>
public class ServerNetworkManager : MonoBehaviour
{
    [Header("Master Server Connection")]
    [SerializeField] private string masterServerUrl = "http://masterserver.example:25566";
    /// <summary>
    /// Seconds between heartbeats; SendHeartbeat waits this long before each one, including the
    /// first, so the first heartbeat goes out one interval after registration.
    /// </summary>
    [SerializeField] private float heartbeatInterval = 30f;
    /// <summary>
    /// Seconds waited after a failed registration attempt before the next; attempts repeat with no
    /// upper limit.
    /// </summary>
    [SerializeField] private float registrationRetryInterval = 5f;
    [SerializeField] private bool allowInsecureConnections = true;
    
    /// <summary>
    /// Inspector values for these five fields are replaced in Start by LoadServerConfiguration.
    /// </summary>
    [Header("Server Info")]
    [SerializeField] private string serverId;
    [SerializeField] private int serverPort;
    [SerializeField] private int maxPlayers;
    [SerializeField] private string mapName;
    [SerializeField] private string gameMode;
    
    /// <summary>
    /// Set only by a successful registration reply and cleared only by a 404 heartbeat; it gates
    /// both the registration retry loop and the heartbeat loop.
    /// </summary>
    private bool isRegistered = false;
    /// <summary>
    /// Follows the outcome of the latest registration or heartbeat request; IsConnectedToMaster
    /// reports it only together with isRegistered.
    /// </summary>
    private bool isConnectedToMaster = false;
    /// <summary>
    /// Handles kept so StartHeartbeat and StartRegistration can stop a running loop before starting
    /// another, leaving at most one of each.
    /// </summary>
    private Coroutine heartbeatCoroutine;
    private Coroutine registrationCoroutine;
    private SkaffaCityServer gameServer;

    private void Start()
    {
        gameServer = FindObjectOfType<SkaffaCityServer>();
        // If no SkaffaCityServer exists when Start runs, nothing is registered and this component
        // stays idle; Start is not retried.
        if (gameServer == null)
        {
            LogError("SkaffaCityServer not found!");
            return;
        }

        // Get server configuration from environment variables
        LoadServerConfiguration();
        
        // Start server registration process
        StartRegistration();
    }

    /// <summary>
    /// Missing, empty or non-numeric port and player values fall back to defaults:
    /// SKAFFA_SERVER_PORT="abc" fails TryParse and gives port 7001, and an unset SKAFFA_MAX_PLAYERS
    /// gives 50. Without SKAFFA_SERVER_ID, the ID is built from local clock ticks, so each process
    /// start registers under a new ID.
    /// </summary>
    private void LoadServerConfiguration()
    {
        // Load from environment variables
        serverId = Environment.GetEnvironmentVariable("SKAFFA_SERVER_ID") ?? $"server-{DateTime.Now.Ticks}";
        
        string portEnv = Environment.GetEnvironmentVariable("SKAFFA_SERVER_PORT");
        if (!string.IsNullOrEmpty(portEnv) && int.TryParse(portEnv, out int port))
        {
            serverPort = port;
        }
        else
        {
            serverPort = 7001; // Default
        }

        string maxPlayersEnv = Environment.GetEnvironmentVariable("SKAFFA_MAX_PLAYERS");
        if (!string.IsNullOrEmpty(maxPlayersEnv) && int.TryParse(maxPlayersEnv, out int maxPlayersValue))
        {
            maxPlayers = maxPlayersValue;
        }
        else
        {
            maxPlayers = 50; // Default
        }

        // Load master server URL from environment if set, otherwise keep the default
        string masterUrlEnv = Environment.GetEnvironmentVariable("MASTER_SERVER_URL");
        if (!string.IsNullOrEmpty(masterUrlEnv))
        {
            masterServerUrl = masterUrlEnv;
        }
        
        // Also check the alternative environment variable name
        if (string.IsNullOrEmpty(masterServerUrl) || masterServerUrl == "http://masterserver.example:25566")
        {
            // Consulted only when MASTER_SERVER_URL left the URL empty or at the built-in default,
            // so MASTER_SERVER_URL wins when both are set.
            string alternativeMasterUrlEnv = Environment.GetEnvironmentVariable("SKAFFA_MASTER_URL");
            if (!string.IsNullOrEmpty(alternativeMasterUrlEnv))
            {
                masterServerUrl = alternativeMasterUrlEnv;
            }
        }

        // Load map and game mode from environment
        mapName = Environment.GetEnvironmentVariable("MAP_NAME") ?? "SkaffaCity_Default";
        // Unset MAP_NAME or GAME_MODE fall back to fixed names; since ?? only replaces null, a
        // variable set to an empty string is kept as is.
        gameMode = Environment.GetEnvironmentVariable("GAME_MODE") ?? "default";

        LogMessage($"Server Configuration: ID={serverId}, Port={serverPort}, MaxPlayers={maxPlayers}");
        LogMessage($"Master Server URL: {masterServerUrl}");
    }

    /// <summary>
    /// Configures a UnityWebRequest with the certificate handler and common headers
    /// </summary>
    private void ConfigureWebRequest(UnityWebRequest request)
    {
        // Apply certificate handler
        request.certificateHandler = new AcceptAllCertificatesSignedWithASpecificKeyPublicKey();
        
        // Add common headers
        request.SetRequestHeader("User-Agent", "SkaffaCityServer/1.0");
    }

    /// <summary>
    /// Stops any running registration loop first, so calling this again never leaves two loops
    /// posting at once.
    /// </summary>
    private void StartRegistration()
    {
        if (registrationCoroutine != null)
        {
            StopCoroutine(registrationCoroutine);
        }
        registrationCoroutine = StartCoroutine(RegisterWithMasterServer());
    }

    /// <summary>
    /// Each pass rebuilds the payload, so the reported player count is current at each attempt. The
    /// pass waits for the request coroutine to finish before reading isRegistered.
    /// </summary>
    private IEnumerator RegisterWithMasterServer()
    {
        while (!isRegistered)
        {
            LogMessage("🔄 Attempting to register with master server...");
            
            var registrationData = new ServerRegistrationData
            {
                serverId = serverId,
                serverPort = serverPort,
                maxPlayers = maxPlayers,
                currentPlayers = gameServer != null ? gameServer.GetPlayerCount() : 0,
                mapName = mapName,
                gameMode = gameMode,
                status = "starting",
                version = Application.version,
                serverType = "dedicated",
                region = Environment.GetEnvironmentVariable("REGION") ?? "default"
            };

            yield return StartCoroutine(SendRegistrationRequest(registrationData));

            if (!isRegistered)
            {
                LogMessage($"⏳ Registration failed, retrying in {registrationRetryInterval} seconds...");
                yield return new WaitForSeconds(registrationRetryInterval);
            }
        }

        LogMessage("✅ Successfully registered with master server");
        // Started before the online status post, but its first heartbeat still waits a full
        // interval.
        StartHeartbeat();
        
        // Update status to online
        yield return StartCoroutine(UpdateServerStatus("online"));
    }

    /// <summary>
    /// Marks the server registered only on HTTP success plus a JSON body whose success field is
    /// true. A body with success false, an unparsable body or a null result leaves isRegistered
    /// false, so the caller retries.
    /// </summary>
    private IEnumerator SendRegistrationRequest(ServerRegistrationData data)
    {
        string jsonData = JsonConvert.SerializeObject(data);
        byte[] bodyRaw = Encoding.UTF8.GetBytes(jsonData);

        using (UnityWebRequest request = new UnityWebRequest($"{masterServerUrl}/api/v1/internal/servers/register", "POST"))
        {
            request.uploadHandler = new UploadHandlerRaw(bodyRaw);
            request.downloadHandler = new DownloadHandlerBuffer();
            request.SetRequestHeader("Content-Type", "application/json");
            request.SetRequestHeader("X-Server-Token", GenerateServerToken());
            // Timeout in seconds; a request that exceeds it ends without Success and counts as a
            // failed attempt.
            request.timeout = 10;

            // Apply SSL certificate configuration
            ConfigureWebRequest(request);

            yield return request.SendWebRequest();

            if (request.result == UnityWebRequest.Result.Success)
            {
                try
                {
                    var response = JsonConvert.DeserializeObject<ServerRegistrationResponse>(request.downloadHandler.text);
                    if (response != null && response.success)
                    {
                        isRegistered = true;
                        isConnectedToMaster = true;
                        LogMessage($"✅ Registration successful: {response.message}");
                    }
                    else
                    {
                        LogError($"❌ Registration failed: {response?.message ?? "Unknown error"}");
                    }
                }
                catch (Exception e)
                {
                    LogError($"❌ Registration response parsing failed: {e.Message}");
                }
            }
            else
            {
                LogError($"❌ Registration request failed: {request.error} (Code: {request.responseCode})");
                // Only a transport or HTTP failure clears the connection flag; a rejected or
                // unparsable reply leaves it as it was.
                isConnectedToMaster = false;
            }
        }
    }

    private void StartHeartbeat()
    {
        if (heartbeatCoroutine != null)
        {
            StopCoroutine(heartbeatCoroutine);
        }
        heartbeatCoroutine = StartCoroutine(SendHeartbeat());
    }

    /// <summary>
    /// Checks the flag only after each heartbeat request finishes, so a 404 that clears it ends
    /// this loop and leaves the work to the new registration coroutine.
    /// </summary>
    private IEnumerator SendHeartbeat()
    {
        while (isRegistered)
        {
            yield return new WaitForSeconds(heartbeatInterval);

            // Player count and tick rate fall back to 0 and 20 when no server reference is held;
            // uptime is seconds since the process started.
            var heartbeatData = new ServerHeartbeatData
            {
                serverId = serverId,
                currentPlayers = gameServer != null ? gameServer.GetPlayerCount() : 0,
                status = "online",
                uptime = Time.realtimeSinceStartup,
                cpuUsage = GetCPUUsage(),
                memoryUsage = GetMemoryUsage(),
                tickRate = gameServer != null ? gameServer.GetCurrentTickRate() : 20f
            };

            yield return StartCoroutine(SendHeartbeatRequest(heartbeatData));
        }
    }

    private IEnumerator SendHeartbeatRequest(ServerHeartbeatData data)
    {
        string jsonData = JsonConvert.SerializeObject(data);
        byte[] bodyRaw = Encoding.UTF8.GetBytes(jsonData);

        using (UnityWebRequest request = new UnityWebRequest($"{masterServerUrl}/api/v1/internal/servers/heartbeat", "POST"))
        {
            request.uploadHandler = new UploadHandlerRaw(bodyRaw);
            request.downloadHandler = new DownloadHandlerBuffer();
            request.SetRequestHeader("Content-Type", "application/json");
            request.SetRequestHeader("X-Server-Token", GenerateServerToken());
            request.timeout = 5;

            // Apply SSL certificate configuration
            ConfigureWebRequest(request);

            yield return request.SendWebRequest();

            if (request.result != UnityWebRequest.Result.Success)
            {
                isConnectedToMaster = false;
                LogError($"❌ Heartbeat failed: {request.error}");
                
                // If heartbeat fails, we're likely disconnected from master server
                if (request.responseCode == 404) // Server not found
                {
                    // Only a 404 drops registration; other failures, such as timeouts, keep the
                    // loop running and retry at the next interval.
                    isRegistered = false;
                    StartRegistration(); // Re-register
                }
            }
            else
            {
                isConnectedToMaster = true;
            }
        }
    }

    /// <summary>
    /// Posts the status once and never inspects the result, so a failed post is neither logged nor
    /// retried.
    /// </summary>
    private IEnumerator UpdateServerStatus(string status)
    {
        var statusData = new { serverId = serverId, status = status };
        string jsonData = JsonConvert.SerializeObject(statusData);
        byte[] bodyRaw = Encoding.UTF8.GetBytes(jsonData);

        using (UnityWebRequest request = new UnityWebRequest($"{masterServerUrl}/api/v1/internal/servers/status", "POST"))
        {
            request.uploadHandler = new UploadHandlerRaw(bodyRaw);
            request.downloadHandler = new DownloadHandlerBuffer();
            request.SetRequestHeader("Content-Type", "application/json");
            request.SetRequestHeader("X-Server-Token", GenerateServerToken());
            request.timeout = 5;

            // Apply SSL certificate configuration
            ConfigureWebRequest(request);

            yield return request.SendWebRequest();
        }
    }

    /// <summary>
    /// Notify master server about player events (join/leave)
    /// </summary>
    public void NotifyPlayerJoined(string playerId, string playerName)
    {
        // Each call starts its own coroutine and the result is not checked, so a lost event is not
        // resent.
        StartCoroutine(SendPlayerNotification("join", playerId, playerName));
    }

    public void NotifyPlayerLeft(string playerId, string playerName)
    {
        StartCoroutine(SendPlayerNotification("leave", playerId, playerName));
    }

    private IEnumerator SendPlayerNotification(string action, string playerId, string playerName)
    {
        // StartCoroutine runs the body up to its first yield at once, so the UTC Unix-millisecond
        // timestamp is taken at the moment Notify is called.
        var playerData = new
        {
            serverId = serverId,
            action = action,
            playerId = playerId,
            playerName = playerName,
            timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };

        string jsonData = JsonConvert.SerializeObject(playerData);
        byte[] bodyRaw = Encoding.UTF8.GetBytes(jsonData);

        using (UnityWebRequest request = new UnityWebRequest($"{masterServerUrl}/api/v1/internal/servers/player-event", "POST"))
        {
            request.uploadHandler = new UploadHandlerRaw(bodyRaw);
            request.downloadHandler = new DownloadHandlerBuffer();
            request.SetRequestHeader("Content-Type", "application/json");
            request.SetRequestHeader("X-Server-Token", GenerateServerToken());
            request.timeout = 5;

            // Apply SSL certificate configuration
            ConfigureWebRequest(request);

            yield return request.SendWebRequest();
        }
    }

    /// <summary>
    /// The token is Base64 of "serverId:signature:minute", where the signature is Base64
    /// HMAC-SHA256 of "serverId:minute" keyed with SERVER_SECRET. The minute value is whole minutes
    /// since the Unix epoch in UTC: 125000 ms gives 125000 / 60000 = 2. So the token changes at
    /// each minute boundary, and every request computes a fresh one.
    /// </summary>
    private string GenerateServerToken()
    {
        // Generate a server authentication token, signed with the secret (HMAC-SHA256); no secret, no token
        string secret = Environment.GetEnvironmentVariable("SERVER_SECRET");
        if (string.IsNullOrEmpty(secret))
        {
            return "";
        }
        long minute = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 60000; // Valid for 1 minute
        using (var hmac = new System.Security.Cryptography.HMACSHA256(Encoding.UTF8.GetBytes(secret)))
        {
            string signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes($"{serverId}:{minute}")));
            string tokenData = $"{serverId}:{signature}:{minute}";
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(tokenData));
        }
    }

    private float GetCPUUsage()
    {
        // Simplified CPU usage calculation
        return UnityEngine.Random.Range(10f, 80f); // Mock value
    }

    /// <summary>
    /// GC.GetTotalMemory(false) counts only managed heap bytes and does not force a collection;
    /// 52428800 bytes / 1024 / 1024 gives 50 MB.
    /// </summary>
    private float GetMemoryUsage()
    {
        // Get current memory usage in MB
        return (float)(GC.GetTotalMemory(false) / 1024d / 1024d);
    }

    private void OnDestroy()
    {
        if (isRegistered)
        {
            // A coroutine stops with its destroyed object: the unregister runs to its end here
            IEnumerator unregister = UnregisterFromMasterServer();
            // Each MoveNext runs the iterator to its next yield. When that yield is the request's
            // AsyncOperation, the thread spins until it reports done, so the request and its using
            // block finish before the object goes away.
            while (unregister.MoveNext())
            {
                SpinWait.SpinUntil(() => !(unregister.Current is AsyncOperation operation) || operation.isDone);
            }
        }
    }

    /// <summary>
    /// Sends the offline status once without reading the reply; the closing log line is written
    /// whatever the response.
    /// </summary>
    private IEnumerator UnregisterFromMasterServer()
    {
        var unregisterData = new { serverId = serverId, status = "offline" };
        string jsonData = JsonConvert.SerializeObject(unregisterData);
        byte[] bodyRaw = Encoding.UTF8.GetBytes(jsonData);

        using (UnityWebRequest request = new UnityWebRequest($"{masterServerUrl}/api/v1/internal/servers/unregister", "POST"))
        {
            request.uploadHandler = new UploadHandlerRaw(bodyRaw);
            request.downloadHandler = new DownloadHandlerBuffer();
            request.SetRequestHeader("Content-Type", "application/json");
            request.SetRequestHeader("X-Server-Token", GenerateServerToken());
            request.timeout = 5;

            // Apply SSL certificate configuration
            ConfigureWebRequest(request);

            yield return request.SendWebRequest();
        }

        LogMessage("🛑 Unregistered from master server");
    }

    /// <summary>
    /// True only after a successful registration and while the latest request to the master also
    /// succeeded.
    /// </summary>
    public bool IsConnectedToMaster()
    {
        return isConnectedToMaster && isRegistered;
    }

    public bool IsRegistered()
    {
        return isRegistered;
    }

    /// <summary>
    /// Uses Console.WriteLine rather than Debug.Log, with a local time stamp such as 14:03:07.215
    /// and the SERVER_NET tag.
    /// </summary>
    private void LogMessage(string message)
    {
        string timestamp = DateTime.Now.ToString("HH:mm:ss.fff");
        Console.WriteLine($"[{timestamp}] [SERVER_NET] {message}");
    }

    /// <summary>
    /// Same format as LogMessage with an extra error marker; it does not go through Debug.LogError.
    /// </summary>
    private void LogError(string message)
    {
        string timestamp = DateTime.Now.ToString("HH:mm:ss.fff");
        Console.WriteLine($"[{timestamp}] [SERVER_NET] ❌ {message}");
    }
}
