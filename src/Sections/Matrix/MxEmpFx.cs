/*
 * Shows that the EMP caught a player. Each hit calls Refresh, which plays a flash and sparks and
 * pushes out the end time, and Update draws a small arc across the body every 0.08–0.18 s until
 * that time passes and the component removes itself.
 */
using UnityEngine;
using CrossverseCards.Core;
using CrossverseCards.Util;

namespace CrossverseCards.Sections.Matrix
{
    // A short flicker and a spark halo on someone the EMP caught. Visual only.
    public class MxEmpFx : MonoBehaviour
    {
        private Player player;
        private float until;
        private float next;

        internal void Refresh(float seconds)
        {
            player = GetComponent<Player>();
            // The end time only ever moves later and lasts at least 0.3 s, so a zero lock still
            // flickers briefly. Setting next to 0 makes the first arc draw on the next Update.
            until = Mathf.Max(until, Time.time + Mathf.Max(0.3f, seconds));
            next = 0f;
            if (player != null && BodyVisibility.Visible(player))
            {
                var at = (Vector2)player.transform.position;
                Fx.Flash(at, 2.4f, MxColors.A(MxColors.Pale, 0.85f), 0.15f);
                Fx.Sparks(at, Vector2.up, 360f, 14, 4f, 10f, MxColors.Green, 0.3f, 0.1f);
            }
        }

        private void Update()
        {
            if (Time.time >= until)
            {
                Destroy(this);
                return;
            }
            if (player == null || !BodyVisibility.Visible(player) || Time.time < next)
                return;
            next = Time.time + Random.Range(0.08f, 0.18f);

            float r = Players.Radius(player);
            Vector2 at = (Vector2)player.transform.position;
            Vector2 a = at + Random.insideUnitCircle.normalized * r * 1.2f;
            Vector2 b = at + Random.insideUnitCircle.normalized * r * 1.2f;
            MxFx.Arc(a, b, MxColors.A(MxColors.Pale, 0.9f), 0.06f, 0.08f, 3);
        }
    }
}
