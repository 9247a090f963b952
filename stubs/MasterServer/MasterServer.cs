// Stand-in for the SkaffaCity master server: not the real one. A small HTTP server on 127.0.0.1 that keeps what
// the dedicated server, the lobby and the client send it in memory, and answers from it and from master-data.json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public class MasterServer
{
    private readonly HttpListener listener = new HttpListener();
    private readonly JObject masterData;
    private readonly Dictionary<string, JObject> users = new Dictionary<string, JObject>();
    private readonly Dictionary<string, string> passwords = new Dictionary<string, string>();
    private readonly Dictionary<string, JObject> players = new Dictionary<string, JObject>();
    private readonly Dictionary<string, JObject> servers = new Dictionary<string, JObject>();

    public MasterServer(int port)
    {
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        using (StreamReader reader = new StreamReader(typeof(MasterServer).Assembly.GetManifestResourceStream("master-data.json")))
        {
            masterData = JObject.Parse(reader.ReadToEnd());
        }
    }

    public static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 25566;
        new MasterServer(port).Start();
        Console.WriteLine($"[MASTER] SkaffaCity master server stand-in on http://127.0.0.1:{port}/");
        Thread.Sleep(Timeout.Infinite);
    }

    public void Start()
    {
        listener.Start();
        new Thread(() =>
        {
            while (listener.IsListening)
            {
                try
                {
                    Handle(listener.GetContext());
                }
                catch (Exception e)
                {
                    // A caller that went away, or the listener closed
                    if (listener.IsListening)
                    {
                        Console.WriteLine($"[MASTER] {e.Message}");
                    }
                }
            }
        }) { IsBackground = true }.Start();
    }

    public void Stop()
    {
        listener.Close();
    }

    private void Handle(HttpListenerContext context)
    {
        string method = context.Request.HttpMethod;
        string path = context.Request.Url.AbsolutePath.TrimEnd('/');
        (int status, JObject answer) result;
        try
        {
            JObject body = method == "POST" ? JObject.Parse(new StreamReader(context.Request.InputStream).ReadToEnd()) : new JObject();
            result = Route(method, path, body);
        }
        catch (Exception e) when (e is JsonException || e is ArgumentException || e is FormatException)
        {
            result = Fail(400, $"Invalid request body: {e.Message}");
        }
        Console.WriteLine($"[MASTER] {method} {path} -> {result.status}");
        byte[] bytes = Encoding.UTF8.GetBytes(result.answer.ToString(Formatting.None));
        context.Response.StatusCode = result.status;
        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.Close();
    }

    private (int, JObject) Route(string method, string path, JObject body)
    {
        switch (method + " " + path)
        {
            case "POST /api/v1/auth/register":
                return RegisterUser(body);
            case "POST /api/v1/auth/login":
                return Login(body);
            case "GET /api/v1/factions":
                return Ok("factions", new JArray(masterData["factions"].Select(f => new JObject((JObject)f)
                {
                    ["memberCount"] = users.Values.Count(u => (int)u["factionId"] == (int)f["factionId"])
                })));
            case "GET /api/v1/players":
                return Ok("players", new JArray(players.Values));
            case "POST /api/v1/players/sync":
            case "POST /api/v1/players/money":
            case "POST /api/v1/players/inventory":
            case "POST /api/v1/players/faction":
                return UpdatePlayer(body);
            case "GET /api/v1/servers/discover":
                return Ok("servers", new JArray(servers.Values));
            case "POST /api/v1/servers/register":
            case "POST /api/v1/internal/servers/register":
                return RegisterServer(body);
            case "POST /api/v1/servers/heartbeat":
            case "POST /api/v1/internal/servers/heartbeat":
            case "POST /api/v1/internal/servers/status":
                return UpdateServer(body);
            case "POST /api/v1/internal/servers/player-event":
                return PlayerEvent(body);
            case "POST /api/v1/internal/servers/unregister":
                return servers.Remove(Required(body, "serverId")) ? Ok() : Fail(404, "Unknown server");
        }

        string[] parts = path.Split('/');
        if (method == "GET" && parts.Length == 6 && parts[3] == "servers" && parts[4] == "config")
        {
            JObject configs = (JObject)masterData["serverConfigs"];
            return Ok("config", configs[parts[5]] ?? configs["default"]);
        }
        if (method == "GET" && parts.Length >= 5 && parts[3] == "users" && users.TryGetValue(parts[4], out JObject user))
        {
            if (parts.Length == 5)
            {
                return Ok("user", user);
            }
            if (parts.Length == 6 && parts[5] == "balance")
            {
                return Ok("balance", user["skaff"]);
            }
        }
        if (method == "POST" && parts.Length == 6 && parts[3] == "factions" && parts[5] == "join")
        {
            return JoinFaction(parts[4], body);
        }
        return Fail(404, $"Not found: {method} {path}");
    }

    private (int, JObject) RegisterUser(JObject body)
    {
        string username = Required(body, "username");
        string password = Required(body, "password");
        if (users.Values.Any(u => (string)u["username"] == username))
        {
            return Fail(409, "Username already taken");
        }
        string id = $"user-{users.Count + 1}";
        JObject user = new JObject
        {
            ["id"] = id,
            ["username"] = username,
            ["email"] = (string)body["email"],
            ["role"] = "player",
            ["skaff"] = 100,
            ["factionId"] = 0
        };
        users[id] = user;
        passwords[id] = password;
        return Ok("user", user);
    }

    private (int, JObject) Login(JObject body)
    {
        string username = Required(body, "username");
        string password = Required(body, "password");
        JObject user = users.Values.FirstOrDefault(u => (string)u["username"] == username);
        if (user == null || passwords[(string)user["id"]] != password)
        {
            return Fail(401, "Wrong username or password");
        }
        return Ok("user", user);
    }

    private (int, JObject) JoinFaction(string factionId, JObject body)
    {
        string userId = Required(body, "userId");
        if (!masterData["factions"].Any(f => (string)f["factionId"] == factionId))
        {
            return Fail(404, "Unknown faction");
        }
        if (!users.TryGetValue(userId, out JObject user))
        {
            return Fail(404, "Unknown user");
        }
        user["factionId"] = int.Parse(factionId);
        if (players.TryGetValue(userId, out JObject player))
        {
            player["factionId"] = user["factionId"];
        }
        return Ok();
    }

    // A player's record by id: what the dedicated server and the client sync
    private (int, JObject) UpdatePlayer(JObject body)
    {
        string id = Required(body, "id");
        if (!players.TryGetValue(id, out JObject player))
        {
            player = players[id] = new JObject
            {
                ["id"] = id,
                ["username"] = body["username"],
                ["position"] = new JArray(0f, 0f, 0f),
                ["factionId"] = users.TryGetValue(id, out JObject user) ? user["factionId"] : 0,
                ["money"] = 0,
                ["inventory"] = new JArray()
            };
        }
        foreach (string key in new[] { "username", "position", "factionId", "money", "inventory" })
        {
            if (body[key] != null)
            {
                player[key] = body[key];
            }
        }
        return Ok();
    }

    // It listens on 127.0.0.1 only: every server that registers runs on this machine
    private (int, JObject) RegisterServer(JObject body)
    {
        string serverId = Required(body, "serverId");
        servers[serverId] = new JObject
        {
            ["id"] = serverId,
            ["name"] = body["name"] ?? serverId,
            ["ip"] = "127.0.0.1",
            ["port"] = body["port"] ?? body["serverPort"],
            ["currentPlayers"] = body["currentPlayers"] ?? 0,
            ["maxPlayers"] = body["maxPlayers"],
            ["gameMode"] = body["gameMode"],
            ["region"] = body["region"],
            ["status"] = body["status"] ?? "online",
            ["lastHeartbeat"] = DateTime.UtcNow.ToString("o")
        };
        return Ok("serverId", serverId, "Server registered");
    }

    private (int, JObject) UpdateServer(JObject body)
    {
        if (!servers.TryGetValue(Required(body, "serverId"), out JObject server))
        {
            return Fail(404, "Unknown server");
        }
        server["currentPlayers"] = body["currentPlayers"] ?? body["playerCount"] ?? server["currentPlayers"];
        server["status"] = body["status"] ?? server["status"];
        server["lastHeartbeat"] = DateTime.UtcNow.ToString("o");
        return Ok();
    }

    private (int, JObject) PlayerEvent(JObject body)
    {
        if (!servers.TryGetValue(Required(body, "serverId"), out JObject server))
        {
            return Fail(404, "Unknown server");
        }
        server["currentPlayers"] = Math.Max(0, (int)server["currentPlayers"] + ((string)body["action"] == "join" ? 1 : -1));
        return Ok();
    }

    private static string Required(JObject body, string key)
    {
        return (string)body[key] ?? throw new JsonSerializationException($"'{key}' is required");
    }

    private static (int, JObject) Ok(string key = null, JToken value = null, string message = null)
    {
        JObject answer = new JObject { ["success"] = true };
        if (key != null)
        {
            answer[key] = value;
        }
        if (message != null)
        {
            answer["message"] = message;
        }
        return (200, answer);
    }

    private static (int, JObject) Fail(int status, string message)
    {
        return (status, new JObject { ["success"] = false, ["message"] = message });
    }
}
