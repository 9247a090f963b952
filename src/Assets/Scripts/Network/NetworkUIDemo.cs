/*
 * Demo UI that drives SkaffaNetworkManager through login, registration, logout, profile and
 * balance refresh, and joining a faction. The manager's events switch between the login and game
 * panels and fill the player list and user info. Callbacks that touch UI are routed through
 * UnityMainThreadDispatcher. The dispatcher holds a locked queue of actions that any thread can
 * add to, and its Update runs them on the main thread. After a successful login or registration
 * the scene's player controller is registered as a player, and the faction dropdown is filled.
 * Joining a faction then reads the id back out of the dropdown text.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Voorbeeldscript voor het gebruik van SkaffaNetworkManager in UI
/// </summary>
public class NetworkUIDemo : MonoBehaviour
{
    // Login UI
    [Header("Login UI")]
    [SerializeField] private TMP_InputField usernameField;
    [SerializeField] private TMP_InputField passwordField;
    [SerializeField] private Button loginButton;
    [SerializeField] private Button registerButton;
    [SerializeField] private GameObject loginPanel;
    
    // Game UI
    [Header("Game UI")]
    [SerializeField] private GameObject gamePanel;
    [SerializeField] private TextMeshProUGUI userInfoText;
    [SerializeField] private TextMeshProUGUI balanceText;
    [SerializeField] private TextMeshProUGUI playersText;
    [SerializeField] private Button logoutButton;
    [SerializeField] private Button refreshButton;
    
    // Faction UI
    [Header("Faction UI")]
    [SerializeField] private TMP_Dropdown factionDropdown;
    [SerializeField] private Button joinFactionButton;
    
    // Reference
    private SkaffaNetworkManager networkManager;
    
    /// <summary>
    /// Subscribes to the manager's events before anything can change login state, then starts on
    /// the login panel.
    /// </summary>
    private void Start()
    {
        // Haal network manager op
        networkManager = SkaffaNetworkManager.Instance;
        
        // Setup UI event handlers
        SetupButtons();
        
        // Abonneer op events
        networkManager.OnLoginStatusChanged += HandleLoginStatusChanged;
        // These handlers set UI text directly, so they assume the manager raises its events on the
        // main thread.
        networkManager.OnPlayersUpdated += HandlePlayersUpdated;
        networkManager.OnUserDataUpdated += HandleUserDataUpdated;
        
        // Start in login paneel
        loginPanel.SetActive(true);
        gamePanel.SetActive(false);
    }
    
    /// <summary>
    /// The null check covers the case where Start never ran, which leaves no manager reference to
    /// unsubscribe from.
    /// </summary>
    private void OnDestroy()
    {
        // Unregister event handlers
        if (networkManager != null)
        {
            networkManager.OnLoginStatusChanged -= HandleLoginStatusChanged;
            networkManager.OnPlayersUpdated -= HandlePlayersUpdated;
            networkManager.OnUserDataUpdated -= HandleUserDataUpdated;
        }
    }
    
    private void SetupButtons()
    {
        loginButton.onClick.AddListener(HandleLogin);
        registerButton.onClick.AddListener(HandleRegister);
        logoutButton.onClick.AddListener(HandleLogout);
        refreshButton.onClick.AddListener(HandleRefresh);
        joinFactionButton.onClick.AddListener(HandleJoinFaction);
    }
    
    // UI Handlers
    
    private void HandleLogin()
    {
        string username = usernameField.text;
        string password = passwordField.text;
        
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
        {
            Debug.LogWarning("Gebruikersnaam en wachtwoord zijn vereist");
            return;
        }
        
        // Disable login button during request
        loginButton.interactable = false;
        // The button's caption is changed during the request and restored in the callback. The
        // button stays non-interactable until the server answers, which blocks double submissions.
        loginButton.GetComponentInChildren<TextMeshProUGUI>().text = "Inloggen...";
        
        // Login request
        networkManager.Login(username, password, (success, userData) =>
        {
            // Enable login button
            UnityMainThreadDispatcher.Instance().Enqueue(() =>
            {
                loginButton.interactable = true;
                loginButton.GetComponentInChildren<TextMeshProUGUI>().text = "Inloggen";
                
                if (success && userData != null)
                {
                    Debug.Log($"Ingelogd als {userData.username}");
                    
                    // Registreer speler in het spel
                    var playerController = FindObjectOfType<SkaffaTPSController>();
                    if (playerController != null)
                    {
                        networkManager.RegisterPlayer(playerController, (registerSuccess, playerId) =>
                        {
                            if (registerSuccess)
                            {
                                Debug.Log($"Speler geregistreerd met ID: {playerId}");
                            }
                            else
                            {
                                Debug.LogError($"Speler registratie mislukt: {playerId}");
                            }
                        });
                    }
                    
                    // Haal facties op
                    LoadFactionData();
                }
                else
                {
                    Debug.LogError("Login mislukt");
                }
            });
        });
    }
    
    private void HandleRegister()
    {
        string username = usernameField.text;
        string password = passwordField.text;
        
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
        {
            Debug.LogWarning("Gebruikersnaam en wachtwoord zijn vereist");
            return;
        }
        
        // Genereer fake email voor het voorbeeld
        string email = username + "@player.example";
        
        // Disable register button during request
        registerButton.interactable = false;
        registerButton.GetComponentInChildren<TextMeshProUGUI>().text = "Registreren...";
        
        // Register request
        networkManager.RegisterUser(username, email, password, (success, userData) =>
        {
            // Enable register button
            UnityMainThreadDispatcher.Instance().Enqueue(() =>
            {
                registerButton.interactable = true;
                registerButton.GetComponentInChildren<TextMeshProUGUI>().text = "Registreren";
                
                if (success && userData != null)
                {
                    Debug.Log($"Geregistreerd als {userData.username}");
                    
                    // Registreer speler in het spel
                    var playerController = FindObjectOfType<SkaffaTPSController>();
                    if (playerController != null)
                    {
                        networkManager.RegisterPlayer(playerController, (registerSuccess, playerId) =>
                        {
                            if (registerSuccess)
                            {
                                Debug.Log($"Speler geregistreerd met ID: {playerId}");
                            }
                            else
                            {
                                Debug.LogError($"Speler registratie mislukt: {playerId}");
                            }
                        });
                    }
                    
                    // Haal facties op
                    LoadFactionData();
                }
                else
                {
                    Debug.LogError("Registratie mislukt");
                }
            });
        });
    }
    
    private void HandleLogout()
    {
        networkManager.Logout();
    }
    
    /// <summary>
    /// These callbacks only write to the log. The UI text itself is updated through
    /// HandleUserDataUpdated when the manager raises that event.
    /// </summary>
    private void HandleRefresh()
    {
        // Haal gebruikersprofiel op
        networkManager.GetUserProfile((success, userData) =>
        {
            if (success && userData != null)
            {
                Debug.Log($"Gebruikersprofiel bijgewerkt voor {userData.username}");
            }
        });
        
        // Haal SKAFF balans op
        networkManager.GetSkaffBalance((success, balance) =>
        {
            if (success)
            {
                Debug.Log($"SKAFF balans bijgewerkt: {balance}");
            }
        });
        
        // Haal facties op
        LoadFactionData();
    }
    
    private void HandleJoinFaction()
    {
        // TMP_Dropdown reports a value of 0 even when it is empty, so the option count is the
        // check that actually matters here.
        if (factionDropdown.options.Count == 0 || factionDropdown.value < 0)
        {
            Debug.LogWarning("Geen facties beschikbaar");
            return;
        }
        
        // Haal gekozen factie
        int selectedIndex = factionDropdown.value;
        // Relies on the option format written by LoadFactionData. For example, "3: Noord (12
        // leden)" splits on ':' into "3", which parses to faction id 3. Any option text without a
        // leading integer makes int.Parse throw.
        int factionId = int.Parse(factionDropdown.options[selectedIndex].text.Split(':')[0].Trim());
        
        // Join factie
        networkManager.JoinFaction(factionId, (success) =>
        {
            UnityMainThreadDispatcher.Instance().Enqueue(() =>
            {
                if (success)
                {
                    Debug.Log($"Lid geworden van factie {factionId}");
                    // Update UI
                    HandleRefresh();
                }
                else
                {
                    Debug.LogError($"Kon niet bij factie {factionId} aansluiten");
                }
            });
        });
    }
    
    // Event Handlers
    
    private void HandleLoginStatusChanged(bool isLoggedIn)
    {
        // The login and game panels are always mutually exclusive.
        loginPanel.SetActive(!isLoggedIn);
        gamePanel.SetActive(isLoggedIn);
        
        if (isLoggedIn)
        {
            // Auto-haal balans op
            networkManager.GetSkaffBalance((success, balance) => { });
        }
    }
    
    private void HandlePlayersUpdated(Dictionary<string, SkaffaNetworkManager.PlayerData> players)
    {
        // Update spelers UI
        string playerList = $"Spelers online: {players.Count}\n\n";
        
        foreach (var player in players.Values)
        {
            Vector3 pos = player.GetPosition();
            // Each coordinate is formatted with one decimal. For example, (12.345, 0, -3.06) is
            // shown as "(12.3, 0.0, -3.1)".
            playerList += $"{player.username} (Factie {player.factionId}) - Pos: ({pos.x:F1}, {pos.y:F1}, {pos.z:F1})\n";
        }
        
        playersText.text = playerList;
    }
    
    private void HandleUserDataUpdated(SkaffaNetworkManager.UserData userData)
    {
        // Update gebruikerinfo UI
        if (userData != null)
        {
            userInfoText.text = $"Gebruiker: {userData.username}\nRole: {userData.role}";
            balanceText.text = $"SKAFF: {userData.skaff}";
        }
    }
    
    // Helper
    
    private void LoadFactionData()
    {
        // The dropdown is rebuilt from scratch each time, so the order of the options follows how
        // the factions dictionary enumerates its values.
        networkManager.GetFactions((factions) =>
        {
            // Update dropdown op main thread
            UnityMainThreadDispatcher.Instance().Enqueue(() =>
            {
                factionDropdown.ClearOptions();
                
                List<TMP_Dropdown.OptionData> options = new List<TMP_Dropdown.OptionData>();
                
                foreach (var faction in factions.Values)
                {
                    options.Add(new TMP_Dropdown.OptionData($"{faction.factionId}: {faction.name} ({faction.memberCount} leden)"));
                }
                
                factionDropdown.AddOptions(options);
            });
        });
    }
}

/// <summary>
/// Helper klasse voor het uitvoeren van code op de Unity hoofdthread
/// </summary>
public class UnityMainThreadDispatcher : MonoBehaviour
{
    private static UnityMainThreadDispatcher _instance;
    /// <summary>
    /// The queue is the only state shared between threads, and every access goes through a lock on
    /// it.
    /// </summary>
    private readonly System.Collections.Generic.Queue<System.Action> _executionQueue = new System.Collections.Generic.Queue<System.Action>();
    
    /// <summary>
    /// The first call creates a GameObject, so it has to happen on the main thread, because Unity
    /// APIs cannot be used from other threads. Later calls only return the cached instance.
    /// </summary>
    public static UnityMainThreadDispatcher Instance()
    {
        if (_instance == null)
        {
            GameObject go = new GameObject("UnityMainThreadDispatcher");
            _instance = go.AddComponent<UnityMainThreadDispatcher>();
            DontDestroyOnLoad(go);
        }
        return _instance;
    }
    
    private void Awake()
    {
        // A dispatcher placed in the scene becomes the instance if it wakes first. A later one
        // does not replace it.
        if (_instance == null)
        {
            _instance = this;
            DontDestroyOnLoad(gameObject);
        }
    }
    
    private void Update()
    {
        // The queue is drained under the lock, so other threads calling Enqueue wait until the
        // whole batch has run. C# locks are reentrant, so an action that enqueues another action
        // on the main thread succeeds, and the new action runs in this same loop.
        lock (_executionQueue)
        {
            while (_executionQueue.Count > 0)
            {
                // An exception thrown by an action escapes Update and leaves the remaining actions
                // queued until the next frame.
                _executionQueue.Dequeue().Invoke();
            }
        }
    }
    
    public void Enqueue(System.Action action)
    {
        lock (_executionQueue)
        {
            _executionQueue.Enqueue(action);
        }
    }
}
