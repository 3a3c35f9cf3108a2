// Shared by the three weapon-mod stand-ins (RedRisingCards, JJKCards, MultiverseCards), compiled into
// each: a card that puts its effect on the picker, the gun-replacing weapon card built on it, and the
// effect base that turns every shot of the owner's gun into the weapon's attack.
using UnboundLib.Cards;
using UnityEngine;

namespace WeaponKit
{
    /// A card that puts its effect on the player who picks it, and takes it off when the card goes.
    public abstract class EffectCard<T> : CustomCard where T : Component
    {
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            if (player.GetComponent<T>() == null) player.gameObject.AddComponent<T>();
        }
        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            T effect = player.GetComponent<T>();
            if (effect != null) Destroy(effect);
        }
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Rare;
        protected override GameObject GetCardArt() => null;
        public override string GetModName() => GetType().Assembly.GetName().Name;
        protected static CardInfoStat Stat(string stat, string amount) => new CardInfoStat { positive = true, stat = stat, amount = amount };
    }

    /// A weapon card: it locks the gun to its default (the weapon replaces it) and puts its effect
    /// on the player who picks it.
    public abstract class WeaponCard<T> : EffectCard<T> where T : Component
    {
        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers)
        {
            gun.lockGunToDefault = true;
            cardInfo.allowMultiple = false;
        }
    }

    /// On the player: every shot of the owner's gun goes through the weapon.
    public abstract class WeaponEffect : MonoBehaviour
    {
        protected Player player;
        protected CharacterData data;
        private Gun gun;

        protected virtual void Awake() { player = GetComponent<Player>(); data = GetComponent<CharacterData>(); }
        private void OnEnable()
        {
            gun = data != null && data.weaponHandler != null ? data.weaponHandler.gun : null;
            if (gun != null) gun.ShootPojectileAction += Shot;
        }
        private void OnDisable() { if (gun != null) gun.ShootPojectileAction -= Shot; gun = null; }
        private void Shot(GameObject bullet) { if (!data.dead) Attack(bullet); }
        /// The weapon's attack for one shot; a weapon that replaces the bullet destroys it.
        protected abstract void Attack(GameObject bullet);

        protected Vector2 Aim()
        {
            Vector2 a = data.input != null ? (Vector2)data.input.aimDirection : Vector2.zero;
            if (a.sqrMagnitude < 0.01f) a = data.aimDirection;
            return a.sqrMagnitude < 0.01f ? Vector2.right : a.normalized;
        }
        protected bool Enemy(Player p) => p != null && p != player && !p.data.dead && p.teamID != player.teamID;
    }
}
