// Stand-in for the JJKCards mod (another ROUNDS card mod), written from Crossverse Cards' callers
// only: its BepInEx plug-in and two gun-replacing weapon cards, "Black Bird" and "Energy Discharge",
// whose effect components carry the methods WEAPON FUSION patches by name
// (JJKCards.Kits.BlackBirdEffect.MakeBird, DischargeEffect.RPCA_Beam); and the card "Infinity", the
// partner of CROSSOVER's Limitless Spoon, whose effect slows the enemy bullets that come near its holder.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using JJKCards.Cards;
using UnboundLib.Cards;
using UnityEngine;
using WeaponKit;

namespace JJKCards
{
    [BepInPlugin(ModId, ModName, Version)]
    public class JJKPlugin : BaseUnityPlugin
    {
        public const string ModId = "standin.rounds.jjkcards";
        public const string ModName = "JJKCards";
        public const string Version = "1.0.0";

        private void Start()
        {
            CustomCard.BuildCard<BlackBirdCard>();
            CustomCard.BuildCard<EnergyDischargeCard>();
            CustomCard.BuildCard<InfinityCard>();
            Logger.LogInfo("built Black Bird, Energy Discharge, Infinity");
        }
    }
}

namespace JJKCards.Cards
{
    public class BlackBirdCard : WeaponCard<Kits.BlackBirdEffect>
    {
        protected override string GetTitle() => "Black Bird";
        protected override string GetDescription() => "Your bullets become black birds: they fly without falling and steer toward the nearest foe.";
        protected override CardInfoStat[] GetStats() => new[] { Stat("Damage", "+25%"), Stat("Homing", "Yes") };
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.EvilPurple;
    }

    public class EnergyDischargeCard : WeaponCard<Kits.DischargeEffect>
    {
        protected override string GetTitle() => "Energy Discharge";
        protected override string GetDescription() => "Your gun fires an instant beam to the first wall, hitting the first foe on it.";
        protected override CardInfoStat[] GetStats() => new[] { Stat("Beam Dmg", "35"), Stat("Range", "25") };
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.TechWhite;
    }

    public class InfinityCard : EffectCard<Kits.InfinityEffect>
    {
        protected override string GetTitle() => "Infinity";
        protected override string GetDescription() => "Enemy bullets slow down as they come near you: the nearer, the slower.";
        protected override CardInfoStat[] GetStats() => new[] { Stat("Slowing field", "6") };
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.TechWhite;
    }
}

namespace JJKCards.Kits
{
    /// Black Bird: each shot's bullet becomes a bird.
    public class BlackBirdEffect : WeaponEffect
    {
        public float speed = 30f, damageMultiplier = 1.25f, turnDegrees = 180f;

        protected override void Attack(GameObject bullet) => MakeBird(bullet);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MakeBird(GameObject bullet)
        {
            bullet.name = "JJK_BlackBird";
            var move = bullet.GetComponent<MoveTransform>();
            move.gravity = 0f;
            move.velocity = move.velocity.normalized * speed;
            bullet.GetComponent<ProjectileHit>().damage *= damageMultiplier;
            bullet.AddComponent<BirdFlight>().Set(player, turnDegrees);
        }
    }

    /// Steers a bird toward the nearest living foe.
    public class BirdFlight : MonoBehaviour
    {
        private Player owner;
        private float turn;
        internal void Set(Player p, float degreesPerSecond) { owner = p; turn = degreesPerSecond; }

        private void Update()
        {
            var move = GetComponent<MoveTransform>();
            Player target = null;
            float best = float.MaxValue;
            foreach (Player p in PlayerManager.instance.players)
            {
                if (p == null || p == owner || p.data.dead || (owner != null && p.teamID == owner.teamID)) continue;
                float d = (p.transform.position - transform.position).sqrMagnitude;
                if (d < best) { best = d; target = p; }
            }
            if (move == null || target == null) return;
            Vector3 want = (target.transform.position - transform.position).normalized * move.velocity.magnitude;
            move.velocity = Vector3.RotateTowards(move.velocity, want, turn * Mathf.Deg2Rad * Time.deltaTime, 0f);
        }
    }

    /// Energy Discharge: each shot is an instant beam from the hand along the aim to the first terrain
    /// (or 25 units); the bullet is spent.
    public class DischargeEffect : WeaponEffect
    {
        public float range = 25f, damage = 35f, width = 0.3f;

        protected override void Attack(GameObject bullet)
        {
            Destroy(bullet);
            Vector2 aim = Aim();
            Vector2 origin = (Vector2)transform.position + aim * 0.6f;
            RaycastHit2D wall = Physics2D.Raycast(origin, aim, range, LayerMask.GetMask("Default"));
            Vector2 end = wall ? wall.point : origin + aim * range;
            RPCA_Beam(player.playerID, origin.x, origin.y, end.x, end.y, 1f, width);
        }

        /// The beam: the first foe whose body it crosses takes damage scaled by power.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RPCA_Beam(int playerID, float ox, float oy, float ex, float ey, float power, float width)
        {
            Player shooter = PlayerManager.instance.GetPlayerWithID(playerID);
            Vector2 origin = new Vector2(ox, oy), line = new Vector2(ex, ey) - origin;
            foreach (RaycastHit2D h in Physics2D.RaycastAll(origin, line, line.magnitude + width, LayerMask.GetMask("Player")))
            {
                Player p = h.collider.GetComponentInParent<Player>();
                if (p == null || p == shooter || p.data.dead || (shooter != null && p.teamID == shooter.teamID)) continue;
                p.data.healthHandler.CallTakeDamage(line.normalized * damage * power, h.point, gameObject, shooter);
                break;
            }
        }
    }

    /// Infinity: an enemy bullet within radius of the holder is held to the speed it came in at,
    /// times its share of the radius, so it slows the nearer it gets.
    public class InfinityEffect : MonoBehaviour
    {
        public float radius = 6f;
        private Player player;
        private readonly Dictionary<MoveTransform, float> entrySpeed = new Dictionary<MoveTransform, float>();

        private void Awake() => player = GetComponent<Player>();

        private void Update()
        {
            foreach (MoveTransform move in FindObjectsOfType<MoveTransform>())
            {
                Player owner = move.GetComponent<ProjectileHit>()?.ownPlayer;
                if (owner != null && owner.teamID == player.teamID) continue;
                float dist = Vector2.Distance(move.transform.position, transform.position);
                if (dist > radius) { entrySpeed.Remove(move); continue; }
                if (!entrySpeed.TryGetValue(move, out float speed)) entrySpeed[move] = speed = move.velocity.magnitude;
                float cap = speed * dist / radius;
                if (move.velocity.magnitude > cap) move.velocity = move.velocity.normalized * cap;
            }
            foreach (MoveTransform gone in entrySpeed.Keys.Where(m => m == null).ToList()) entrySpeed.Remove(gone);
        }
    }
}
