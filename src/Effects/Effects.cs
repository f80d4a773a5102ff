using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using WardCores.Core;

namespace WardCores.Effects
{
    // Registers the mod's own status effects in the ObjectDB.
    internal static class EffectRegistry
    {
        internal static void Register(ObjectDB db)
        {
            if (db.m_StatusEffects == null) return;

            // Chilled has no lookalike name of its own, so its display name is set here after it
            // is created.
            var chilled = Add<Chilled>(db, Chilled.Name, SEMan.s_statusEffectFrost);
            if (chilled != null) chilled.m_name = Lang.Chilled;

            var burn = Add<MoltenBurn>(db, MoltenBurn.Name, SEMan.s_statusEffectBurning);
            // The burn takes the name and tick effect of the game's burning effect; when the game
            // has none, the burn keeps its own defaults.
            if (burn != null && db.GetStatusEffect(SEMan.s_statusEffectBurning) is SE_Burning visual)
            {
                burn.m_name = visual.m_name;
                burn.TickEffect = visual.m_tickEffect;
            }
        }

        private static T Add<T>(ObjectDB db, string name, int lookAlike) where T : StatusEffect
        {
            // An effect already registered under this name is left as it is, and null is returned
            // so that the caller's setup is skipped too.
            if (db.GetStatusEffect(name.GetStableHashCode()) != null) return null;

            var effect = ScriptableObject.CreateInstance<T>();
            effect.name = name;

            // Borrow the art of a game effect without inheriting its job.
            var look = db.GetStatusEffect(lookAlike);
            if (look != null)
            {
                effect.m_icon = look.m_icon;
                effect.m_startEffects = look.m_startEffects;
            }

            // The effect is only findable by hash once it is in this list.
            db.m_StatusEffects.Add(effect);
            return effect;
        }
    }

    // Resizes a StatusEffect's flame prefabs, remembering their game size the first time.
    internal sealed class EffectSize
    {
        /// <summary>
        /// The size last shown, starting at -1 so that the first call always applies; a repeated
        /// factor is skipped.
        /// </summary>
        private float _shown = -1f;
        private Vector3[] _gameSizes;

        // Scales the given effect instances to factor times their game size.
        internal void Apply(GameObject[] effects, float factor)
        {
            if (effects == null || Mathf.Approximately(factor, _shown)) return;

            // Game sizes are captured once and captured again only if the number of instances
            // changes, so they are never read back from instances that have already been scaled.
            if (_gameSizes == null || _gameSizes.Length != effects.Length)
            {
                _gameSizes = new Vector3[effects.Length];
                for (var i = 0; i < effects.Length; i++)
                    _gameSizes[i] = effects[i] != null ? effects[i].transform.localScale : Vector3.one;
            }

            for (var i = 0; i < effects.Length; i++)
                if (effects[i] != null) effects[i].transform.localScale = _gameSizes[i] * factor;
            _shown = factor;
        }
    }

    // Frost chills every character inside an enabled, fuelled ward running a frost core.
    // Wards are polled once a second.
    internal static class FrostAura
    {
        private const float CheckSeconds = 1f;
        private static float _timer;

        internal static void Update(float dt)
        {
            _timer += dt;
            // The timer keeps running while both frost features are off, so the first enabled
            // frame checks at once.
            if (_timer < CheckSeconds || (!Settings.FrostcoreEnabled.Value && !Settings.LiquidFrostEnabled.Value)) return;
            _timer = 0f;

            foreach (var character in Character.GetAllCharacters())
            {
                // Only the owner adds the effect, so a networked character is not chilled by every
                // peer.
                if (character == null || !character.IsOwner() || character.IsDead()
                    || character.GetSEMan().HaveStatusEffect(Chilled.Hash)) continue; // already chilled - keep
                // Frost-immune characters (a multiplier of 0) are never chilled.
                if (Modifiers.Multiplier(character.GetDamageModifiers().m_frost) <= 0f) continue;
                if (!Chills(character)) continue;
                character.GetSEMan().AddStatusEffect(Chilled.Hash, false);
            }
        }

        // Whether any chilling ward covers the character. Players with access to the
        // ward are spared.
        internal static bool Chills(Character character) => Covering(character, IsChilling, null);

        // Fills wards with every liquid frost ward that covers the character.
        internal static void Freezing(Character character, List<PrivateArea> wards)
        {
            wards.Clear();
            Covering(character, IsFreezing, wards);
        }

        // Whether a ward accepted by the filter covers the character. With wards null it
        // stops at the first one; otherwise every such ward is added to the list.
        // Bosses, players without PvP and creatures that are not hostile are never covered.
        private static bool Covering(
            Character character, Func<PrivateArea, bool> filter, List<PrivateArea> wards)
        {
            if (character == null || character.IsBoss()) return false;
            var player = character as Player;
            // Players need PvP enabled to be covered and creatures need to be hostile; a player is
            // never judged by creature hostility.
            if (player != null ? !player.IsPVPEnabled() : !IsHostile(character)) return false;

            var point = character.transform.position;
            var covered = false;
            foreach (var area in WardAccess.AllAreas)
            {
                if (area == null || !filter(area) || !WardAccess.IsInside(area, point)) continue;
                // A player with access to the ward is skipped, but another ward covering the same
                // point can still catch them.
                if (player != null && WardStore.HasAccess(area, player.GetPlayerID())) continue;

                // With no list given, the first match is enough.
                if (wards == null) return true;
                wards.Add(area);
                covered = true;
            }
            return covered;
        }

