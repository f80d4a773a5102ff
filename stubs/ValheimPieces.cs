// Stand-in for Valheim's building pieces (PrivateArea the ward, Piece, WearNTear, Aoe) and its floating damage
// numbers (DamageText): not the real game. Plain versions that keep their state in the object's ZDO and write
// what a player would see to the console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

/// <summary>
/// Wards join a shared static list on Awake when their view is valid and leave it on destroy;
/// switching, permitting and piece damage all travel as RPCs that act only where the ZDO is owned.
/// </summary>
public class Piece : MonoBehaviour
{
    public string m_name = "";
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public void SetCreator(long uid) => m_nview.GetZDO().Set("creator", uid);
    public long GetCreator() => m_nview.IsValid() ? m_nview.GetZDO().GetLong("creator", 0L) : 0L;
}

public class PrivateArea : MonoBehaviour
{
    public static List<PrivateArea> m_allAreas = new List<PrivateArea>();

    public string m_name = "$piece_guardstone";
    public float m_radius = 10f;
    public float m_hoverOffset = 1.5f;
    public Character.Faction m_ownerFaction = Character.Faction.Players;

    private ZNetView m_nview;
    private Piece m_piece;
    private float m_statusTimer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        if (!m_nview.IsValid()) return;
        m_nview.Register<long>("ToggleEnabled", RPC_ToggleEnabled);
        m_nview.Register<long, string>("TogglePermitted", RPC_TogglePermitted);
        m_allAreas.Add(this);
    }

    private void OnDestroy() => m_allAreas.Remove(this);

    private void Update()
    {
        m_statusTimer += Time.deltaTime;
        if (m_statusTimer < 1f) return;
        m_statusTimer -= 1f;
        UpdateStatus();
    }

    /// <summary>
    /// Empty in this stub; Valheim's UpdateStatus turns the ward's enabled effect and glow on or
    /// off to match IsEnabled.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateStatus() { }

    public bool IsEnabled() => m_nview.IsValid() && m_nview.GetZDO().GetBool("enabled", false);

    public void SetEnabled(bool enabled)
    {
        m_nview.GetZDO().Set("enabled", enabled);
        Console.WriteLine("[ward] " + Localization.instance.Localize(m_name) + " is " + (enabled ? "on" : "off"));
    }

    public bool IsPermitted(long playerID) => Permitted().Contains(playerID);

    private List<long> Permitted() => m_nview.GetZDO().GetString("permitted", "")
        .Split(',', StringSplitOptions.RemoveEmptyEntries).Select(id => long.Parse(id, CultureInfo.InvariantCulture)).ToList();

    // Horizontal distance only, as for a ward's cylinder.
    public bool IsInside(Vector3 point, float radius)
    {
        Vector3 at = transform.position;
        float dx = point.x - at.x, dz = point.z - at.z;
        return Math.Sqrt(dx * dx + dz * dz) < m_radius + radius;
    }

    public void FlashShield(bool flashConnected) =>
        Console.WriteLine("[ward] " + Localization.instance.Localize(m_name) + " flashes its shield");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        if (!m_nview.IsValid()) return "";
        return Localization.instance.Localize(m_name + " ( " + (IsEnabled() ? "$piece_guardstone_active" : "$piece_guardstone_inactive") + " )");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    // The creator switches the ward; anyone else asks to be permitted while it is off.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold || !(human is Player player)) return false;
        if (m_piece.GetCreator() == player.GetPlayerID())
        {
            m_nview.InvokeRPC("ToggleEnabled", player.GetPlayerID());
            return true;
        }
        if (IsEnabled()) return false;
        m_nview.InvokeRPC("TogglePermitted", player.GetPlayerID(), player.GetPlayerName());
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_ToggleEnabled(long uid, long playerID)
    {
        if (!m_nview.IsOwner() || m_piece.GetCreator() != playerID) return;
        SetEnabled(!IsEnabled());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_TogglePermitted(long uid, long playerID, string name)
    {
        if (!m_nview.IsOwner() || IsEnabled()) return;
        List<long> permitted = Permitted();
        if (!permitted.Remove(playerID)) permitted.Add(playerID);
        m_nview.GetZDO().Set("permitted", string.Join(",", permitted));
        Console.WriteLine("[ward] " + name + (permitted.Contains(playerID) ? " is permitted" : " is no longer permitted"));
    }
}

