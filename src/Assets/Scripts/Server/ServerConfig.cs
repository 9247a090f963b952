/*
 * Serializable shapes for a server configuration, grouped into master-server, network, game and
 * performance sections, with ServerConfigResponse pairing one with a success flag. The nullable
 * numbers and bools stay null when a JSON field is absent, instead of reading as zero or false.
 */
using System;
using Newtonsoft.Json;
using UnityEngine;

[Serializable]
public class ServerConfig
{
    public MasterServerConfig masterServer;
    public NetworkConfig network;
    public GameConfig game;
    public PerformanceConfig performance;
}

[Serializable]
public class MasterServerConfig
{
    public string defaultUrl;
    public bool enabled;
}

[Serializable]
public class NetworkConfig
{
    public int? tickRate;
    public int? maxConnections;
    public int? port;
    public bool? allowInsecureConnections;
}

[Serializable]
public class GameConfig
{
    public int? maxPlayers;
    public string gameMode;
    public string mapName;
}

[Serializable]
public class PerformanceConfig
{
    public int? targetFrameRate;
}

[Serializable]
public class ServerConfigResponse
{
    public bool success;
    public ServerConfig config;
}
