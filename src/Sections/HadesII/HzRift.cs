/*
 * Places one damaging area per owner and keeps it in sync across clients. Spawn runs the RPC body
 * locally and then sends it to the other clients, so each machine builds its own rift with its own
 * sprites. ByOwner maps an owner's player ID to the current rift, and a new spawn destroys the old
 * one. Every client animates the rift, but only the owner's local client deals damage, in fixed
 * steps of TickSeconds. A rift ends when its life runs out or its owner is gone.
 */
using System.Collections.Generic;
using System.Linq;
using CrossverseCards.Core;
using CrossverseCards.Util;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace CrossverseCards.Sections.HadesII
{
    // Ares, Blade Rift: a spinning ring of blades at a spot that shreds every enemy inside it
    // each quarter second. One rift per owner; a new one replaces the old.
    public class HzRift : MonoBehaviour
    {
        private const float TickSeconds = 0.25f;
        private const int BladeCount = 8;
        private Player owner;
        private Vector2 pos;
        private float radius;
        private float life;
        private float age;
        private float dps;
        private float nextTick;
        private SpriteRenderer sigil;
        private SpriteRenderer glow;
        private readonly SpriteRenderer[] blades = new SpriteRenderer[BladeCount];
        private static readonly Dictionary<int, HzRift> ByOwner = new Dictionary<int, HzRift>();

        internal static void Spawn(Player o, Vector2 at, float radius, float seconds, float dps)
        {
            // Calling the RPC body directly builds the rift on this client, because RPC_Others
            // sends only to the other clients.
            HzRpcRift(o.playerID, at.x, at.y, radius, seconds, dps);
            if (Players.Networked)
                NetworkingManager.RPC_Others(typeof(HzRift), nameof(HzRpcRift), new object[] { o.playerID, at.x, at.y, radius, seconds, dps });
        }

        [UnboundRPC]
        public static void HzRpcRift(int ownerID, float x, float y, float radius, float seconds, float dps)
        {
            var o = Players.ById(ownerID);
            if (o == null) return;
            // Destroy is deferred, so the old rift's OnDestroy runs after ByOwner already points
            // to the new rift. Its identity check keeps it from removing the new entry.
            if (ByOwner.TryGetValue(ownerID, out var old) && old != null) Destroy(old.gameObject);
            var rift = new GameObject("XV_HzRift").AddComponent<HzRift>();
            rift.owner = o;
            rift.pos = new Vector2(x, y);
            rift.radius = Mathf.Max(0.5f, radius);
            rift.life = Mathf.Max(0.2f, seconds);
            rift.dps = Mathf.Max(0f, dps);
            // The first damage step comes 0.1s after spawn rather than a full TickSeconds.
            rift.nextTick = 0.1f;
            rift.glow = Fx.MakeSprite("XV_HzRiftGlow", Visuals.GlowSprite, HzColors.A(HzColors.Blood, 0.45f), 13, null);
            rift.sigil = Fx.MakeSprite("XV_HzRiftSigil", HzSprites.Sigil, Color.white, 14, null);
            for (int i = 0; i < BladeCount; i++)
                rift.blades[i] = Fx.MakeSprite("XV_HzRiftBlade", HzSprites.Blade, Color.white, 17, null);
            ByOwner[ownerID] = rift;
            var from = (Vector2)o.transform.position;
            if (BodyVisibility.Visible(o)) Fx.Beam(from, rift.pos, 0.35f, HzColors.A(HzColors.Blood, 0.7f), 0.18f);
            Fx.Flash(rift.pos, rift.radius * 1.6f, HzColors.A(HzColors.Blood, 0.8f), 0.2f);
            Fx.Ring(rift.pos, 0.3f, rift.radius * 2.2f, HzColors.Steel, 0.25f);
            Sfx.Play("h2_rift", 0.8f, Random.Range(0.95f, 1.05f), 0f);
        }

        internal static void ClearAll()
        {
            // The loop copies the values first, since each OnDestroy may remove its own entry from
            // ByOwner.
            foreach (var rift in new List<HzRift>(ByOwner.Values))
                if (rift != null) Destroy(rift.gameObject);
            ByOwner.Clear();
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            age += dt;
            // A missing owner also ends the rift, which the damage step needs because it reads
            // owner.data.
            if (owner == null || age >= life)
            {
                Fx.Flash(pos, radius * 1.2f, HzColors.A(HzColors.Blood, 0.5f), 0.15f);
                Destroy(gameObject);
                return;
            }
            // Fades in over the first moment and out over the last.
            float fade = Mathf.Clamp01(age / 0.12f) * Mathf.Clamp01((life - age) / 0.2f);
            // The blades turn at 540 degrees per second.
            float spin = age * 540f;
            sigil.transform.position = pos;
            float sigilSize = radius * 2.2f * fade;
            sigil.transform.localScale = new Vector3(sigilSize, sigilSize, 1f);
            sigil.transform.rotation = Quaternion.Euler(0f, 0f, -age * 120f);
            sigil.color = new Color(1f, 1f, 1f, 0.85f * fade);
            glow.transform.position = pos;
            float glowSize = radius * 2.6f * fade * (1f + 0.08f * Mathf.Sin(age * 20f));
            glow.transform.localScale = new Vector3(glowSize, glowSize, 1f);
            for (int i = 0; i < BladeCount; i++)
            {
                // With 8 blades at 45 degrees apart, the ring spans a full 360 degrees.
                float angle = (spin + i * 45f) * Mathf.Deg2Rad;
                // Each blade's reach moves between 0.25 and 0.85 of the radius. The sine is offset
                // by the blade's index, so the blades pulse out of step.
                float reach = radius * (0.55f + 0.3f * Mathf.Sin(age * 9f + i)) * fade;
                Vector2 at = pos + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * reach;
                var blade = blades[i].transform;
                blade.position = at;
                blade.rotation = Quaternion.Euler(0f, 0f, angle * Mathf.Rad2Deg - 60f);
                // Blade size scales with the radius against a base of 2.6, with a floor of 0.6. A
                // radius of 5.2 gives 1.8 at full fade.
                float size = 0.9f * Mathf.Max(0.6f, radius / 2.6f) * fade;
                blade.localScale = new Vector3(size, size, 1f);
            }
            if (Random.value < 0.4f)
                Fx.Spark(pos + Random.insideUnitCircle * radius, Random.insideUnitCircle * 6f, 0.1f, HzColors.Steel, 0.2f, 17);
            // Damage is dealt only by the owner's client.
            if (!Players.IsLocal(owner.data)) return;
            nextTick -= dt;
            if (nextTick > 0f) return;
            // Adding TickSeconds to the remainder, instead of resetting it, keeps the cadence. A
            // long frame that leaves nextTick below zero is caught up with one step per frame.
            nextTick += TickSeconds;
            foreach (var e in HzBoon.EnemiesIn(owner, pos, radius).ToArray())
            {
                // Each step deals a quarter of the dps. With dps 40, each enemy inside takes 10
                // per step, four times a second.
                HzBoon.Hurt(e, owner, dps * TickSeconds, (Vector2)e.transform.position - pos);
                HzLog.Once("ares_hit", "Blade Rift shredded an enemy for the first time.");
            }
        }

        private void OnDestroy()
        {
            // The entry is removed only when it still points to this rift, so a replacement's
            // registration survives.
            if (owner != null && ByOwner.TryGetValue(owner.playerID, out var current) && current == this)
                ByOwner.Remove(owner.playerID);
            // The sprites are destroyed along with the rift, so none of them outlive it.
            if (sigil != null) Destroy(sigil.gameObject);
            if (glow != null) Destroy(glow.gameObject);
            foreach (var blade in blades)
                if (blade != null) Destroy(blade.gameObject);
        }
    }
}
