/*
 * Keeps one persistent manager that mirrors other players in the scene and spawns the local
 * player's own object. Server events from UDPGameClient drive it. Join and respawn events create
 * the local player at the origin and switch on its camera and controller. World updates turn each
 * remote player into a key/value record that ProcessPlayerData creates or moves, and
 * CleanupInactivePlayers then destroys anyone missing from that batch. Update hides remote players
 * beyond maxViewDistance. The `enabled` flag acts as the on/off switch: StopSyncing clears
 * everything and StartSyncing lets updates flow again.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

public class NetworkSyncManager : MonoBehaviour
{
    [Header("Sync Settings")]
    [Tooltip("Tijd tussen updates van alle spelerdata (in seconden)")]
    public float playerSyncInterval = 1.0f;
    
    [Tooltip("Prefab voor het aanmaken van andere spelers")]
    public GameObject playerPrefab;
    
    [Tooltip("Maximum afstand waarbij spelers worden getoond (0 = geen limiet)")]
    public float maxViewDistance = 0f;
    
    [Tooltip("Eigen speler ID")]
    [HideInInspector]
    public string localPlayerId;
    
    // Actieve andere spelers
    private Dictionary<string, GameObject> activePlayers = new Dictionary<string, GameObject>();
    
    // Singleton instance
    private static NetworkSyncManager _instance;
    
    private SkaffaNetworkManager networkManager;
    /// <summary>
    /// This is the reference point for distance culling. It stays null until the local player is
    /// spawned, and while it is null UpdatePlayersVisibility does nothing.
    /// </summary>
    private Transform localPlayerTransform;
    /// <summary>
    /// A non-null value tells the join and respawn handlers that the local player already exists,
    /// so they do not spawn a second one. StopSyncing destroys the object and resets this to null.
    /// </summary>
    private GameObject localPlayerObject;
    private float lastSyncTime = 0f;
    
    /// <summary>
    /// Lazily resolves the singleton by first searching the scene and then creating a new host
    /// object if none is found.
    /// </summary>
    public static NetworkSyncManager Instance
    {
        get
        {
            if (_instance == null)
            {
                _instance = FindObjectOfType<NetworkSyncManager>();
                if (_instance == null)
                {
                    GameObject go = new GameObject("NetworkSyncManager");
                    // AddComponent runs Awake at once, so the new instance registers itself,
                    // survives scene loads and subscribes to the network events before this getter
                    // returns.
                    _instance = go.AddComponent<NetworkSyncManager>();
                }
            }
            return _instance;
        }
    }
    
    private void Awake()
    {
        // Singleton pattern
        if (_instance == null)
        {
            _instance = this;
            DontDestroyOnLoad(gameObject);
        }
        else if (_instance != this)
        {
            // A duplicate returns before it subscribes to anything. Its later OnDestroy removes
            // handlers it never added, which C# events treat as a no-op.
            Destroy(gameObject);
            return;
        }
        
        // Initialiseer lokale speler ID
        localPlayerId = SystemInfo.deviceUniqueIdentifier;
        
        // Vind network manager
        networkManager = SkaffaNetworkManager.Instance;
        // This replaces the device identifier assigned just above with the id reported by the
        // network manager.
        localPlayerId = networkManager.GetCurrentPlayerId();
        
        // Abonneer op respawn event
        UDPGameClient.OnPlayerRespawned += OnPlayerRespawnedFromServer;
        UDPGameClient.OnPlayerJoined += OnPlayerJoinedFromServer;
        // These are static events, so they keep a reference to this instance until OnDestroy
        // unsubscribes.
        UDPGameClient.OnWorldUpdateReceived += OnWorldUpdateReceived;
    }
    
    private void OnDestroy()
    {
        UDPGameClient.OnPlayerRespawned -= OnPlayerRespawnedFromServer;
        UDPGameClient.OnPlayerJoined -= OnPlayerJoinedFromServer;
        UDPGameClient.OnWorldUpdateReceived -= OnWorldUpdateReceived;
    }
    
    /// <summary>
    /// Spawns the local player's object when the server confirms that this client joined. Joins of
    /// other players are ignored here, because remote players arrive through world updates instead.
    /// </summary>
    private void OnPlayerJoinedFromServer(string joinedPlayerId, RemotePlayer remotePlayer)
    {
        string localId = GameManager.GetCurrentPlayerId();
        // The id is compared with GameManager's current id, not with the localPlayerId field.
        if (joinedPlayerId != localId) return;
        // Alleen spawnen als er nog geen localPlayerObject is
        if (localPlayerObject != null) return;
        if (playerPrefab == null)
        {
            Debug.LogError("[NetworkSync] Player prefab niet ingesteld!");
            return;
        }
        Vector3 spawnPos = Vector3.zero;
        // The spawn point is always the origin, and the position carried in remotePlayer is not
        // used.
        localPlayerObject = Instantiate(playerPrefab, spawnPos, Quaternion.identity);
        localPlayerObject.name = "LocalPlayer_" + joinedPlayerId;
        localPlayerTransform = localPlayerObject.transform;
        
        // Zorg ervoor dat functionele camera actief is
        Camera playerCamera = localPlayerObject.GetComponentInChildren<Camera>(true);
        if (playerCamera != null)
        {
            // Passing true to GetComponentInChildren also finds a camera on an inactive child.
            // Both the child GameObject and the Camera component are then switched on.
            playerCamera.gameObject.SetActive(true);
            playerCamera.enabled = true;
            Debug.Log($"[NetworkSync] Camera geactiveerd voor lokale speler (PLAYER_JOINED): {playerCamera.name}");
        }
        else
        {
            Debug.LogWarning("[NetworkSync] Geen camera gevonden in localPlayerObject (PLAYER_JOINED)!");
        }
        
        // Controller inschakelen
        SkaffaTPSController controller = localPlayerObject.GetComponent<SkaffaTPSController>();
        if (controller != null)
        {
            controller.enabled = true;
        }
        
Debug.Log($"[NetworkSync] Lokale speler gespawned via PLAYER_JOINED event: {joinedPlayerId}");
    }
    
    
    /// <summary>
    /// Covers a scene loaded after the join already happened, when the PLAYER_JOINED event fired
    /// before this handler was subscribed. It replays the join with a synthetic record.
    /// </summary>
    void Start()
    {
        // Activeer lokale speler op basis van bestaande join-status
        string localId = GameManager.GetCurrentPlayerId();
        if (!string.IsNullOrEmpty(localId) && localPlayerObject == null)
        {
            var client = UDPGameClient.Instance;
            // UDPGameClient's private isConnected field is read through reflection.
            var field = client.GetType().GetField("isConnected", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            // If the field cannot be found, the client is treated as not connected and nothing is
            // spawned.
            bool connected = (field != null) && (bool)field.GetValue(client);
            if (connected)
            {
                Debug.Log("[NetworkSync] Scene geladen na join: spawn lokale speler/camera alsnog");
                OnPlayerJoinedFromServer(localId, new RemotePlayer
                {
                    playerId = localId,
                    username = GameManager.GetPlayerUsername(),
                    position = Vector3.zero,
                    rotation = Vector3.zero,
                    lastUpdate = Time.time
                });
            }
        }
    }
    
    /// <summary>
    /// Unity does not call Update while the component is disabled, so culling stops after
    /// StopSyncing.
    /// </summary>
    void Update()
    {
        // Update zichtbaarheid van andere spelers op basis van afstand
        UpdatePlayersVisibility();
    }
    
    private IEnumerator SyncPlayersCoroutine()
    {
        // Deze methode is vervangen door de pure UDP communicatie via UDPGameClient
        // De UDPGameClient zorgt nu voor real-time position updates en sync
        yield break;
    }
    
    /// <summary>
    /// Handles one full snapshot of players from the server. Each player's vectors are serialised
    /// to JSON arrays so that ProcessPlayerData can parse them the same way as the HTTP path. For
    /// example, position (1.5, 0, -2) becomes "[1.5,0.0,-2.0]".
    /// </summary>
    private void OnWorldUpdateReceived(List<RemotePlayer> players)
    {
        // Static events still fire while the component is disabled, so this check is what actually
        // stops syncing.
        if (!enabled) return; // Gestopt met synchroniseren (StopSyncing)
        HashSet<string> activePlayerIds = new HashSet<string>();
        foreach (var player in players)
        {
            activePlayerIds.Add(player.playerId);
            // The record has no health or factionId keys, so new players get the defaults of 100
            // and 0. Existing players keep their current health and faction.
            ProcessPlayerData(player.playerId, new Dictionary<string, object>
            {
                ["username"] = player.username,
                ["position"] = JsonConvert.SerializeObject(new[] { player.position.x, player.position.y, player.position.z }),
                ["rotation"] = JsonConvert.SerializeObject(new[] { player.rotation.x, player.rotation.y, player.rotation.z })
            });
        }
        // Any remote player missing from this snapshot is destroyed. An empty list therefore
        // removes every remote player.
        CleanupInactivePlayers(activePlayerIds);
    }
    
    // Oude HTTP sync methode
    private void HandlePlayersResponse(bool success, string response)
    {
        // Expects a JSON object with a "players" array whose entries each carry an "id". Any other
        // content is logged and dropped.
        if (!success)
        {
            Debug.LogError("[NetworkSync] Fout bij ophalen spelers: " + response);
            return;
        }
        
        try
        {
            // Deserialiseer het antwoord
            Dictionary<string, object> responseData = JsonConvert.DeserializeObject<Dictionary<string, object>>(response);
            
            if (responseData == null || !responseData.ContainsKey("players"))
            {
                Debug.LogError("[NetworkSync] Ongeldige spelerdata ontvangen");
                return;
            }
            
            // Converteer spelers data
            List<Dictionary<string, object>> players = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(responseData["players"].ToString());
            
            // Verzamel actieve spelers
            HashSet<string> activePlayerIds = new HashSet<string>();
            
            // Verwerk alle spelers
            foreach (var playerData in players)
            {
                // A missing "id" throws KeyNotFoundException. The catch below then aborts the
                // whole batch, so neither cleanup nor the lastSyncTime update runs.
                string playerId = playerData["id"].ToString();
                
                // Voeg toe aan actieve spelers
                activePlayerIds.Add(playerId);
                
                // Verwerk spelerdata
                ProcessPlayerData(playerId, playerData);
            }
            
            // Verwijder spelers die niet meer actief zijn
            CleanupInactivePlayers(activePlayerIds);
            
            lastSyncTime = Time.time;
        }
        catch (System.Exception e)
        {
            Debug.LogError("[NetworkSync] Fout bij verwerken spelers: " + e.Message);
        }
    }
    
    /// <summary>
    /// Creates the remote player's object on first sight and afterwards overwrites its transform,
    /// health and faction. Missing or malformed fields fall back to defaults through the Parse
    /// helpers.
    /// </summary>
    private void ProcessPlayerData(string playerId, Dictionary<string, object> playerData)
    {
        // Overslaan als het de lokale speler is
        if (playerId == localPlayerId)
            return;
        
        // Parse positie
        Vector3 position = ParsePosition(playerData);
        // Only the y component of the rotation is used, as a yaw around the vertical axis. Pitch
        // and roll are discarded.
        Vector3 rotation = ParseRotation(playerData);
        float health = ParseFloat(playerData, "health", 100);
        int factionId = ParseInt(playerData, "factionId", 0);
        string username = ParseString(playerData, "username", "Onbekend");
        
        // Controleer of speler al bestaat
        if (!activePlayers.TryGetValue(playerId, out GameObject playerObject))
        {
            // Maak nieuwe speler als prefab beschikbaar is
            if (playerPrefab != null)
            {
                // No dictionary entry is made when the prefab is missing. Every later update for
                // this player therefore retries the spawn and logs the error again.
                playerObject = Instantiate(playerPrefab, position, Quaternion.Euler(0, rotation.y, 0));
                playerObject.name = "NetworkPlayer_" + username + "_" + playerId;
                
                // Voeg networking component toe voor sync met server
                NetworkPlayer networkPlayer = playerObject.AddComponent<NetworkPlayer>();
                // NetworkPlayer is added at runtime and is not expected to be on the prefab.
                networkPlayer.Initialize(playerId, username, factionId);
                
                // Stel health in
                Health healthComponent = playerObject.GetComponent<Health>();
                if (healthComponent != null)
                {
                    // The cast truncates the value, so 87.9 becomes 87.
                    healthComponent.SetHealthFromNetwork((int)health);
                }
                
                // Voeg toe aan actieve spelers
                activePlayers.Add(playerId, playerObject);
                
                Debug.Log($"[NetworkSync] Nieuwe speler toegevoegd: {username} (ID: {playerId})");
            }
            else
            {
                Debug.LogError("[NetworkSync] Player prefab is niet ingesteld!");
            }
        }
        else
        {
            // Update bestaande speler
            playerObject.transform.position = position;
            // Positions snap straight to the received values, with no smoothing between updates.
            playerObject.transform.rotation = Quaternion.Euler(0, rotation.y, 0);
            
            // Update health
            Health healthComponent = playerObject.GetComponent<Health>();
            // Health is applied only when the record actually contains it, so world updates never
            // reset health to the default of 100.
            if (healthComponent != null && playerData.ContainsKey("health"))
            {
                healthComponent.SetHealthFromNetwork((int)health);
            }
            
            // Update factie of andere info indien nodig
            NetworkPlayer networkPlayer = playerObject.GetComponent<NetworkPlayer>();
            if (networkPlayer != null)
            {
                if (playerData.ContainsKey("factionId")) networkPlayer.factionId = factionId;
                // The username is always overwritten, falling back to "Onbekend" when the key is
                // missing.
                networkPlayer.username = username;
            }
        }
    }
    
    /// <summary>
    /// activePlayerIds is the full set of ids from one update. Any tracked player not in it is
    /// destroyed and forgotten.
    /// </summary>
    private void CleanupInactivePlayers(HashSet<string> activePlayerIds)
    {
        // Maak lijst van te verwijderen spelers (kan niet direct uit dictionary verwijderen tijdens iteratie)
        List<string> playersToRemove = new List<string>();
        
        foreach (var playerPair in activePlayers)
        {
            if (!activePlayerIds.Contains(playerPair.Key))
            {
                playersToRemove.Add(playerPair.Key);
            }
        }
        
        // Verwijder inactieve spelers
        foreach (string playerId in playersToRemove)
        {
            // TryGetValue tolerates an id that has already been removed, for example a duplicate
            // in playersToRemove.
            if (activePlayers.TryGetValue(playerId, out GameObject playerObject))
            {
                Debug.Log($"[NetworkSync] Speler verwijderd: {playerObject.name}");
                Destroy(playerObject);
                activePlayers.Remove(playerId);
            }
        }
    }
    
    /// <summary>
    /// Example: with maxViewDistance at 50, a player 60 units away is deactivated. Hidden players
    /// still get position updates in ProcessPlayerData, so they reappear once they come back within
    /// 50 units.
    /// </summary>
    private void UpdatePlayersVisibility()
    {
        if (localPlayerTransform == null || maxViewDistance <= 0)
            return;
            
        foreach (var playerPair in activePlayers)
        {
            GameObject playerObject = playerPair.Value;
            
            // Bereken afstand
            float distance = Vector3.Distance(playerObject.transform.position, localPlayerTransform.position);
            
            // Update zichtbaarheid
            bool shouldBeVisible = distance <= maxViewDistance;
            
            // SetActive is called only when the state changes, which avoids repeating the call
            // every frame.
            if (playerObject.activeSelf != shouldBeVisible)
            {
                playerObject.SetActive(shouldBeVisible);
            }
        }
    }
    
    // Helper methodes voor het parsen van data
    private Vector3 ParsePosition(Dictionary<string, object> data)
    {
        try
        {
            // The value is stringified and then parsed as a JSON float array. A missing key, bad
            // JSON or fewer than three elements all end in the catch.
            float[] posArray = JsonConvert.DeserializeObject<float[]>(data["position"].ToString());
            return new Vector3(posArray[0], posArray[1], posArray[2]);
        }
        catch
        {
            // The origin doubles as the fallback, so a bad record places the player at (0,0,0).
            return Vector3.zero;
        }
    }
    
    private Vector3 ParseRotation(Dictionary<string, object> data)
    {
        try
        {
            float[] rotArray = JsonConvert.DeserializeObject<float[]>(data["rotation"].ToString());
            return new Vector3(rotArray[0], rotArray[1], rotArray[2]);
        }
        catch
        {
            return Vector3.zero;
        }
    }
    
    private float ParseFloat(Dictionary<string, object> data, string key, float defaultValue)
    {
        if (data.ContainsKey(key))
        {
            try
            {
                // Convert.ToSingle accepts both numbers and numeric strings. For example, "42.5"
                // gives 42.5, while a non-numeric value falls back to the default.
                return System.Convert.ToSingle(data[key]);
            }
            catch
            {
                return defaultValue;
            }
        }
        return defaultValue;
    }
    
    private int ParseInt(Dictionary<string, object> data, string key, int defaultValue)
    {
        if (data.ContainsKey(key))
        {
            try
            {
                // Convert.ToInt32 rounds fractional numbers to the nearest even integer, so 2.5
                // gives 2 and 3.5 gives 4.
                return System.Convert.ToInt32(data[key]);
            }
            catch
            {
                return defaultValue;
            }
        }
        return defaultValue;
    }
    
    private string ParseString(Dictionary<string, object> data, string key, string defaultValue)
    {
        if (data.ContainsKey(key))
        {
            // The value is converted with ToString, so a non-string value such as a number also
            // yields text.
            return data[key].ToString();
        }
        return defaultValue;
    }
    
    // Publiek API
    
    // Haal aantal actieve spelers op
    public int GetPlayerCount()
    {
        // The count covers remote players only, because the local player is never put in
        // activePlayers.
        return activePlayers.Count;
    }
    
    // Activeer synchronisatie
    public void StartSyncing()
    {
        // Re-enabling allows the next world update to recreate remote players, since StopSyncing
        // emptied the dictionary.
        enabled = true;
        lastSyncTime = 0;
    }
    
    // Stop synchronisatie
    public void StopSyncing()
    {
        enabled = false;
        
        // Verwijder alle andere spelers
        foreach (var player in activePlayers.Values)
        {
            if (player != null)
            {
                // The null check skips entries whose GameObject was already destroyed elsewhere,
                // which Unity reports as null.
                Destroy(player);
            }
        }
        
        activePlayers.Clear();
        
        // Verwijder ook lokale speler referentie
        if (localPlayerObject != null)
        {
            // The local player is destroyed as well. A later join or respawn event can then spawn
            // a new one, because the guard field is null again.
            Destroy(localPlayerObject);
            localPlayerObject = null;
            localPlayerTransform = null;
        }
    }
    
    /// <summary>
    /// Spawns a fresh local player after a server respawn. It runs only if the previous object is
    /// gone, which is taken as proof that the player actually died.
    /// </summary>
    private void OnPlayerRespawnedFromServer(string playerId)
    {
        // Alleen voor lokale speler
        if (playerId != localPlayerId)
            return;
            
        // Alleen spawnen als de speler echt dood was (geen lokale speler terwijl er een respawn event is)
        // Check of de lokale speler object nog bestaat (dan was het geen echte respawn)
        if (localPlayerObject != null)
            return;
            
        if (playerPrefab == null)
        {
            Debug.LogError("[NetworkSync] Player prefab niet ingesteld!");
            return;
        }
        
        // Spawn lokale speler op respawn punt (0,0,0)
        Vector3 respawnPos = new Vector3(0, 0, 0);
        // Spawning repeats the join path: the origin, then camera activation, then controller
        // activation.
        localPlayerObject = Instantiate(playerPrefab, respawnPos, Quaternion.identity);
        localPlayerObject.name = "LocalPlayer_" + playerId;
        localPlayerTransform = localPlayerObject.transform;
        
        // Zorg ervoor dat het functionele niet-prefab object actief is
        Camera playerCamera = localPlayerObject.GetComponentInChildren<Camera>(true);
        if (playerCamera != null)
        {
            playerCamera.gameObject.SetActive(true);
            playerCamera.enabled = true;
            Debug.Log($"[NetworkSync] Camera geactiveerd voor lokale speler: {playerCamera.name}");
        }
        else
        {
            Debug.LogWarning("[NetworkSync] Geen camera gevonden in localPlayerObject!");
        }
        
        // Activeer controller
        SkaffaTPSController controller = localPlayerObject.GetComponent<SkaffaTPSController>();
        if (controller != null)
        {
            controller.enabled = true;
        }
        
Debug.Log($"[NetworkSync] Lokale speler gespawned via server event: {playerId}");
    }
}
