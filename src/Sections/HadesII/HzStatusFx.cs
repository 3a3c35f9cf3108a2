/*
 * Draws a player's status effects each LateUpdate from values read from HzState. The effects are a
 * row of icons above the body, an ice block while frozen, a frost glow while chilled or frozen,
 * drifting embers while scorched, and a cord to the player the body is hitched to. Pop makes an
 * icon pulse and plays a throttled sound, and the pulses fade on their own. Sprites are made the
 * first time they are needed and then reused. They are hidden when the body isn't visible or the
 * component is disabled, and destroyed along with the component.
 */
using System;
using System.Collections.Generic;
using CrossverseCards.Core;
using CrossverseCards.Util;
using UnityEngine;

namespace CrossverseCards.Sections.HadesII;

// THE BOON STATUS STRIP — what the row over a body is saying.
public class HzStatusFx : MonoBehaviour
{
    /// <summary>
    /// Indexed by HzPop value. The pop slots used below are 0 heart, 1 snow, 2 sun, 3 eye, 4 flame
    /// and 5 charm.
    /// </summary>
    private static readonly string[] Sounds = { "h2_heart", "h2_chill", "h2_daze", "h2_hitch", "h2_scorch", "h2_charm" };
    private static readonly float[] SoundGap = { 0.6f, 0.25f, 0.5f, 0.8f, 0.3f, 0.6f };

    private readonly float[] pop = new float[6];
    /// <summary>
    /// Starting at -9 lets the first pop of each kind play its sound at once.
    /// </summary>
    private readonly float[] lastSound = new float[6] { -9f, -9f, -9f, -9f, -9f, -9f };
    private Player player;
    private SpriteRenderer heart, snow, sun, eye, flame, charm, ice, frost, cord;
    private readonly List<SpriteRenderer> row = new List<SpriteRenderer>();
    private float nextFlame;

    internal static HzStatusFx Ensure(Player p) => p.GetComponent<HzStatusFx>() ?? p.gameObject.AddComponent<HzStatusFx>();

    /// <summary>
    /// The pulse is always set, but the sound is skipped while within that kind's SoundGap of the
    /// last one.
    /// </summary>
    internal void Pop(HzPop kind)
    {
        int i = (int)kind;
        pop[i] = 1f;
        if (Time.time - lastSound[i] < SoundGap[i]) return;
        lastSound[i] = Time.time;
        // Chill pitch rises by 0.04 per stack, so 3 stacks give 1.02. Other kinds get a random
        // pitch.
        float pitch = kind == HzPop.Chill ? 0.9f + 0.04f * HzState.ChillStacks(player) : UnityEngine.Random.Range(0.95f, 1.08f);
        Sfx.Play(Sounds[i], 0.42f, pitch, 0f);
    }

    private void Awake() => player = GetComponent<Player>();

    private SpriteRenderer Make(string name, Sprite s, int order)
        => Fx.MakeSprite("XV_Hz" + name, s, Color.white, order);

