/*
 * Burns enemies hit by a player who owns the marker component. A Harmony postfix on the projectile
 * hit RPC checks each hit that was not blocked. If the shooter has the marker and the target is a
 * living enemy, it applies damage over time to the target, scaled by gun damage, a config fraction
 * and the capped number of copies. It then adds or refreshes a visual component on the target.
 * That component tracks when the burn ends, draws a pulsing tint and falling glyphs until then,
 * and removes itself. Any exception is caught and logged, so it does not escape into the hit RPC.
 */
using UnityEngine;
using HarmonyLib;
using Photon.Pun;
using CrossverseCards.Cards;

namespace CrossverseCards.Sections.Matrix
{
    /// <summary>Your shots leave falling green code on whoever they hit; the code burns them over time and
    /// tints the target. The burn scales with the stacked copies (capped).</summary>
    public class MxCodeRain : MonoBehaviour { }

    [HarmonyPatch(typeof(ProjectileHit), "RPCA_DoHit")]
    internal static class MxCodeRainHitPatch
    {
        static void Postfix(ProjectileHit __instance, Vector2 hitPoint, Vector2 vel, int viewID, bool wasBlocked)
        {
            // Hits without a view id, and hits that were blocked, never burn.
            if (__instance == null || viewID == -1 || wasBlocked) { return; }
            try
            {
                Player owner = __instance.ownPlayer;
                if (owner == null || owner.GetComponent<MxCodeRain>() == null) { return; }
                PhotonView view = PhotonView.Find(viewID);
                Player target = view != null ? view.GetComponent<Player>() : null;
                // Skips self hits, teammates, and targets that are dead or lack data.
                if (target == null || target == owner || target.teamID == owner.teamID || target.data == null || target.data.dead) { return; }
                HealthHandler health = target.data.healthHandler;
                if (health == null) { return; }

                // The burn lasts between 0.25 and 20 seconds whatever the config says.
                float seconds = Mathf.Clamp(MxConfig.CodeSeconds.Value, 0.25f, 20f);
                // The tick interval is at most the burn time, so at least one tick happens; it is
                // at least 0.05 s.
                float interval = Mathf.Clamp(MxConfig.CodeInterval.Value, 0.05f, seconds);
                Gun gun = owner.data != null && owner.data.weaponHandler != null ? owner.data.weaponHandler.gun : null;
                // Fixed base damage that the gun scale, fraction and copy count multiply.
                const float ShotDamage = 55f;
                int copies = MxStack.Copies(owner, "Code Rain", MxConfig.CodeMax.Value);
                // Scale 1, fraction 0.5 and 2 copies give 55 × 1 × 0.5 × 2 = 55 damage; the result
                // is clamped to 0..500.
                float total = Mathf.Clamp(ShotDamage * CrossverseCards.Core.Technique.DamageScale(gun) * Mathf.Max(0f, MxConfig.CodeFraction.Value) * copies, 0f, 500f);
                // A zero fraction or zero copies yields nothing, so no burn or effect is started.
                if (total <= 0.01f) { return; }
                // Falls back to straight down when the bullet's velocity is near zero, which gives
                // the damage vector a direction.
                Vector2 dir = vel.sqrMagnitude > 0.01f ? vel.normalized : Vector2.down;
                // The damage is passed as a vector whose length is the total damage, pointing
                // along the hit direction.
                health.TakeDamageOverTime(dir * total, hitPoint, seconds, interval, Burn, null, owner, true);
                // Reuses any effect already on the target, so repeated hits extend a single tint.
                MxCodeRainFx fx = target.GetComponent<MxCodeRainFx>() ?? target.gameObject.AddComponent<MxCodeRainFx>();
                // Refresh can only push the end time later, never shorten it.
                fx.Refresh(seconds);
                if (CrossverseCards.Core.BodyVisibility.Visible(target))
                {
                    MxFx.CodeBurst(hitPoint, 5, 0.5f, MxColors.A(MxColors.Pale, 0.95f), 0.5f, 0.3f);
                }
                Util.Sfx.Play("mx_code", 0.4f, Random.Range(0.9f, 1.15f), 0f);
                MxLog.First("coderain", string.Format("Code Rain started burning an enemy for the first time ({0:0} damage over {1:0.0}s, {2} copies).", total, seconds, copies));
            }
            catch (System.Exception err)
            {
                MxLog.Warn("coderain", "Code Rain hit failed: " + err.Message);
            }
        }

        static readonly Color Burn = new Color(0.2f, 1f, 0.35f, 1f);
    }

    public class MxCodeRainFx : MonoBehaviour
    {
        private Player player;
        private float until;
        private float next;
        private SpriteRenderer tint;

        internal void Refresh(float seconds)
        {
            player = GetComponent<Player>();
            // Max keeps the later end, so a short hit cannot cut a longer burn's visuals.
            until = Mathf.Max(until, Time.time + seconds);
        }

        private void Update()
        {
            // Expiry is checked first, so once the burn ends the component removes itself even
            // while hidden.
            bool visible = Time.time < until && player != null && player.data != null && !player.data.dead && CrossverseCards.Core.BodyVisibility.Visible(player);
            if (Time.time >= until)
            {
                if (tint != null) { Destroy(tint.gameObject); }
                Destroy(this);
                return;
            }
            if (tint == null)
            {
                // The tint is created on first use and sorted with the body so it draws with the
                // player.
                tint = CrossverseCards.Core.Fx.MakeSprite("XV_MxCodeTint", Util.Visuals.GlowSprite, MxColors.A(MxColors.Green, 0.2f), 11, null);
                if (player != null) { CrossverseCards.Core.BodyVisibility.SortWithBody(player, tint, true); }
            }
            tint.enabled = visible;
            if (!visible) { return; }
            // The tint covers 3.2 times the player radius, and its alpha pulses between 0.10 and
            // 0.22.
            float r = Util.Players.Radius(player);
            Vector2 pos = player.transform.position;
            tint.transform.position = pos;
            float size = r * 3.2f;
            tint.transform.localScale = new Vector3(size, size, 1f);
            tint.color = MxColors.A(MxColors.Green, 0.16f + 0.06f * Mathf.Sin(Time.time * 12f));
            if (Time.time < next) { return; }
            // A new glyph appears at most every 0.045 s, roughly 22 per second, above the body and
            // falling down.
            next = Time.time + 0.045f;
            MxFx.Glyph(pos + new Vector2(Random.Range(-r * 1.1f, r * 1.1f), r * Random.Range(0.6f, 1.6f)), Vector2.down * Random.Range(4f, 7f),
                Random.Range(0.22f, 0.32f), MxColors.A(Random.value < 0.2f ? MxColors.Pale : MxColors.Green, 0.95f), Random.Range(0.35f, 0.55f), 0f);
        }

        private void OnDisable()
        {
            // Hides the tint while disabled, because Update no longer runs to update it.
            if (tint != null) { tint.enabled = false; }
        }

        private void OnDestroy()
        {
            // The tint is a separate object, so it is destroyed explicitly.
            if (tint != null) { Destroy(tint.gameObject); }
        }
    }
}
