/*
 * Routes changes to a ward's store through the ward's ZDO owner. The owner applies them directly,
 * while any other machine sends an RPC whose handler, set up by Register, runs on the owner.
 * Drains, payments and fuel sent to a remote owner are also kept in a ledger for PendingSeconds,
 * so PendingFor and PendingFuelFor let this machine count them before the owner's update arrives.
 * Installs are always sent as an RPC, with no owner check.
 */
using System.Collections.Generic;
using UnityEngine;
using WardCores.Core;

namespace WardCores.Net
{
    internal static class WardRpc
    {
        private const string DrainRpc   = "wardcore_Drain";
        private const string PayRpc     = "wardcore_Pay";
        private const string InstallRpc = "wardcore_Install";
        private const string FeedRpc    = "wardcore_Feed";
        /// <summary>
        /// Both ledgers stop counting an entry once it is older than this, whether or not the owner
        /// acted on it.
        /// </summary>
        private const float PendingSeconds = 1f;

        // Amounts sent to the owner and not yet seen back, kept for PendingSeconds
        // so this machine can count them in the meantime.
        private static readonly Ledger Drains = new Ledger();
        private static readonly Ledger Feeds = new Ledger();

        private sealed class Ledger
        {
            // Each amount under the time it was sent at, oldest first; sends lost in
            // transit expire instead of holding a ward forever.
            private readonly Dictionary<ZDOID, List<KeyValuePair<float, float>>> _sent =
                new Dictionary<ZDOID, List<KeyValuePair<float, float>>>();

            internal void Add(ZDOID id, float amount)
            {
                if (!_sent.TryGetValue(id, out var times))
                {
                    times = new List<KeyValuePair<float, float>>();
                    _sent.Add(id, times);
                }
                // Stamped with Time.time, so entries go in oldest first and Sum can cut them by
                // age.
                times.Add(new KeyValuePair<float, float>(Time.time, amount));
            }

            internal float Sum(ZDOID id)
            {
                if (!_sent.TryGetValue(id, out var times)) return 0f;

                float cutoff = Time.time - PendingSeconds;
                // Pruning only happens when an id is summed: at Time.time 10.5 the cutoff is 9.5,
                // so an amount sent at 9.4 no longer counts and one sent at 9.6 still does.
                times.RemoveAll(entry => entry.Key < cutoff);
                if (times.Count == 0)
                {
                    // An id with nothing left is removed, so the dictionary does not keep idle
                    // wards.
                    _sent.Remove(id);
                    return 0f;
                }

                float sum = 0f;
                foreach (var entry in times) sum += entry.Value;
                return sum;
            }
        }

        internal static void Register(PrivateArea area, ZNetView nview)
        {
            // Each handler captures this area, so the RPC arguments only carry the amount, prefab
            // name or item count.
            nview.Register<float>(DrainRpc, (sender, amount) => WardStore.Drain(area, amount));
            nview.Register<float>(PayRpc, (sender, amount) => Pay(area, amount));
            nview.Register<string>(InstallRpc, (sender, prefab) => WardStore.Install(area, prefab));
            nview.Register<int>(FeedRpc, (sender, count) => WardStore.Feed(area, count));
        }

        internal static void SendDrain(PrivateArea area, float amount)
        {
            SendTake(area, amount, DrainRpc, WardStore.Drain);
        }

        internal static void SendPay(PrivateArea area, float amount)
        {
            SendTake(area, amount, PayRpc, Pay);
        }

        /// <summary>
        /// Besides charging the store, a payment is queued for the once-a-second drain number shown
        /// on this machine.
        /// </summary>
        private static void Pay(PrivateArea area, float amount)
        {
            WardStore.Pay(area, amount);
            Patches.NumbersPatch.AddPayment(area, amount);
        }

        private static void SendTake(PrivateArea area, float amount, string rpc, System.Action<PrivateArea, float> take)
        {
            var nview = area.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return;
            // On the owner the store is changed directly and nothing goes into the ledger.
            if (nview.IsOwner())
            {
                take(area, amount);
                return;
            }

            // Recorded before the RPC goes out, so PendingFor includes it on this machine straight
            // away.
            Drains.Add(nview.GetZDO().m_uid, amount);
            nview.InvokeRPC(rpc, amount);
        }

        internal static void SendInstall(PrivateArea area, string prefab)
        {
            area.GetComponent<ZNetView>().InvokeRPC(InstallRpc, prefab);
        }

        internal static void SendFeed(PrivateArea area, int count)
        {
            var nview = area.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return;
            if (nview.IsOwner())
            {
                WardStore.Feed(area, count);
                return;
            }
            // The ledger holds fuel seconds, not items: 2 items at 30 seconds each are recorded as
            // 60.
            Feeds.Add(nview.GetZDO().m_uid, count * Settings.FuelSecondsPerItem.Value);
            nview.InvokeRPC(FeedRpc, count);
        }

        internal static float PendingFor(ZDOID id) => Drains.Sum(id);

        internal static float PendingFuelFor(ZDOID id) => Feeds.Sum(id);
    }
}
