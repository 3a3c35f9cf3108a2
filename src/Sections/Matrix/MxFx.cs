using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnboundLib;
using UnboundLib.Networking;
using CrossverseCards.Core;
using CrossverseCards.Util;

// Matrix networking helpers, sprites and visual effects.

namespace CrossverseCards.Sections.Matrix
{
	public static class MxNet
	{
		internal static readonly System.Reflection.FieldInfo VelocityField = AccessTools.Field(typeof(PlayerVelocity), "velocity");
		internal static readonly System.Reflection.FieldInfo SimulatedField = AccessTools.Field(typeof(PlayerVelocity), "simulated");
		internal static readonly System.Reflection.FieldInfo HasControlField = AccessTools.Field(typeof(ProjectileHit), "hasControl");
		internal static readonly System.Reflection.FieldInfo SimSpeedField = AccessTools.Field(typeof(MoveTransform), "simulationSpeed");

		// Every knockback goes through here. Applied locally and relayed to
		// the others; only the machine that owns the target applies it.
		internal static void Knock(Player target, Vector2 velocity, float flying)
		{
			if (target == null) return;
			// Runs the handler on this machine first, so a local target is pushed immediately; the
			// relay only reaches other machines, and only the target's owner acts on it.
			RPCA_MxKnock(target.playerID, velocity.x, velocity.y, flying);
			if (Players.Networked) NetworkingManager.RPC_Others(typeof(MxNet), nameof(RPCA_MxKnock),
				target.playerID, velocity.x, velocity.y, flying);
		}

		[UnboundRPC]
		public static void RPCA_MxKnock(int playerID, float vx, float vy, float flying)
		{
			var p = Players.ById(playerID);
			if (p == null || p.data == null || p.data.dead) return;
			// Every machine gets the RPC, so without this check a push would be applied once per
			// client.
			if (!Players.IsLocal(p.data)) return; // velocity is owned by exactly one machine
			if (p.data.block != null && p.data.block.IsBlocking()) return; // a held block is a real counter

			try
			{
				var pv = p.data.playerVel;
				var dir = new Vector2(vx, vy);
				// The push replaces the velocity, keeping up to 8 units of
				// what was already moving along it.
				if (VelocityField != null && pv != null && dir.sqrMagnitude > 1e-4f)
				{
					var v = (Vector2)VelocityField.GetValue(pv);
					// Only speed already moving along the push counts; motion against it is
					// dropped. Example: v = (5, 0), dir = (10, 0) keeps 5 and gives (15, 0); with
					// v = (20, 0) only 8 is kept, giving (18, 0).
					float along = Mathf.Max(0f, Vector2.Dot(v, dir.normalized));
					VelocityField.SetValue(pv, dir + dir.normalized * Mathf.Min(along, 8f));
				}
				// Max, so a weaker knock never shortens a flying time that is already longer.
				if (p.data.healthHandler != null) p.data.healthHandler.flyingFor = Mathf.Max(p.data.healthHandler.flyingFor, flying);
			}
			catch (Exception e) { MxLog.Warn("knock", "Knockback failed: " + e.Message); }
		}

		internal static Vector2 Velocity(CharacterData d)
		{
			// A missing field or body reads as standing still, not as an exception.
			if (d == null || d.playerVel == null || VelocityField == null) return Vector2.zero;
			return (Vector2)VelocityField.GetValue(d.playerVel);
		}

		internal static bool Simulated(CharacterData d)
		{
			if (d == null || d.playerVel == null) return false;
			// If the field cannot be found, the body is treated as simulated, so movement keeps
			// working.
			return SimulatedField == null || (bool)SimulatedField.GetValue(d.playerVel);
		}

		internal static bool Blocking(Player p)
		{
			return p != null && p.data != null && p.data.block != null && p.data.block.IsBlocking();
		}

		// The bullet's own hasControl decides whether it is "my shot";
		// without it, the owner's machine does.
		internal static bool ShooterDecides(Bullets.Entry e)
		{
			try
			{
				if (e.Hit != null && HasControlField != null) return (bool)HasControlField.GetValue(e.Hit);
			}
			catch { }
			return e.Owner != null && Players.IsLocal(e.Owner.data);
		}

	// --- a bullet's own motion -------------------------------------------

		// Turn the flight DIRECTION, keep the SPEED. A homing rocket is
		// supposed to be fast; steering by velocity-toward-target would
		// change its speed.
		internal static void Turn(MoveTransform move, float degrees)
		{
			if (move == null) return;
			var v = move.velocity;
			float r = degrees * Mathf.Deg2Rad;
			float c = Mathf.Cos(r), s = Mathf.Sin(r);
			// A 2D rotation of the velocity; its length, and so the speed, stays the same. z is
			// left as it was.
			move.velocity = new Vector3(v.x * c - v.y * s, v.x * s + v.y * c, v.z);
		}

		internal static float Cross(Vector2 a, Vector2 b) { return a.x * b.y - a.y * b.x; }

		// --- cards / players ---------------------------------------------

