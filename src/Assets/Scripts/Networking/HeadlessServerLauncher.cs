/*
 * Starts the SkaffaCity game server when the process runs without graphics or with server
 * arguments, and switches itself off otherwise. Awake keeps a single launcher through a static
 * reference, decides the mode, and schedules InitializeServer 0.1 seconds later with Invoke.
 * InitializeServer builds one persistent server object from the assigned prefab, else from a
 * Resources prefab, else by hand. It falls back to manual creation when a prefab fails validation
 * or an exception is thrown. serverInstance records the result and blocks a second initialization.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Automatically launches the SkaffaCity server in headless mode
/// This script starts the server automatically
/// </summary>
public class HeadlessServerLauncher : MonoBehaviour
{
    [Header("Server Configuration")]
    [SerializeField] private bool autoStartOnHeadless = true;
    /// <summary>
    /// When true, the Resources path Server/SkaffaCityServerPrefab is tried, but only when no
    /// prefab is assigned.
    /// </summary>
    [SerializeField] private bool loadServerPrefabFromResources = true;
    /// <summary>
    /// Takes priority over the Resources prefab and manual creation when assigned.
    /// </summary>
    [SerializeField] private SkaffaCityServer serverPrefab;

    /// <summary>
    /// Set once a server object exists; its GameObject is passed to DontDestroyOnLoad, so it
    /// survives scene loads.
    /// </summary>
    private SkaffaCityServer serverInstance;
    /// <summary>
    /// Claimed by the first launcher to wake; any later launcher destroys its own GameObject in
    /// Awake.
    /// </summary>
    private static HeadlessServerLauncher instance;

    private void Awake()
    {
        // Prevent duplicate server launchers: the first one stays
        if (instance != null && instance != this)
        {
            Debug.LogWarning("⚠️ Multiple HeadlessServerLauncher instances detected, destroying duplicate");
            Destroy(gameObject);
            return;
        }
        instance = this;

        bool isHeadless = IsHeadlessMode();
        Debug.Log($"🔍 Server mode check: Headless={isHeadless}, HasServerArgs={HasServerArguments()}");
        Debug.Log($"🔍 Graphics Device: {SystemInfo.graphicsDeviceType}");
        Debug.Log($"🔍 Batch Mode: {Application.isBatchMode}");

        // Always start server in headless mode or if explicitly requested
        if (isHeadless || HasServerArguments())
        {
            Debug.Log("🖥️ Headless server mode detected - starting SkaffaCity server...");
            
            // Delay slightly to ensure all scripts are loaded
            Invoke(nameof(DelayedInitializeServer), 0.1f);
        }
        else
        {
            Debug.Log("🎮 Client mode - server launcher disabled");
            // Deactivating here means no Invoke is scheduled, so no server is created in client
            // mode and the launcher stays in the scene inactive.
            gameObject.SetActive(false);
        }
    }

    private void DelayedInitializeServer()
    {
        InitializeServer();
    }

    /// <summary>
    /// Any one indicator is enough: a null graphics device, Unity batch mode, a literal -batchmode
    /// argument, or UNITY_HEADLESS equal to exactly "true" (so "True" or "1" do not count).
    /// </summary>
    private bool IsHeadlessMode()
    {
        // Check multiple indicators for headless mode
        return SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null ||
               Application.isBatchMode ||
               HasCommandLineArgument("-batchmode") ||
               Environment.GetEnvironmentVariable("UNITY_HEADLESS") == "true";
    }

    /// <summary>
    /// Flags match only as whole arguments, so "-port 7001" counts but "-port=7001" does not;
    /// SKAFFA_SERVER_PORT counts whenever it is defined, whatever its value.
    /// </summary>
    private bool HasServerArguments()
    {
        return HasCommandLineArgument("-port") ||
               HasCommandLineArgument("-maxplayers") ||
               HasCommandLineArgument("-serverid") ||
               Environment.GetEnvironmentVariable("SKAFFA_SERVER_PORT") != null;
    }

    /// <summary>
    /// Compares with ==, so the match is ordinal and case-sensitive; Environment.GetCommandLineArgs
    /// also includes the executable path as its first entry.
    /// </summary>
    private bool HasCommandLineArgument(string argument)
    {
        string[] args = Environment.GetCommandLineArgs();
        return Array.Exists(args, arg => arg == argument);
    }

    /// <summary>
    /// Returns early when serverInstance is already set, so repeated calls create at most one
    /// server. The success log at the end is written on every path that does not throw, including
    /// the manual fallbacks.
    /// </summary>
    private void InitializeServer()
    {
        try
        {
            if (serverInstance != null)
            {
                Debug.LogWarning("⚠️ Server already initialized, skipping...");
                return;
            }

            Debug.Log("🚀 Starting server initialization...");

            // Try to load server prefab from assigned prefab first
            if (serverPrefab != null)
            {
                Debug.Log("📦 Using assigned server prefab");
                
                // Validate prefab before instantiating
                if (ValidateServerPrefab(serverPrefab))
                {
                    // DontDestroyOnLoad only works on root objects, and Instantiate without a
                    // parent produces one.
                    serverInstance = Instantiate(serverPrefab);
                    DontDestroyOnLoad(serverInstance.gameObject);
                    Debug.Log("🖥️ Server instantiated from prefab");
                }
                else
                {
                    Debug.LogWarning("⚠️ Server prefab validation failed, falling back to manual creation");
                    CreateServerManually();
                }
            }
            // Try to load from Resources folder
            else if (loadServerPrefabFromResources)
            {
                Debug.Log("� Loading server prefab from Resources...");
                
                // Resources.Load returns null when no asset at that path carries a
                // SkaffaCityServer component, which sends this branch to manual creation.
                SkaffaCityServer prefab = Resources.Load<SkaffaCityServer>("Server/SkaffaCityServerPrefab");
                if (prefab != null && ValidateServerPrefab(prefab))
                {
                    Debug.Log("📦 Server prefab loaded from Resources");
                    serverInstance = Instantiate(prefab);
                    DontDestroyOnLoad(serverInstance.gameObject);
                    Debug.Log("🖥️ Server instantiated from Resources prefab");
                }
                else
                {
                    Debug.LogWarning("⚠️ Could not load valid server prefab from Resources, creating manually");
                    CreateServerManually();
                }
            }
            // Create server manually (safest option)
            else
            {
                Debug.Log("🔧 Creating server manually (no prefab specified)");
                CreateServerManually();
            }

            Debug.Log("✅ SkaffaCity Server initialized successfully");
        }
        catch (System.Exception ex)
        {
            Debug.LogError($"❌ Failed to initialize server: {ex.Message}");
            Debug.LogError($"Stack trace: {ex.StackTrace}");
            
            // Attempt fallback manual creation
            if (serverInstance == null)
            {
                // Fallback runs only if no server object was recorded; an exception thrown after
                // serverInstance was set is logged and nothing more is done.
                Debug.Log("🔄 Attempting fallback manual server creation...");
                try
                {
                    CreateServerManually();
                }
                catch (System.Exception fallbackEx)
                {
                    Debug.LogError($"❌ Fallback creation also failed: {fallbackEx.Message}");
                    // Exit code 1 ends the process when neither a prefab nor manual creation
                    // produced a server.
                    Application.Quit(1);
                }
            }
        }
    }

    /// <summary>
    /// Validates a server prefab before instantiation
    /// </summary>
    private bool ValidateServerPrefab(SkaffaCityServer prefab)
    {
        if (prefab == null)
        {
            return false;
        }

        // Check if prefab has HeadlessServerLauncher component (would cause circular reference)
        if (prefab.GetComponent<HeadlessServerLauncher>() != null)
        {
            // If the launcher sits on the prefab's root, the clone's Awake would find the existing
            // instance and destroy that GameObject, server included.
            Debug.LogError("❌ Server prefab contains HeadlessServerLauncher - circular reference detected!");
            return false;
        }

        // Check if prefab has SkaffaCityServer component
        if (prefab.gameObject.GetComponent<SkaffaCityServer>() == null)
        {
            Debug.LogError("❌ Server prefab missing SkaffaCityServer component!");
            return false;
        }

        return true;
    }

    /// <summary>
    /// A fresh GameObject gets SkaffaCityServer and a ServerNetworkManager. On a later frame, that
    /// manager's Start finds this server with FindObjectOfType and begins master-server
    /// registration. The prefab paths above do not add this component.
    /// </summary>
    private void CreateServerManually()
    {
        GameObject serverGO = new GameObject("SkaffaCityServer");
        // serverInstance is set before the remaining steps, so once this line runs, the catch in
        // InitializeServer skips its fallback.
        serverInstance = serverGO.AddComponent<SkaffaCityServer>();
        
        // Add ServerNetworkManager component if it doesn't exist
        if (serverGO.GetComponent<ServerNetworkManager>() == null)
        {
            serverGO.AddComponent<ServerNetworkManager>();
            Debug.Log("🌐 Added ServerNetworkManager component");
        }
        
        // Ensure this persists
        DontDestroyOnLoad(serverGO);
        
        Debug.Log("🔧 Server created manually (no prefab)");
    }

    /// <summary>
    /// Only logs; the server object is not stopped or destroyed from here.
    /// </summary>
    private void OnApplicationQuit()
    {
        if (serverInstance != null)
        {
            Debug.Log("🛑 Application quitting - stopping server...");
            // Server will handle its own cleanup
        }
    }
}
