/*
 * Forwards each received packet and its sender endpoint to the SkaffaCityServer found when this
 * component wakes; it keeps no other state.
 */
using System.Net;
using UnityEngine;

public class ServerPacketHandler : MonoBehaviour
{
    private SkaffaCityServer server;

    private void Awake()
    {
        server = FindObjectOfType<SkaffaCityServer>();
        if (server == null)
        {
            Debug.LogError("[ServerPacketHandler] SkaffaCityServer instance not found");
        }
    }

    public void Process(GamePacket packet, IPEndPoint endpoint)
    {
        server.HandlePacket(packet, endpoint);
    }
}