		// Every active enemy, as a lazy iterator — acquisition only ever needs
		// the closest, so allocating a filtered list every shot every frame
		// would be pure garbage-collector work.
		internal static IEnumerable<Player> Enemies(Player me)
		{
			if (me == null) yield break;
			if (PlayerManager.instance == null) yield break;

			foreach (var other in PlayerManager.instance.players)
			{
				if (other == null || other == me || other.data == null || other.data.dead) continue;
				// Teammates are skipped, and so are bodies that are inactive in the hierarchy.
				if (!other.gameObject.activeInHierarchy || other.teamID == me.teamID) continue;
				yield return other;
			}
		}
	}

	// Sprites for the Matrix cards.
	internal static class MxSprites
	{
		// 10 glyphs in one row of the mx_glyphs texture.
		internal const int GlyphCount = 10;
		static Sprite[] glyphs;
		/// <summary>
		/// Set before loading, so a missing texture is looked up once and not again every call.
		/// </summary>
		static bool glyphsTried;
		internal static Sprite Glyph(int i)
		{
			if (!glyphsTried)
			{
				glyphsTried = true;
				var tex = Fx.Texture("mx_glyphs");
				if (tex != null)
				{
					// Integer division; any leftover pixel columns on the right are not used.
					// Example: a 205-px-wide texture gives 20-px cells.
					int cell = tex.width / GlyphCount;
					glyphs = new Sprite[GlyphCount];
					for (int k = 0; k < GlyphCount; k++)
					{
						// Pixels-per-unit equals the cell width, so each glyph is one world unit
						// wide before scaling.
						glyphs[k] = Sprite.Create(tex, new Rect(k * cell, 0, cell, tex.height), new Vector2(0.5f, 0.5f), cell);
						glyphs[k].name = "XV_MxGlyph" + k;
					}
				}
			}
			// Double modulo maps negative indices into range, e.g. -1 gives 9. With no texture,
			// every glyph falls back to the dot sprite.
			return glyphs != null && glyphs.Length > 0 ? glyphs[((i % glyphs.Length) + glyphs.Length) % glyphs.Length] : Visuals.DotSprite;
		}

		internal static Sprite RandomGlyph() { return Glyph(UnityEngine.Random.Range(0, GlyphCount)); }

		internal static Sprite Slug
		{
			get { return Fx.Sprite("mx_slug", 0.5f, 0.5f) ?? Visuals.DotSprite; }
		}

		internal static Sprite Drone
		{
			get { return Fx.Sprite("mx_sentinel", 0.5f, 0.5f) ?? Visuals.GlowSprite; }
		}

		internal static Sprite Halt
		{
			get { return Fx.Sprite("mx_halt", 0.5f, 0.5f) ?? Fx.RingSprite; }
		}
	}

	// --- Matrix visuals ----------------------------------------------------
	internal static class MxFx
	{
		// A code glyph that falls and flickers between glyphs.
		internal static void Glyph(Vector2 at, Vector2 velocity, float size, Color c, float life, float gravity = 0f)
		{
			var sr = Fx.MakeSprite("XV_MxGlyph", MxSprites.RandomGlyph(), c, 17);
			sr.transform.position = new Vector3(at.x, at.y, 0f);
			sr.transform.localScale = new Vector3(size, size, 1f);
			sr.gameObject.AddComponent<MxFalling>().Init(sr, velocity, gravity, 0f, size, c, life, true);
		}

		// A burst of falling code.
		internal static void CodeBurst(Vector2 at, int count, float radius, Color c, float life = 0.7f, float size = 0.32f)
		{
			// Spawn spots extend only half the radius below the centre but the full radius above
			// it; every glyph starts falling at 3 to 7 units/s.
			for (int i = 0; i < count; i++)
				Glyph(at + new Vector2(UnityEngine.Random.Range(-radius, radius), UnityEngine.Random.Range(-radius * 0.5f, radius)),
					new Vector2(0f, -UnityEngine.Random.Range(3f, 7f)), size * UnityEngine.Random.Range(0.75f, 1.2f),
					c, life * UnityEngine.Random.Range(0.7f, 1.2f), 0f);
		}

		// An expanding two-ring impact ripple.
		internal static void Ripple(Vector2 at, float size, Color c, float life = 0.3f)
		{
			Fx.Ring(at, size * 0.2f, size, c, life);
			// The inner ring is smaller, more transparent and ends earlier than the outer one.
			Fx.Ring(at, size * 0.1f, size * 0.6f, A(c, c.a * 0.7f), life * 0.8f);
		}

		// An avatar lingering where it was: two sprites (body plus the glow
		// around it) at its CURRENT position, left to fade.
		internal static void Ghost(Player p, Color c, float life, float alpha = 0.4f)
		{
			// No ghost is drawn for a hidden body.
			if (p == null || !BodyVisibility.Visible(p)) return;

			float r = Players.Radius(p);
			var pos = (Vector2)p.transform.position;
			var body = Fx.Spawn(Visuals.DotSprite, pos, 0f, r * 2.05f, r * 1.9f, A(c, alpha), life, 12);
			// The ghost sprites are sorted together with the player's body.
			if (body != null) BodyVisibility.SortWithBody(p, body.GetComponent<SpriteRenderer>(), true);
			var body2 = Fx.Spawn(Visuals.GlowSprite, pos, 0f, r * 3f, r * 3.4f, A(c, alpha * 0.5f), life, 11);
			if (body2 != null) BodyVisibility.SortWithBody(p, body2.GetComponent<SpriteRenderer>(), true);
		}

