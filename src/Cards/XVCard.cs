/*
 * Base class that each card here builds on: SetupCard applies AllowMultiple to the card info, then
 * calls the Stats hook with the gun, stat modifiers and block. Art, rarity and mod name come from
 * the abstract Art and Section strings and the NormalRarity property. Rarity passes through
 * Plugin.Rarity rather than being returned directly. Ensure and Drop give subclasses add-once and
 * remove-if-present helpers for player components.
 */
using UnityEngine;
using UnboundLib.Cards;
using CrossverseCards.Util;

namespace CrossverseCards.Cards {
public abstract class XVCard : CustomCard {
    protected abstract string Art { get; }
    protected abstract string Section { get; }

    protected virtual CardInfo.Rarity NormalRarity
        => CardInfo.Rarity.Uncommon;
    protected virtual bool AllowMultiple => false;

    public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers, Block block)
    {
        // Defaults to false, so a card can be picked only once unless a subclass overrides
        // AllowMultiple.
        cardInfo.allowMultiple = AllowMultiple;
        Stats(gun, statModifiers, block);
    }
    /// <summary>
    /// Empty by default, so cards without stat changes need not override it.
    /// </summary>
    protected virtual void Stats(Gun gun, CharacterStatModifiers stats, Block block) { }

    protected override GameObject GetCardArt() => CardArt.Get(Art);
    protected override CardInfo.Rarity GetRarity() => Plugin.Rarity(NormalRarity);
    public override string GetModName() => Section;

    // Add a component to a player only if it does not already have one.
    protected static T Ensure<T>(Player p) where T : Component
    {
        T c = p.gameObject.GetComponent<T>();
        if (c is null) c = p.gameObject.AddComponent<T>();
        return c;
    }

    // Remove a component from a player if it has one.
    protected static void Drop<T>(Player p) where T : Component
    {
        T c = p.gameObject.GetComponent<T>();
        if (c != null) Component.DestroyImmediate(c);
    }
}
}
