using System;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using UnboundLib.GameModes;
using UnboundLib.Utils;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CrossverseCards.Tests
{
    /// <summary>Starts the plug-in once through the example's own start, and sets up fresh battles.</summary>
    internal static class Game
    {
        internal static string ConfigDir;
        private static bool booted;

        internal static void Boot()
        {
            if (booted) return;
            booted = true;
            ConfigDir = Path.Combine(Path.GetTempPath(), "xv-tests-" + Guid.NewGuid().ToString("N"));
            Host.Boot(ConfigDir, true);
            ManualLogSource.Sink = (level, source, text) => { };
            UnityEngine.Debug.Sink = text => { };
            HealthHandler.OnDamaged = null;
            HealthHandler.OnHealed = null;
            HealthHandler.OnDied = HealthHandler.OnRevived = null;
            AudioSource.OnPlay = null;
        }

        /// <summary>A fresh floor and two players (team 0 on the left, team 1 on the right), with the
        /// random rolls seeded so a test does not depend on the tests before it.</summary>
        internal static (Player, Player) Fresh(float gap = 8f, int seed = 1)
        {
            Boot();
            UnityEngine.Random.InitState(seed);
            foreach (Player p in PlayerManager.instance.players.ToArray()) if (p != null) UnityEngine.Object.DestroyImmediate(p.gameObject);
            PlayerManager.instance.players.Clear();
            foreach (GameObject g in UnityEngine.Object.FindObjectsOfType<GameObject>().Where(g => g.name == "TestFloor")) UnityEngine.Object.DestroyImmediate(g);
            // Bullets of earlier tests (homing birds fly on) are gone with their battle.
            foreach (MoveTransform m in UnityEngine.Object.FindObjectsOfType<MoveTransform>()) UnityEngine.Object.DestroyImmediate(m.gameObject);
            var floor = new GameObject("TestFloor");
            floor.transform.position = new Vector3(0f, -5f, 0f);
            floor.transform.localScale = new Vector3(80f, 2f, 1f);
            floor.AddComponent<BoxCollider2D>();
            Player a = PlayerManager.instance.CreatePlayer(0, new Vector2(-gap / 2f, -3.5f));
            Player b = PlayerManager.instance.CreatePlayer(1, new Vector2(gap / 2f, -3.5f));
            GameModeManager.TriggerHook(GameModeHooks.HookPointEnd);
            GameModeManager.TriggerHook(GameModeHooks.HookBattleStart);
            Frames(2);
            return (a, b);
        }

        internal static CardInfo Card(string title)
            => CardManager.cards.Values.Select(c => c.cardInfo).First(c => c.cardName == title);

        /// <summary>Gives cards through the game's pick path.</summary>
        internal static void Give(Player p, params string[] titles)
        {
            foreach (string t in titles) Card(t).GetComponent<ApplyCardStats>().Pick(p.playerID);
        }

        internal static void Frames(int n)
        {
            for (int i = 0; i < n; i++) Engine.Frame();
        }

        internal static void Aim(Player from, Player at)
            => from.data.input.aimDirection = ((Vector2)(at.transform.position - from.transform.position)).normalized;
    }
}
