/*
 * JSON payload shapes for the master server: registration and heartbeat bodies sent by
 * ServerNetworkManager, and the registration reply whose success flag decides whether the server
 * counts as registered.
 */
using System;

/// <summary>
/// Data structures for server network communication with master server
/// </summary>

[Serializable]
public class ServerRegistrationData
{
    public string serverId;
    public int serverPort;
    public int maxPlayers;
    public int currentPlayers;
    public string mapName;
    public string gameMode;
    public string status;
    public string version;
    public string serverType;
    public string region;
}

[Serializable]
public class ServerHeartbeatData
{
    public string serverId;
    public int currentPlayers;
    public string status;
    /// <summary>
    /// Seconds since process start, from Time.realtimeSinceStartup; memoryUsage is managed heap in
    /// megabytes.
    /// </summary>
    public float uptime;
    public float cpuUsage;
    public float memoryUsage;
    public float tickRate;
}

[Serializable]
public class ServerRegistrationResponse
{
    public bool success;
    public string message;
    public string serverId;
}
