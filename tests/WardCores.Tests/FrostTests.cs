/*
 * Checks the two frost cores against creatures and players around a ward. Frostcore slows hostile
 * creatures and PvP strangers step by step down to a floor and lets them thaw once outside. Liquid
 * Frost deals frost damage and bills its wards evenly for half of it. The last test calls the
 * chill step, look scale, damage, cost and mitigation helpers with plain numbers. Each test starts
 * from the shared fixture, reset.
 */
using System.Linq;
using UnityEngine;
using WardCores.Core;
using WardCores.Effects;
using WardCores.Example;
using Xunit;

namespace WardCores.Tests
{
    [Collection("Game")]
    public sealed class FrostTests
    {
        private readonly GameFixture _game;

        public FrostTests(GameFixture game)
        {
            _game = game;
            _game.Reset();
        }

        /// <summary>
        /// Places and charges a ward holding the given core, then lets one second of game time pass
        /// before the test begins.
        /// </summary>
        private PrivateArea Ward(string core, Vector3 position)
        {
            PrivateArea ward = Host.AddWard(_game.Player, position);
            WardStore.Install(ward, core);
            _game.Skip(1000f);
            PlayerLoop.Run(1f);
            WardStore.Pay(ward, 0f);
            return ward;
        }

        private static bool Chilled(Character character) => character.GetSEMan().HaveStatusEffect(WardCores.Effects.Chilled.Hash);

        [Fact]
        public void FrostcoreChillsHostileCreaturesAndPvpStrangersUpToTheSlowAndThawsOutside()
        {
            Ward(Frostcore.Prefab, Vector3.zero);
            Character greydwarf = _game.AddCreature(new Vector3(3f, 0f, 0f));
            Character weak = _game.AddCreature(new Vector3(3f, 0f, 0f));
            weak.m_damageModifiers.m_frost = HitData.DamageModifier.Weak;
            Character boss = _game.AddCreature(Vector3.zero);
            boss.m_boss = true;
            Character tamed = _game.AddCreature(Vector3.zero);
            tamed.m_tamed = true;
            Character immune = _game.AddCreature(Vector3.zero);
            immune.m_damageModifiers.m_frost = HitData.DamageModifier.Immune;
            Player stranger = Host.AddPlayer(2002L, "Stranger", Vector3.zero);
            stranger.m_pvp = true;
            Player peaceful = Host.AddPlayer(3003L, "Peaceful", Vector3.zero);
            _game.Player.m_pvp = true;
            Character outside = _game.AddCreature(new Vector3(30f, 0f, 0f));

            // After 3.5 s the greydwarf's speed of 5 is only partly lowered. By 17.5 s it sits at
            // 2, the frost-weak one at 0.5 and the PvP stranger at 2. The boss, the tamed and the
            // frost-immune creatures, the non-PvP player, the ward's own player and the far
            // creature stay unchilled.
            PlayerLoop.Run(3.5f);
            Assert.InRange(greydwarf.GetSpeed(), 3.999f, 4.251f);
            PlayerLoop.Run(14f);
            Assert.Equal(2f, greydwarf.GetSpeed(), 3);
            Assert.Equal(0.5f, weak.GetSpeed(), 3);
            Assert.Equal(2f, stranger.GetSpeed(), 3);
            Assert.DoesNotContain(new[] { boss, tamed, immune, peaceful, _game.Player, outside }, Chilled);

            // Moved out of reach, the greydwarf thaws partway, 2 → 2.75 in 3 s, and is unchilled
            // at its full 5 after 10 more.
            greydwarf.transform.position = new Vector3(30f, 0f, 0f);
            PlayerLoop.Run(3f);
            Assert.Equal(2.75f, greydwarf.GetSpeed(), 3);
            PlayerLoop.Run(10f);
            Assert.False(Chilled(greydwarf));
            Assert.Equal(5f, greydwarf.GetSpeed());
            _game.Player.m_pvp = false;

            // With Frostcore disabled, a creature arriving later is not chilled.
            Settings.FrostcoreEnabled.Value = false;
            Character late = _game.AddCreature(Vector3.zero);
            PlayerLoop.Run(2f);
            Assert.False(Chilled(late));
        }

