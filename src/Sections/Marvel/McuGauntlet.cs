/*
 * A block by the local, living holder spends a one-time snap that takes a clamped fraction of each
 * enemy's current health. The snap runs locally and is sent by RPC to the other clients, so every
 * client runs McuSnap with the same player ID and fraction. McuSnap draws the effects and deals
 * the damage. UsedThisPoint is shared by the card instances and the RPC handler, and it lets a
 * player snap only once. A Harmony postfix on CardChoice's random draw rerolls the Infinity
 * Gauntlet away from a picker who holds too few stones.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using CrossverseCards.Core;
using CrossverseCards.Util;
using HarmonyLib;
using UnityEngine;
using UnboundLib;
using UnboundLib.Networking;

namespace CrossverseCards.Sections.Marvel
{
    // The Infinity Gauntlet: once per point, a block takes a part of every enemy's current
    // health. The card is only offered once the picker holds enough of the stones.
    public class McuGauntlet : BlockTechnique, IMcuGauge
    {
        /// <summary>
        /// Holds the player IDs that have already snapped. It is static, so the gauge, OnBlock and
        /// the RPC handler all read the same set.
        /// </summary>
        internal static readonly HashSet<int> UsedThisPoint = new HashSet<int>();

        public int GaugeOrder { get { return 90; } }
        public int GaugeCount { get { return 1; } }
        /// <summary>
        /// The single gauge pip stays lit until the snap is spent.
        /// </summary>
        public int GaugeLit { get { return Used ? 0 : 1; } }
        public Color GaugeColor { get { return McuColors.Gold; } }
        private bool Used { get { return player != null && UsedThisPoint.Contains(player.playerID); } }

        protected override void Started() { McuHud.Ensure(player); }

        protected override void OnBlock()
        {
            // Only the owning client decides to snap; the other clients learn of it through the
            // RPC.
            if (!IsLocal || !Alive || Used) return;

            bool anyEnemy = false;
            // Only checks that at least one enemy exists. With no enemy the snap is not spent.
            foreach (Player e in McuNet.Enemies(player)) { anyEnemy = true; break; }
            if (!anyEnemy) return;

            // The clamp keeps a snap from taking all of current health. For example, 0.5 against
            // an enemy at 80 health takes 40.
            float fraction = Mathf.Clamp(McuCfg.IgFraction.Value, 0f, 0.99f);
            McuSnap(player.playerID, fraction);
            if (Players.Networked) NetworkingManager.RPC_Others(typeof(McuGauntlet), nameof(McuSnap), player.playerID, fraction);
            McuLog.Once("snap", "Infinity Gauntlet snapped (" + (fraction * 100f).ToString("0") + "% of every enemy's current health; once per point).");
        }

        [UnboundRPC]
        public static void McuSnap(int playerID, float fraction)
        {
            Player c = Players.ById(playerID);
            if (c == null) return;
            // HashSet.Add returns false for an ID already present. A second block or a repeated
            // RPC therefore stops here, before any effect or damage.
            bool first = UsedThisPoint.Add(playerID);
            if (!first) return;

            Vector2 at = c.transform.position;
            Sfx.Play("mcu_snap", 1f, 1f, 0f);
            Fx.Flash(at, 9f, McuColors.A(McuColors.PaleGold, 0.85f), 0.35f);
            Fx.Ring(at, 0.5f, 18f, McuColors.A(McuColors.Gold, 1f), 0.55f);
            Fx.Ring(at, 0.5f, 12f, McuColors.A(Color.white, 0.9f), 0.4f);
            Color[] gems = { McuColors.Purple, McuColors.Space, McuColors.Red, new Color(1f, 0.6f, 0.1f), McuColors.Time, new Color(1f, 0.9f, 0.2f) };
            for (int i = 0; i < gems.Length; i++)
            {
                // Places six gems 60 degrees apart, starting straight above, each 1.6 units from
                // the holder.
                float a = (90f + i * 60f) * Mathf.Deg2Rad;
                Vector2 off = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * 1.6f;
                Fx.Spawn(McuSprites.Gem, at + off, 0f, 0.3f, 1.1f, gems[i], 0.55f, 20);
            }
            Fx.Shake(Vector2.down * 2f);

            foreach (Player e in McuNet.Enemies(c))
            {
                HealthHandler h = e.data.healthHandler;
                if (h == null) continue;
                // The loss scales with current, not maximum, health. An enemy at 30 health with a
                // fraction of 0.5 loses 15.
                float loss = e.data.health * fraction;
                Vector2 hitAt = e.transform.position;

                // Losses of 0.01 or less skip the damage call. A failing damage call is logged,
                // and the sand and flash still play.
                if (loss > 0.01f)
                    try { h.TakeDamage(Vector2.down * loss, hitAt, null, c, false, true); } catch (Exception ex) { McuLog.Warn("Snap damage", ex); }

                // A spray of sand from each enemy.
                for (int k = 0; k < 26; k++)
                {
                    Vector2 o = UnityEngine.Random.insideUnitCircle * Players.Radius(e);
                    Color sand = Color.Lerp(new Color(0.55f, 0.42f, 0.3f), new Color(0.85f, 0.75f, 0.6f), UnityEngine.Random.value);
                    Fx.Spark(hitAt + o, new Vector2(UnityEngine.Random.Range(2f, 7f), UnityEngine.Random.Range(1f, 5f)), 0.14f, sand, UnityEngine.Random.Range(0.6f, 1.2f), 17);
                }
                Fx.Flash(hitAt, 3f, McuColors.A(McuColors.Gold, 0.7f), 0.3f);
            }
        }
    }

    // Keeps the Infinity Gauntlet out of a draw until the picker holds enough stones; the draw is
    // rerolled instead.
    [HarmonyPatch(typeof(CardChoice), "GetRanomCard")]
    internal static class McuGauntletGatePatch
    {
        /// <summary>
        /// Used to draw again from inside the postfix.
        /// </summary>
        private static readonly MethodInfo Original = AccessTools.Method(typeof(CardChoice), "GetRanomCard");
        private static readonly FieldInfo PickerTypeField = AccessTools.Field(typeof(CardChoice), "pickerType");
        /// <summary>
        /// A reroll calls the patched method, which runs this postfix again. The flag makes that
        /// nested run return at once.
        /// </summary>
        private static bool rerolling;

        // The picker by team when picking per team, else by player.
        private static Player Picker(CardChoice cc)
        {
            PlayerManager manager = PlayerManager.instance;
            if (cc == null || manager == null || manager.players == null) return null;
            int target = cc.pickrID;
            if (target < 0) return null;
            // Reads pickerType by reflection. A value of 0 is treated as picking by team, and the
            // picker is then the first player in that team.
            object type = PickerTypeField != null ? PickerTypeField.GetValue(cc) : null;
            if (type != null && Convert.ToInt32(type) == 0)
            {
                Player[] players = manager.GetPlayersInTeam(target);
                return players == null || players.Length == 0 ? null : players[0];
            }
            // Otherwise pickrID is used as an index into the player list, with a lookup by ID as
            // the fallback.
            if (target < manager.players.Count && manager.players[target] != null) return manager.players[target];
            return Players.ById(target);
        }

        /// <summary>
        /// Counts distinct stones, from 0 to 3; extra copies of a stone do not add.
        /// </summary>
        internal static int Stones(Player p)
        {
            int n = 0;
            if (CardGate.Has(p, "Power Stone")) n++;
            if (CardGate.Has(p, "Space Stone")) n++;
            if (CardGate.Has(p, "Time Stone")) n++;
            return n;
        }
        private static bool Allowed(CardInfo info, Player p)
        {
            if (info == null || p == null || info.cardName != "Infinity Gauntlet") return true;
            // The required count is clamped to 1 through 3. A setting of 5 acts as 3, and a
            // setting of 0 acts as 1.
            return Stones(p) >= Mathf.Clamp(McuCfg.IgStones.Value, 1, 3);
        }

        private static void Postfix(CardChoice __instance, ref GameObject __result)
        {
            if (rerolling || Original == null || __instance == null || __result == null) return;
            rerolling = true;
            try
            {
                Player picker = Picker(__instance);
                if (picker == null) return;
                // Allows at most 60 rerolls. If every draw is still the Gauntlet, the last draw
                // stands. A null redraw keeps the previous result.
                for (int attempts = 0; attempts < 60 && __result != null; attempts++)
                {
                    if (Allowed(__result.GetComponent<CardInfo>(), picker)) break;
                    GameObject fresh = Original.Invoke(__instance, null) as GameObject;
                    if (fresh == null) break;
                    __result = fresh;
                }
            }
            catch (Exception ex) { McuLog.Warn("Gauntlet gate", ex); }
            finally { rerolling = false; }
        }
    }
}
