using UnityEngine;

/// <summary>
/// Health van een speler, gezet door de server
/// </summary>
public class Health : MonoBehaviour
{
    [Header("Health")]
    public int health = 100;
    
    public void SetHealthFromNetwork(int health)
    {
        this.health = health;
    }
}
