/*
 * Boots the plugin once and checks its start-up work. The sound volume setting is bound and the
 * mod's config file is written to the config folder. Exactly 95 cards are registered across the
 * seven crossover categories, including one sample from several of them. At least one hook is
 * registered for battle start and one for point end.
 */
using System.Linq;
using UnboundLib.GameModes;
using UnboundLib.Utils;
using Xunit;

namespace CrossverseCards.Tests
{
    public class StartTests
    {
        [Fact]
        public void PluginStartsBindsConfigBuildsCardsAndRegistersHooks()
        {
            Game.Boot();
            Assert.NotNull(Plugin.SoundVolume);
            Assert.True(System.IO.File.Exists(System.IO.Path.Combine(Game.ConfigDir, Plugin.ModId + ".cfg")));
            var sections = new[] { "MARVEL", "STAR WARS", "THE MATRIX", "HADES II", "HADES II ARCANA", "CROSSOVER", "WEAPON FUSION" };
            var ours = CardManager.cards.Values.Where(c => sections.Contains(c.category)).Select(c => c.cardInfo.cardName).ToList();
            Assert.Equal(95, ours.Count);
            Assert.Contains("Force Push", ours);
            Assert.Contains("Infinity Gauntlet", ours);
            Assert.Contains("Pulse Crescent", ours);
            Assert.True(GameModeManager.HookCount(GameModeHooks.HookBattleStart) >= 1);
            Assert.True(GameModeManager.HookCount(GameModeHooks.HookPointEnd) >= 1);
        }
    }
}
