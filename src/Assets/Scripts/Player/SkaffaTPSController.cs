using UnityEngine;

/// <summary>
/// Third-person controller van de lokale speler; draagt de speler ID en naam van de ingelogde gebruiker
/// </summary>
public class SkaffaTPSController : MonoBehaviour
{
    [Header("Player Info")]
    public string PlayerId;
    public string username;
}
