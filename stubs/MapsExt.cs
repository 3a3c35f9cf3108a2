// Stand-in for MapsExtended (MapsExt): keeps the maps handed to it and loads one into the scene.
// A map is a list of objects of a kind at a pose; loading makes each a GameObject (pieces with a
// collider on the Default layer, spawns, decorations) under one root, the previous map going.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MapsExt
{
    public enum MapObjectKind { Ground, GroundCircle, Box, BoxDestructible, Saw, SawDynamic, Ball, Spawn, Decoration }

    public class MapObjectData
    {
        public MapObjectKind kind;
        public string name = "";
        /// <summary>Centre in world units.</summary>
        public Vector2 position;
        /// <summary>Size in world units (a one-unit shape scaled).</summary>
        public Vector2 scale = Vector2.one;
        /// <summary>Degrees about Z.</summary>
        public float rotation;
        public bool active = true;
        /// <summary>Spawn: the team that starts here.</summary>
        public int team;
        /// <summary>Called once with the object's GameObject when the map is loaded, in list order.</summary>
        public Action<GameObject> OnLoaded;
    }

    public class CustomMap
    {
        public string id;
        public string name;
        /// <summary>When set, the loaded map's theme particles are off.</summary>
        public bool hideThemeParticles;
        public List<MapObjectData> mapObjects = new List<MapObjectData>();
    }

    public static class MapsExtended
    {
        public static readonly List<CustomMap> maps = new List<CustomMap>();
        public static GameObject LoadedRoot { get; private set; }

        /// <summary>Registers a map; one with the same id is replaced.</summary>
        public static void AddMap(CustomMap map)
        {
            maps.RemoveAll(m => m.id == map.id);
            maps.Add(map);
        }

        public static CustomMap Find(string nameOrId) => maps.FirstOrDefault(m => m.name == nameOrId || m.id == nameOrId);

        /// <summary>Loads a map into the scene (the previous one goes); returns its root.</summary>
        public static GameObject LoadMap(CustomMap map)
        {
            if (LoadedRoot != null) UnityEngine.Object.DestroyImmediate(LoadedRoot);
            LoadedRoot = new GameObject("Map " + map.name);
            var particles = new GameObject("ThemeParticles");
            particles.transform.SetParent(LoadedRoot.transform, false);
            particles.layer = LayerMask.NameToLayer("BackgroundObject");
            particles.SetActive(!map.hideThemeParticles);
            foreach (MapObjectData d in map.mapObjects)
            {
                var go = new GameObject(string.IsNullOrEmpty(d.name) ? d.kind.ToString() : d.name);
                go.transform.SetParent(LoadedRoot.transform, false);
                go.transform.position = d.position;
                go.transform.rotation = Quaternion.Euler(0f, 0f, d.rotation);
                go.transform.localScale = new Vector3(d.scale.x, d.scale.y, 1f);
                switch (d.kind)
                {
                    case MapObjectKind.Ground:
                    case MapObjectKind.Box:
                    case MapObjectKind.BoxDestructible:
                        go.AddComponent<BoxCollider2D>();
                        go.AddComponent<SpriteRenderer>();
                        break;
                    case MapObjectKind.GroundCircle:
                    case MapObjectKind.Saw:
                    case MapObjectKind.SawDynamic:
                    case MapObjectKind.Ball:
                        go.AddComponent<CircleCollider2D>();
                        go.AddComponent<SpriteRenderer>();
                        break;
                    case MapObjectKind.Spawn:
                        go.layer = LayerMask.NameToLayer("IgnoreMap");
                        break;
                    case MapObjectKind.Decoration:
                        go.layer = LayerMask.NameToLayer("BackgroundObject");
                        break;
                }
                if (d.kind == MapObjectKind.Saw || d.kind == MapObjectKind.SawDynamic) go.AddComponent<MapSaw>();
                if (d.kind == MapObjectKind.BoxDestructible || d.kind == MapObjectKind.SawDynamic || d.kind == MapObjectKind.Ball) go.AddComponent<Rigidbody2D>().isKinematic = true;
                go.SetActive(d.active);
                d.OnLoaded?.Invoke(go);
            }
            return LoadedRoot;
        }

        /// <summary>The spawn points of a map, in order.</summary>
        public static Vector2[] Spawns(CustomMap map)
            => map.mapObjects.Where(o => o.kind == MapObjectKind.Spawn).Select(o => o.position).ToArray();
    }

    /// <summary>A saw hurts a player it touches.</summary>
    public class MapSaw : MonoBehaviour
    {
        private readonly Dictionary<Player, float> lastHit = new Dictionary<Player, float>();
        private void FixedUpdate()
        {
            var col = GetComponent<Collider2D>();
            if (col == null) return;
            foreach (Player p in PlayerManager.instance != null ? PlayerManager.instance.players : new List<Player>())
            {
                if (p == null || p.data.dead) continue;
                if (col.ClosestPoint(p.transform.position) is Vector2 c && (c - (Vector2)p.transform.position).magnitude > 0.55f) continue;
                if (lastHit.TryGetValue(p, out float t) && Time.time - t < 0.5f) continue;
                lastHit[p] = Time.time;
                Vector2 dir = ((Vector2)p.transform.position - (Vector2)transform.position).normalized;
                p.data.healthHandler.CallTakeDamage(dir * 15f, p.transform.position);
            }
        }
    }
}
