/// <summary>
/// Geeft de ingelogde speler door aan de game scripts (UDPGameClient, NetworkSyncManager)
/// </summary>
public static class GameManager
{
    public static string GetCurrentPlayerId()
    {
        return SkaffaNetworkManager.Instance.GetCurrentPlayerId();
    }
    
    public static string GetPlayerUsername()
    {
        return SkaffaNetworkManager.Instance.CurrentUser?.username;
    }
}
