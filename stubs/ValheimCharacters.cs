// Stand-in for Valheim's characters, hits and status effects (Character, Humanoid, Player, BaseAI, MonsterAI,
// Game, HitData, SEMan, StatusEffect, SE_Burning, EffectList): not the real game. Plain rules: resistances and
// armour as the game's factors and formula, a simple stagger threshold, health in the character, status
// effects ticked by the character's own frames.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

/// <summary>
/// HitData here holds only damage, point, direction, hit type, attacker and stagger multiplier,
/// while the game's HitData also carries fields such as push force, backstab bonus, skill and
/// whether the hit can be blocked or dodged.
/// </summary>
public class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, Edge, Impact, Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandsOcean }

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit, m_nonPlayer;

        public float GetTotalDamage() =>
            m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit + m_nonPlayer;
    }

    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit, m_nonPlayer;
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public HitType m_hitType;
    public ZDOID m_attacker = ZDOID.None;
    public float m_staggerMultiplier = 1f;

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public Character GetAttacker()
    {
        GameObject go = m_attacker.IsNone() || ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(m_attacker);
        return go != null ? go.GetComponent<Character>() : null;
    }

    public static float Factor(DamageModifier modifier)
    {
        switch (modifier)
        {
            case DamageModifier.Resistant: return 0.5f;
            case DamageModifier.VeryResistant: return 0.25f;
            case DamageModifier.SlightlyResistant: return 0.75f;
            case DamageModifier.Weak: return 1.5f;
            case DamageModifier.VeryWeak: return 2f;
            case DamageModifier.SlightlyWeak: return 1.25f;
            case DamageModifier.Immune:
            case DamageModifier.Ignore: return 0f;
            default: return 1f;
        }
    }

    // Each type by its modifier; the modifier reported is that of the largest type hit.
    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
    {
        significantModifier = DamageModifier.Normal;
        float largest = 0f;
        void Apply(ref float value, DamageModifier modifier, ref DamageModifier significant)
        {
            if (value > largest)
            {
                largest = value;
                significant = modifier;
            }
            value *= Factor(modifier);
        }
        Apply(ref m_damage.m_blunt, modifiers.m_blunt, ref significantModifier);
        Apply(ref m_damage.m_slash, modifiers.m_slash, ref significantModifier);
        Apply(ref m_damage.m_pierce, modifiers.m_pierce, ref significantModifier);
        Apply(ref m_damage.m_chop, modifiers.m_chop, ref significantModifier);
        Apply(ref m_damage.m_pickaxe, modifiers.m_pickaxe, ref significantModifier);
        Apply(ref m_damage.m_fire, modifiers.m_fire, ref significantModifier);
        Apply(ref m_damage.m_frost, modifiers.m_frost, ref significantModifier);
        Apply(ref m_damage.m_lightning, modifiers.m_lightning, ref significantModifier);
        Apply(ref m_damage.m_poison, modifiers.m_poison, ref significantModifier);
        Apply(ref m_damage.m_spirit, modifiers.m_spirit, ref significantModifier);
        Apply(ref m_damage.m_nonPlayer, modifiers.m_nonPlayer, ref significantModifier);
    }

    // Armour takes a flat share off a big hit and most of a small one, spread over the types.
    public void ApplyArmor(float ac)
    {
        float total = GetTotalDamage();
        if (total <= 0f || ac <= 0f) return;
        float left = ac < total / 2f ? total - ac : total * total / (4f * ac);
        float f = left / total;
        var d = m_damage;
        m_damage = new DamageTypes
        {
            m_damage = d.m_damage * f, m_blunt = d.m_blunt * f, m_slash = d.m_slash * f, m_pierce = d.m_pierce * f,
            m_chop = d.m_chop * f, m_pickaxe = d.m_pickaxe * f, m_fire = d.m_fire * f, m_frost = d.m_frost * f,
            m_lightning = d.m_lightning * f, m_poison = d.m_poison * f, m_spirit = d.m_spirit * f, m_nonPlayer = d.m_nonPlayer * f,
        };
    }
}

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned, TrainingDummy }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss;
    public bool m_tamed;
    public float m_health = 100f;
    public float m_speed = 5f;
    public float m_staggerDamageFactor;
    public HitData.DamageModifiers m_damageModifiers;
    public bool m_staggered;
    protected ZNetView m_nview;
    private SEMan m_seman;
    private float _health = float.NaN;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_seman = new SEMan(this);
        s_characters.Add(this);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    private void Update() => m_seman.Update(Time.deltaTime);

    public static List<Character> GetAllCharacters() => s_characters;
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public bool IsOwner() => m_nview == null || m_nview.IsOwner();
    public float GetMaxHealth() => m_health;
    public float GetHealth() => float.IsNaN(_health) ? m_health : _health;
    public void SetHealth(float health) => _health = health;
    public bool IsDead() => GetHealth() <= 0f;
    public bool IsBoss() => m_boss;
    public bool IsTamed() => m_tamed;
    public virtual bool IsPlayer() => false;
    public virtual float GetBodyArmor() => 0f;
    public HitData.DamageModifiers GetDamageModifiers() => m_damageModifiers;
    public SEMan GetSEMan() => m_seman;
    public BaseAI GetBaseAI() => GetComponent<BaseAI>();
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;

    // The base speed after every status effect has had its say.
    public float GetSpeed()
    {
        float speed = m_speed;
        m_seman.ModifySpeed(m_speed, ref speed, this, Vector3.zero);
        return speed;
    }

    /// <summary>
    /// Here the hit is applied in this call on the same object, unlike the game, which sends it to
    /// the owner through an RPC and handles blocking, backstabs and pushback there.
    /// </summary>
    public void Damage(HitData hit)
    {
        if (IsDead()) return;
        hit.ApplyResistance(m_damageModifiers, out HitData.DamageModifier type);
        if (IsPlayer()) hit.ApplyArmor(GetBodyArmor());
        float threshold = GetMaxHealth() * (IsPlayer() ? 0.4f : m_staggerDamageFactor);
        if (threshold > 0f && hit.GetTotalDamage() * hit.m_staggerMultiplier >= threshold)
        {
            m_staggered = true;
            Console.WriteLine("[character] " + Localization.instance.Localize(m_name) + " is staggered");
        }
        ApplyDamage(hit, true, true, type);
    }

    /// <summary>
    /// triggerEffects changes nothing here, though the game plays hit effects when it is true. A
    /// character whose health reaches zero stays in the scene, while in the game dying runs the
    /// death handling and removes the object.
    /// </summary>
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (IsDead()) return;
        float damage = hit.GetTotalDamage();
        SetHealth(GetHealth() - damage);
        if (showDamageText && DamageText.instance != null) DamageText.instance.ShowText(mod, hit.m_point, damage, IsPlayer());
        if (IsDead()) Console.WriteLine("[character] " + Localization.instance.Localize(m_name) + " dies");
    }

    public virtual void Message(MessageHud.MessageType type, string msg)
    {
        if (this == Player.m_localPlayer) MessageHud.ShowMessage(type, Localization.instance.Localize(msg));
    }
}

