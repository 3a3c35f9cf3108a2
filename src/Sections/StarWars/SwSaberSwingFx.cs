/*
 * Draws a saber sweeping an arc for a player's attack, keeping at most one per player in a static
 * registry keyed by player ID. Show destroys any earlier swing, builds a new object with the sweep
 * angles, plays sounds and draws an arc flash when the body is visible. Update ages the swing,
 * eases the blade from a0 to a1 and leaves trails until its life ends or the player dies.
 * OnDestroy frees the blade and removes the registry entry only if it still points at this swing.
 */
using System.Collections.Generic;
using UnityEngine;
using CrossverseCards.Core;
using CrossverseCards.Util;

namespace CrossverseCards.Sections.StarWars;

/// <summary>The cosmetic everyone sees for an attack: one saber sweeping one clean arc.
/// Only one stands per player at a time; a new swing replaces the previous one. The blade is
/// hidden while the player's body is not visible.</summary>
public class SwSaberSwingFx : MonoBehaviour
{
    private static readonly Dictionary<int, SwSaberSwingFx> ByPlayer = new Dictionary<int, SwSaberSwingFx>();

    private Player player;
    private SwBlade blade;
    private Color color;
    private bool hot;
    private float reach;
    private float life;
    private float age;
    private float a0;
    private float a1;
    private float trailTimer;

    /// <summary>Shows the owner's swing for a window. Called by saber techniques as they strike.</summary>
    internal static void Show(Player p, Vector2 aim, float reach, float window, Color color, bool hot)
    {
        if (p == null) return;
        if (ByPlayer.TryGetValue(p.playerID, out SwSaberSwingFx old) && old != null)
            Destroy(old.gameObject);

        var go = new GameObject("XV_SwSaberSwing");
        var f = go.AddComponent<SwSaberSwingFx>();
        f.player = p;
        f.color = color;
        f.hot = hot;
        f.reach = reach;
        // The extra 0.1 s past the window leaves time for the fade-out.
        f.life = window + 0.1f;
        float aimAngle = Mathf.Atan2(aim.y, aim.x) * Mathf.Rad2Deg;
        float side = aim.x >= 0f ? 1f : -1f;
        // The sweep spans 210° and passes from top to bottom through the aim. Aiming right (0°)
        // runs from 105° to -105°, and aiming left (180°) runs from 75° to 285°.
        f.a0 = aimAngle + 105f * side;
        f.a1 = aimAngle - 105f * side;
        f.blade = new SwBlade(19, withHilt: true);
        ByPlayer[p.playerID] = f;

        // The arc and flash only appear when the body is visible, but the sounds play either way.
        if (BodyVisibility.Visible(p))
        {
            Vector2 center = p.transform.position;
            float scale = SwAim.Scale(p);
            Fx.Spawn(SwSprites.Arc, center, aimAngle, reach * 1.7f, reach * 2.15f, SwColors.A(color, 0.55f), 0.24f, 15);
            Fx.Flash(center + aim * 0.6f * scale, 1.4f * scale, SwColors.A(color, 0.6f), 0.14f);
        }
        Sfx.Play("sw_ignite", 0.45f, Random.Range(0.96f, 1.06f));
        Sfx.Play("sw_swing", 0.8f, Random.Range(0.94f, 1.08f));
    }

    internal static void ClearAll()
    {
        // Iterates over a copy of the values, then clears the dictionary outright.
        foreach (var fx in new List<SwSaberSwingFx>(ByPlayer.Values))
            if (fx != null) Destroy(fx.gameObject);
        ByPlayer.Clear();
    }

    private static float Smooth(float v)
    {
        v = Mathf.Clamp01(v);
        // Smoothstep easing, so 0.5 gives 0.5 and 0.25 gives 0.15625.
        return v * v * (3f - 2f * v);
    }

    private void Update()
    {
        age += Time.deltaTime;
        if (player == null || player.data == null || player.data.dead || age >= life)
        {
            Destroy(gameObject);
            return;
        }
        if (!BodyVisibility.Visible(player))
        {
            blade.Hide();
            return;
        }
        // The sweep starts 0.02 s in and finishes at 0.19 s. At age 0.105 the input is 0.5, so the
        // blade is halfway.
        float t = Smooth((age - 0.02f) / 0.17f);
        float angle = Mathf.Lerp(a0, a1, t) * Mathf.Deg2Rad;
        // Fades in over 0.06 s and out over the last 0.09 s. The 0.58 floor on the end keeps the
        // blade beyond the 0.55 hilt offset.
        float fade = Mathf.Min(Mathf.Clamp01(age / 0.06f), Mathf.Clamp01((life - age) / 0.09f));
        float scale = SwAim.Scale(player);
        Vector2 c = player.transform.position;
        Vector2 aim = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
        Vector2 hilt = c + aim * 0.55f * scale;
        Vector2 end = c + aim * Mathf.Max(0.58f * scale, reach * fade);
        float width = 0.15f * scale * (hot ? 1.2f : 1f);
        blade.Draw(hilt, end, width, color, 1f, hot, 0.5f * scale);
        // Trails only appear mid-sweep, at most one every 0.012 s.
        if (t > 0.02f && t < 0.98f)
        {
            trailTimer -= Time.deltaTime;
            if (trailTimer <= 0f)
            {
                trailTimer = 0.012f;
                Fx.Beam(hilt, end, width * 3.2f, SwColors.A(color, 0.3f), 0.14f);
            }
        }
    }

    private void OnDestroy()
    {
        blade?.Destroy();
        // Show registers the new swing before the old one's deferred destroy runs. This check
        // stops the old swing from removing the new swing's entry.
        if (player != null && ByPlayer.TryGetValue(player.playerID, out SwSaberSwingFx cur) && ReferenceEquals(cur, this))
            ByPlayer.Remove(player.playerID);
    }
}
