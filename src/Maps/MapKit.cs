/*
 * Finds every type in this assembly marked [MapKitData], calls its static Build() to get a
 * MapKitMap, warns on inconsistent counts, and hands MapsExtended a CustomMap made of the pieces,
 * then the spawn points ordered by Id, then the sprite layers. Init has to run before Start, or
 * the resource root and logger are unset, and every log call silently does nothing. Pieces with
 * two or more keys get a MapKitMover, which steps them each physics frame. Layers with a motion
 * get a MapKitMotion, which animates them each frame around the pose they had after loading. Layer
 * art is read from embedded PNGs and cached per map by sprite name, with a shared white fill and a
 * clear blank square used when there is no art.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using MapsExt;
using UnityEngine;

namespace CrossverseCards.Maps
{
    /// <summary>
    /// Builds every [MapKitData] map of this assembly and hands it to MapsExtended, a soft
    /// dependency: without it the maps are skipped with a log line.
    /// </summary>
    internal static class MapKit
    {
        // The game camera shows 40 world units top to bottom (orthographic size 20), and a map's
        // ViewportPx pixels span that height, so layer art is ViewportPx / 40 pixels per unit.
        private const float ViewWorldHeight = 40f;

        /// <summary>
        /// Stored by Init and used only as a record; nothing below reads it.
        /// </summary>
        private static BaseUnityPlugin plugin;
        private static ConfigFile config;
        private static ManualLogSource log;
        private static string resourceRoot;
        /// <summary>
        /// The fill and blank sprites are built lazily on first use and shared by every map.
        /// </summary>
        private static Sprite fill;
        private static Sprite blank;

        /// <summary>
        /// Keeps the plugin, its config, its logger and the root of its embedded resource names
        /// (layer art is "ROOT.Maps.DRESS.SPRITE.png", DRESS being DressId or else Key).
        /// </summary>
        internal static void Init(BaseUnityPlugin owner, ConfigFile cfg, ManualLogSource logger, string resourceName)
        {
            plugin = owner;
            config = cfg;
            log = logger;
            resourceRoot = resourceName;
        }

        /// <summary>Builds each marked map and registers it with MapsExtended.</summary>
        internal static void Start()
        {
            Type[] types;
            try
            {
                // When some types fail to load, the types that did load are used instead of giving
                // up.
                types = typeof(MapKit).Assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = e.Types.Where(t => t != null).ToArray();
            }
            foreach (Type type in types)
            {
                // The attribute must be on the type itself; it is not inherited from a base type.
                if (!type.IsDefined(typeof(MapKitDataAttribute), false)) continue;
                MapKitMap map = Build(type);
                if (map == null) continue;
                // Check only warns, so a map that fails it is still registered.
                Check(map);
                try
                {
                    Register(map);
                }
                catch (Exception e) when (e is FileNotFoundException || e is TypeLoadException)
                {
                    // Register is the first method that touches MapsExt types, so a missing
                    // MapsExtended fails when it is compiled, before anything is half done.
                    log?.LogInfo("MapsExtended is not loaded; the maps are skipped.");
                    // Return rather than continue, since every later map would hit the same
                    // missing library.
                    return;
                }
            }
        }

        /// <summary>
        /// Requires a static, parameterless Build, public or not, that returns exactly MapKitMap.
        /// An exception thrown inside it arrives wrapped, so the inner exception is logged. A null
        /// result means the map is skipped.
        /// </summary>
        private static MapKitMap Build(Type type)
        {
            MethodInfo build = type.GetMethod("Build", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
                null, Type.EmptyTypes, null);
            if (build == null || build.ReturnType != typeof(MapKitMap))
            {
                log?.LogError(type.FullName + " is marked [MapKitData] but has no static MapKitMap Build().");
                return null;
            }
            try
            {
                return (MapKitMap)build.Invoke(null, null);
            }
            catch (TargetInvocationException e)
            {
                log?.LogError("Building map " + type.FullName + " failed: " + (e.InnerException ?? e));
                return null;
            }
        }

        // The generated files state two invariants: ObjectCount counts pieces, spawns and ropes,
        // and RefX/RefY repeat the position of piece RefObject.
        private static void Check(MapKitMap map)
        {
            // For example, 10 pieces, 2 spawn points and 1 rope must match an ObjectCount of 13.
            // RefObject must index a piece whose X and Y match RefX and RefY within 0.001.
            int pieces = map.Pieces?.Length ?? 0;
            int count = pieces + (map.Spawns?.Length ?? 0) + (map.Ropes?.Length ?? 0);
            if (count != map.ObjectCount)
            {
                log?.LogWarning("Map '" + map.Name + "' has " + count + " objects but ObjectCount " + map.ObjectCount + ".");
            }
            if (map.RefObject < 0 || map.RefObject >= pieces
                || Mathf.Abs(map.Pieces[map.RefObject].X - map.RefX) > 0.001f
                || Mathf.Abs(map.Pieces[map.RefObject].Y - map.RefY) > 0.001f)
            {
                log?.LogWarning("Map '" + map.Name + "': piece " + map.RefObject + " is not at RefX, RefY.");
            }
        }

        /// <summary>
        /// Keeps the MapsExt references inside Register's own body. If it were inlined into Start,
        /// the load failure could surface outside the try in Start.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Register(MapKitMap map)
        {
            int missingArt;
            CustomMap custom = ToCustomMap(map, out missingArt);
            MapsExtended.AddMap(custom);
            log?.LogInfo("Map '" + map.Name + "' registered: " + (map.Pieces?.Length ?? 0) + " pieces, "
                + (map.Spawns?.Length ?? 0) + " spawns, " + (map.Layers?.Length ?? 0) + " layers"
                + (missingArt > 0 ? " (" + missingArt + " without art, shown blank)." : "."));
        }

        private static CustomMap ToCustomMap(MapKitMap map, out int missingArt)
        {
            CustomMap custom = new CustomMap
            {
                id = map.Id,
                name = map.Name,
                hideThemeParticles = map.HideThemeParticles
            };

            // Loading runs OnLoaded in list order, so every piece's GameObject is in place before
            // the layers that follow it.
            MapKitPiece[] pieces = map.Pieces ?? new MapKitPiece[0];
            // Filled by index during loading. It stays null for pieces skipped for an unknown
            // kind, and layers look up their parent piece here.
            GameObject[] placed = new GameObject[pieces.Length];
            for (int i = 0; i < pieces.Length; i++)
            {
                MapKitPiece p = pieces[i];
                MapObjectKind kind;
                // An unknown kind skips only that piece. Later pieces keep their original index in
                // their names and in placed.
                if (!PieceKind(p.Kind, out kind))
                {
                    log?.LogWarning("Map '" + map.Name + "': piece " + i + " has unknown kind " + p.Kind + ".");
                    continue;
                }
                // The loop variable is shared by all iterations, so each callback captures its own
                // copy of the index.
                int index = i;
                MapKitKey[] keys = p.Keys;
                custom.mapObjects.Add(new MapObjectData
                {
                    kind = kind,
                    name = kind + " " + i,
                    position = new Vector2(p.X, p.Y),
                    scale = new Vector2(p.W, p.H),
                    rotation = p.Rot,
                    active = p.Active,
                    OnLoaded = go =>
                    {
                        placed[index] = go;
                        // A single key is just the piece's own pose, so only two or more keys add
                        // a mover.
                        if (keys != null && keys.Length > 1) go.AddComponent<MapKitMover>().keys = keys;
                    }
                });
            }

            foreach (MapKitSpawn s in (map.Spawns ?? new MapKitSpawn[0]).OrderBy(s => s.Id))
            {
                custom.mapObjects.Add(new MapObjectData
                {
                    kind = MapObjectKind.Spawn,
                    name = "Spawn " + s.Id,
                    position = new Vector2(s.X, s.Y),
                    team = s.Team
                });
            }

            // With a 1080-pixel viewport, art is 27 pixels per unit. A zero or negative ViewportPx
            // falls back to that same 27.
            float pixelsPerUnit = map.ViewportPx > 0 ? map.ViewportPx / ViewWorldHeight : 27f;
            Dictionary<string, Sprite> art = new Dictionary<string, Sprite>();
            MapKitLayer[] layers = map.Layers ?? new MapKitLayer[0];
            missingArt = 0;
            for (int j = 0; j < layers.Length; j++)
            {
                MapKitLayer layer = layers[j];
                Sprite sprite;
                // A layer with no sprite name is a plain fill, tinted by its colour.
                if (layer.Sprite == null)
                {
                    sprite = Fill;
                }
                else if (!art.TryGetValue(layer.Sprite, out sprite))
                {
                    sprite = LoadSprite(map, layer.Sprite, pixelsPerUnit);
                    art[layer.Sprite] = sprite;
                }
                if (sprite == null)
                {
                    sprite = Blank;
                    missingArt++;
                }
                // The scale divides the layer's size by the sprite's world size. Fill is 1 by 1,
                // so its scale is W by H. A 540 by 270 pixel image at 27 pixels per unit is 20 by
                // 10 units, so a layer of W 10 and H 5 gets a scale of 0.5 by 0.5.
                Vector2 size = sprite.bounds.size;
                Color color = ToColor(layer.Rgba);
                // For example, a Back layer at index 3 gets order -197, which still draws behind
                // the pieces at order 0.
                int order = SortingOrder(layer.Kind) + j;
                custom.mapObjects.Add(new MapObjectData
                {
                    kind = MapObjectKind.Decoration,
                    name = "Layer " + (layer.Sprite ?? "fill") + (layer.Id != 0 ? " " + layer.Id : ""),
                    position = new Vector2(layer.X, layer.Y),
                    // A negative width keeps its sign here, mirroring the sprite.
                    scale = new Vector2(layer.W / size.x, layer.H / size.y),
                    rotation = layer.Rot,
                    OnLoaded = go =>
                    {
                        SpriteRenderer renderer = go.AddComponent<SpriteRenderer>();
                        renderer.sprite = sprite;
                        renderer.color = color;
                        renderer.sortingOrder = order;
                        // A negative PieceIndex leaves the layer free-standing. Otherwise it is
                        // reparented with its world pose kept, so it rides along as the piece
                        // moves.
                        if (layer.PieceIndex >= 0)
                        {
                            GameObject piece = layer.PieceIndex < placed.Length ? placed[layer.PieceIndex] : null;
                            if (piece != null) go.transform.SetParent(piece.transform, true);
                            else log?.LogWarning("Map '" + map.Name + "': layer " + go.name + " follows missing piece " + layer.PieceIndex + ".");
                        }
                        // The motion component reads its base pose in Start, after this callback,
                        // so for a parented layer that pose is relative to its piece.
                        if (layer.Motion != MapKitLayerKind.None)
                        {
                            MapKitMotion motion = go.AddComponent<MapKitMotion>();
                            motion.motion = layer.Motion;
                            motion.a = layer.A;
                            motion.b = layer.B;
                            motion.c = layer.C;
                        }
                    }
                });
            }
            return custom;
        }

        /// <summary>
        /// Translates the map file's integer piece codes into MapsExtended kinds. For any other
        /// code it returns false, and the Ground written to kind only fills the out parameter.
        /// </summary>
        private static bool PieceKind(int code, out MapObjectKind kind)
        {
            switch (code)
            {
                case MapKitKind.Ground: kind = MapObjectKind.Ground; return true;
                case MapKitKind.GroundCircle: kind = MapObjectKind.GroundCircle; return true;
                case MapKitKind.Box: kind = MapObjectKind.Box; return true;
                case MapKitKind.BoxDestructible: kind = MapObjectKind.BoxDestructible; return true;
                case MapKitKind.Saw: kind = MapObjectKind.Saw; return true;
                case MapKitKind.SawDynamic: kind = MapObjectKind.SawDynamic; return true;
                case MapKitKind.Ball: kind = MapObjectKind.Ball; return true;
                default: kind = MapObjectKind.Ground; return false;
            }
        }

        // Base and Back draw behind the pieces (order 0), Paint and Skin over them, Front over
        // everything; within a layer kind, later entries draw on top.
        private static int SortingOrder(int layerKind)
        {
            switch (layerKind)
            {
                case MapKitLayerKind.Base: return -300;
                case MapKitLayerKind.Back: return -200;
                case MapKitLayerKind.Paint: return 100;
                case MapKitLayerKind.Skin: return 200;
                case MapKitLayerKind.Front: return 300;
                default: return 0;
            }
        }

        private static Color ToColor(uint rgba)
        {
            // Bytes run red, green, blue, alpha from high to low, so 0xFF000080 is red at alpha
            // 128.
            return new Color32((byte)(rgba >> 24), (byte)(rgba >> 16), (byte)(rgba >> 8), (byte)rgba);
        }

        /// <summary>
        /// Returns null when the resource is missing or its bytes do not decode as an image. The 2
        /// by 2 texture is resized by LoadImage. The pivot is the centre, so a layer's X and Y
        /// place the middle of its art.
        /// </summary>
        private static Sprite LoadSprite(MapKitMap map, string name, float pixelsPerUnit)
        {
            string resource = resourceRoot + ".Maps." + (map.DressId ?? map.Key) + "." + name + ".png";
            using (Stream s = typeof(MapKit).Assembly.GetManifestResourceStream(resource))
            {
                if (s == null) return null;
                using (MemoryStream ms = new MemoryStream())
                {
                    s.CopyTo(ms);
                    Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (!ImageConversion.LoadImage(tex, ms.ToArray())) return null;
                    // Clamp stops the opposite edge's pixels bleeding in at the sprite border.
                    tex.wrapMode = TextureWrapMode.Clamp;
                    Sprite sprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), pixelsPerUnit);
                    sprite.name = name;
                    return sprite;
                }
            }
        }

        /// <summary>A white one-unit square, tinted by the layer colour: a plain fill.</summary>
        private static Sprite Fill
        {
            get
            {
                if (fill == null) fill = Square("XV_MapFill", Color.white);
                return fill;
            }
        }

        /// <summary>A clear one-unit square standing in for missing layer art.</summary>
        private static Sprite Blank
        {
            get
            {
                if (blank == null) blank = Square("XV_MapBlank", Color.clear);
                return blank;
            }
        }

        /// <summary>
        /// Four pixels at 4 pixels per unit makes a square exactly one world unit wide, centred on
        /// its position.
        /// </summary>
        private static Sprite Square(string name, Color color)
        {
            Texture2D t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
            t.SetPixels(Enumerable.Repeat(color, 16).ToArray());
            t.Apply();
            Sprite sprite = Sprite.Create(t, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f), 4f);
            sprite.name = name;
            return sprite;
        }
    }

    /// <summary>
    /// Moves a keyed piece through its keys in fixed time: it holds key 0 (its own pose) for that
    /// key's seconds once, then loops keys 1 to the last, each reached from the one before in its
    /// seconds along its ease; after the last key the loop goes on to key 1 again.
    /// </summary>
    internal sealed class MapKitMover : MonoBehaviour
    {
        internal MapKitKey[] keys;
        /// <summary>
        /// Physics time accumulated since this mover was added; the whole pose is recomputed from
        /// it each step.
        /// </summary>
        private float clock;

        private void Start()
        {
            // Applying in Start puts the piece on key 0 before its first physics step.
            Apply();
        }

        private void FixedUpdate()
        {
            clock += Time.fixedDeltaTime;
            Apply();
        }

        /// <summary>
        /// With key seconds 1, 2 and 3, key 0 is held for 1 s and the loop lasts 5 s. At clock 2.5,
        /// t is 1.5, inside the 2 s move from key 0 to key 1, so u is Ease(0.75). At clock 7, t
        /// wraps to 1, and the move into key 1 now starts from key 2, so u is Ease(0.5). When every
        /// later key lasts 0 s, the loop is 0 and the piece stays on key 0.
        /// </summary>
        private void Apply()
        {
            MapKitKey from = keys[0];
            MapKitKey to = keys[0];
            float u = 1f;
            float t = clock - keys[0].Seconds;
            float loop = 0f;
            for (int i = 1; i < keys.Length; i++) loop += keys[i].Seconds;
            if (t > 0f && loop > 0f)
            {
                // Only after the first full loop does the segment into key 1 start from the last
                // key instead of key 0.
                bool again = t >= loop;
                t %= loop;
                for (int i = 1; i < keys.Length; i++)
                {
                    from = i == 1 && again ? keys[keys.Length - 1] : keys[i - 1];
                    to = keys[i];
                    if (t < to.Seconds)
                    {
                        u = Ease(t / to.Seconds, to.Ease);
                        break;
                    }
                    t -= to.Seconds;
                    u = 1f;
                }
            }
            transform.position = new Vector3(Mathf.LerpUnclamped(from.X, to.X, u), Mathf.LerpUnclamped(from.Y, to.Y, u), 0f);
            transform.localScale = new Vector3(Mathf.LerpUnclamped(from.W, to.W, u), Mathf.LerpUnclamped(from.H, to.H, u), 1f);
            transform.rotation = Quaternion.Euler(0f, 0f, Mathf.LerpUnclamped(from.Rot, to.Rot, u));
        }

        // 0 linear, 1 ease in, 2 ease out, 3 ease in-out (quadratic); other codes are linear.
        private static float Ease(float u, int code)
        {
            switch (code)
            {
                case 1: return u * u;
                case 2: return 1f - (1f - u) * (1f - u);
                case 3: return u < 0.5f ? 2f * u * u : 1f - 2f * (1f - u) * (1f - u);
                default: return u;
            }
        }
    }

    /// <summary>
    /// A layer's motion about the pose it was loaded with; see MapKitLayer for what a, b and c
    /// mean.
    /// </summary>
    internal sealed class MapKitMotion : MonoBehaviour
    {
        internal int motion;
        internal float a;
        internal float b;
        internal float c;
        /// <summary>
        /// The base pose and colour are captured once, in Start, and every frame's motion is
        /// applied on top of them rather than accumulated.
        /// </summary>
        private Vector3 basePosition;
        private Quaternion baseRotation;
        private Vector3 baseScale;
        private SpriteRenderer sprite;
        private Color baseColor;

        private void Start()
        {
            basePosition = transform.localPosition;
            baseRotation = transform.localRotation;
            baseScale = transform.localScale;
            sprite = GetComponent<SpriteRenderer>();
            if (sprite != null) baseColor = sprite.color;
        }

        private void Update()
        {
            // c shifts the phase in seconds, and b is the wave period in seconds. A b of zero or
            // less gives no wave, so only Spin still moves.
            float t = Time.time + c;
            float wave = b > 0f ? Mathf.Sin(t / b * 2f * Mathf.PI) : 0f;
            switch (motion)
            {
                case MapKitLayerKind.Spin:
                    // Spin turns a degrees per second, counted from time zero plus c.
                    transform.localRotation = baseRotation * Quaternion.Euler(0f, 0f, a * t);
                    break;
                case MapKitLayerKind.Bob:
                    transform.localPosition = basePosition + new Vector3(0f, a * wave, 0f);
                    break;
                case MapKitLayerKind.Sway:
                    transform.localRotation = baseRotation * Quaternion.Euler(0f, 0f, a * wave);
                    break;
                case MapKitLayerKind.Flicker:
                    if (sprite != null)
                    {
                        Color color = baseColor;
                        // The alpha factor swings between 1 and 1 - a, so an a of 0.4 fades the
                        // layer between full and 60% of its base alpha.
                        color.a = baseColor.a * (1f - a * (0.5f + 0.5f * wave));
                        sprite.color = color;
                    }
                    break;
                case MapKitLayerKind.Drift:
                    transform.localPosition = basePosition + new Vector3(a * wave, 0f, 0f);
                    break;
                case MapKitLayerKind.Pulse:
                    // The scale swings between 1 - a and 1 + a times the base scale over each
                    // period.
                    transform.localScale = baseScale * (1f + a * wave);
                    break;
            }
        }
    }
}
