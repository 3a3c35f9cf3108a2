/*
 * Draws one Gamma strike on the client that spawns it. Spawn fires a one-off flash, sparks and
 * shake, and builds three arc sprites. Update then moves each arc out from 0.8 units to reach,
 * starting 0.05 s after the one before. After that the object removes itself and its arcs.
 */
using CrossverseCards.Core;
using UnityEngine;

namespace CrossverseCards.Sections.Crossover
{
    // Three arcs sweeping out along the aim line, trailing one another, growing with distance.
    public class CxGammaWave : MonoBehaviour
    {
        private Vector2 origin, dir;
        private float reach, rage, age;
        /// <summary>
        /// The life of each arc; the whole object lives 0.12 s longer.
        /// </summary>
        private const float Life = 0.32f;
        private readonly SpriteRenderer[] arcs = new SpriteRenderer[3];

        internal static void Spawn(Vector2 origin, Vector2 dir, float reach, float rage)
        {
            GameObject go = new GameObject("XV_CxGamma");
            CxTransient.Add(go);
            CxGammaWave w = go.AddComponent<CxGammaWave>();
            w.origin = origin;
            w.dir = dir;
            w.reach = reach;
            w.rage = rage;
            Sprite ring = CxSprites.Named("cx_arc", Fx.RingSprite);
            for (int i = 0; i < 3; i++) w.arcs[i] = CxDraw.Make("GkArc", ring, Color.clear, 16 + i);
            Fx.Flash(origin + dir * 1.2f, 3f + 2f * rage, CxColors.A(CxColors.Gamma, 0.9f), 0.15f);
            Fx.Sparks(origin + dir, dir, 70f, 14 + (int)(rage * 10f), 10f, 26f, CxColors.Gamma, 0.3f, 0.16f);
            Fx.Shake(dir * (1.5f + 2f * rage));
        }

        private void Update()
        {
            age += Time.deltaTime;
            // Ends at 0.44 s: the third arc starts at 0.1 s and finishes at 0.42 s, just inside
            // that.
            if (age >= Life + 0.12f) { Destroy(gameObject); return; }
            float ang = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;
            for (int i = 0; i < arcs.Length; i++)
            {
                // A delayed arc gets t ≤ 0 and stays clear until its turn.
                float t = Mathf.Clamp01((age - i * 0.05f) / Life);
                SpriteRenderer a = arcs[i];
                if (t <= 0f) { a.color = Color.clear; continue; }
                // Ease-out: at t = 0.5 the arc is already 0.75 of the way to reach.
                float r = Mathf.Lerp(0.8f, reach, 1f - (1f - t) * (1f - t));
                a.transform.position = origin + dir * r;
                a.transform.rotation = Quaternion.Euler(0f, 0f, ang);
                float s = 1.2f + r * 0.8f;
                a.transform.localScale = new Vector3(s * 0.55f, s, 1f);
                // Alpha falls as t rises. Later arcs start fainter (0.9, 0.7, 0.5) and whiter.
                a.color = CxColors.A(Color.Lerp(CxColors.Gamma, Color.white, 0.2f * i), (1f - t) * (0.9f - 0.2f * i));
            }
        }

        private void OnDestroy()
        {
            // The arc objects are destroyed with the wave; the null check covers ones already
            // gone.
            foreach (SpriteRenderer r in arcs) if (r != null) Destroy(r.gameObject);
        }
    }
}
