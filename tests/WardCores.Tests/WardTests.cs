/*
 * Drives a ward end to end. Each test resets the shared world and places a fresh ward at the
 * origin, owned by the fixture's player. It then works the ward through hover text, core installs,
 * fuel feeding, charging over simulated time, switching and destruction, and checks messages,
 * inventory counts, drops and the charge kept in the ward's ZDO. PlayerLoop.Run advances game time
 * so that charge and fuel change as they would in play. The last two tests call WardMath and
 * WardStore directly to pin down the charging regimes, the time to a threshold and how fuel
 * seconds round to whole items.
 */
using System;
using System.Linq;
using UnityEngine;
using WardCores.Core;
using WardCores.Example;
using Xunit;

namespace WardCores.Tests
{
    [Collection("Game")]
    public sealed class WardTests
    {
        private readonly GameFixture _game;
        private readonly Player _owner;
        private readonly PrivateArea _ward;

        public WardTests(GameFixture game)
        {
            _game = game;
            _game.Reset();
            _owner = game.Player;
            // With default settings the new ward has a Surtling Core of 600 max and no fuel, as
            // the first hover test shows.
            _ward = Host.AddWard(_owner, Vector3.zero);
        }

        private Player Stranger() => Host.AddPlayer(2002L, "Stranger", new Vector3(1f, 0f, 0f));
        private ZDO Zdo => WardStore.Zdo(_ward);
        private float Energy => GameFixture.Energy(_ward);
        private string LastMessage => MessageHud.Shown.Last();
        private ItemDrop.ItemData Held(string prefab) =>
            _owner.GetInventory().GetAllItems().First(item => item.m_dropPrefab.name == prefab);

        [Fact]
        public void HoverShowsCoreChargeFuelStatusAndHintsForAPlayerWithAccess()
        {
            PlayerLoop.Run(5f);

            // 5 s at the default rate gives 30 of 600, that is 1 % of max per second.
            Assert.Equal(string.Join("\n",
                "Ward ( Active )",
                "Core: <sprite=\"wardcores.SurtlingCore\" index=0> Surtling Core",
                "Charge: <color=#5AB4FF>30 / 600 - 5%</color>",
                "Sap: 0 / 50",
                "Status: <color=#FFA64D>Ready - Protection 58%</color>",
                "[<color=yellow><b>1-8</b></color>] Use item",
                "[<color=yellow><b>Shift + E</b></color>] Add Sap"), _ward.GetHoverText());

            // For a player without access and in another language, the text is translated and the
            // hint lines are left out, so it ends with the status.
            Player.m_localPlayer = Stranger();
            Localization.instance.SetLanguage("German");
            string german = _ward.GetHoverText();
            Assert.Contains("\nLadung: ", german);
            Assert.EndsWith("\nStatus: <color=#FFA64D>Bereit - Schutz 58%</color>", german);
        }

        [Fact]
        public void HoverStatusTellsWhenAndWhetherAnOffWardCharges()
        {
            _ward.SetEnabled(false);
            PlayerLoop.Run(2f);
            Assert.Contains("Status: <color=#FF6E6E>Charging - 28s until ready - Protection 53%</color>", _ward.GetHoverText());

            // With no base recharge, the status names the fuel as the only way to charge. With no
            // fuel item either, the ward cannot charge and the Add hint disappears.
            Settings.RechargePercentPerSecond.Value = 0f;
            Assert.Contains("Status: <color=#FF6E6E>Charging - needs Sap - Protection 50%</color>", _ward.GetHoverText());
            Settings.FuelItem.Value = "";
            Assert.EndsWith("Status: <color=#FF6E6E>Not charging - Protection 50%</color>\n[<color=yellow><b>1-8</b></color>] Use item", _ward.GetHoverText());

            PlayerLoop.Run(1f);
            // The rate is raised after the run and the hover already reads full, so the charge is
            // evaluated with the rate current when it is read.
            Settings.RechargePercentPerSecond.Value = 50f;
            Assert.Contains("Status: <color=#7CDB7C>Ready - Protection 100%</color>", _ward.GetHoverText());
        }

