using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.AI;

namespace Mariee;

/// <summary>
/// The altar's dressing. Pieces under a module's prop groups that lie inside the site, sit low on its floor and are
/// made only of plain (or, as loose load, lit) components are picked; the pick is a list of stable paths
/// (module origin plus child index path) that <see cref="Apply" /> resolves and hides. Structural names are never
/// picked. Loose props inside the site are moved to free floor just outside it.
///
/// Module inventories are cached per module and cleared when the level instance changes.
/// </summary>
internal static class ChapelRoom
{
    // Limits in metres.
    internal const float MaxSide = 4.5f;
    internal const float MaxHeight = 2.7f;

    /// <summary>
    /// Zero means not yet looked up. A mask that comes out as zero is looked up again on every use.
    /// </summary>
    private static int staticMask, wallMask, looseMask;
    // Names of level structure that is never cleared.
    private static readonly Regex Structural = new Regex(
        "rail|fence|stair|ramp|balcon|beam|pillar|column|wall|floor|ceiling|\\bsteps?\\b|ledge|platform|bridge|" +
        "catwalk|scaffold|barrier|window|door|\\barch(?!ive)|invisible|navmesh|connector|overhang|pipe|\\bvents?\\b|" +
        "\\bsigns?\\b|light|lamp|lantern|candle|torch|fire|\\brocks?\\b|slab|\\bhill|tunnel|entrance|cliff|" +
        "support|frame|truss|ladder|elevator|\\blift|\\bgates?\\b|curtain|cobweb|growth|decal|trap|hurt|\\bpit\\b|" +
        "track|roof|shutter|\\bblinds?\\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    // Component types of plain dressing.
    private static readonly HashSet<string> PlainTypes = new HashSet<string>
    {
        "Transform", "MeshFilter", "MeshRenderer", "SkinnedMeshRenderer", "LODGroup",
        "BoxCollider", "MeshCollider", "CapsuleCollider", "SphereCollider",
        "NavMeshModifier", "NavMeshBox", "ObjectShadowDetail", "MaterialSurface",
        "PropRustle", "PropRustleTrigger", "ArachnophobiaSwitch", "DrawGizmoCube", "GizmoCapsule", "ValuableVolume"
    };
    private static readonly HashSet<string> LitTypes = new HashSet<string>
    {
        "Light", "CandleFlame", "Halo", "PropLight", "PropLightEmission", "ParticleSystem", "ParticleSystemRenderer"
    };
    // Flat floor clutter that may be removed even when it lies very low.
    private static readonly Regex FlatDecor = new Regex(
        "rug|carpet|\\bmats?\\b|trash|paper|debris|stain|puddle",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Every overlap query in this class shares this buffer and overwrites it. Hits beyond 512 are
    /// dropped.
    /// </summary>
    private static readonly Collider[] buf = new Collider[512];
    private static readonly RaycastHit[] rays = new RaycastHit[32];

    private static void Sync()
    {
        // Clear caches that belong to a previous level instance
        if (level == LevelGenerator.Instance) return;
        level = LevelGenerator.Instance;
        byModule.Clear();
        byT.Clear();
        wallOf.Clear();
        // Objects hidden in an earlier level are forgotten here, not reactivated.
        hidden.Clear();
        hiddenBounds.Clear();
    }

    internal static Area Footprint(Vector3 altar, Vector3 fwd, float len, float half, float ceiling)
    {
        fwd = U.Flat(fwd).normalized;
        // A vertical or zero fwd flattens to zero; world forward keeps LookRotation valid.
        if (fwd == Vector3.zero) fwd = Vector3.forward;
        var a = new Area { Altar = altar, Rot = Quaternion.LookRotation(fwd, Vector3.up) };
        a.Inv = Quaternion.Inverse(a.Rot);
        // Example: half 2 gives Hx 1.7, and half 4 is held at 2.6.
        a.Hx = Mathf.Clamp(half - 0.3f, 0.9f, 2.6f);
        a.Z0 = -0.35f;
        // Example: len 10 gives Z1 8.1, and len 2 gives 3.1.
        a.Z1 = Mathf.Clamp(len, 3f, 8f) + 0.1f;
        // Example: ceiling 2.5 gives Top 2.25. A high ceiling stays at MaxHeight, 2.7.
        a.Top = Mathf.Min(MaxHeight, ceiling - 0.25f);
        return a;
    }

    private static Vector3 Local(Area a, Vector3 p) => a.Inv * (p - a.Altar);

    private static bool Inside(Area a, Vector3 p, float margin = 0f)
    {
        Vector3 l = Local(a, p);
        return Mathf.Abs(l.x) <= a.Hx + margin && l.z >= a.Z0 - margin && l.z <= a.Z1 + margin;
    }

    // Module -> its geometry inventory, built once per level and cleared on level change
    private sealed class Piece
    {
        public Transform T; public string Path, Name; public Bounds B; public bool HasB, Plain, Lit;
    }
    // Sweep geometry, computed once per stand
    internal struct Area
    {
        public Vector3 Altar; public Quaternion Rot, Inv;
        public float Hx, Z0, Z1, Top;
    }
    private static LevelGenerator level;
    private static readonly Dictionary<Module, List<Piece>> byModule = new Dictionary<Module, List<Piece>>();
    private static readonly Dictionary<Transform, Piece> byT = new Dictionary<Transform, Piece>();
    private static readonly Dictionary<int, bool> wallOf = new Dictionary<int, bool>();
    private static readonly List<GameObject> hidden = new List<GameObject>();
    private static readonly List<Bounds> hiddenBounds = new List<Bounds>();

    private static int StaticMask => staticMask != 0 ? staticMask
        : (staticMask = LayerMask.GetMask("Default", "StaticGrabObject"));
    private static int WallMask => wallMask != 0 ? wallMask
        : (wallMask = LayerMask.GetMask("Default", "PhysGrabObjectHinge"));
    private static int LooseMask => looseMask != 0 ? looseMask : (looseMask = LayerMask.GetMask("PhysGrabObject"));

    /// <summary>Number of pieces the pick would remove, without the loose load.</summary>
    internal static int Survey(Vector3 altar, Vector3 fwd, float len, float half, float ceiling, out int fixedCount) =>
        Pick(Footprint(altar, fwd, len, half, ceiling), false, out fixedCount).Count;

    internal static string[] Plan(Vector3 altar, Vector3 fwd, float len, float half, float ceiling, out int fixedCount)
    {
        // Plan runs the load pass and Survey does not. A load piece inside the obstacle box can
        // therefore count toward Survey's fixedCount but not toward Plan's.
        List<Piece> remove = Pick(Footprint(altar, fwd, len, half, ceiling), true, out fixedCount);
        var p = new string[remove.Count];
        for (int i = 0; i < remove.Count; i++) p[i] = remove[i].Path;
        return p;
    }

    private static List<Piece> Pick(Area a, bool withLoad, out int fixedCount)
    {
        Sync();
        var remove = new List<Piece>();
        var chosen = new HashSet<Piece>();
        float floor = a.Altar.y;
        // Modules touching the sweep, triggers included
        Vector3 sweepC = a.Altar + a.Rot * new Vector3(0f, 1.3f, (a.Z0 + a.Z1) * 0.5f);
        var sources = new HashSet<Module>();
        // Mask -1 with triggers included lets a module count even when its only nearby collider is
        // a trigger. The box runs from 0.1 m below to 2.7 m above the altar and reaches 0.4 m past
        // the sides and ends.
        int nearby = Physics.OverlapBoxNonAlloc(sweepC,
            new Vector3(a.Hx + 0.4f, 1.4f, (a.Z1 - a.Z0) * 0.5f + 0.4f), buf, a.Rot, -1, QueryTriggerInteraction.Collide);
        for (int i = 0; i < nearby; i++)
            if (buf[i]) { var m = buf[i].GetComponentInParent<Module>(); if (m) sources.Add(m); }
        foreach (Module mod in sources)
        {
            foreach (Piece pc in Pieces(mod))
            {
                if (!pc.Plain || !pc.HasB || !Present(pc)) continue;
                if (Structural.IsMatch(pc.Name)) continue;
                // Inside the site; low enough to walk on or to clutter the glance
                Bounds b = pc.B;
                if (!Inside(a, b.center)) continue;
                if (b.size.x > MaxSide || b.size.z > MaxSide) continue;
                // The bottom must lie between 0.1 m below and 0.35 m above the altar floor.
                if (b.min.y < floor - 0.1f || b.min.y > floor + 0.35f) continue;
                if (b.max.y > floor + a.Top) continue;
                // Very low pieces only when they are flat floor clutter
                if (b.max.y < floor + 0.08f && !FlatDecor.IsMatch(pc.Name)) continue;
                if (b.max.y >= floor + 0.2f && WalkableTop(b)) continue; // would become a stand
                if (!Reachable(a, b.center)) continue; // next room
                remove.Add(pc);
                chosen.Add(pc);
            }
        }
        // The loose load second: pieces of the same sources resting on a removed piece, up to three iterations
        if (withLoad)
            for (int iter = 0; iter < 3; iter++)
            {
                // have is a snapshot, so pieces added during one pass serve as bases only in the
                // next pass. Three passes reach loads stacked three deep. This pass checks neither
                // the Structural names nor the site limits; resting on an earlier pick is the only
                // test.
                int have = remove.Count;
                foreach (Module mod in sources)
                    foreach (Piece pc in Pieces(mod))
                    {
                        if (chosen.Contains(pc) || (!pc.Plain && !pc.Lit)) continue;
                        if (!pc.HasB || !Present(pc)) continue;
                        Bounds b = pc.B;
                        for (int i = 0; i < have; i++)
                        {
                            Bounds h = remove[i].B;
                            if (b.center.x < h.min.x - 0.05f || b.center.x > h.max.x + 0.05f ||
                                b.center.z < h.min.z - 0.05f || b.center.z > h.max.z + 0.05f) continue;
                            if (b.min.y < h.min.y + 0.06f || b.min.y > h.max.y + 0.08f) continue;
                            if (b.size.x > h.size.x + 0.1f || b.size.z > h.size.z + 0.1f) continue;
                            remove.Add(pc);
                            chosen.Add(pc);
                            break;
                        }
                    }
                if (remove.Count == have) break;
            }
        // Static obstacles left in the site that the pick does not remove are counted once each
        fixedCount = 0;
        // This box spans 0.15 to 1.8 m above the altar and sits 0.15 m inside the sides and ends.
        // Its half width is at least 0.4 m and its half depth at least 0.6 m.
        int e = Physics.OverlapBoxNonAlloc(a.Altar + a.Rot * new Vector3(0f, 0.975f, (a.Z0 + a.Z1) * 0.5f),
            new Vector3(Mathf.Max(0.4f, a.Hx - 0.15f), 0.825f, Mathf.Max(0.6f, (a.Z1 - a.Z0) * 0.5f - 0.15f)),
            buf, a.Rot, StaticMask, QueryTriggerInteraction.Ignore);
        var protectedFixtures = new HashSet<int>();
        for (int j = 0; j < e; j++)
        {
            Collider c = buf[j];
            if (!c || c.GetComponentInParent<EnemyRigidbody>() || c.GetComponentInParent<PlayerAvatar>() ||
                c.GetComponentInParent<PlayerTumble>() || c.GetComponentInParent<PhysGrabObject>()) continue;
            Piece pc = PieceOf(c.transform);
            if (pc != null && chosen.Contains(pc)) continue;
            // Colliders of one piece count once, keyed by the piece's transform. Colliders with no
            // cached piece count one by one, and PieceOf knows only the inventories built for this
            // pick's sources.
            if (protectedFixtures.Add(pc != null ? pc.T.GetInstanceID() : c.GetInstanceID())) fixedCount++;
        }
        return remove;
    }

    /// <summary>The piece is still in the level: active, or hidden only by the last Apply.</summary>
    private static bool Present(Piece pc) => pc.T && (pc.T.gameObject.activeInHierarchy || hidden.Contains(pc.T.gameObject));

    /// <summary>True if there is walkable ground just over the top of the bounds.</summary>
    private static bool WalkableTop(Bounds b)
    {
        if (!NavMesh.SamplePosition(new Vector3(b.center.x, b.max.y + 0.05f, b.center.z), out NavMeshHit h,
            0.30f, NavMesh.AllAreas)) return false;
        // Navmesh found within 0.3 m of a point 0.05 m above the top counts only if it lies no
        // more than 0.25 m below that top.
        return h.position.y > b.max.y - 0.25f;
    }

    /// <summary>True if a point is near the room's long axis, or no wall stands between it and the axis at the
    /// same depth.</summary>
    private static bool Reachable(Area a, Vector3 p)
    {
        Vector3 l = Local(a, p);
        // Points within 0.35 m of the axis are accepted without a ray.
        if (Mathf.Abs(l.x) < 0.35f) return true;
        // The ray starts on the axis at the point's own depth, 1 m up. That depth is clamped to
        // 0.2 m inside the ends.
        Vector3 post = a.Altar + a.Rot * new Vector3(0f, 1f, Mathf.Clamp(l.z, 0.2f, a.Z1 - 0.2f));
        Vector3 to = a.Altar + a.Rot * new Vector3(l.x, 1f, l.z);
        return !WallBetween(post, to);
    }

    private static bool WallBetween(Vector3 from, Vector3 to)
    {
        Vector3 d = to - from;
        float len = d.magnitude;
        if (len < 0.01f) return false;
        // Only hits that belong to a module's level wall group count
        int n = Physics.RaycastNonAlloc(from, d / len, rays, len, WallMask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < n; i++)
            if (rays[i].collider && IsWall(rays[i].collider)) return true;
        return false;
    }

    private static bool IsWall(Collider c)
    {
        int id = c.GetInstanceID();
        // Results are cached by collider instance id until the level changes.
        if (wallOf.TryGetValue(id, out bool hit)) return hit;
        hit = false;
        Module mod = c.GetComponentInParent<Module>();
        if (mod)
        {
            Transform t = c.transform;
            while (t.parent && t.parent != mod.transform) t = t.parent;
            // Colliders under a module's wall group ("-- Level walls --")
            hit = t.parent == mod.transform && t.name.StartsWith("--", StringComparison.Ordinal)
                  && t.name.IndexOf("level", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        wallOf[id] = hit;
        return hit;
    }


    // The nearest cached piece above a transform, not looking past its module.
    private static Piece PieceOf(Transform t)
    {
        while (t)
        {
            if (byT.TryGetValue(t, out Piece pc)) return pc;
            // A module node ends the walk, so PieceOf never reaches into an enclosing module.
            if (t.GetComponent<Module>()) break;
            t = t.parent;
        }
        return null;
    }

    // A module's geometry inventory, built once per level.
    private static List<Piece> Pieces(Module m)
    {
        if (byModule.TryGetValue(m, out List<Piece> cached)) return cached;
        var list = new List<Piece>();
        byModule[m] = list;
        Transform mt = m.transform;
        // The level generator's own prop groups ("-- ... props --")
        var roots = new List<Transform>();
        for (int i = 0; i < mt.childCount; i++)
        {
            Transform ch = mt.GetChild(i);
            if (!ch.name.StartsWith("--", StringComparison.Ordinal)) continue;
            if (ch.name.IndexOf("props", StringComparison.OrdinalIgnoreCase) < 0) continue;
            Collect(ch, roots, 0);
        }
        // The origin is rounded to two decimals, and Apply accepts any module within 0.2 m of it.
        // A path looks like "12.35,0.00,-4.10:2.0.5". The index part holds only while every peer
        // has the same sibling order under the module.
        string origin = Key(mt.position);
        foreach (Transform t in roots)
        {
            var pc = new Piece { T = t, Name = t.name, Path = origin + ":" + IndexPath(mt, t) };
            pc.HasB = Measure(t, out pc.B);
            Classify(t, out pc.Plain, out pc.Lit);
            list.Add(pc);
            byT[t] = pc;
        }
        return list;
    }

    private static void Collect(Transform t, List<Transform> roots, int depth)
    {
        for (int i = 0; i < t.childCount; i++)
        {
            Transform ch = t.GetChild(i);
            // Inactive children, and everything under them, stay out of the inventory.
            if (!ch.gameObject.activeSelf) continue;
            string nm = ch.name.ToLowerInvariant();
            if (nm == "traps" || nm == "interactions") continue;
            bool leaf = nm == "props" || nm == "prop" || nm == "prop parent" || nm.StartsWith("valuable", StringComparison.Ordinal)
                || nm.StartsWith("non switch", StringComparison.Ordinal) || ch.GetComponent<ValuablePropSwitch>();
            // A bare node with several children that measures larger than the limits is a grouping: recurse into it
            if (!leaf && ch.childCount >= 2 && !ch.GetComponent<Renderer>() && !ch.GetComponent<Collider>())
                if (Measure(ch, out Bounds g) && (g.size.x > MaxSide || g.size.z > MaxSide || g.size.y > MaxHeight)) leaf = true;
            // Containers and oversized bare groups are opened up to depth 6. One still found below
            // that is dropped, neither opened nor listed.
            if (leaf)
            { if (depth < 6) Collect(ch, roots, depth + 1); }
            else roots.Add(ch);
        }
    }

    private static bool Measure(Transform t, out Bounds b)
    {
        b = default;
        bool have = false;
        foreach (Renderer r in t.GetComponentsInChildren<Renderer>())
        {
            // Particle renderers stay out of the bounds. Only active objects are seen here.
            if (!r.enabled || r is ParticleSystemRenderer) continue;
            if (have) b.Encapsulate(r.bounds); else { b = r.bounds; have = true; }
        }
        foreach (Collider c in t.GetComponentsInChildren<Collider>())
        {
            if (!c.enabled || c.isTrigger) continue;
            if (have) b.Encapsulate(c.bounds); else { b = c.bounds; have = true; }
        }
        return have;
    }

    private static void Classify(Transform t, out bool plain, out bool lit)
    {
        plain = lit = true;
        // Inactive children are included, so a hidden part can still change the class. Lit means
        // every component is plain or lit, so every plain piece is also lit.
        foreach (Component c in t.GetComponentsInChildren<Component>(true))
        {
            if (!c) { plain = lit = false; return; } // missing script
            string name = c.GetType().Name;
            if (PlainTypes.Contains(name)) continue;
            plain = false;
            if (LitTypes.Contains(name)) continue;
            lit = false;
            return;
        }
    }

    private static string Key(Vector3 p) => p.x.ToString("F2", CultureInfo.InvariantCulture) + "," +
        p.y.ToString("F2", CultureInfo.InvariantCulture) + "," + p.z.ToString("F2", CultureInfo.InvariantCulture);

    private static string IndexPath(Transform root, Transform t)
    {
        var idx = new List<int>();
        while (t && t != root) { idx.Add(t.GetSiblingIndex()); t = t.parent; }
        idx.Reverse();
        var s = new StringBuilder();
        for (int i = 0; i < idx.Count; i++) { if (i > 0) s.Append('.'); s.Append(idx[i].ToString(CultureInfo.InvariantCulture)); }
        return s.ToString();
    }

    /// <summary>Restores the previous batch of removals, then hides each plain or lit piece named by the plan's
    /// paths. Returns the number of pieces removed.</summary>
    internal static int Apply(string[] clear)
    {
        Sync();
        // Each call first brings back the previous batch, so a new plan replaces the last one.
        // Null or empty input only restores.
        Restore();
        if (clear == null || clear.Length == 0) return 0;
        // Each path resolves against the module lying at the plan's origin
        Module[] mods = UnityEngine.Object.FindObjectsOfType<Module>();
        int removed = 0;
        foreach (string key in clear)
        {
            if (string.IsNullOrEmpty(key)) continue;
            int cut = key.IndexOf(':');
            if (cut <= 0) continue;
            string[] oc = key.Substring(0, cut).Split(',');
            if (oc.Length != 3 || !ParseFloat(oc[0], out float ox) || !ParseFloat(oc[1], out float oy) || !ParseFloat(oc[2], out float oz)) continue;
            var origin = new Vector3(ox, oy, oz);
            Module owner = null;
            foreach (Module mod in mods)
                if (mod && (mod.transform.position - origin).sqrMagnitude < 0.04f) { owner = mod; break; }
            if (!owner) continue;
            Transform t = owner.transform;
            foreach (string part in key.Substring(cut + 1).Split('.'))
            {
                if (!int.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)
                    || i < 0 || i >= t.childCount) { t = null; break; }
                t = t.GetChild(i);
            }
            // A path ending at the module itself or at an already inactive object is skipped.
            if (!t || t == owner.transform || !t.gameObject.activeSelf) continue;
            // The class is checked again on this side, so a path that does not lead to plain or
            // lit dressing hides nothing.
            Classify(t, out bool plain, out bool lit);
            if (!plain && !lit) continue;
            // Bounds are taken before SetActive(false) because Measure only sees active children.
            // Measured afterwards, the piece would yield nothing and OverRemoved could never match
            // it.
            if (Measure(t, out Bounds b)) hiddenBounds.Add(b);
            t.gameObject.SetActive(false);
            hidden.Add(t.gameObject);
            removed++;
        }
        return removed;
    }

    private static void Restore()
    {
        // Destroyed objects test false and are skipped.
        foreach (GameObject go in hidden) if (go) go.SetActive(true);
        hidden.Clear();
        hiddenBounds.Clear();
    }

    /// <summary>
    /// The invariant culture matches the format Key writes.
    /// </summary>
    private static bool ParseFloat(string s, out float v) => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
    #region Object placement
    /// <summary>
    /// Moves loose props that stand inside the site, or over a removed piece, to the nearest free floor spot just
    /// outside it; without a free spot a prop is dropped onto the floor where it stands. Returns the number moved.
    /// </summary>
    internal static int MoveLoose(Vector3 altar, Vector3 fwd, float len, float half, float ceiling)
    {
        Area room = Footprint(altar, fwd, len, half, ceiling);
        float floor = room.Altar.y;
        // Floor spots along both sides of the site
        var spots = new List<Vector3>();
        // Example: Z1 5.1 gives depths 0.5 to 4.75 in 0.85 m steps, which is twelve side spots at
        // Hx + 0.45 from the axis. The far row adds at most five; its 1.61 bound keeps x = 1.6
        // despite float drift.
        for (float z = 0.5f; z <= room.Z1 - 0.2f; z += 0.85f)
            for (int s = -1; s <= 1; s += 2)
                Spot(room, new Vector3(s * (room.Hx + 0.45f), 0f, z), new Vector3(0f, 0f, z), spots);
        // And a row behind its far end (x -1.6..1.6 at Z1+0.5)
        for (float x = -1.6f; x <= 1.61f; x += 0.8f)
            Spot(room, new Vector3(x, 0f, room.Z1 + 0.5f), new Vector3(x * 0.3f, 0f, room.Z1 - 0.4f), spots);
        var taken = new bool[spots.Count];
        // This box reaches 0.7 m past the site on every side and spans 0.2 m below to 2.8 m above
        // the altar.
        int e = Physics.OverlapBoxNonAlloc(room.Altar + room.Rot * new Vector3(0f, 1.3f, (room.Z0 + room.Z1) * 0.5f),
            new Vector3(room.Hx + 0.7f, 1.5f, (room.Z1 - room.Z0) * 0.5f + 0.7f), buf, room.Rot, LooseMask, QueryTriggerInteraction.Ignore);
        // Several colliders may belong to the same PhysGrabObject
        var seen = new HashSet<PhysGrabObject>();
        // Candidates are copied out of buf here because SpaceFree reuses that same buffer inside
        // the loop below.
        var cand = new List<PhysGrabObject>();
        for (int i = 0; i < e; i++)
            if (buf[i])
            {
                PhysGrabObject cpo = buf[i].GetComponentInParent<PhysGrabObject>();
                if (cpo && seen.Add(cpo)) cand.Add(cpo);
            }
        int moved = 0;
        foreach (PhysGrabObject c in cand)
        {
            if (!c || !c.rb || c.isEnemy || c.isPlayer || c.isCart || c.grabbed) continue;
            if (c.playerGrabbing != null && c.playerGrabbing.Count > 0) continue;
            if (c.impactDetector && c.impactDetector.inCart) continue;
            if (c.GetComponentInParent<EnemyRigidbody>() || c.GetComponent<PlayerTumble>()) continue;
            if (!LooseBounds(c, out Bounds pb)) continue;
            // Props whose center is more than 0.5 m below the floor or more than 0.5 m above Top
            // are left alone.
            if (pb.center.y > floor + room.Top + 0.5f || pb.center.y < floor - 0.5f) continue;
            bool inRoom = Inside(room, pb.center);
            // ledge reads hiddenBounds from the last Apply. With nothing hidden it is always
            // false.
            bool ledge = pb.min.y > floor + 0.2f && OverRemoved(pb);
            if (!inRoom && !ledge) continue;
            // The nearest spot that is free in the prop's own box
            Vector3 dst = Vector3.zero;
            bool placed = false;
            while (true)
            {
                int best = -1;
                float bd = float.MaxValue;
                for (int i = 0; i < spots.Count; i++)
                    if (!taken[i])
                    {
                        float dsql = (spots[i] - pb.center).sqrMagnitude;
                        if (dsql < bd) { bd = dsql; best = i; }
                    }
                if (best < 0) break;
                // A spot is claimed even when the box check below fails, so a blocked spot is
                // never offered to a later prop.
                taken[best] = true;
                // The center is lifted by half the prop's height plus 0.1 m, so the box bottom
                // sits 0.1 m above the floor spot.
                Vector3 d = spots[best] + Vector3.up * (pb.extents.y + 0.1f);
                if (!SpaceFree(d, pb.extents, c)) continue;
                dst = d;
                placed = true;
                break;
            }
            // Without a free spot a prop already on the floor stays; a raised one drops to the floor where it stands
            if (!placed && !ledge && pb.min.y <= floor + 0.2f) continue;
            if (!placed) dst = new Vector3(pb.center.x, floor + pb.extents.y + 0.1f, pb.center.z);
            c.OverrideIndestructible(4f);
            // The rigidbody position can differ from the bounds center. Adding that offset puts
            // the bounds center exactly at dst.
            c.Teleport(dst + (c.rb.position - pb.center), c.rb.rotation);
            moved++;
        }
        return moved;
    }

    // A floor spot counts only if no wall separates it from the site and the floor under it is at altar height.
    private static void Spot(Area a, Vector3 local, Vector3 from, List<Vector3> spots)
    {
        Vector3 up = a.Altar + a.Rot * (local + Vector3.up), ap = a.Altar + a.Rot * (from + Vector3.up);
        if (WallBetween(ap, up)) return;
        if (!Physics.Raycast(up, Vector3.down, out RaycastHit hit, 1.5f, StaticMask, QueryTriggerInteraction.Ignore)) return;
        // The ray starts 1 m up and reaches 0.5 m below the altar floor. A spot counts only if its
        // floor lies within 0.3 m of altar height.
        if (Mathf.Abs(hit.point.y - a.Altar.y) > 0.3f) return;
        spots.Add(hit.point);
    }

    /// <summary>Nothing solid inside the prop's (own) box at a proposed resting center.</summary>
    private static bool SpaceFree(Vector3 center, Vector3 ext, PhysGrabObject self)
    {
        // This box is axis-aligned and sized at 90% of the prop's extents plus 2 cm. It overwrites
        // buf.
        int n = Physics.OverlapBoxNonAlloc(center, ext * 0.9f + new Vector3(0.02f, 0.02f, 0.02f), buf, Quaternion.identity,
            StaticMask | LooseMask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < n; i++)
        {
            Collider k = buf[i];
            if (!k || k.GetComponentInParent<PhysGrabObject>() == self || k.GetComponentInParent<EnemyRigidbody>()
                || k.GetComponentInParent<PlayerAvatar>()) continue;
            return false;
        }
        return true;
    }

    /// <summary>True if the bounds rest over one of the removed pieces.</summary>
    private static bool OverRemoved(Bounds b)
    {
        // The center must lie within 0.1 m of the hidden piece in x and z. The bottom must sit
        // from 0.05 m above the hidden piece's bottom to 0.3 m above its top. Empty hiddenBounds
        // gives false.
        foreach (Bounds h in hiddenBounds)
            if (b.center.x >= h.min.x - 0.1f && b.center.x <= h.max.x + 0.1f
                && b.center.z >= h.min.z - 0.1f && b.center.z <= h.max.z + 0.1f
                && b.min.y >= h.min.y + 0.05f && b.min.y <= h.max.y + 0.3f) return true;
        return false;
    }

    /// <summary>Aggregate bounds of a prop's own enabled solid colliders.</summary>
    private static bool LooseBounds(PhysGrabObject po, out Bounds b)
    {
        b = default;
        bool have = false;
        // Only colliders on active objects are counted.
        foreach (Collider c in po.GetComponentsInChildren<Collider>(false))
        {
            if (!c.enabled || c.isTrigger) continue;
            if (have) b.Encapsulate(c.bounds); else { b = c.bounds; have = true; }
        }
        return have;
    }
    #endregion
}
