using System.Collections.Generic;
using UnityEngine;

namespace Mariee
{
    // The bride's chapel, placed at her room once the level has generated: altar, arch, runner,
    // pews, petals, candelabra and an organ, with their lights.
    internal static class Chapel
    {
        // ------------------------------------------------------------------ state

        /// All of it in one tree, so it can be thrown away together.
        internal static GameObject Root;
        internal static Transform Organ;
        internal static Transform Hold;
        internal static Transform BridePoint;

        /// Length of the aisle, as built.
        internal static float AisleLen = 3f;

        private static readonly List<Light> candles = new List<Light>();
        internal static AudioSource OrganSrc;
        internal static Sound OrganLoop;
        private static Light organLight;
        /// <summary>
        /// Remembers which level the chapel was built for, so a Root left over from an earlier
        /// level does not count as Built.
        /// </summary>
        private static LevelGenerator level;
        private static int staticMask;
        /// <summary>
        /// Shared buffer for Count. Only the first 48 overlaps are looked at.
        /// </summary>
        private static readonly Collider[] overlap = new Collider[48];

        internal static bool Built
        {
            // True only while Root exists and LevelGenerator.Instance is the same one that was
            // current when Build ran.
            get { return Root && level == LevelGenerator.Instance; }
        }

        // ------------------------------------------------------------------ build