        [Fact]
        public void InstallingACoreSwapsItThroughTheWardAndReturnsTheOldOne()
        {
            Player stranger = Stranger();
            Player.m_localPlayer = stranger;
            Host.Give(stranger, "Thunderstone", 1);
            // UseItem returns true even when it refuses, and the stranger keeps the stone.
            Assert.True(_ward.UseItem(stranger, stranger.GetInventory().GetAllItems()[0]));
            Assert.Equal("No access to this ward", LastMessage);
            Assert.Equal(1, stranger.GetInventory().CountItems("$item_thunderstone"));

            Player.m_localPlayer = _owner;
            Host.Give(_owner, "SurtlingCore", 2);
            Host.Give(_owner, "Thunderstone", 1);
            // Offering the core that is already installed is refused without taking it.
            Assert.True(_ward.UseItem(_owner, Held("SurtlingCore")));
            Assert.Equal("Surtling Core is already installed", LastMessage);
            Assert.True(_ward.UseItem(_owner, Held("Thunderstone")));
            Assert.Equal("Thunder Stone installed — charging", LastMessage);
            Assert.Equal(0, _owner.GetInventory().CountItems("$item_thunderstone"));
            // Neither Surtling Core given here was used, and the core replaced by the Thunderstone
            // did not come back into the inventory.
            Assert.Equal(2, _owner.GetInventory().CountItems("$item_surtlingcore"));

            Host.Give(_owner, "Sap", 1);
            Assert.True(_ward.Interact(_owner, false, true));
            PlayerLoop.Run(1f);
            Host.Give(_owner, "Sap", 50 * 31);
            Assert.True(_ward.UseItem(_owner, Held("SurtlingCore")));
            Assert.Equal("Surtling Core installed — charging", LastMessage);
            Assert.Equal(0f, Energy);
            // Energy restarts at 0 with the new core while the fuel carries over: 60 s of Sap
            // minus the 1 s that burned.
            Assert.Equal(59f, WardStore.FuelSeconds(Zdo, WardStore.Now()), 3);
            Assert.Equal("Thunderstone(Clone)", ItemDrop.s_instances.Single().gameObject.name);
            // The replaced Thunderstone is dropped in the world one unit above the player, who
            // stands at (2, 0, 0).
            Assert.Equal(new Vector3(2f, 1f, 0f), ItemDrop.s_instances.Single().transform.position);

            // The fuel item is not a core, so UseItem declines it.
            Assert.False(_ward.UseItem(_owner, Held("Sap")));
        }

        [Fact]
        public void FeedingAddsOneFuelItemWithAccessStockAndRoom()
        {
            Player.m_localPlayer = Stranger();
            Assert.False(_ward.Interact(Player.m_localPlayer, false, true));
            Assert.Equal("No access to this ward", LastMessage);
            Player.m_localPlayer = _owner;
            Assert.False(_ward.Interact(_owner, false, true));
            Assert.Equal("Out of Sap", LastMessage);

            Host.Give(_owner, "Sap", 5);
            Settings.FuelCapacity.Value = 2;
            Assert.True(_ward.Interact(_owner, false, true));
            Assert.Equal("Adding Sap", LastMessage);
            // A held feed is refused right after a feed and accepted again after 0.25 s.
            Assert.False(_ward.Interact(_owner, true, true));
            PlayerLoop.Run(0.25f);
            Assert.True(_ward.Interact(_owner, true, true));
            Assert.False(_ward.Interact(_owner, false, true));
            // Capacity 2 is reached, so 3 of the 5 Sap remain, and the two items give 2 m of fuel
            // at 60 s each.
            Assert.Equal("Can't add more Sap", LastMessage);
            Assert.Equal(3, _owner.GetInventory().CountItems("$item_sap"));
            Assert.Contains("\nSap: 2 / 2 - 2m 0s\n", _ward.GetHoverText());

            Settings.FuelItem.Value = "";
            // Without a fuel item, the same interaction switches the ward instead and turns it
            // off.
            Assert.True(_ward.Interact(_owner, false, true));
            Assert.False(_ward.IsEnabled());
        }

        [Fact]
        public void WardRechargesRunsEmptySwitchesOffAndBackOnAtTheThreshold()
        {
            PlayerLoop.Run(10f);
            // 10 s at 6 per second, which is 1 % of 600.
            Assert.Equal(60f, Energy, 2);
            WardStore.Drain(_ward, 20f);
            PlayerLoop.Run(4f);
            Assert.Equal(46f, Energy, 2);
            Host.Give(_owner, "Sap", 1);
            _ward.Interact(_owner, false, true);
            PlayerLoop.Run(2f);
            Assert.Equal(46f + 3f + 12f, Energy, 2);

            WardStore.Drain(_ward, 1000f);
            Assert.False(_ward.IsEnabled());
            Assert.True(WardStore.IsDepleted(Zdo));
            // A stranger's interaction does not grant access to the drained ward.
            _ward.Interact(Stranger(), false, false);
            Assert.False(_ward.IsPermitted(2002L));

            // Below the threshold the owner's interaction leaves the ward off and only clears the
            // depleted flag; a second interaction sets it again.
            Assert.True(_ward.Interact(_owner, false, false));
            Assert.False(_ward.IsEnabled());
            Assert.False(WardStore.IsDepleted(Zdo));
            _ward.Interact(_owner, false, false);
            Assert.True(WardStore.IsDepleted(Zdo));

            // 20 s of charging later the ward is on again and the depleted flag is clear.
            PlayerLoop.Run(20f);
            Assert.True(_ward.IsEnabled());
            Assert.False(WardStore.IsDepleted(Zdo));
            _ward.Interact(_owner, false, false);
            Assert.False(_ward.IsEnabled());
        }

