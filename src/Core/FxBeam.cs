using UnityEngine;

namespace CrossverseCards.Core
{
    // A quad sprite stretched between two points that narrows and fades — the visible body
    // for the charge gun, replacing the pixel-grid decoy-bullet chain.
    public class FxBeam : MonoBehaviour
    {
        private SpriteRenderer sr;
        private float width, life, age;
        private Color color;

        internal void Init(SpriteRenderer r, float w, Color c, float lifetime)
        {
            sr = r; width = w; color = c;
            life = Mathf.Max(0.02f, lifetime);
        }

        private void Update()
        {
            age += Time.deltaTime;
            if (age >= life || sr == null) { Destroy(gameObject); return; }
            float f = age / life;
            Vector3 s = transform.localScale;
            // X is left as the caller set it, so the beam keeps its length. The width narrows to
            // 30% of the start value by the end of life.
            transform.localScale = new Vector3(s.x, width * (1f - 0.7f * f), 1f);   // necks down
            Color c = color;
            // Alpha fades linearly, reaching zero when the beam is destroyed.
            c.a = color.a * (1f - f);
            sr.color = c;
        }
    }
}
