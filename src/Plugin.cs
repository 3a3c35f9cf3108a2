/*
 * A BepInEx plugin for Rounds that sets up the mod's settings, card sections and map support, then
 * forwards game-mode events to each section. Awake binds a sound volume setting and every
 * section's config, resets non-Meta values to their defaults when the stored config version is
 * older, initializes MapKit and applies Harmony patches. Start builds each section, starts MapKit
 * and registers battle-start and point-end hooks that call the sections in one fixed order.
 * Instance and Log are static and set in Awake, so they can be read by code that runs after it.
 */
using System.Collections;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using CrossverseCards.Core;
using CrossverseCards.Maps;
using CrossverseCards.Sections;
using HarmonyLib;
using UnboundLib;
using UnboundLib.GameModes;

namespace CrossverseCards
{
    /// <summary>
    /// Unbound is required to load; MapsExtended is a soft dependency, so the plugin still loads
    /// without it.
    /// </summary>
    [BepInDependency("com.willis.rounds.unbound", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("io.olavim.rounds.mapsextended", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInPlugin(ModId, ModName, Version)]
    [BepInProcess("Rounds.exe")]
    public class Plugin : BaseUnityPlugin
    {
        public const string ModId = "com.dalvovik.rounds.crossversecards";
        public const string ModName = "Crossverse Cards";
        public const string Version = "0.3.0";

        // TEST BUILD - everything common. Flip to false to restore real rarities.
        public const bool AllCommon = true;

        internal static Plugin Instance;
        internal static ManualLogSource Log;
        internal static ConfigEntry<float> SoundVolume;

        /// <summary>
        /// Raising this resets users whose stored version is lower: a new or older file reads 0,
        /// and 0 &lt; 1 triggers the reset.
        /// </summary>
        private const int ConfigVersion = 1;

        // Under the test flag every card binds Common regardless of entry.
        internal static CardInfo.Rarity Rarity(CardInfo.Rarity normal)
        {
            // Example: Rarity(Rare) returns Common while AllCommon is true, and Rare when it is
            // false.
            return AllCommon ? CardInfo.Rarity.Common : normal;
        }

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            SoundVolume = Config.Bind("Sound", "Volume", 1f,
                "Volume of this mod's sounds, on top of the game's SFX slider.");

            MarvelSection.BindConfig(Config);
            StarWarsSection.BindConfig(Config);
            MatrixSection.BindConfig(Config);
            HadesIISection.BindConfig(Config);
            HadesIIArcanaSection.BindConfig(Config);
            CrossoverSection.BindConfig(Config);
            FusionSection.BindConfig(Config);
            UpgradeSlot.BindConfig(Config);
            HandRules.BindConfig(Config);
            VanillaSlots.BindConfig(Config);

            // Every value above was just bound with this version's defaults. A mismatched
            // version resets this mod's non-meta values to the defaults and stamps the new version.
            var versionEntry = Config.Bind("Meta", "ConfigVersion", 0,
                "Internal. Lets updates reset tuned defaults.");
            if (versionEntry.Value < ConfigVersion)
            {
                var defs = new System.Collections.Generic.List<ConfigDefinition>(Config.Keys);
                foreach (ConfigDefinition def in defs)
                {
                    // Skipping Meta keeps the version entry from being reset to 0 before it is
                    // stamped below.
                    if (def.Section == "Meta") continue;
                    Config[def].BoxedValue = Config[def].DefaultValue;
                }
                versionEntry.Value = ConfigVersion;
                // Saving stores both the reset values and the new version, so the reset happens
                // only once per version bump.
                Config.Save();
            }

            MapKit.Init(this, Config, Logger, "CrossverseCards");
            new Harmony(ModId).PatchAll();

            Logger.LogWarning("TEST BUILD: every Crossverse card is Common.");
        }

        private void Start()
        {
            // Runs after Awake, so the values read here already reflect any reset above.
            MarvelSection.Build();
            StarWarsSection.Build();
            MatrixSection.Build();
            HadesIISection.Build();
            HadesIIArcanaSection.Build();
            CrossoverSection.Build();
            FusionSection.Build();
            MapKit.Start();

            // The handlers are coroutines, but both do their work at once and end with yield
            // break.
            GameModeManager.AddHook(GameModeHooks.HookBattleStart, OnBattleStart);
            GameModeManager.AddHook(GameModeHooks.HookPointEnd, OnPointEnd);
        }

        private IEnumerator OnBattleStart(IGameModeHandler gm)
        {
            MarvelSection.OnBattleStart();
            StarWarsSection.OnBattleStart();
            MatrixSection.OnBattleStart();
            HadesIISection.OnBattleStart();
            HadesIIArcanaSection.OnBattleStart();
            CrossoverSection.OnBattleStart();
            FusionSection.OnBattleStart();
            yield break;
        }

        private IEnumerator OnPointEnd(IGameModeHandler gm)
        {
            MarvelSection.OnPointEnd();
            StarWarsSection.OnPointEnd();
            MatrixSection.OnPointEnd();
            HadesIISection.OnPointEnd();
            HadesIIArcanaSection.OnPointEnd();
            CrossoverSection.OnPointEnd();
            FusionSection.OnPointEnd();
            yield break;
        }
    }
}