        [Fact]
        public void DestroyedWardDropsItsCoreAndWholeFuelItems()
        {
            Host.Give(_owner, "Thunderstone", 1);
            Host.Give(_owner, "Sap", 3);
            _ward.UseItem(_owner, Held("Thunderstone"));
            for (int i = 0; i < 3; i++) _ward.Interact(_owner, false, true);
            PlayerLoop.Run(1f);
            _ward.Interact(_owner, false, false);

            var hit = new HitData();
            hit.m_damage.m_blunt = 1000f;
            // 1000 blunt damage destroys the ward.
            _ward.GetComponent<WearNTear>().Damage(hit);

            Assert.Empty(PrivateArea.m_allAreas);
            // Three Sap were fed and 1 s burned, leaving 179 s, which rounds down to 2 whole
            // items; the installed Thunderstone drops as well.
            Assert.Equal(new[] { "Thunderstone x1", "Sap x2" },
                ItemDrop.s_instances.Select(drop => drop.gameObject.name.Replace("(Clone)", "") + " x" + drop.m_itemData.m_stack));
        }

        [Fact]
        public void RechargeRegimesAndTimeToThreshold()
        {
            long s = TimeSpan.TicksPerSecond;
            var rule = new RechargeRule(1f, 1f, 0.5f);
            // 4 s of cooldown at half rate with fuel (8), then 2 s fuelled and 4 s on base alone.
            Charge charge = WardMath.At(new StoredCharge(0f, 6f, 0L, 4 * s), 10 * s, 100f, rule);
            // The cooldown runs at half of base plus fuel, 1 per second for 4 s, and burns 4 fuel.
            // The last 2 fuel last 2 s at 2 per second. Then 4 s follow at base 1 per second.
            Assert.Equal(4f + 4f + 4f, charge.Energy, 3);
            Assert.Equal(0f, charge.Fuel, 3);
            // From 99 the gap of 1 fills in 0.5 s at 2 per second and burns 0.5 fuel; a full ward
            // burns no more, so 49.5 remains.
            Assert.Equal(100f, WardMath.At(new StoredCharge(99f, 50f, 0L, 0L), 10 * s, 100f, rule).Energy);
            Assert.Equal(49.5f, WardMath.At(new StoredCharge(99f, 50f, 0L, 0L), 10 * s, 100f, rule).Fuel, 3);
            // With cooldown factor 0 nothing charges until the cooldown ends at 10 s, and no fuel
            // is burned in the meantime.
            Assert.Equal(5f, WardMath.At(new StoredCharge(0f, 5f, 0L, 10 * s), 10 * s, 100f, new RechargeRule(1f, 1f, 0f)).Fuel);

            // Half of base 2 during the cooldown gives 4 in 4 s, and the other 26 up to the
            // threshold of 30 take 13 s at 2 per second.
            Assert.Equal(4d + 13d, WardMath.SecondsUntil(new StoredCharge(0f, 0f, 0L, 4 * s), 0L, 100f, new RechargeRule(2f, 1f, 0.5f), 30f), 6);
            Assert.Equal(0d, WardMath.SecondsUntil(new StoredCharge(30f, 0f, 0L, 0L), 0L, 100f, rule, 30f));
            // No base rate and 5 fuel seconds add at most 5, short of 30, so the threshold is
            // never reached.
            Assert.True(double.IsPositiveInfinity(WardMath.SecondsUntil(new StoredCharge(0f, 5f, 0L, 0L), 0L, 100f, new RechargeRule(0f, 1f, 1f), 30f)));
        }

        [Fact]
        public void FuelItemsRoundBurningUpAndWholeDown()
        {
            // At 60 s per Sap, 90 s is 1.5 items: 2 when the burning one counts, 1 whole one.
            Assert.Equal(2, WardStore.FuelItems(90f, true));
            Assert.Equal(1, WardStore.FuelItems(90f, false));
            // Values a hair off 120 s count as exactly 2 items either way.
            Assert.Equal(2, WardStore.FuelItems(120.00001f, true));
            Assert.Equal(2, WardStore.FuelItems(119.99999f, false));
            Assert.Equal(0, WardStore.FuelItems(0f, true));
        }
    }
}
