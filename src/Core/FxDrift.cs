using UnityEngine;

namespace CrossverseCards.Core
{
    // Sprite projectile that decelerates, rotates and fades before destroying itself. Replaces
    // the throwaway dust-circle sprites handed out by ProjectileHit.CreateDefaultBullet (which
    // look like stray full stops) — bottle cores, badges, orbs, bolts and the Replication
    // Artifact's tiny blocks use it so nothing read as a "..." placeholder.
    public class FxDrift : MonoBehaviour
    {
        private SpriteRenderer sr;
        private Vector2 vel;
        private float size, life, age, spin;
        private Color color;

        internal void Init(SpriteRenderer r, Vector2 velocity, float s, Color c, float lifetime, float spinDeg)
        {
            sr = r; vel = velocity; size = s; color = c;
            // The 0.02 s floor keeps age / life finite when a caller passes zero or a negative
            // lifetime.
            life = Mathf.Max(0.02f, lifetime); spin = spinDeg;
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            age += dt;
            if (age >= life || sr == null) { Destroy(gameObject); return; }
            float f = age / life;
            // Per-second drag of 2.2: at 60 fps each frame keeps about 0.963 of the speed. A frame
            // longer than about 0.45 s stops the sprite dead rather than reversing it.
            vel *= Mathf.Max(0f, 1f - 2.2f * dt);                  // ease off instead of a hard cut
            transform.position += (Vector3)(vel * dt);
            transform.rotation = Quaternion.Euler(0f, 0f, transform.eulerAngles.z + spin * dt);
            // pop reaches 1 at f = 1/6, so scale rises from 60% to 100% of size in the first sixth
            // of the life.
            float pop = Mathf.Min(1f, f * 6f);                      // quick pop-in, then shrink
            float s = size * (0.6f + 0.4f * pop);
            transform.localScale = new Vector3(s, s, 1f);
            Color c = color;
            // Alpha falls off quadratically, so the sprite stays visible longer. At half its life
            // it still has 75% of the starting alpha.
            c.a = color.a * (1f - f * f);
            sr.color = c;
        }
    }
}
