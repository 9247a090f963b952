/*
 * Calls the master server's JSON HTTP API for accounts, SKAFF balance, factions and the player
 * list. Each public call starts a coroutine around SendRequest. SendRequest decides success from
 * both the transport result and the body's success flag, then hands the parsed JObject to a
 * per-call lambda that updates currentUser, raises events and calls the caller's callback. A
 * successful login or registration stores the user and starts RefreshPlayersLoop. Calls that put
 * the user id in a path or body expect a login first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// Client-side verbinding met de SkaffaCity master server: account, SKAFF balans, facties en spelerslijst
/// </summary>
public class SkaffaNetworkManager : MonoBehaviour
{
    [Header("Master Server Connection")]
    [SerializeField] private string masterServerUrl = "http://masterserver.example:25566";
    [SerializeField] private int requestTimeout = 10;
    
    [Header("Sync Settings")]
    [Tooltip("Tijd tussen het ophalen van de spelerslijst (in seconden)")]
    [SerializeField] private float playerRefreshInterval = 5f;
    
    // Singleton instance
    private static SkaffaNetworkManager _instance;
    
    /// <summary>
    /// Null means logged out. User-scoped calls then send a null id, and RefreshPlayersLoop stops
    /// at its next check.
    /// </summary>
    private UserData currentUser;
    /// <summary>
    /// Kept so that a second login stops the running loop instead of starting another one beside
    /// it.
    /// </summary>
    private Coroutine playerRefreshCoroutine;
    
    public event Action<bool> OnLoginStatusChanged;
    public event Action<UserData> OnUserDataUpdated;
    public event Action<Dictionary<string, PlayerData>> OnPlayersUpdated;
    
    public static SkaffaNetworkManager Instance
    {
        get
        {
            // Lookup order: the cached instance, then one found in the scene, then a new
            // GameObject. In Unity, AddComponent runs Awake at once, so a new manager also
            // registers itself and becomes DontDestroyOnLoad.
            if (_instance == null)
            {
                _instance = FindObjectOfType<SkaffaNetworkManager>();
                if (_instance == null)
                {
                    GameObject go = new GameObject("SkaffaNetworkManager");
                    _instance = go.AddComponent<SkaffaNetworkManager>();
                }
            }
            return _instance;
        }
    }
    
    public UserData CurrentUser => currentUser;
    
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
            // A second manager removes its whole GameObject and returns, so only the kept manager
            // reads the environment override.
            Destroy(gameObject);
            return;
        }
        
        // Master server URL uit de omgeving heeft voorrang
        string masterUrlEnv = Environment.GetEnvironmentVariable("MASTER_SERVER_URL");
        if (!string.IsNullOrEmpty(masterUrlEnv))
        {
            masterServerUrl = masterUrlEnv;
        }
    }
    
    public string GetCurrentPlayerId()
    {
        return currentUser?.id;
    }
    
    public void Login(string username, string password, Action<bool, UserData> callback)
    {
        StartCoroutine(SendRequest("POST", "/api/v1/auth/login", new { username, password },
            (success, response) => HandleAuthResponse(success, response, callback)));
    }
    
    public void RegisterUser(string username, string email, string password, Action<bool, UserData> callback)
    {
        StartCoroutine(SendRequest("POST", "/api/v1/auth/register", new { username, email, password },
            (success, response) => HandleAuthResponse(success, response, callback)));
    }
    
    /// <summary>
    /// Order matters for listeners: currentUser is set before the events fire and before the
    /// callback runs, so both can read CurrentUser. A failure changes no state.
    /// </summary>
    private void HandleAuthResponse(bool success, JObject response, Action<bool, UserData> callback)
    {
        if (!success)
        {
            callback?.Invoke(false, null);
            return;
        }
        
        currentUser = response["user"].ToObject<UserData>();
        Debug.Log($"[SkaffaNetworkManager] Ingelogd als {currentUser.username} ({currentUser.id})");
        OnLoginStatusChanged?.Invoke(true);
        OnUserDataUpdated?.Invoke(currentUser);
        
        // Spelerslijst periodiek vernieuwen zolang we ingelogd zijn
        if (playerRefreshCoroutine != null)
        {
            StopCoroutine(playerRefreshCoroutine);
        }
        playerRefreshCoroutine = StartCoroutine(RefreshPlayersLoop());
        
        callback?.Invoke(true, currentUser);
    }
    
    /// <summary>
    /// Only local: no request tells the master server, and OnUserDataUpdated is not raised.
    /// </summary>
    public void Logout()
    {
        currentUser = null;
        if (playerRefreshCoroutine != null)
        {
            StopCoroutine(playerRefreshCoroutine);
            playerRefreshCoroutine = null;
        }
        Debug.Log("[SkaffaNetworkManager] Uitgelogd");
        OnLoginStatusChanged?.Invoke(false);
    }
    
    public void GetUserProfile(Action<bool, UserData> callback)
    {
        // When logged out, the id is null and interpolates as empty, giving the path
        // /api/v1/users/.
        StartCoroutine(SendRequest("GET", $"/api/v1/users/{GetCurrentPlayerId()}", null, (success, response) =>
        {
            if (success)
            {
                currentUser = response["user"].ToObject<UserData>();
                OnUserDataUpdated?.Invoke(currentUser);
            }
            callback?.Invoke(success, success ? currentUser : null);
        }));
    }
    
    public void GetSkaffBalance(Action<bool, float> callback)
    {
        StartCoroutine(SendRequest("GET", $"/api/v1/users/{GetCurrentPlayerId()}/balance", null, (success, response) =>
        {
            // A failed request reports a balance of 0. The stored user changes only on success and
            // only while logged in.
            float balance = success ? response["balance"].Value<float>() : 0f;
            if (success && currentUser != null)
            {
                currentUser.skaff = balance;
                OnUserDataUpdated?.Invoke(currentUser);
            }
            callback?.Invoke(success, balance);
        }));
    }
    
    public void GetFactions(Action<Dictionary<int, FactionData>> callback)
    {
        StartCoroutine(SendRequest("GET", "/api/v1/factions", null, (success, response) =>
        {
            // Keyed by factionId, so a duplicate id from the server makes ToDictionary throw. A
            // failure yields an empty dictionary, which looks the same as having no factions.
            callback?.Invoke(success
                ? response["factions"].ToObject<List<FactionData>>().ToDictionary(f => f.factionId)
                : new Dictionary<int, FactionData>());
        }));
    }
    
    public void JoinFaction(int factionId, Action<bool> callback)
    {
        StartCoroutine(SendRequest("POST", $"/api/v1/factions/{factionId}/join", new { userId = GetCurrentPlayerId() }, (success, response) =>
        {
            if (success && currentUser != null)
            {
                // Updated locally only on success, and no OnUserDataUpdated event is raised.
                currentUser.factionId = factionId;
            }
            callback?.Invoke(success);
        }));
    }
    
    /// <summary>
    /// Koppelt de speler in de scene aan de ingelogde gebruiker en meldt hem bij de master server
    /// </summary>
    public void RegisterPlayer(SkaffaTPSController controller, Action<bool, string> callback)
    {
        if (currentUser == null)
        {
            callback?.Invoke(false, "Niet ingelogd");
            return;
        }
        
        // The controller takes the user's id and name before the sync request, and keeps them even
        // if the request fails.
        controller.PlayerId = currentUser.id;
        controller.username = currentUser.username;
        Vector3 position = controller.transform.position;
        var syncData = new
        {
            id = currentUser.id,
            username = currentUser.username,
            position = new float[] { position.x, position.y, position.z }
        };
        StartCoroutine(SendRequest("POST", "/api/v1/players/sync", syncData, (success, response) =>
        {
            // Success reports the player id. Failure reports the server's message, or the fallback
            // text when no JSON came back.
            callback?.Invoke(success, success ? controller.PlayerId : response?["message"]?.ToString() ?? "Master server niet bereikbaar");
        }));
    }
    
    private IEnumerator RefreshPlayersLoop()
    {
        // The first fetch happens at once. With the default interval of 5 s, each later fetch
        // starts 5 s after the previous response, not every 5 s on the clock.
        while (currentUser != null)
        {
            // Yielding the nested coroutine waits for the response, so polls never overlap.
            yield return StartCoroutine(SendRequest("GET", "/api/v1/players", null, (success, response) =>
            {
                if (success)
                {
                    OnPlayersUpdated?.Invoke(response["players"].ToObject<List<PlayerData>>().ToDictionary(p => p.id));
                }
            }));
            yield return new WaitForSeconds(playerRefreshInterval);
        }
    }
    
    private IEnumerator SendRequest(string method, string path, object body, Action<bool, JObject> callback)
    {
        using (UnityWebRequest request = new UnityWebRequest($"{masterServerUrl}{path}", method))
        {
            if (body != null)
            {
                // Only requests with a body get one and a Content-Type; GET calls pass null and
                // send neither.
                request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body)));
                request.SetRequestHeader("Content-Type", "application/json");
            }
            request.downloadHandler = new DownloadHandlerBuffer();
            request.timeout = requestTimeout;
            
            yield return request.SendWebRequest();
            
            JObject response = null;
            try
            {
                // An empty body, as after a connection error, or a non-object body fails to parse
                // and leaves response null.
                response = JObject.Parse(request.downloadHandler.text);
            }
            catch (JsonException)
            {
            }
            
            // All three must hold: HTTP 200 with {"success":false} fails, and so does an error
            // status whose body says success. A missing success key reads as false.
            bool success = request.result == UnityWebRequest.Result.Success && response != null && response.Value<bool>("success");
            if (!success)
            {
                Debug.LogWarning($"[SkaffaNetworkManager] {method} {path} mislukt: {response?["message"] ?? request.error}");
            }
            // Called on both outcomes. On failure response may be null, so a callback that reads
            // it then must check for null, as RegisterPlayer does.
            callback(success, response);
        }
    }
    
    [Serializable]
    public class UserData
    {
        public string id;
        public string username;
        public string email;
        public string role;
        public float skaff;
        public int factionId;
    }
    
    [Serializable]
    public class PlayerData
    {
        public string id;
        public string username;
        public float[] position;
        public int factionId;
        
        public Vector3 GetPosition()
        {
            // Null or fewer than three values give the origin, so [1, 2] becomes (0, 0, 0). Values
            // beyond the third are ignored.
            return position != null && position.Length >= 3 ? new Vector3(position[0], position[1], position[2]) : Vector3.zero;
        }
    }
    
    [Serializable]
    public class FactionData
    {
        public int factionId;
        public string name;
        public int memberCount;
    }
}
