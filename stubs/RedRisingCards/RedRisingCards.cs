// Stand-in for the RedRisingCards mod (another ROUNDS card mod), written from Crossverse Cards'
// callers only: its BepInEx plug-in and two gun-replacing weapon cards, "Razor" and "Pulse Fist",
// whose effect components carry the methods WEAPON FUSION patches by name
// (RedRisingCards.Effects.RazorEffect.OwnerSwing / OnJavelinSpawned, PulseFistEffect.OnFired).
using System.Runtime.CompilerServices;
using BepInEx;
using Photon.Pun;
using RedRisingCards.Cards;
using UnboundLib.Cards;
using UnityEngine;
using WeaponKit;

namespace RedRisingCards
{
    [BepInPlugin(ModId, ModName, Version)]
    public class RedRisingPlugin : BaseUnityPlugin
    {
        public const string ModId = "standin.rounds.redrisingcards";
        public const string ModName = "RedRisingCards";
        public const string Version = "1.0.0";

        private void Start()
        {
            CustomCard.BuildCard<RazorCard>();
            CustomCard.BuildCard<PulseFistCard>();
            Logger.LogInfo("built Razor, Pulse Fist");
        }
    }
}

namespace RedRisingCards.Cards
{
    public class RazorCard : WeaponCard<Effects.RazorEffect>
    {
        protected override string GetTitle() => "Razor";
        protected override string GetDescription() => "Your gun becomes a razor: attacks slash in front of you; every third slash throws it as a javelin.";
        protected override CardInfoStat[] GetStats() => new[] { Stat("Slash Dmg", "40"), Stat("Javelin Dmg", "60") };
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.DestructiveRed;
    }

    public class PulseFistCard : WeaponCard<Effects.PulseFistEffect>
    {
        protected override string GetTitle() => "Pulse Fist";
        protected override string GetDescription() => "Your gun becomes a pulse fist: attacks punch a short pulse that charges up between shots.";
        protected override CardInfoStat[] GetStats() => new[] { Stat("Pulse Dmg", "15-60"), Stat("Full Charge", "1.5s") };
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.FirepowerYellow;
    }
}

namespace RedRisingCards.Effects
{
    /// Razor: each attack swings (OwnerSwing); every third swing also throws a javelin.
    public class RazorEffect : WeaponEffect
    {
        public float reach = 2.5f, swingDamage = 40f, javelinDamage = 60f, javelinSpeed = 40f;
        public int throwEvery = 3;
        private int swings;

        protected override void Attack(GameObject bullet)
        {
            Destroy(bullet);
            Vector2 aim = Aim();
            OwnerSwing(aim);
            if (++swings % throwEvery != 0) return;
            var javelin = new GameObject("RR_Javelin");
            javelin.layer = LayerMask.NameToLayer("Projectile");
            javelin.transform.position = (Vector2)transform.position + aim * 0.8f;
            javelin.AddComponent<PhotonView>();
            javelin.AddComponent<ProjectileHit>();
            javelin.AddComponent<MoveTransform>();
            OnJavelinSpawned(javelin);
        }

        /// The slash: every enemy within reach and 60 degrees of the aim is cut.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OwnerSwing(Vector2 aim)
        {
            foreach (Player p in PlayerManager.instance.players)
            {
                if (!Enemy(p)) continue;
                Vector2 to = p.transform.position - transform.position;
                if (to.magnitude <= reach && Vector2.Angle(aim, to) <= 60f)
                    p.data.healthHandler.CallTakeDamage(aim.normalized * swingDamage, p.transform.position, gameObject, player);
            }
        }

        /// Arms the thrown razor: owner, damage, and a flight along the aim.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnJavelinSpawned(GameObject bullet)
        {
            var hit = bullet.GetComponent<ProjectileHit>();
            hit.ownPlayer = player;
            hit.ownWeapon = gameObject;
            hit.damage = javelinDamage;
            var move = bullet.GetComponent<MoveTransform>();
            move.velocity = Aim() * javelinSpeed;
            move.gravity = 10f;
            bullet.transform.rotation = Quaternion.FromToRotation(Vector3.right, move.velocity);
        }
    }

    /// Pulse Fist: charge builds over 1.5 s; each attack punches a pulse along the aim whose reach and
    /// damage grow with the charge, then the charge is spent.
    public class PulseFistEffect : WeaponEffect
    {
        public float chargeTime = 1.5f, reach = 3f, minDamage = 15f, maxDamage = 60f, push = 1500f;
        private float charge;

        private void Update() { if (!data.dead) charge = Mathf.Clamp01(charge + Time.deltaTime / chargeTime); }

        protected override void Attack(GameObject bullet)
        {
            Destroy(bullet);
            OnFired();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnFired()
        {
            Vector2 aim = Aim();
            float range = reach * (0.5f + 0.5f * charge);
            foreach (RaycastHit2D h in Physics2D.RaycastAll(transform.position, aim, range, LayerMask.GetMask("Default", "Player")))
            {
                if (h.collider.gameObject.layer == 0) break; // a wall stops the pulse
                Player p = h.collider.GetComponentInParent<Player>();
                if (!Enemy(p)) continue;
                p.data.healthHandler.CallTakeDamage(aim * Mathf.Lerp(minDamage, maxDamage, charge), h.point, gameObject, player);
                p.data.healthHandler.TakeForce(aim * push * charge, ForceMode2D.Impulse, false, false, 0.2f);
                break;
            }
            charge = 0f;
        }
    }
}