        // An untamed monster that the game counts as an enemy of a player: the local
        // player, or the first player there is when no one plays locally.
        private static bool IsHostile(Character creature)
        {
            if (creature.IsTamed() || !(creature.GetBaseAI() is MonsterAI)) return false;

            var player = Player.m_localPlayer;
            if (player == null)
            {
                var all = Player.GetAllPlayers();
                player = all.Count > 0 ? all[0] : null;
            }
            return player != null && BaseAI.IsEnemy(creature, player);
        }

        private static bool IsChilling(PrivateArea area)
        {
            var core = ActiveCore(area);
            // Liquid frost wards chill as well, even while the frost core setting is off.
            return core == Frostcore.Prefab && Settings.FrostcoreEnabled.Value
                || FreezesWith(core);
        }

        private static bool IsFreezing(PrivateArea area) => FreezesWith(ActiveCore(area));

        private static bool FreezesWith(string core)
            => core == LiquidFrost.Prefab && Settings.LiquidFrostEnabled.Value;

        // The core in the ward, when the ward is a player ward that is enabled, not
        // depleted and has a known maximum.
        private static string ActiveCore(PrivateArea area)
        {
            var zdo = WardStore.Zdo(area);
            // The maximum is only checked for presence; a core that is no longer in the configured
            // list disables the ward's effects.
            if (zdo == null || !WardStore.IsPlayerWard(area) || !WardAccess.IsEnabled(area)
                || WardStore.IsDepleted(zdo) || !WardStore.TryGetMax(zdo, out _)) return null;

            return WardStore.CorePrefab(zdo);
        }
    }

    // Resistance and armour, applied to a hit the way the game applies them.
    internal static class Mitigation
    {
        internal static void Apply(Character target, HitData hit)
        {
            // Resistance is applied before armour, in the order the game uses.
            hit.ApplyResistance(target.GetDamageModifiers(), out _);
            // Creatures only get armour from the world level, as its level times the enemy base
            // armour.
            if (target.IsPlayer())
                hit.ApplyArmor(target.GetBodyArmor());
            else if (Game.m_worldLevel > 0 && Game.instance != null)
                hit.ApplyArmor(Game.m_worldLevel * Game.instance.m_worldLevelEnemyBaseAC);
        }
    }

    // Molten core's fire. Every application adds a burning stack (kept in _stacks), each
    // fixed at the fire of its hit. The total ticks once a second and the effect lasts
    // until every stack has run out.
    internal sealed class MoltenBurn : StatusEffect
    {
        internal const string Name = "WardCores_Burn";
        internal static readonly int Hash = Name.GetStableHashCode();

        private const float TickSeconds = 1f;

        internal EffectList TickEffect;

        private BurnStacks _stacks;
        private float _timer;
        private EffectSize _flames;

        public override void Setup(Character character)
        {
            // State is made before base.Setup, because the base can already call back into members
            // that use it.
            _stacks = new BurnStacks();
            _flames = new EffectSize();
            base.Setup(character);
            _timer = 0f;
        }

        // Called for every application; each adds a stack of the hit's fire after
        // resistance and armour.
        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);

            // Here skillLevel carries the raw fire of the hit rather than a skill.
            var resisted = Resisted(skillLevel);
            _stacks.Add(resisted, Settings.MoltenBurnSeconds.Value, Settings.MoltenMaxStacks.Value);
            SizeFlames();

            Log("stack on", Number(skillLevel) + " fire → " + Number(resisted) + " after resistance and armour (fire "
                + m_character.GetDamageModifiers().m_fire + ", world level " + Game.m_worldLevel + "), "
                + _stacks.Count + " stack(s)");
        }

        // What one hit of this much fire does once the character's fire resistance and
        // armour have taken their share.
        private float Resisted(float fire)
        {
            var echo = new HitData();
            echo.m_damage.m_fire = fire;
            Mitigation.Apply(m_character, echo);
            return echo.m_damage.m_fire;
        }

        private void SizeFlames() => _flames.Apply(m_startEffectInstances, MoltenCore.FlameScale(_stacks.Count));

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);

            _timer += dt;
            if (_timer < TickSeconds) return;
            // Subtracting keeps the leftover time, so a long frame does not lose part of a tick.
            _timer -= TickSeconds;

            var speed = m_character.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet) ? MoltenCore.WetSpeed : 1f;

            var stacksBefore = _stacks.Count;
            var fire = _stacks.Tick(TickSeconds, speed);
            SizeFlames();
            // Flames are resized even when nothing burns this tick, so they shrink as stacks
            // expire.
            if (fire <= 0f) return;

            var hit = new HitData { m_point = m_character.GetCenterPoint(), m_hitType = HitData.HitType.Burning };
            hit.m_damage.m_fire = fire;

            var healthBefore = m_character.GetHealth();
            // An owned character ticks here; damage for others is left to whoever applies it.
            m_character.ApplyDamage(hit, true, false);

            TickEffect?.Create(m_character.transform.position, m_character.transform.rotation);

            Log("tick on", Number(fire) + " fire from " + stacksBefore + " stack(s), health " + Number(healthBefore)
                + " → " + Number(m_character.GetHealth()));
        }

        // Only when every stack has run out.
        public override bool IsDone() => _stacks == null || _stacks.Count == 0;

        private void Log(string what, string text)
        {
            if (Settings.LogAbsorb.Value)
                Plugin.Log.LogInfo(Plugin.Stamp() + "Burn " + what + " " + Localization.instance.Localize(m_character.m_name) + ": " + text);
        }

        private static string Number(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);
    }
}
