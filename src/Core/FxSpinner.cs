using UnityEngine;

namespace CrossverseCards.Core
{
    // A slow spinning ring telegraph — used for the "steadying aim" charge before a Mom's
    // Spaghetti shot: it rotates while it grows in (and shrinks out), so the boost window is
    // readable instead of being a silent scale pop.
    public class FxSpinner : MonoBehaviour
    {
        private const float OpenTime = 0.12f, CloseTime = 0.18f;
        private SpriteRenderer sr;
        private float size, life, age, spin;
        private Color color;

        internal void Init(SpriteRenderer r, float s, Color c, float lifetime, float degPerSec)
        {
            sr = r; size = s; color = c;
            // A 0.3 s floor keeps OpenTime + CloseTime (0.12 + 0.18) inside the life, so the
            // grow-in and shrink-out phases never overlap.
            life = Mathf.Max(0.3f, lifetime); spin = degPerSec;
            transform.localScale = Vector3.zero;
        }

        private void Update()
        {
            age += Time.deltaTime;
            if (age >= life || sr == null) { Destroy(gameObject); return; }
            float p;
            if (age < OpenTime) p = age / OpenTime;                       // grow in
            else if (age > life - CloseTime) p = (life - age) / CloseTime; // shrink out
            else p = 1f;
            // Smoothstep on p gives zero slope at both ends of the grow and shrink phases.
            p = p * p * (3f - 2f * p);                  // smoothstep — no pop-in/pop-out feel
            float squish = 1f + 0.05f * Mathf.Sin(age * 25f);   // slight breathing
            // Multiplying x by squish and dividing y by it wobbles the shape while keeping its
            // area roughly constant.
            transform.localScale = new Vector3(size * p * squish, size * p / squish, 1f);
            // The angle comes from age rather than being added up each frame. The negative sign
            // turns the ring clockwise for a positive degPerSec.
            transform.rotation = Quaternion.Euler(0f, 0f, -spin * age);
            Color c = color;
            // Alpha is already full once p reaches 2/3, so the ring is solid before it reaches
            // full size.
            c.a = color.a * Mathf.Clamp01(p * 1.5f);
            sr.color = c;
        }
    }
}
