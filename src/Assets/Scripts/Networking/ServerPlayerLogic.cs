/*
 * Holds one connected player's server-side state and raises events when it changes. Positions pass
 * a speed check in SetPosition before being applied. SetPosition and RefreshTimeout both reset the
 * inactivity clock that Update checks each frame; after 30 seconds of silence, Update fires
 * OnLeave and destroys the object. Damage that brings health to zero marks the player dead, fires
 * OnDeath and schedules Respawn after respawnDelay, which restores health and teleports the
 * player.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Server-side representation of a connected player with robust event management and anti-cheat checks.
/// </summary>
public class ServerPlayerLogic : MonoBehaviour
{
    [Header("Player Info")] public string playerId;
    public string username;
    public int factionId;
    public bool isDead;

    [Header("Movement/Sync")] public Vector3 serverPosition;
    public Vector3 serverRotation;
    public float lastUpdateTime;
    
    [Header("Anti-Cheat")]
    public float maxMoveSpeed = 12f; // m/s, maximale logische snelheid
    /// <summary>
    /// Start of the current speed-measurement window; it stays 0 until the first check, so the
    /// first measured speed spreads the distance over all time since startup.
    /// </summary>
    public float lastMoveCheckTime;
    public Vector3 lastMoveCheckPos;
    private float lastSeen;
    /// <summary>
    /// Seconds without SetPosition or RefreshTimeout before Update removes the player.
    /// </summary>
    private float disconnectTimeout = 30f;

    [Header("Health")] public int maxHealth = 100;
    public int health = 100;
    public float respawnDelay = 5f;

    [Header("Inventory/Resources")] public int money;
    public List<string> inventory = new List<string>();

    // Events
    public event Action<ServerPlayerLogic> OnDeath;
    public event Action<ServerPlayerLogic> OnRespawn;
    public event Action<ServerPlayerLogic> OnJoin;
    public event Action<ServerPlayerLogic> OnLeave;
    public event Action<ServerPlayerLogic, int> OnMoneyChanged;
    public event Action<ServerPlayerLogic, List<string>> OnInventoryChanged;
    public event Action<ServerPlayerLogic, int> OnFactionChanged;

    private void Awake()
    {
        lastSeen = Time.realtimeSinceStartup;
        lastMoveCheckPos = transform.position;
        serverPosition = transform.position;
        serverRotation = transform.eulerAngles;
    }

    private void Start()
    {
        // Na Awake: de server heeft zich dan op de events geabonneerd
        OnJoin?.Invoke(this);
    }

    private void Update()
    {
        // OnLeave fires before Destroy, and Unity destroys the object at the end of the frame, so
        // handlers still see the full player state.
        if (Time.realtimeSinceStartup - lastSeen > disconnectTimeout)
        {
            OnLeave?.Invoke(this);
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// Speed is measured only once more than 0.05 s have passed since the last check, against the
    /// position stored then, so smaller steps add up into the next check. For example, 10 units in
    /// 0.5 s is 20 units/s, above 12, so the move is replaced with the last checked position, which
    /// stays the reference.
    /// </summary>
    public void SetPosition(Vector3 pos, Vector3 rot)
    {
        // Anti-Cheat: Snelheidscheck
        float elapsed = Time.realtimeSinceStartup - lastMoveCheckTime;
        if (elapsed > 0.05f)
        {
            float distance = Vector3.Distance(lastMoveCheckPos, pos);
            float speed = distance / elapsed;
            if (speed > maxMoveSpeed)
            {
                Debug.LogWarning($"[ServerPlayerLogic] {username} ({playerId}) beweegt te snel! ({speed} units/s)");
                // Zet terug op vorige geldige positie
                pos = lastMoveCheckPos;
            }
            lastMoveCheckTime = Time.realtimeSinceStartup;
            lastMoveCheckPos = pos;
        }

        serverPosition = pos;
        serverRotation = rot;
        transform.position = pos;
        transform.eulerAngles = rot;
        // Every call counts as activity for the timeout, whether the move was accepted or
        // reverted.
        lastSeen = Time.realtimeSinceStartup;
    }

    /// <summary>
    /// Ignored while dead, so damage during the respawn delay does not fire OnDeath again; health
    /// 30 minus 50 is clamped to 0.
    /// </summary>
    public void TakeDamage(int amount, string source = "")
    {
        if (isDead) return;
        health -= amount;
        if (health <= 0)
        {
            health = 0;
            isDead = true;
            OnDeath?.Invoke(this);
            Invoke(nameof(Respawn), respawnDelay);
        }
    }

    /// <summary>
    /// Spawn X and Z use the int overload of Random.Range, so they are whole numbers from -100 to
    /// 99 inclusive.
    /// </summary>
    public void Respawn()
    {
        isDead = false;
        health = maxHealth;
        // Random respawn
        var spawn = new Vector3(UnityEngine.Random.Range(-100, 100), 1.5f, UnityEngine.Random.Range(-100, 100));
        lastMoveCheckPos = spawn; // Teleport, geen beweging: buiten de snelheidscheck
        SetPosition(spawn, Vector3.zero);
        OnRespawn?.Invoke(this);
    }

    public void AddMoney(int amount)
    {
        money += amount;
        OnMoneyChanged?.Invoke(this, money);
    }

    public void RemoveMoney(int amount)
    {
        // Never goes below zero: 30 minus 50 leaves 0, and the event fires with the clamped value.
        money = Mathf.Max(0, money - amount);
        OnMoneyChanged?.Invoke(this, money);
    }

    public void AddItem(string item)
    {
        inventory.Add(item);
        // Handlers receive the live list, not a copy, so any change they make alters the player's
        // inventory.
        OnInventoryChanged?.Invoke(this, inventory);
    }

    public void RemoveItem(string item)
    {
        // Removes only the first matching entry, and the event fires even when nothing was
        // removed.
        inventory.Remove(item);
        OnInventoryChanged?.Invoke(this, inventory);
    }
    
    public void SetFaction(int newFactionId)
    {
        factionId = newFactionId;
        OnFactionChanged?.Invoke(this, factionId);
    }

    /// <summary>
    /// Update de gebruikersnaam van de speler (voor login/register)
    /// </summary>
    public void SetUsername(string newUsername)
    {
        // Raises no event, unlike the other setters.
        username = newUsername;
    }

    /// <summary>
    /// Refresh de last seen voor timeouts (bijv. na auth packet).
    /// </summary>
    public void RefreshTimeout()
    {
        lastSeen = Time.realtimeSinceStartup;
    }
}
