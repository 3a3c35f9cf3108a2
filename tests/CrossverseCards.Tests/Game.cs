using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using UnboundLib;
using UnboundLib.GameModes;
using UnboundLib.Utils;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CrossverseCards.Tests
{
    /// <summary>Starts the plug-in once, the way the example does, and sets up fresh battles.</summary>
    internal static class Game
    {
        internal static string ConfigDir;
        internal static readonly System.Collections.Generic.List<string> Log = new System.Collections.Generic.List<string>();
        private static bool booted;

        internal static void Boot()
        {
            if (booted) return;
            booted = true;
            ConfigDir = Path.Combine(Path.GetTempPath(), "xv-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(ConfigDir);
            Paths.ConfigPath = ConfigDir;
            ManualLogSource.Sink = (level, source, text) => { lock (Log) Log.Add(level + ": " + text); };
            UnityEngine.Debug.Sink = text => { lock (Log) Log.Add(text); };
            new GameObject("PlayerManager").AddComponent<PlayerManager>();
            new GameObject("CardChoice").AddComponent<CardChoice>();
            new GameObject("MainCamera").AddComponent<MainCam>();
            new GameObject("Unbound").AddComponent<Unbound>();
            var loader = new GameObject("BepInEx_Manager");
            foreach (string mod in new[] { "RedRisingCards", "JJKCards", "MultiverseCards", "CrossverseCards" })
            {
                Assembly asm;
                try { asm = Assembly.Load(mod); }
                catch (FileNotFoundException) { continue; }
                foreach (Type t in asm.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                    loader.AddComponent(t);
            }
            Engine.Frame();
        }

        /// <summary>A fresh floor and two players (team 0 on the left, team 1 on the right).</summary>
        internal static (Player, Player) Fresh(float gap = 8f)
        {
            Boot();
            foreach (Player p in PlayerManager.instance.players.ToArray()) if (p != null) UnityEngine.Object.DestroyImmediate(p.gameObject);
            PlayerManager.instance.players.Clear();
            foreach (GameObject g in UnityEngine.Object.FindObjectsOfType<GameObject>().Where(g => g.name == "TestFloor")) UnityEngine.Object.DestroyImmediate(g);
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