		// Glitch tear: a handful of thin horizontal strips, offset sideways.
		internal static void Tear(Vector2 at, float width, float height, int lines, float life = 0.15f)
		{
			for (int i = 0; i < lines; i++)
			{
				float y = UnityEngine.Random.Range(-height, height);
				float w = width * UnityEngine.Random.Range(0.6f, 1.3f);
				float x = UnityEngine.Random.Range(-width * 0.3f, width * 0.3f);

				// Red, green and blue strips, like an actual desync.
				Color c = i % 3 == 0 ? MxColors.Red : i % 3 == 1 ? MxColors.Green : MxColors.Blue;
				Fx.Beam(at + new Vector2(x - w, y), at + new Vector2(x + w, y), UnityEngine.Random.Range(0.06f, 0.16f), A(c, 0.85f), life);
			}
		}

		// A bolt is not a straight line: several segments with a
		// perpendicular kick per join.
		internal static void Arc(Vector2 a, Vector2 b, Color c, float width, float life, int kinks = 4)
		{
			var d = b - a;
			// Endpoints that nearly coincide have no usable normal, so nothing is drawn.
			if (d.sqrMagnitude < 1e-4f) return;
			var n = new Vector2(-d.y, d.x).normalized;
			Vector2 prev = a;
			for (int i = 1; i <= kinks; i++)
			{
				float t = (float)i / kinks;
				// The last point is exactly b, so the bolt always ends on target. Joins sit up to
				// 0.09 of the length off the line, e.g. 0.9 units on a 10-unit bolt.
				var p = i == kinks ? b : a + d * t + n * UnityEngine.Random.Range(-0.3f, 0.3f) * d.magnitude * 0.3f;
				Fx.Beam(prev, p, width, c, life);
				prev = p;
			}
		}

		// A slug sprite that spins while it falls.
		internal static void DropSlug(Vector2 at, Vector2 dir, float size)
		{
			var sr = Fx.MakeSprite("XV_MxSlug", MxSprites.Slug, Color.white, 16);
			sr.transform.position = new Vector3(at.x, at.y, 0f);
			sr.transform.rotation = Quaternion.Euler(0, 0, Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg);
			sr.transform.localScale = new Vector3(size, size, 1f);
			var vel = new Vector2(UnityEngine.Random.Range(-1.2f, 1.2f), UnityEngine.Random.Range(0.5f, 2.5f));
			// The gravity of 28 pulls the slug back down after a small upward toss; it spins up to
			// 420 degrees per second and does not flicker.
			sr.gameObject.AddComponent<MxFalling>().Init(sr, vel, 28f, UnityEngine.Random.Range(-420f, 420f), size, Color.white, 0.9f, false);
		}

		internal static Color A(Color c, float a) { return new Color(c.r, c.g, c.b, a); }
	}

	// A sprite that falls, spins and fades out; glyphs also flicker.
	public class MxFalling : MonoBehaviour
	{
		SpriteRenderer sr;
		Vector2 vel;
		float gravity;
		float spin;
		float size;
		float life;
		float age;
		float nextSwap;
		Color color;
		bool glyph;

		internal void Init(SpriteRenderer r, Vector2 velocity, float g, float spinDeg, float s, Color c, float lifetime, bool isGlyph)
		{
			sr = r;
			vel = velocity;
			gravity = g;
			spin = spinDeg;
			size = s;
			color = c;
			// A 0.05 s minimum keeps age / life finite and lets every effect show at least
			// briefly.
			life = Mathf.Max(0.05f, lifetime);
			glyph = isGlyph;
			nextSwap = UnityEngine.Random.Range(0.05f, 0.15f);
		}

		void Update()
		{
			float dt = Time.deltaTime;
			age += dt;
			// The object also removes itself once its renderer is gone.
			if (sr == null || age >= life) { Destroy(gameObject); return; }

			vel.y -= gravity * dt;
			transform.position += (Vector3)(vel * dt);
			if (spin != 0f) transform.rotation = Quaternion.Euler(0f, 0f, transform.eulerAngles.z + spin * dt);

			float t = age / life;
			if (glyph && age >= nextSwap)
			{
				nextSwap = age + UnityEngine.Random.Range(0.06f, 0.16f);
				sr.sprite = MxSprites.RandomGlyph();
			}
			var c = color;
			float flicker = glyph ? 0.8f + 0.2f * Mathf.Sin(age * 40f) : 1f;
			// Quadratic fade: at half its life an effect still has 75% of its alpha. Glyphs also
			// pulse between 80% and 100%.
			c.a = color.a * (1f - t * t) * flicker;
			sr.color = c;
		}
	}
}