    private void LateUpdate()
    {
        if (player == null) return;
        if (!BodyVisibility.Visible(player)) { Hide(); return; }

        float weak = HzState.WeakAmount(player);
        int chill = HzState.ChillStacks(player);
        float daze = HzState.DazeChance(player);
        int hitch = HzState.HitchedBy(player);
        int scorch = HzState.ScorchStacks(player, out bool frostfire);
        bool charmed = HzState.Charmed(player);
        float frozen = HzState.FreezeLeft(player);

        // The icon scale never drops below 0.8, so icons stay readable on small bodies.
        float s = Mathf.Max(0.8f, Mathf.Abs(transform.lossyScale.x));
        float rad = Players.Radius(player);
        Vector2 c = transform.position;

        // A pop of 1 fades to 0 in about a third of a second.
        for (int i = 0; i < pop.Length; i++) pop[i] = Mathf.MoveTowards(pop[i], 0f, Time.deltaTime * 3f);

        row.Clear();
        // Icons are added to the row in this call order, which sets their left-to-right order.
        // While charmed, the heart and sun icons are suppressed.
        Show(ref charm, "Charm", HzSprites.CharmIcon, charmed);
        Show(ref heart, "Heart", HzSprites.Heart, weak > 0f && !charmed);
        Show(ref sun, "Sun", HzSprites.Sun, daze > 0f && !charmed);
        Show(ref snow, "Snow", HzSprites.Snow, chill > 0);
        Show(ref flame, "Flame", HzSprites.Flame, scorch > 0);
        // A hitch value of -1 or below means no mark. 0 and above is the marked player's ID.
        Show(ref eye, "Eye", HzSprites.Eye, hitch >= 0);

        float y = c.y + 1.55f * s;
        for (int i = 0; i < row.Count; i++)
        {
            SpriteRenderer r = row[i];
            // Icons are centred on the body, spaced 0.55 × s apart. With three icons they sit at
            // −0.55 s, 0 and +0.55 s.
            float x = c.x + (i - (row.Count - 1) * 0.5f) * 0.55f * s;
            r.transform.position = new Vector3(x, y + 0.05f * Mathf.Sin(Time.time * 4f + i), 0f);

            float scale = 0.42f * s;
            Quaternion rot = Quaternion.identity;
            if (r == heart)
                scale *= 1f + 0.12f * Mathf.Sin(Time.time * 9f) + pop[0] * 0.6f;
            else if (r == charm)
                scale *= 1.1f + 0.12f * Mathf.Sin(Time.time * 7f) + pop[5] * 0.6f;
            else if (r == snow)
            {
                scale *= 0.8f + 0.05f * chill + pop[1] * 0.5f;
                rot = Quaternion.Euler(0f, 0f, Time.time * 40f);
            }
            else if (r == sun)
            {
                scale *= 1f + pop[2] * 0.5f;
                rot = Quaternion.Euler(0f, 0f, -Time.time * 70f);
            }
            else if (r == flame)
            {
                // The flame grows with scorch stacks, capped at 10, and is the only icon tinted
                // here.
                scale *= 0.85f + 0.05f * Mathf.Min(scorch, 10) + pop[4] * 0.4f;
                r.color = frostfire ? HzColors.Frostfire : Color.white;
            }
            else if (r == eye)
                scale *= 1f + pop[3] * 0.6f;

            r.transform.localScale = new Vector3(scale, scale, 1f);
            r.transform.rotation = rot;
            // Other icons are reset to white so that no stale tint stays on them.
            if (r != flame) r.color = Color.white;
        }

        // FROZEN: the body in a block of ice, until the timer's up.
        if (frozen > 0f)
        {
            if (ice == null) ice = Make("Ice", HzSprites.IceBlock, 27);
            ice.enabled = true;
            ice.transform.position = c;
            // The wobble amplitude grows with the remaining freeze.
            float wob = rad * 3.1f * (1f + 0.04f * Mathf.Sin(Time.time * 20f) * frozen);
            ice.transform.localScale = new Vector3(wob, wob, 1f);
            ice.color = new Color(1f, 1f, 1f, 0.55f + 0.4f * frozen);
        }
        else if (ice != null) ice.enabled = false;

        // CHILL SHIVER: blue, and stronger with the stacks.
        if (chill > 0 || frozen > 0f)
        {
            if (frost == null)
            {
                frost = Fx.MakeSprite("XV_HzFrost", Visuals.GlowSprite, HzColors.Ice, 12);
                BodyVisibility.SortWithBody(player, frost, false);
            }
            frost.enabled = true;
            frost.transform.position = c;
            float sz = rad * 3.4f;
            frost.transform.localScale = new Vector3(sz, sz, 1f);
            // Clamped to at least 1 so that the division below never divides by zero. With full at
            // 5 and chill at 2, the alpha is 0.31.
            int full = Mathf.Max(1, HzCfg.DemStacks.Value);
            frost.color = HzColors.A(HzColors.Ice, frozen > 0f ? 0.55f : 0.15f + 0.4f * Mathf.Clamp01((float)chill / full));
        }
        else if (frost != null) frost.enabled = false;

        // EMBER: flame licks off the body, Frostfire's cold for half of them.
        if (scorch > 0 && Time.time >= nextFlame)
        {
            // The spawn interval shrinks from 0.2 s toward 0.05 s as stacks approach 10. Five
            // stacks give 0.125 s.
            nextFlame = Time.time + Mathf.Lerp(0.2f, 0.05f, Mathf.Clamp01(scorch / 10f));
            Vector2 origin = c + new Vector2(UnityEngine.Random.Range(-rad, rad), UnityEngine.Random.Range(-rad * 0.6f, rad * 0.3f));
            Color tint = frostfire
                ? (UnityEngine.Random.value < 0.5f ? HzColors.Frostfire : HzColors.Ice)
                : (UnityEngine.Random.value < 0.5f ? HzColors.Flame : HzColors.Amber);
            Fx.Drift(HzSprites.Flame, origin, new Vector2(UnityEngine.Random.Range(-0.4f, 0.4f), UnityEngine.Random.Range(2.5f, 4f)),
                UnityEngine.Random.Range(0.3f, 0.5f) * s, HzColors.A(tint, 0.9f), 0.45f, 0f, 16);
        }

        // HITCH: a thin live cord to whoever's marked for the hit.
        Player mark = hitch >= 0 ? Players.ById(hitch) : null;
        // The cord is hidden when no player has that ID or when the marked body isn't visible.
        if (mark != null && BodyVisibility.Visible(mark))
        {
            if (cord == null) cord = Fx.MakeSprite("XV_HzCord", Fx.BeamSprite, HzColors.Violet, 11);
            cord.enabled = true;
            Fx.Stretch(cord, c, mark.transform.position, 0.1f + 0.03f * Mathf.Sin(Time.time * 10f));
            cord.color = HzColors.A(Color.Lerp(HzColors.Violet, HzColors.Gold, 0.5f + 0.5f * Mathf.Sin(Time.time * 3f)), 0.35f);
        }
        else if (cord != null) cord.enabled = false;
    }

    private void Show(ref SpriteRenderer sr, string name, Sprite sprite, bool on)
    {
        if (on)
        {
            // Sort order 29 keeps the icons above the ice (27), the frost glow (12) and the cord
            // (11).
            if (sr == null) sr = Make(name, sprite, 29);
            sr.enabled = true;
            row.Add(sr);
        }
        else if (sr != null)
            sr.enabled = false;
    }

    private IEnumerable<SpriteRenderer> All() => new[] { heart, snow, sun, eye, flame, charm, ice, frost, cord };

    private void Hide() { foreach (var r in All()) if (r != null) r.enabled = false; }
    private void OnDisable() => Hide();
    private void OnDestroy() { foreach (var r in All()) if (r != null) Destroy(r.gameObject); }
}
