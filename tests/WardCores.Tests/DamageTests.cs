/*
 * Checks how wards pay for hits on the pieces they cover: the raw damage comes from their charge,
 * several wards share a hit, what they cannot cover reaches the piece, and one attacker's hits in
 * a frame are charged once. Thunderstone and MoltenCore wards strike back at the attacker, with
 * lightning and with stacked burns over time. The last tests call the split, retaliation, batching
 * and burn helpers directly with small numbers. Each test starts from the shared fixture, reset,
 * so settings and wards from an earlier test do not carry over.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using WardCores.Core;
using WardCores.Effects;
using WardCores.Example;
using Xunit;

namespace WardCores.Tests
{
    [Collection("Game")]
    public sealed class DamageTests
    {
        private readonly GameFixture _game;
        private readonly PrivateArea _ward;
        private readonly WearNTear _piece;

        /// <summary>
        /// Each test gets one ward at the origin and a piece 1 m east, inside its radius; skipping
        /// 1000 s charges the ward to the 600 the asserts start from.
        /// </summary>
        public DamageTests(GameFixture game)
        {
            _game = game;
            _game.Reset();
            _ward = Host.AddWard(game.Player, Vector3.zero);
            _piece = game.AddPiece(new Vector3(1f, 0f, 0f));
            _game.Skip(1000f);
        }

        private HitData Hit(float slash, Character attacker = null) => Hit(_piece, slash, attacker);

        /// <summary>
        /// The hit point sits 1 m above the given piece, and the attacker is set only when one is
        /// passed.
        /// </summary>
        private static HitData Hit(WearNTear piece, float slash, Character attacker = null)
        {
            var hit = new HitData { m_point = piece.transform.position + Vector3.up };
            hit.m_damage.m_slash = slash;
            if (attacker != null) hit.m_attacker = attacker.GetZDOID();
            return hit;
        }

        [Fact]
        public void HitOnAProtectedPieceIsPaidFromTheWardsCharge()
        {
            Settings.LogAbsorb.Value = true;
            _piece.m_damages.m_slash = HitData.DamageModifier.Weak;
            _piece.Damage(Hit(50f));

            // The Weak modifier would make the 50 slash deal 75, yet the ward pays the raw 50:
            // health stays 100, the charge drops 600 → 550, and the piece's own text reads 0.
            Assert.Equal(100f, _piece.GetHealth());
            Assert.Equal(550f, GameFixture.Energy(_ward), 3);
            Assert.Equal(new[] { "<color=#5AB4FF>⚡50</color> (rich)", "0" }, _game.Texts());
            Assert.Contains(_game.Log, line => line.EndsWith("Absorbed 50 of 50 (vanilla 75) on wood_wall, wards: guard_stone@600 (100%) pays 50, reaches piece: 0"));
            // Two seconds of recharge add 3, 550 → 553.
            PlayerLoop.Run(2f);
            Assert.Equal(553f, GameFixture.Energy(_ward), 3);

            var chop = new HitData { m_point = _piece.transform.position };
            chop.m_damage.m_chop = 40f;
            // With the tool factor at 0.5 the 40 chop costs the ward 20, 553 → 533.
            Settings.ToolDamageFactor.Value = 0.5f;
            _piece.Damage(chop);
            Assert.Equal(533f, GameFixture.Energy(_ward), 3);
        }

        [Fact]
        public void WardsShareAHitAndWhatTheyCannotCoverReachesThePiece()
        {
            PrivateArea second = Host.AddWard(_game.Player, new Vector3(2f, 0f, 0f));
            _game.Skip(1000f);
            // The 100 splits evenly, 50 from each ward's 600.
            _piece.Damage(Hit(100f));
            Assert.Equal(550f, GameFixture.Energy(_ward), 3);
            Assert.Equal(550f, GameFixture.Energy(second), 3);

            // Now one ward is empty and the other holds 30 (600 − 50 − 520). It pays its 30, the
            // other 70 reaches the piece (100 → 30) and is the last text, and both wards end
            // switched off.
            WardStore.Drain(second, 1000f);
            WardStore.Drain(_ward, 520f);
            _piece.Damage(Hit(100f));
            Assert.Equal(0f, GameFixture.Energy(_ward), 3);
            Assert.Equal(30f, _piece.GetHealth(), 3);
            Assert.Equal("70", _game.Texts()[^1]);
            Assert.False(_ward.IsEnabled());
            Assert.False(second.IsEnabled());

            // With neither ward on, a 10 hit lands in full, 30 → 20.
            _piece.Damage(Hit(10f));
            Assert.Equal(20f, _piece.GetHealth(), 3);
        }

        [Fact]
        public void PlayerWithAccessHitsThePieceAsUsual()
        {
            // The ward's own player is let through: the piece loses 50 and the charge stays at
            // 600.
            _piece.Damage(Hit(50f, _game.Player));
            Assert.Equal(50f, _piece.GetHealth());
            Assert.Equal(600f, GameFixture.Energy(_ward));
            Assert.Equal(new[] { "50" }, _game.Texts());
        }

        [Fact]
        public void HitsOfOneAttackerInAFrameAreChargedOnceAtTheirMeanShare()
        {
            Settings.LogAbsorb.Value = true;
            Character troll = _game.AddCreature(new Vector3(5f, 0f, 0f));
            // Two hits by one troll in one frame, 30 and 90 (the second on a new piece at x = −1),
            // cost nothing until the frame ends. They are then charged once at their mean, 120 ÷ 2
            // = 60, 600 → 540.
            _piece.Damage(Hit(30f, troll));
            _game.AddPiece(new Vector3(-1f, 0f, 0f)).Damage(Hit(_piece, 90f, troll));
            Assert.Equal(600f, GameFixture.Energy(_ward));

            PlayerLoop.RunFrame(0.01f);
            Assert.Equal(540f, GameFixture.Energy(_ward), 2);
            Assert.Contains(_game.Log, line => line.EndsWith("Splash of 2 hit(s): charged 60 (120 ÷ 2)"));

            // An Aoe without Setup has no owner, yet its hit still forms a splash of one.
            var go = new GameObject("aoe");
            go.AddComponent<ZNetView>();
            var aoe = go.AddComponent<Aoe>();
            aoe.m_damage.m_fire = 20f;
            aoe.OnHit(_piece.GetComponent<Collider>(), _piece.transform.position);
            PlayerLoop.RunFrame(0.01f);
            Assert.Contains(_game.Log, line => line.EndsWith("Splash of 1 hit(s): charged 20 (20 ÷ 1)"));
        }

        [Fact]
        public void ThunderstoneWardStrikesTheAttackerWithLightning()
        {
            WardStore.Install(_ward, "Thunderstone");
            PrivateArea plain = Host.AddWard(_game.Player, new Vector3(2f, 0f, 0f));
            _game.Skip(1000f);
            PlayerLoop.Run(1f);
            Character troll = _game.AddCreature(new Vector3(5f, 0f, 0f), 200f);

            // Two wards cover the piece, and the troll loses 50 to the Thunderstone's strike and
            // is staggered.
            _piece.Damage(Hit(100f, troll));
            PlayerLoop.RunFrame(0.01f);
            Assert.Equal(150f, troll.GetHealth(), 3);
            Assert.True(troll.m_staggered);

            // Without full retaliation the strike costs the troll only 25, 150 → 125.
            Settings.FullRetaliation.Value = false;
            _piece.Damage(Hit(100f, troll));
            PlayerLoop.RunFrame(0.01f);
            Assert.Equal(125f, troll.GetHealth(), 3);
            Assert.DoesNotContain(_game.Log, line => line.Contains("fx_chainlightning_hit"));

            // With the effect prefab gone, the two strikes still land, 125 → 75, and the missing
            // effect is warned about once rather than per strike.
            ZNetScene.instance.m_prefabs.RemoveAll(prefab => prefab.name == "fx_chainlightning_hit");
            _piece.Damage(Hit(100f, troll));
            PlayerLoop.RunFrame(0.01f);
            _piece.Damage(Hit(100f, troll));
            PlayerLoop.RunFrame(0.01f);
            ZNetScene.instance.m_prefabs.Add(new GameObject("fx_chainlightning_hit"));
            Assert.Single(_game.Log, line => line.Contains("[Thunder] The game has no effect 'fx_chainlightning_hit'"));

            // Disabled, the Thunderstone no longer strikes and the troll stays at 75.
            Settings.ThunderstoneEnabled.Value = false;
            _piece.Damage(Hit(100f, troll));
            PlayerLoop.RunFrame(0.01f);
            Assert.Equal(75f, troll.GetHealth(), 3);
        }

        [Fact]
        public void MoltenCoreWardBurnsTheAttackerInStacksOverTime()
        {
            WardStore.Install(_ward, "MoltenCore");
            _game.Skip(1000f);
            PlayerLoop.Run(1f);
            Character troll = _game.AddCreature(new Vector3(5f, 0f, 0f), 200f);
            troll.m_damageModifiers.m_fire = HitData.DamageModifier.Resistant;

            // Each 100 hit adds a burn stack to the fire-resistant troll, and two stacks scale the
            // burn effect to 1.1.
            _piece.Damage(Hit(100f, troll));
            PlayerLoop.RunFrame(0.01f);
            _piece.Damage(Hit(100f, troll));
            PlayerLoop.RunFrame(0.01f);
            var burn = (MoltenBurn)troll.GetSEMan().GetStatusEffect(MoltenBurn.Hash);
            Assert.Equal(new Vector3(1.1f, 1.1f, 1.1f), burn.StartEffectInstances[0].transform.localScale);

            PlayerLoop.Run(1f);
            // The figures fit each stack burning 25 over 8 s: one second of two stacks takes 2 ×
            // 25/8, and after 9 s both are spent (200 → 150) and the effect is gone.
            Assert.Equal(200f - 2 * 25f / 8f, troll.GetHealth(), 2);
            PlayerLoop.Run(8f);
            Assert.Equal(150f, troll.GetHealth(), 2);
            Assert.False(troll.GetSEMan().HaveStatusEffect(MoltenBurn.Hash));

            // Wet, a single new stack takes only 25/8 + 25/8/3 before the effect is gone within 3
            // s.
            troll.GetSEMan().AddStatusEffect(SEMan.s_statusEffectWet);
            _piece.Damage(Hit(100f, troll));
            PlayerLoop.Run(3f);
            Assert.Equal(150f - 25f / 8f - 25f / 8f / 3f, troll.GetHealth(), 2);
            Assert.False(troll.GetSEMan().HaveStatusEffect(MoltenBurn.Hash));
        }

        [Fact]
        public void SplitSharesEvenlyWithinEachWardsCharge()
        {
            var shares = new float[3];
            // Splitting 30 over charges 2, 10 and 50: the first gives only 2, the 28 left is 14
            // each, the second stops at 10, so the third gives 18, and nothing is returned unpaid.
            Assert.Equal(0f, WardMath.Split(30f, new[] { 2f, 10f, 50f }, shares));
            Assert.Equal(new[] { 2f, 10f, 18f }, shares);
            // Charges 2 + 5 + 5 cover 12 of 20, so 8 comes back unpaid.
            Assert.Equal(8f, WardMath.Split(20f, new[] { 2f, 5f, 5f }, shares));
            // Charge and share arrays of different lengths, here 1 and 3, throw.
            Assert.Throws<System.ArgumentException>(() => WardMath.Split(1f, new[] { 1f }, shares));

            Assert.Equal(1f, WardMath.Holds(30f, 30f, 50f));
            Assert.Equal(0.75f, WardMath.Holds(10f, 20f, 50f), 5);
            // Zero in both first arguments counts as holding fully, 1.
            Assert.Equal(1f, WardMath.Holds(0f, 0f, 50f));

            // The low ward takes 0.75 of its even 50; the 12.5 it declines goes to the full one.
            var two = new float[2];
            Assert.Equal(0f, WardMath.SplitWithBleed(100f, new[] { 500f, 50f }, new[] { 100f, 10f }, 20f, 50f, two));
            Assert.Equal(new[] { 62.5f, 37.5f }, two);
            Assert.Equal(75f, WardMath.SplitWithBleed(100f, new[] { 500f, 50f }, new[] { 0f, 10f }, 20f, 100f, two));
        }

        [Fact]
        public void RetaliationReturnsStrikingShareAndWithFullTheirPartOfTheRest()
        {
            var kinds = new[] { StrikeKind.None, StrikeKind.Lightning, StrikeKind.Fire };
            var returned = new float[3];
            var strikes = new bool[3];
            // Only the Lightning and Fire wards strike, each returning its own 20. The Lightning
            // one, marked full, also gets 30, half of the 60 the None ward paid: 20 + 30 = 50.
            Retaliation.Returned(new[] { 60f, 20f, 20f }, kinds, new[] { false, true, false }, returned, strikes);
            Assert.Equal(new[] { 0f, 50f, 20f }, returned);
            Assert.Equal(new[] { false, true, true }, strikes);
            // Once the Lightning ward's share is 0 it returns nothing, and the Fire ward, now
            // full, takes all of the 60: 20 + 60 = 80.
            Retaliation.Returned(new[] { 60f, 0f, 20f }, kinds, new[] { false, true, true }, returned, strikes);
            Assert.Equal(new[] { 0f, 0f, 80f }, returned);
            // 100 ÷ 2 × 0.5 = 25.
            Assert.Equal(25f, Retaliation.StrikeDamage(100f, 2f, 0.5f));
        }

        [Fact]
        public void SplashBatchKeepsAttackersAndFramesApart()
        {
            var batch = new SplashBatch<string, string>();
            batch.Add("troll", 1, new[] { "a", "b" }, new[] { 10f, 20f });
            batch.Add("troll", 1, new[] { "a" }, new[] { 30f });
            batch.Add("troll", 2, new[] { "a" }, new[] { 5f });
            batch.Add("boar", 1, new[] { "a" }, new[] { 1f }, new[] { 0f, 4f, 0f }, new[] { false, true, false });
            var closed = new List<SplashBatch<string, string>.Splash>();
            // Taking frames before 2 closes both frame-1 splashes and leaves the troll's frame-2
            // one open.
            batch.TakeClosed(2, closed);

            Assert.Equal(1, batch.Open);
            var troll = closed.Single(splash => splash.Attacker == "troll");
            // The troll's frame-1 splash has two hits. Ward a paid 10 + 30 and ward b 20, so each
            // is charged its sum over two: a 40 ÷ 2 = 20, b 20 ÷ 2 = 10.
            Assert.Equal(new[] { "a:20", "b:10" }, troll.Charges().Select(pair => pair.Key + ":" + pair.Value));
            Assert.False(troll.StrikesBack(StrikeKind.Lightning));
            // Only the boar's add passes flags, with the Lightning slot set, so only its splash
            // strikes back with lightning.
            Assert.True(closed.Single(splash => splash.Attacker == "boar").StrikesBack(StrikeKind.Lightning));
        }

        [Fact]
        public void BurnStacksBurnEvenlyDropTheOldestAndRunFasterWhenWet()
        {
            var stacks = new BurnStacks();
            // The limit of 2 drops the oldest stack, the 8, when the third is added. The 4 and 40
            // left, each over 4 s, burn 1 + 10 = 11 in the first second.
            stacks.Add(8f, 4f, 2);
            stacks.Add(4f, 4f, 2);
            stacks.Add(40f, 4f, 2);
            Assert.Equal(2, stacks.Count);
            Assert.Equal(11f, stacks.Tick(1f, 1f), 4);
            // A tick with 6 as its second argument ends both stacks and yields 11 × 3 / 6, the 33
            // left divided by 6.
            Assert.Equal(11f * 3f / 6f, stacks.Tick(1f, 6f), 4);
            Assert.Equal(0, stacks.Count);
            // With a limit of 0 no stack is kept.
            stacks.Add(0f, 4f, 0);
            Assert.Equal(0, stacks.Count);
        }
    }
}
