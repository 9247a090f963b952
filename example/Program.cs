/*
 * Stands in for the Unity player. The first argument picks a role and the matching components are
 * created on new GameObjects. PlayerLoop.Run then drives frames until Application.Quit sets the
 * quit flag. For the client role, ClientScene builds the objects a scene file would hold and gives
 * NetworkUIDemo its serialized references by reflection. A background thread reads console lines
 * and queues each one on UnityMainThreadDispatcher instead of calling ClientScene.Type itself, and
 * end of input queues a quit the same way.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Does the Unity player's part: builds in code the scene that Unity would load, then runs the frame loop until quit
///   server -batchmode -nographics -port P -serverid ID -masterurl URL
///   lobby PORT DISCOVER_URL
///   client (MASTER_SERVER_URL, then typed lines)
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        // Ctrl+C becomes a quit request instead of killing the process: cancelling the event keeps
        // the process alive, and Application.Quit lets the frame loop end on its own.
        Console.CancelKeyPress += (sender, e) =>
        {
            e.Cancel = true;
            Application.Quit();
        };

        // With no arguments, FirstOrDefault gives null, which falls to the usage text and returns
        // before the frame loop starts.
        switch (args.FirstOrDefault())
        {
            case "server":
                new GameObject("HeadlessServerLauncher").AddComponent<HeadlessServerLauncher>();
                break;

            case "lobby":
                UDPGameServer lobby = new GameObject("UDPGameServer").AddComponent<UDPGameServer>();
                // Needs both PORT and DISCOVER_URL: a missing argument or a non-numeric port
                // throws here, before the frame loop runs.
                lobby.listenPort = int.Parse(args[1]);
                lobby.masterServerUrl = args[2];
                break;

            case "client":
                ClientScene scene = new ClientScene();
                new Thread(() =>
                {
                    string line;
                    while ((line = Console.ReadLine()) != null)
                    {
                        // The lambda captures this per-iteration copy. If it captured line
                        // instead, a queued call could see a later line, or the final null, by the
                        // time the dispatcher runs it.
                        string command = line;
                        UnityMainThreadDispatcher.Instance().Enqueue(() => scene.Type(command));
                    }
                    // End of input (a closed pipe, or Ctrl+D or Ctrl+Z at the console) quits
                    // through the dispatcher, like the typed commands.
                    UnityMainThreadDispatcher.Instance().Enqueue(() => Application.Quit());
                }) { IsBackground = true }.Start();
                break;

            default:
                Console.WriteLine("Usage: server [-batchmode -nographics -port P -serverid ID -masterurl URL] | lobby PORT DISCOVER_URL | client");
                return;
        }

        PlayerLoop.Run();
    }
}

/// <summary>
/// The client scene: UDPGameClient, the account screen (NetworkUIDemo) and a blank placeholder player
/// </summary>
public class ClientScene
{
    public readonly UDPGameClient client;
    public readonly GameObject loginPanel = new GameObject("LoginPanel");
    public readonly GameObject gamePanel = new GameObject("GamePanel");
    public readonly TMP_InputField usernameField;
    public readonly TMP_InputField passwordField;
    public readonly Button loginButton;
    public readonly Button registerButton;
    public readonly Button logoutButton;
    public readonly Button refreshButton;
    public readonly Button joinFactionButton;
    public readonly TextMeshProUGUI userInfoText;
    public readonly TextMeshProUGUI balanceText;
    public readonly TextMeshProUGUI playersText;
    public readonly TMP_Dropdown factionDropdown;
    public readonly GameObject playerPlaceholder = new GameObject("Player");

    public ClientScene()
    {
        UnityMainThreadDispatcher.Instance();
        client = new GameObject("UDPGameClient").AddComponent<UDPGameClient>();

        // Login and register sit beside the panels, so that their labels stay reachable after login
        usernameField = Add<TMP_InputField>("UsernameField", loginPanel);
        passwordField = Add<TMP_InputField>("PasswordField", loginPanel);
        loginButton = AddButton("LoginButton", null);
        registerButton = AddButton("RegisterButton", null);
        userInfoText = Add<TextMeshProUGUI>("UserInfoText", gamePanel);
        balanceText = Add<TextMeshProUGUI>("BalanceText", gamePanel);
        playersText = Add<TextMeshProUGUI>("PlayersText", gamePanel);
        logoutButton = AddButton("LogoutButton", gamePanel);
        refreshButton = AddButton("RefreshButton", gamePanel);
        factionDropdown = Add<TMP_Dropdown>("FactionDropdown", gamePanel);
        joinFactionButton = AddButton("JoinFactionButton", gamePanel);

        // The Inspector's part: NetworkUIDemo's serialized fields
        NetworkUIDemo demo = new GameObject("NetworkUIDemo").AddComponent<NetworkUIDemo>();
        // For each private instance field that NetworkUIDemo marks with SerializeField, this
        // copies the public field of ClientScene with the same name. Every such field needs an
        // exact namesake here, or GetField returns null and GetValue throws.
        foreach (FieldInfo field in typeof(NetworkUIDemo).GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Where(f => f.IsDefined(typeof(SerializeField))))
        {
            field.SetValue(demo, GetType().GetField(field.Name).GetValue(this));
        }

        // Blank placeholder player: controller off and camera inactive until NetworkSyncManager spawns it
        playerPlaceholder.AddComponent<SkaffaTPSController>().enabled = false;
        Add<Camera>("PlayerCamera", playerPlaceholder).gameObject.SetActive(false);
    }

    /// <summary>
    /// One typed line, as a player's input
    /// </summary>
    public void Type(string line)
    {
        // Runs of spaces collapse, so "login  bob  pw" gives three words. An empty or blank line
        // gives no words, so FirstOrDefault returns null and the help text is printed.
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (words.FirstOrDefault())
        {
            case "login":
            case "register":
                // A missing name or password becomes an empty string rather than null, so "login
                // bob" submits bob with an empty password.
                usernameField.text = words.ElementAtOrDefault(1) ?? "";
                passwordField.text = words.ElementAtOrDefault(2) ?? "";
                (words[0] == "login" ? loginButton : registerButton).onClick.Invoke();
                break;
            case "refresh":
                refreshButton.onClick.Invoke();
                break;
            case "faction":
                // INDEX is a zero-based index into the dropdown's options: "faction 2" selects the
                // third option before the join button is clicked. A missing INDEX throws.
                factionDropdown.value = int.Parse(words[1]);
                joinFactionButton.onClick.Invoke();
                break;
            case "logout":
                logoutButton.onClick.Invoke();
                break;
            case "connect":
                // The game scene loads: its NetworkSyncManager spawns players from the placeholder
                new GameObject("NetworkSyncManager").AddComponent<NetworkSyncManager>().playerPrefab = playerPlaceholder;
                client.RefreshPlayerInfo();
                client.ConnectToServer(words[1], int.Parse(words[2]));
                break;
            case "move":
                client.SendPlayerPosition(new Vector3(float.Parse(words[1]), float.Parse(words[2]), float.Parse(words[3])), Vector3.zero);
                break;
            case "chat":
                // Cuts the four letters of "chat" from the raw line rather than joining words, so
                // spacing inside the message is kept: "chat hi  there" sends "hi  there".
                client.SendChatMessage(line.Substring(4).Trim());
                break;
            case "list":
                client.RequestPlayerList();
                break;
            case "stats":
                Console.WriteLine(client.GetNetworkStats());
                break;
            case "screen":
                Console.WriteLine($"Panel: {(gamePanel.activeSelf ? "game" : "login")}");
                Console.WriteLine($"{userInfoText.text}\n{balanceText.text}\n{playersText.text}");
                Console.WriteLine("Factions: " + string.Join(" | ", factionDropdown.options.Select(o => o.text)));
                // Prints every NetworkPlayer component found in the scene, with its name, id and
                // position.
                foreach (NetworkPlayer player in UnityEngine.Object.FindObjectsOfType<NetworkPlayer>())
                {
                    Console.WriteLine($"Other player: {player.username} ({player.playerId}) at {player.transform.position}");
                }
                break;
            case "quit":
                Application.Quit();
                break;
            default:
                Console.WriteLine("Commands: login|register NAME PASSWORD, refresh, faction INDEX, logout, connect HOST PORT, move X Y Z, chat TEXT, list, stats, screen, quit");
                break;
        }
    }

    private static T Add<T>(string name, GameObject parent) where T : Component
    {
        GameObject go = new GameObject(name);
        // A null parent leaves the object at the root, which is how the login and register buttons
        // end up outside both panels.
        go.transform.SetParent(parent?.transform);
        return go.AddComponent<T>();
    }

    private static Button AddButton(string name, GameObject parent)
    {
        Button button = Add<Button>(name, parent);
        // Each button gets its own child TextMeshProUGUI named Label.
        Add<TextMeshProUGUI>("Label", button.gameObject);
        return button;
    }
}