        internal static void Build(Vector3 altar, Vector3 fwd, float len,
                                   float half, float ceiling)
        {
            // Only one chapel exists at a time. Building again throws the old tree away and
            // empties the candle list.
            if (Root) Object.Destroy(Root);
            candles.Clear();
            level = LevelGenerator.Instance;

            // Aisle along forward, altar at the near end. Built in the chapel's own local
            // space so everything below reads as (0,0,0) = altar, +z = down the aisle.
            fwd = U.Flat(fwd).normalized;
            // A forward that is straight up or zero flattens to nothing, so world forward is used
            // in its place.
            if (fwd == Vector3.zero) fwd = Vector3.forward;

            Root = new GameObject("Mariee Chapel");
            Root.transform.SetPositionAndRotation(altar, Quaternion.LookRotation(fwd, Vector3.up));

            // The arch and the organ are scaled down to fit under the ceiling.
            float arch = Mathf.Clamp((ceiling - 0.15f) / 3.25f, 0.55f, 1f);
            // Example: a half-width of 2 m puts the pews 1.1 m either side of the aisle.
            float nave = Mathf.Clamp(half - 0.9f, 0.85f, 1.3f);   // half-width of the nave, inside the walls
            float side = Mathf.Clamp(half - 0.35f, 0.9f, 1.45f);  // candelabra, near the walls
            // AisleLen stores the clamped length, 3 to 8 m, not the length that was passed in.
            len = Mathf.Clamp(len, 3f, 8f);
            AisleLen = len;

            Place("altar",  new Vector3(0f, 0f, 0f),            0f, 1f);
            Place("arch",   new Vector3(0f, 0f, 0.3f),          0f, arch);

            // the runner reaches all the way down the aisle
            GameObject runner = Place("carpet", new Vector3(0f, 0.005f, 0.65f), 0f, 1f);
            // The runner starts 0.65 m from the altar, so its z scale is the aisle length minus
            // that, never below 1. An 8 m aisle gives 7.35.
            if (runner) runner.transform.localScale = new Vector3(1.1f, 1f, Mathf.Max(1f, len - 0.65f));

            int skipped = 0;

            // pews, both banks, skipped where something of the room already stands
            for (float z = 2.35f; z < len - 0.2f; z += 1.4f)
            {
                // -1 is the left bank and +1 the right. With len 8 the rows sit at z 2.35, 3.75,
                // 5.15 and 6.55, which is eight pews. With len 3 there is only the row at 2.35.
                for (int bank = -1; bank <= 1; bank += 2)
                {
                    if (!Place("pew", new Vector3(nave * bank, 0f, z), 180f, 1f, onlyIfFree: true)) skipped++;
                }
            }

            // rose petals down the middle of the aisle
            for (float z = 1.45f; z < len - 0.4f; z += 1.3f)
            {
                // The yaw grows with z, so no two petal patches face the same way.
                Place("petals", new Vector3(0f, 0.008f, z), z * 40f, 1f);
            }

            // candelabra, two a side at the front of the nave, each with its flame light
            Vector3[] perch =
            {
                new Vector3(-side, 0f, 0.45f), new Vector3(side, 0f, 0.45f),
                new Vector3(-side, 0f, 1.85f), new Vector3(side, 0f, 1.85f),
            };
            foreach (Vector3 pos in perch)
            {
                if (!Place("candle", pos, 0f, 1f, onlyIfFree: true)) { skipped++; continue; }
                // A light is added only for a candelabrum that was actually placed, so the list
                // holds between zero and four of these before the altar lights.
                candles.Add(Lamp(pos + new Vector3(0f, 1.47f, 0f), new Color(1f, 0.6f, 0.28f), 4.5f, 1.3f));
            }

            // The two altar lights always go in, after the candelabra lights.
            candles.Add(Lamp(new Vector3(-0.52f, 1.5f, 0.05f), new Color(1f, 0.6f, 0.28f), 2.5f, 0.6f));
            candles.Add(Lamp(new Vector3(0.52f, 1.5f, 0.05f), new Color(1f, 0.6f, 0.28f), 2.5f, 0.6f));

            // Organ against one flank, whichever is free
            float oWall = Mathf.Clamp(half - 0.45f, 1.2f, 2.15f);
            // The +x flank is tried first, facing -90°, then the -x flank facing 90°.
            GameObject organ = Place("organ", new Vector3(oWall, 0f, 1.15f), -90f, arch, onlyIfFree: true);
            if (!organ)
            {
                oWall = -oWall;
                organ = Place("organ", new Vector3(oWall, 0f, 1.15f), 90f, arch, onlyIfFree: true);
            }
            // both flanks taken: take the spot anyway rather than leaving the room with no organ at all
            if (!organ)
            {
                oWall = -oWall;
                // Flips back to +x and places the organ without the free-space check.
                organ = Place("organ", new Vector3(oWall, 0f, 1.15f), -90f, arch);
            }
            if (organ)
            {
                // dim the ghostly glow on the organ
                MeshRenderer mr = organ.GetComponent<MeshRenderer>();
                // Changes only this renderer's slot array; the shared Ghost material itself is
                // left as it is.
                Material[] ms = mr.sharedMaterials;
                for (int i = 0; i < ms.Length; i++)
                    if (ms[i] == Kit.Materials[PrefabBuilder.M_GHOST]) ms[i] = Kit.Materials[PrefabBuilder.M_GHOST_DIM];
                mr.sharedMaterials = ms;

                Organ = organ.transform;
                // The light sits 0.25 m in from the organ, towards the aisle, whichever flank the
                // organ is on.
                organLight = Lamp(new Vector3(oWall - 0.25f * Mathf.Sign(oWall), 2.3f * arch, 1.15f),
                                  new Color(0.6f, 0.75f, 1f), 3.5f, 0.25f);
                OrganSrc = Snd.Source(organ.transform, "Organ", 4f, 30f);
                OrganSrc.transform.localPosition = new Vector3(0f, 1.6f * arch, 0f);   // from the pipes, not the floor
                Snd.Route(OrganSrc);
                OrganLoop = Snd.Loop(Sounds.Organ, OrganSrc, 0.8f);
            }

            // Hold point: in front of the altar, about chest high
            Hold = new GameObject("Hold").transform;
            Hold.SetParent(Root.transform, false);
            Hold.localPosition = new Vector3(0f, 0.95f, 0.85f);

            // beside the aisle, near the altar
            BridePoint = new GameObject("BridePoint").transform;
            BridePoint.SetParent(Root.transform, false);
            BridePoint.localPosition = new Vector3(-0.75f, 0.1f, 1.2f);

            Root.AddComponent<ChapelFlicker>();
            Plugin.Log.LogInfo($"[Mariee] Chapel built at {altar} (aisle {len:0.0} m, " +
                $"half-width {half:0.0} m, ceiling {ceiling:0.0} m, {skipped} props left out " +
                $"for what stays in the room).");
        }

        // ------------------------------------------------------------------ pieces

        private static GameObject Place(string part, Vector3 local, float yaw, float scale,
                                        bool onlyIfFree = false)
        {
            // An unknown part gives null, and callers that count skips count it as left out.
            if (!PrefabBuilder.Props.TryGetValue(part, out Part p)) return null;
            GameObject go = Kit.Prop("Chapel " + part, p, Vector3.zero, Quaternion.identity, scale);
            go.transform.SetParent(Root.transform, false);
            go.transform.localPosition = local;
            go.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            go.transform.localScale = Vector3.one * scale;
            // The check runs after the final position, rotation and scale are set, so the renderer
            // bounds are in their world-space place.
            if (onlyIfFree && Blocked(go))
            {
                Object.Destroy(go);
                return null;
            }
            return go;
        }

