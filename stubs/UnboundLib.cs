// Stand-in for UnboundLib (UnboundLib, .Cards, .Networking, .GameModes, .Utils): card building and
// registry, game-mode hooks and RPCs, only the members the mod calls. Offline: there are no other
// clients, so RPC_Others reaches nobody.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnboundLib.Utils;
using UnityEngine;

namespace UnboundLib
{
    /// <summary>Offline: no other clients, so RPC_Others reaches nobody.</summary>
    public static class NetworkingManager
    {
        public static void RPC_Others(Type targetType, string methodName, params object[] data) { }
    }

    /// <summary>The UnboundLib plug-in's own object; its hooks are in GameModeManager.</summary>
    public class Unbound : MonoBehaviour
    {
        public static Unbound Instance;

        /// <summary>The game's own cards are registered under "Vanilla".</summary>
        private void Awake()
        {
            Instance = this;
            if (CardChoice.instance != null)
                foreach (CardInfo c in CardChoice.instance.cards) UnboundLib.Utils.CardManager.Add(c, "Vanilla");
        }
    }
}

namespace UnboundLib.Cards
{
    public abstract class CustomCard : MonoBehaviour
    {
        public CardInfo cardInfo;
        public Gun gun;
        public ApplyCardStats cardStats;
        public CharacterStatModifiers statModifiers;
        public Block block;

        public virtual void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers) { }
        public virtual void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers, Block block)
            => SetupCard(cardInfo, gun, cardStats, statModifiers);
        public virtual void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) { }
        public virtual void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) { }
        protected abstract string GetTitle();
        protected abstract string GetDescription();
        protected abstract CardInfo.Rarity GetRarity();
        protected abstract CardInfoStat[] GetStats();
        protected abstract CardThemeColor.CardThemeColorType GetTheme();
        protected abstract GameObject GetCardArt();
        public virtual string GetModName() => "Modded";

        /// <summary>Makes the card object, runs SetupCard, fills CardInfo from the getters and registers it.</summary>
        public static void BuildCard<T>() where T : CustomCard => BuildCard<T>(null);
        public static void BuildCard<T>(Action<CardInfo> callback) where T : CustomCard
        {
            // The card is built on a new bare object with freshly added components, unlike
            // UnboundLib, which copies the game's template card, so no template art, layout or
            // defaults exist here.
            var go = new GameObject(typeof(T).Name);
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.SetActive(false);
            CardInfo info = go.AddComponent<CardInfo>();
            Gun gun = go.AddComponent<Gun>();
            ApplyCardStats stats = go.AddComponent<ApplyCardStats>();
            CharacterStatModifiers mods = go.AddComponent<CharacterStatModifiers>();
            Block block = go.AddComponent<Block>();
            T card = go.AddComponent<T>();
            card.cardInfo = info;
            card.gun = gun;
            card.cardStats = stats;
            card.statModifiers = mods;
            card.block = block;
            card.SetupCard(info, gun, stats, mods, block);
            info.cardName = card.GetTitle();
            info.cardDestription = card.GetDescription();
            info.rarity = card.GetRarity();
            info.cardStats = card.GetStats() ?? new CardInfoStat[0];
            info.colorTheme = card.GetTheme();
            info.cardArt = card.GetCardArt();
            go.name = "__" + card.GetModName() + "__" + info.cardName;
            CardManager.Add(info, card.GetModName());
            callback?.Invoke(info);
        }
    }
}

namespace UnboundLib.Utils
{
    public class Card
    {
        public string category;
        public bool enabled = true;
        public CardInfo cardInfo;
        public Card(string category, CardInfo cardInfo) { this.category = category; this.cardInfo = cardInfo; }
    }

    /// <summary>Every built card by its object's name, with the mod that built it; active cards join the card choice.</summary>
    public static class CardManager
    {
        public static Dictionary<string, Card> cards = new Dictionary<string, Card>();

        public static void Add(CardInfo info, string category)
        {
            cards[info.gameObject.name] = new Card(category, info);
            if (CardChoice.instance != null)
                CardChoice.instance.cards = CardChoice.instance.cards.Where(c => c != null && c.gameObject.name != info.gameObject.name).Append(info).ToArray();
        }

        public static CardInfo GetCardInfoWithName(string cardName)
            => cards.Values.Select(c => c.cardInfo).FirstOrDefault(c => c.cardName == cardName);
    }
}

namespace UnboundLib.GameModes
{
    public interface IGameModeHandler { }

    public static class GameModeHooks
    {
        public const string HookBattleStart = "BattleStart";
        public const string HookPointEnd = "PointEnd";
    }

    /// <summary>Hooks by name; the host triggers them around battles and points.</summary>
    public static class GameModeManager
    {
        private static readonly Dictionary<string, List<Func<IGameModeHandler, IEnumerator>>> hooks = new Dictionary<string, List<Func<IGameModeHandler, IEnumerator>>>();

        public static void AddHook(string key, Func<IGameModeHandler, IEnumerator> action)
        {
            if (!hooks.TryGetValue(key, out var list)) hooks[key] = list = new List<Func<IGameModeHandler, IEnumerator>>();
            list.Add(action);
        }

        public static int HookCount(string key) => hooks.TryGetValue(key, out var list) ? list.Count : 0;

        /// <summary>Runs every hook of that name to its end.</summary>
        public static void TriggerHook(string key)
        {
            if (!hooks.TryGetValue(key, out var list)) return;
            foreach (var hook in list.ToArray())
            {
                // Each hook gets null as its game-mode handler. Nested enumerators are stepped
                // straight through in this loop, so any waits a hook yields take no time. In
                // UnboundLib, TriggerHook is itself a coroutine that the game mode yields, and it
                // passes the current handler.
                IEnumerator e = hook(null);
                var stack = new Stack<IEnumerator>();
                stack.Push(e);
                while (stack.Count > 0)
                {
                    if (!stack.Peek().MoveNext()) { stack.Pop(); continue; }
                    if (stack.Peek().Current is IEnumerator nested) stack.Push(nested);
                }
            }
        }
    }
}


namespace UnboundLib.Networking
{
    [AttributeUsage(AttributeTargets.Method)]
    public class UnboundRPC : Attribute { }
}
