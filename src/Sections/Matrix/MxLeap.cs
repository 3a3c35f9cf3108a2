using UnityEngine;
using CrossverseCards.Core;
using CrossverseCards.Util;

namespace CrossverseCards.Sections.Matrix;

/// <summary>
/// Trail while leaping (mover air state 1): faint pale streaks at the sides of the body and, now
/// and then, a green glyph falling from below it. Cosmetic only.
/// </summary>
public class MxLeap : Technique
{
    private MxMover mover;
    private float next;

    private void Start()
    {
        mover = MxMover.For(player);
    }

    private void Update()
    {
        // Rate-limited to one burst per 0.05 s, and only in leap state 1 while visible.
        if (mover == null || mover.AirState != 1 || !Alive || !BodyVisibility.Visible(player) || Time.time < next)
            return;
        next = Time.time + 0.05f;
        float r = Players.Radius(player);
        Vector2 c = player.transform.position;
        // side takes only -1 and 1, one streak per side of the body.
        for (int side = -1; side <= 1; side += 2)
        {
            Vector2 start = c + new Vector2(side * r * UnityEngine.Random.Range(0.8f, 1.2f),
                UnityEngine.Random.Range(-r * 0.3f, r * 0.8f));
            Fx.Beam(start, start + Vector2.up * UnityEngine.Random.Range(0.8f, 1.6f), 0.06f,
                MxColors.A(MxColors.Pale, 0.5f), 0.15f);
        }
        // About 40% of bursts also drop a glyph.
        if (UnityEngine.Random.value < 0.4f)
            MxFx.Glyph(c + new Vector2(UnityEngine.Random.Range(-r, r), -r), Vector2.down * 2f, 0.22f,
                MxColors.A(MxColors.Green, 0.7f), 0.4f, 0f);
    }
}
