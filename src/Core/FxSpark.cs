using UnityEngine;

namespace CrossverseCards.Core
{
    // An elongated spark that streaks away under its initial velocity, slowing and fading.
    // Velocity drives the sprite's rotation (atan2) and stretch (proportional to speed, so a
    // fast burst reads as a streak and a slower one as a spark), so the puff is directional
    // instead of reading as "circles falling".
    public class FxSpark : MonoBehaviour
    {
        private SpriteRenderer sr;
        private Vector2 vel;
        private float size, life, age;
        private Color color;

        internal void Init(SpriteRenderer r, Vector2 velocity, float s, Color c, float lifetime)
        {
            sr = r; vel = velocity; size = s; color = c;
            life = Mathf.Max(0.02f, lifetime);
            // Applying once at Init orients and sizes the spark before its first rendered frame.
            Apply();
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            age += dt;
            if (age >= life || sr == null) { Destroy(gameObject); return; }
            transform.position += (Vector3)(vel * dt);
            // Drag of 5 per second keeps about 0.917 of the speed per frame at 60 fps. Clamp01
            // stops a long frame from reversing the velocity.
            vel *= Mathf.Clamp01(1f - 5f * dt);                  // drag — sparks slow fast
            Apply();
        }

        private void Apply()
        {
            if (sr == null) return;
            float f = age / life;
            float spd = vel.magnitude;
            // Stretch grows with speed: at speed 10 it is 2.2. It is capped at 5 for speeds of
            // about 33.3 and above.
            float stretch = 1f + Mathf.Min(4f, spd * 0.12f);                          // long in the direction
            // Below 0.01 the direction is meaningless, so the last rotation is kept instead of
            // letting atan2 jitter.
            if (spd > 0.01f)
                transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(vel.y, vel.x) * Mathf.Rad2Deg);
            // Thickness halves over the spark's life, while stretch shrinks as drag slows it.
            float thick = size * (1f - 0.5f * f);
            transform.localScale = new Vector3(thick * stretch, thick, 1f);
            Color c = color;
            c.a = color.a * (1f - f);
            sr.color = c;
        }
    }
}