        [Fact]
        public void LiquidFrostFreezesChilledCreaturesAndItsWardsPayTheDamageDealt()
        {
            Settings.LogAbsorb.Value = true;
            Settings.FrostcoreEnabled.Value = false;
            PrivateArea first = Ward(LiquidFrost.Prefab, Vector3.zero);
            PrivateArea second = Ward(LiquidFrost.Prefab, new Vector3(4f, 0f, 0f));
            // With recharge at 0, the charge falls only by what the freezes cost.
            Settings.RechargePercentPerSecond.Value = 0f;
            Character troll = _game.AddCreature(new Vector3(2f, 0f, 0f), 400f);

            PlayerLoop.Run(5f);
            // Freezes deal 4 frost each, and the two wards share half of what was dealt, so each
            // drops dealt × 0.5 ÷ 2 from its 3600; one 4-frost freeze costs each ward 1.
            float dealt = 400f - troll.GetHealth();
            Assert.True(dealt >= 16f && dealt % 4f == 0f);
            foreach (PrivateArea ward in new[] { first, second })
                Assert.Equal(3600f - dealt * 0.5f / 2f, GameFixture.Energy(ward), 3);
            Assert.Contains(_game.Log, line => line.EndsWith("Freeze Greydwarf for 4 frost, 2 ward(s) pay 1 each"));
            Assert.Contains("<color=#5AB4FF>⚡1</color> (rich)", _game.Texts());

            // After Liquid Frost is disabled and a second passes, the troll takes no further
            // damage.
            Settings.LiquidFrostEnabled.Value = false;
            PlayerLoop.Run(1f);
            float health = troll.GetHealth();
            PlayerLoop.Run(3f);
            Assert.Equal(health, troll.GetHealth());
        }

        [Fact]
        public void ChillStepsUpToItsCeilingAndFreezeCostsSplitEvenly()
        {
            // A step of 5 × 1.5 lifts 0 to 7.5. From 85 the level stops at its ceiling 60 × 1.5 =
            // 90, and 98 + 5 × 2 stops at 100. With the flag false, 3 falls to 0.
            Assert.Equal(7.5f, Frostcore.NextLevel(0f, true, 5f, 60f, 1.5f));
            Assert.Equal(90f, Frostcore.NextLevel(85f, true, 5f, 60f, 1.5f));
            Assert.Equal(100f, Frostcore.NextLevel(98f, true, 5f, 80f, 2f));
            Assert.Equal(0f, Frostcore.NextLevel(3f, false, 5f, 60f, 1f));
            Assert.Equal(0.5f, Frostcore.LookScale(30f, 60f));

            Assert.Equal(4f, LiquidFrost.Damage(400f, 1f));
            // 4 × 0.5 over 4 wards is 0.5 each; with no wards the cost is 0.
            Assert.Equal(0.5f, LiquidFrost.CostPerWard(4f, 0.5f, 4));
            Assert.Equal(0f, LiquidFrost.CostPerWard(4f, 0.5f, 0));

            Character troll = _game.AddCreature(Vector3.zero);
            troll.m_damageModifiers.m_frost = HitData.DamageModifier.Resistant;
            var hit = new HitData();
            hit.m_damage.m_frost = 40f;
            Game.m_worldLevel = 2;
            Mitigation.Apply(troll, hit);
            // World level goes back to 0 before the assert, so a failure leaves it unchanged for
            // the next test.
            Game.m_worldLevel = 0;
            // The frost-resistant troll's 40 frost at world level 2 ends at 20 × 20 / (4 × 50) =
            // 2.
            Assert.Equal(20f * 20f / (4f * 50f), hit.m_damage.m_frost, 4);
        }
    }
}
