using UnityEngine;

/// <summary>
/// Een andere speler in de scene, gesynchroniseerd via NetworkSyncManager
/// </summary>
public class NetworkPlayer : MonoBehaviour
{
    [Header("Player Info")]
    public string playerId;
    public string username;
    public int factionId;
    
    public void Initialize(string playerId, string username, int factionId)
    {
        this.playerId = playerId;
        this.username = username;
        this.factionId = factionId;
    }
}