        /// Layers of the room's own solids. Enemies, players and props are filtered out in Count,
        /// so dropping something near the chapel does not block it off.
        private static int StaticMask
        {
            get
            {
                // Zero means not yet looked up.
                if (staticMask == 0)
                    staticMask = LayerMask.GetMask("Default", "StaticGrabObject");
                return staticMask;
            }
        }

        private static int Count(Vector3 center, Vector3 halfExt, Quaternion rot)
        {
            int n = Physics.OverlapBoxNonAlloc(center, halfExt, overlap, rot, StaticMask,
                QueryTriggerInteraction.Ignore);
            int keep = 0;
            HashSet<int> seen = new HashSet<int>();
            for (int i = 0; i < n; i++)
            {
                Collider c = overlap[i];
                if (!c) continue;
                if (c.GetComponentInParent<EnemyRigidbody>()) continue;
                if (c.GetComponentInParent<PlayerAvatar>()) continue;
                if (c.GetComponentInParent<PlayerTumble>()) continue;
                if (c.GetComponentInParent<PhysGrabObject>()) continue;   // a loose prop, not part of the room
                // Each distinct collider is counted once.
                if (!seen.Add(c.GetInstanceID())) continue;
                keep++;
            }
            return keep;
        }

        private static bool Blocked(GameObject go)
        {
            Renderer r = go.GetComponentInChildren<Renderer>();
            if (!r) return false;
            Bounds b = r.bounds;

            // Shrink the box to 85% so it does not catch what it only grazes, and lift its
            // bottom off the floor so the floor itself does not count.
            Vector3 half = Vector3.Scale(b.extents, new Vector3(0.85f, 0.85f, 0.85f));
            Vector3 center = b.center;
            // Example: a box whose bottom sits at floor level and whose top is 1.0 m up becomes
            // half.y = (1.0 - 0.12) / 2 = 0.44, centred 0.56 m up. Its half-height is never below
            // 0.05.
            float floorY = Root.transform.position.y + 0.12f;   // 120 mm above the chapel floor
            if (center.y - half.y < floorY)
            {
                float top = center.y + half.y;
                half.y = Mathf.Max(0.05f, (top - floorY) * 0.5f);
                center.y = floorY + half.y;
            }
            // The renderer bounds are axis-aligned in world space, so the box is tested with no
            // rotation.
            return Count(center, half, Quaternion.identity) > 0;
        }

        private static Light Lamp(Vector3 local, Color c, float range, float intensity)
        {
            GameObject go = new GameObject("Chapel Light");
            go.transform.SetParent(Root.transform, false);
            go.transform.localPosition = local;
            Light l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = c;
            l.range = range;
            l.intensity = intensity;
            l.shadows = LightShadows.None;
            return l;
        }

        // ------------------------------------------------------------------ update

        internal static void Tick(bool ceremony)
        {
            if (!Root) return;

            // Candles flicker at different rates per candle; the candelabra run hotter than the altar.
            float t = Time.time;
            for (int i = 0; i < candles.Count; i++)
            {
                Light l = candles[i];
                if (!l) continue;
                // The candelabra lights get the brighter base, the altar lights after them 0.6. A
                // candle swings between 82% and 100% of its base, and 1.35 times that during the
                // ceremony, up to 1.3 × 1.35 ≈ 1.76.
                float baseI = i < candles.Count - 2 ? 1.3f : 0.6f;
                l.intensity = baseI * (ceremony ? 1.35f : 1f) * (0.82f + 0.18f * Mathf.PerlinNoise(t * 7f + i * 3.1f, i));
            }

            // During the ceremony the organ light pulses between 0.35 and 0.75; otherwise it stays
            // at 0.2.
            if (organLight) organLight.intensity = ceremony ? 0.55f + 0.2f * Mathf.Sin(t * 3f) : 0.2f;

            Snd.PlayLoop(OrganLoop, ceremony, 1.5f, 3f, 1f, 1f);
        }
    }

    public class ChapelFlicker : MonoBehaviour
    {
        private void Update()
        {
            Chapel.Tick(MarieeAI.CeremonyActive);
        }
    }
}