public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    public HitData.DamageModifiers m_damages;
    public Action m_onDestroyed;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview.IsValid()) m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    public float GetHealth() => m_nview.GetZDO().GetFloat("health", m_health);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
    }

    // The piece's resistances apply, the number shows, then the damage lands.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        // This stub has no tool-tier check, unlike Valheim's WearNTear, which shows TooHard and
        // deals nothing when the hit's tool tier is below the piece's minimum.
        if (!m_nview.IsOwner() || GetHealth() <= 0f) return;
        hit.ApplyResistance(m_damages, out HitData.DamageModifier type);
        float damage = hit.GetTotalDamage();
        if (DamageText.instance != null) DamageText.instance.ShowText(type, hit.m_point, damage, false);
        if (damage > 0f) ApplyDamage(damage, hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ApplyDamage(float damage, HitData hitData)
    {
        float health = GetHealth() - damage;
        m_nview.GetZDO().Set("health", health);
        if (health > 0f) return true;
        Console.WriteLine("[piece] " + Utils.GetPrefabName(gameObject) + " is destroyed");
        m_onDestroyed?.Invoke();
        ZNetScene.instance.Destroy(gameObject);
        return true;
    }
}

// An area hit: damages the piece or character on the collider's object.
public class Aoe : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    private Character m_owner;
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public void Setup(Character owner) => m_owner = owner;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnHit(Collider collider, Vector3 hitPoint)
    {
        var hit = new HitData { m_damage = m_damage, m_point = hitPoint };
        if (m_owner != null) hit.m_attacker = m_owner.GetZDOID();
        var piece = collider.GetComponent<WearNTear>();
        if (piece != null)
        {
            piece.Damage(hit);
            return true;
        }
        var character = collider.GetComponent<Character>();
        if (character == null) return false;
        character.Damage(hit);
        return true;
    }
}

public class DamageText : MonoBehaviour
{
    public enum TextType { Normal, Resistant, Weak, Immune, Heal, TooHard, Blocked, Bonus }

    public static DamageText instance;

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowText(HitData.DamageModifier type, Vector3 pos, float dmg, bool player)
    {
        TextType shown = TextType.Normal;
        switch (type)
        {
            case HitData.DamageModifier.Immune:
            case HitData.DamageModifier.Ignore: shown = TextType.Immune; break;
            case HitData.DamageModifier.Resistant:
            case HitData.DamageModifier.VeryResistant:
            case HitData.DamageModifier.SlightlyResistant: shown = TextType.Resistant; break;
            case HitData.DamageModifier.Weak:
            case HitData.DamageModifier.VeryWeak:
            case HitData.DamageModifier.SlightlyWeak: shown = TextType.Weak; break;
        }
        ShowText(shown, pos, dmg, player);
    }

    public void ShowText(TextType type, Vector3 pos, float dmg, bool player = false) =>
        ShowText(type, pos, dmg.ToString("0.#", CultureInfo.InvariantCulture), player);

    public void ShowText(TextType type, Vector3 pos, string text, bool player = false)
    {
        Player local = Player.m_localPlayer;
        float distance = local != null ? Vector3.Distance(local.transform.position, pos) : 0f;
        AddInworldText(type, pos, distance, text, player);
    }

    // Each text becomes a child object holding a text component, the newest last.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddInworldText(TextType type, Vector3 pos, float distance, string text, bool mySelf)
    {
        // The distance argument is ignored here, while Valheim's DamageText drops a text whose
        // distance exceeds its maximum text distance.
        var go = new GameObject("text");
        go.transform.position = pos;
        go.transform.parent = transform;
        go.AddComponent<TMP_Text>().text = text;
        Console.WriteLine("[text] " + type + " at " + pos + ": " + text);
    }
}
