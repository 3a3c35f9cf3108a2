// Stand-in for the MultiverseCards mod (another ROUNDS card mod), written from Crossverse Cards'
// callers only: its BepInEx plug-in and the gun-replacing weapon card "Azazel's Soul", whose effect
// component carries the method WEAPON FUSION patches by name (MultiverseCards.Kits.AzazelEffect.RPCA_Brimstone).
using System.Runtime.CompilerServices;
using BepInEx;
using MultiverseCards.Cards;
using UnboundLib.Cards;
using UnityEngine;
using WeaponKit;

namespace MultiverseCards
{
    [BepInPlugin(ModId, ModName, Version)]
    public class MultiversePlugin : BaseUnityPlugin
    {
        public const string ModId = "standin.rounds.multiversecards";
        public const string ModName = "MultiverseCards";
        public const string Version = "1.0.0";

        private void Start()
        {
            CustomCard.BuildCard<AzazelsSoulCard>();
            Logger.LogInfo("built Azazel's Soul");
        }
    }
}

namespace MultiverseCards.Cards
{
    public class AzazelsSoulCard : WeaponCard<Kits.AzazelEffect>
    {
        protected override string GetTitle() => "Azazel's Soul";
        protected override string GetDescription() => "Your gun fires brimstone: a thick blood beam to the first wall that hits every foe it crosses.";
        protected override CardInfoStat[] GetStats() => new[] { Stat("Beam Dmg", "30") };
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.EvilPurple;
    }
}

namespace MultiverseCards.Kits
{
    /// Azazel's Soul: every shot of the owner's gun is spent on a brimstone beam from the body along
    /// the aim.
    public class AzazelEffect : WeaponEffect
    {
        public float range = 20f, damage = 30f, halfWidth = 0.5f;

        protected override void Attack(GameObject bullet)
        {
            Destroy(bullet);
            Vector2 aim = Aim();
            RPCA_Brimstone(player.playerID, transform.position.x, transform.position.y, aim.x, aim.y);
        }

        /// The beam runs to the first terrain (or range) and hits every foe whose body it crosses.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RPCA_Brimstone(int playerID, float ox, float oy, float ax, float ay)
        {
            Player shooter = PlayerManager.instance.GetPlayerWithID(playerID);
            Vector2 origin = new Vector2(ox, oy), dir = new Vector2(ax, ay).normalized;
            RaycastHit2D wall = Physics2D.Raycast(origin, dir, range, LayerMask.GetMask("Default"));
            float length = wall ? wall.distance : range;
            foreach (Player p in PlayerManager.instance.players)
            {
                if (p == null || p == shooter || p.data.dead || (shooter != null && p.teamID == shooter.teamID)) continue;
                Vector2 rel = p.transform.position - (Vector3)origin;
                float along = Vector2.Dot(rel, dir);
                float radius = 0.5f * Mathf.Abs(p.transform.localScale.x);
                if (along < 0f || along > length + radius || (rel - dir * along).magnitude > halfWidth + radius) continue;
                p.data.healthHandler.CallTakeDamage(dir * damage, p.transform.position, gameObject, shooter);
            }
        }
    }
}