public class Humanoid : Character
{
    public Inventory m_inventory = new Inventory(8, 4);
    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public long m_playerID;
    public string m_playerName = "";
    public bool m_pvp;
    public float m_bodyArmor;

    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
    }

    public static List<Player> GetAllPlayers() => s_players;
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public bool IsPVPEnabled() => m_pvp;
    public override bool IsPlayer() => true;
    public override float GetBodyArmor() => m_bodyArmor;
}

public class BaseAI : MonoBehaviour
{
    // Characters of different factions are enemies; a tamed creature sides with the players.
    public static bool IsEnemy(Character a, Character b)
    {
        Character.Faction fa = a.IsTamed() ? Character.Faction.Players : a.m_faction;
        Character.Faction fb = b.IsTamed() ? Character.Faction.Players : b.m_faction;
        return fa != fb;
    }
}

public class MonsterAI : BaseAI { }

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    public float m_worldLevelEnemyBaseAC = 25f;

    private void Awake() => instance = this;
}

public class EffectList
{
    public GameObject[] m_effectPrefabs = new GameObject[0];

    /// <summary>
    /// Here every prefab is made and scale and variant are ignored, while the game's list skips
    /// disabled entries and can pick a variant and scale each effect.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var made = new GameObject[m_effectPrefabs.Length];
        for (int i = 0; i < made.Length; i++)
        {
            made[i] = UnityEngine.Object.Instantiate(m_effectPrefabs[i], basePos, baseRot);
            if (baseParent != null) made[i].transform.parent = baseParent;
            Console.WriteLine("[effect] " + m_effectPrefabs[i].name + " at " + basePos);
        }
        return made;
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public Sprite m_icon;
    public EffectList m_startEffects = new EffectList();
    protected GameObject[] m_startEffectInstances = new GameObject[0];
    protected Character m_character;

    public int NameHash() => name.GetStableHashCode();

    public virtual void Setup(Character character)
    {
        m_character = character;
        m_startEffectInstances = m_startEffects.Create(character.GetCenterPoint(), character.transform.rotation, character.transform);
    }

    public virtual void SetLevel(int itemLevel, float skillLevel) { }
    /// <summary>
    /// With an empty tick and IsDone always false, an effect here never runs out, while the game's
    /// status effects count their time and end once their time to live has passed.
    /// </summary>
    public virtual void UpdateStatusEffect(float dt) { }
    public virtual bool IsDone() => false;
    public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { }

    public virtual void Stop()
    {
        foreach (GameObject instance in m_startEffectInstances)
            if (instance != null) Destroy(instance);
    }

    public GameObject[] StartEffectInstances => m_startEffectInstances;
}

public class SE_Burning : StatusEffect
{
    /// <summary>
    /// No fire damage is dealt here, unlike the game's burning effect, which hurts the character at
    /// intervals while it lasts.
    /// </summary>
    public EffectList m_tickEffect = new EffectList();
}

public class SEMan
{
    public static readonly int s_statusEffectFrost = "Frost".GetStableHashCode();
    public static readonly int s_statusEffectBurning = "Burning".GetStableHashCode();
    public static readonly int s_statusEffectWet = "Wet".GetStableHashCode();

    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    private readonly Character m_character;

    public SEMan(Character character) => m_character = character;

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;
    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(se => se.NameHash() == nameHash);

    // A copy of the ObjectDB's effect; one already there takes the level again when its time is reset.
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect have = GetStatusEffect(nameHash);
        if (have != null)
        {
            if (resetTime) have.SetLevel(itemLevel, skillLevel);
            return have;
        }
        StatusEffect original = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        if (original == null) return null;
        StatusEffect effect = UnityEngine.Object.Instantiate(original);
        effect.name = original.name;
        m_statusEffects.Add(effect);
        effect.Setup(m_character);
        effect.SetLevel(itemLevel, skillLevel);
        return effect;
    }

    public void Update(float dt)
    {
        foreach (StatusEffect effect in m_statusEffects.ToArray()) effect.UpdateStatusEffect(dt);
        foreach (StatusEffect effect in m_statusEffects.ToArray())
        {
            if (!effect.IsDone()) continue;
            effect.Stop();
            m_statusEffects.Remove(effect);
        }
    }

    public void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
    {
        foreach (StatusEffect effect in m_statusEffects) effect.ModifySpeed(baseSpeed, ref speed, character, dir);
    }
}
