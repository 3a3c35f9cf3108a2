// Stand-in for the MultiverseCards mod (another ROUNDS card mod), written from Crossverse Cards'
// callers only: its BepInEx plug-in and the gun-replacing weapon card "Azazel's Soul", whose effect
// component carries the method WEAPON FUSION patches by name (MultiverseCards.Kits.AzazelEffect.RPCA_Brimstone).
using System.Runtime.CompilerServices;
using BepInEx;
using MultiverseCards.Cards;
using UnboundLib.Cards;
using UnityEngine;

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
    /// A weapon card: it locks the gun to its default (brimstone replaces it) and puts the effect on
    /// the player who picks it.
    public class AzazelsSoulCard : CustomCard
    {
        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            gun.lockGunToDefault = true;
            cardInfo.allowMultiple = false;
        }
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            if (player.GetComponent<Kits.AzazelEffect>() == null) player.gameObject.AddComponent<Kits.AzazelEffect>();
        }
        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            var effect = player.GetComponent<Kits.AzazelEffect>();
            if (effect != null) Destroy(effect);
        }
        protected override string GetTitle() => "Azazel's Soul";
        protected override string GetDescription() => "Your gun fires brimstone: a thick blood beam to the first wall that hits every foe it crosses.";
        protected override CardInfoStat[] GetStats() => new[] { new CardInfoStat { positive = true, stat = "Beam Dmg", amount = "30" } };
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Rare;
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.EvilPurple;
        protected override GameObject GetCardArt() => null;
        public override string GetModName() => MultiversePlugin.ModName;
    }
}

namespace MultiverseCards.Kits
{
    /// Azazel's Soul: every shot of the owner's gun is spent on a brimstone beam from the body along
    /// the aim.
    public class AzazelEffect : MonoBehaviour
    {
        public float range = 20f, damage = 30f, halfWidth = 0.5f;
        private Player player;
        private CharacterData data;
        private Gun gun;

        private void Awake() { player = GetComponent<Player>(); data = GetComponent<CharacterData>(); }
        private void OnEnable()
        {
            gun = data != null && data.weaponHandler != null ? data.weaponHandler.gun : null;
            if (gun != null) gun.ShootPojectileAction += Shot;
        }
        private void OnDisable() { if (gun != null) gun.ShootPojectileAction -= Shot; gun = null; }

        private void Shot(GameObject bullet)
        {
            Destroy(bullet);
            if (data.dead) return;
            Vector2 aim = data.input != null ? (Vector2)data.input.aimDirection : Vector2.zero;
            if (aim.sqrMagnitude < 0.01f) aim = data.aimDirection;
            if (aim.sqrMagnitude < 0.01f) aim = Vector2.right;
            aim = aim.normalized;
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
