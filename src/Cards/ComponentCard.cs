using UnityEngine;

namespace CrossverseCards.Cards
{
    /// <summary>A card that adds its component to the player, once, and drops it with the last copy.</summary>
    public abstract class ComponentCard<T> : XVCard where T : Component
    {
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
            HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            if (player != null) Ensure<T>(player);
        }

        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
            HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            if (player == null || data == null) return;
            // The host takes the card out of currentCards before it calls this.
            int copies = 0;
            foreach (CardInfo c in data.currentCards)
                if (c != null && c.cardName == cardInfo.cardName) copies++;
            if (copies == 0) Drop<T>(player);
        }
    }

    /// <summary>A stats-only card: its stats come from Stats(), it adds nothing to the player.</summary>
    public abstract class StatCard : XVCard
    {
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
            HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) { }

        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data,
            HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) { }
    }
}
