/*
 * Runs a ghost enemy whose behaviour is computed only where U.Master holds. In that case
 * MasterLogic, called from Update, steps a state machine and BouquetTick simulates the thrown
 * bouquet. Each change the master makes is sent to the other clients through PunRPC methods, which
 * reject senders other than the master by checking SemiFunc.MasterOnlyRPC. Clients therefore only
 * mirror the state, the bouquet data, the ceremony phase and the victim, and use them to drive
 * sounds, UI text and animation. A chapel spot is found once per LevelGenerator instance by random
 * sampling and scoring, kept in static fields and built on every client. LateUpdate poses the
 * bones and places the bouquet and ribbon, while FixedUpdate keeps her upright and holds the
 * ceremony victim in place.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.AI;
using UnityEngine.Rendering;

namespace Mariee
{
    /// <summary>A ghost bride: she throws her bouquet at the nearest player she sees, and whoever
    /// touches it is chosen and chased. Once she reaches them she takes them to her chapel for
    /// a ceremony, unless the others rescue them. The holder can throw the bouquet on. A bouquet
    /// brought to a safe room purifies her, and one that hits another enemy marries them both
    /// away. The master runs the logic; clients animate her and show her bouquet.</summary>
    public class MarieeAI : MonoBehaviour, IHeavyHit
    {
        /// <summary>All living brides of this client.</summary>
        internal static readonly List<MarieeAI> All = new List<MarieeAI>();

        /// <summary>First live bride, if any.</summary>
        internal static MarieeAI Existing()
        {
            // Destroyed brides still compare equal to null under Unity's operator, so they are
            // pruned first; otherwise index 0 could return a dead component.
            All.RemoveAll(a => a == null);
            return All.Count > 0 ? All[0] : null;
        }

        private Enemy enemy;
        private PhotonView photonView;
        private EnemyHealth health;
        private EnemyRigidbody erb;
        private Transform visuals;
        /// <summary>
        /// Filled in Awake with only the transforms whose names appear in ModelLayout.Parts;
        /// Animate and the bouquet and ribbon code look up joints here by name.
        /// </summary>
        private readonly Dictionary<string, Transform> bones = new Dictionary<string, Transform>();
        private Transform model;
        private Transform particles;
        private Light ghostLight;
        private Sound whisper;
        private AudioSource whisperSrc;
        /// <summary>
        /// Line-of-sight mask: vision obstructors minus her own layers and minus players, grab
        /// objects and enemies, so bodies and props never hide a player from her.
        /// </summary>
        private int losMask;
        /// <summary>
        /// Geometry mask for floors, walls and bouquet collisions: vision obstructors minus her own
        /// layers and a longer list of prop, player and trigger layers.
        /// </summary>
        private int worldMask;
        /// <summary>
        /// Set in Awake only when the model, rigidbody and at least ten bones were found; Update,
        /// LateUpdate and FixedUpdate return at once while it is false.
        /// </summary>
        private bool ready;

        /// <summary>Her mood, mirrored on clients.</summary>
        public enum State
        {
            Spawn,
            Seek,
            Throw,
            Pursue,
            Wail,
            Rush,
            Ceremony,
            Stunned,
            Leave
        }

        /// <summary>Where the thrown bouquet is.</summary>
        public enum Bq
        {
            Bride,
            Held,
            Flying,
            Lying,
            Gone
        }

        private enum Cer
        {
            Arrive,
            Aisle,
            Vows,
            Kiss
        }

        /// <summary>
        /// Public and mirrored: the master changes it through SetState, and clients receive the
        /// same value through MarieeStateRPC and ApplyState.
        /// </summary>
        public State state = State.Spawn;
        /// <summary>
        /// Set to true by ApplyState; each state case in MasterLogic clears it on its first tick,
        /// so entry work such as the Wail event or resetting thrown runs once per entry.
        /// </summary>
        private bool stateImpulse = true;
        /// <summary>
        /// Used only by the Spawn state, as a two-second countdown.
        /// </summary>
        private float stateTimer;
        /// <summary>
        /// Seconds since the last ApplyState. MasterLogic advances it on the master and Update
        /// advances it on clients, so animation curves line up on both sides.
        /// </summary>
        private float stateTime;
        private PlayerAvatar chosen;
        private PlayerAvatar victim;
        /// <summary>
        /// On the master, BouquetTick and the throw methods change it and SyncBouquet sends it on;
        /// clients only receive it.
        /// </summary>
        private Bq bq = Bq.Bride;
        /// <summary>
        /// On the master this is the simulated position, advanced each tick. On clients it is the
        /// position from the last MarieeBouquetRPC, and the flying prop is extrapolated from it.
        /// </summary>
        private Vector3 bqPos;
        private Vector3 bqVel;
        /// <summary>
        /// Time the flight began. It is used for the catch grace period and the four-second air
        /// limit, and clients use it as the zero time for extrapolation.
        /// </summary>
        private float bqLaunch;
        /// <summary>
        /// Local time before which the throw key is ignored. SyncBouquet sets it from the remaining
        /// catch delay, and LocalChosen pushes it 0.5 s ahead after each press.
        /// </summary>
        private float throwReadyAt;

        // True while a ceremony is running (set on every client).
        internal static bool CeremonyActive;

        /// <summary>
        /// The previous holder. PursuitTarget keeps chasing this player until CfgCatchDelay seconds
        /// after the bouquet changes hands.
        /// </summary>
        private PlayerAvatar prevChosen;
        private PlayerAvatar throwTarget;
        /// <summary>
        /// Starts far in the past so that the catch-delay window of PursuitTarget and SyncBouquet
        /// has long expired before the first catch.
        /// </summary>
        private float catchTime = -99f;
        /// <summary>
        /// A negative value means the tracked player is in sight. Otherwise it holds the time sight
        /// was lost, which the Lost property and Track read.
        /// </summary>
        private float lostSince = -1f;
        /// <summary>
        /// Expiry times keyed by U.Id of the player. MarieeThrowRPC fills it for the thrower, and
        /// Immune is checked by both catch tests and by ThrowCandidate, so a thrower can neither
        /// catch nor be targeted for CfgImmune seconds.
        /// </summary>
        private readonly Dictionary<int, float> immuneUntil = new Dictionary<int, float>();
        /// <summary>
        /// Adds up across Pursue, Wail and Rush and is reset only by OnSpawn and DebugBring. When
        /// it exceeds CfgPursuit she gives up, however often she has thrown since.
        /// </summary>
        private float pursuitTime;
        /// <summary>
        /// Earliest time another wail may start. Rush sets it on each exit, and OnSpawn sets it
        /// eight seconds ahead.
        /// </summary>
        private float wailReady;
        /// <summary>
        /// Set at each launch and when a dropped holder lets the bouquet fall. Land does not reset
        /// it, so the idle return time counts from the throw and not from landing.
        /// </summary>
        private float bqIdleSince;
        /// <summary>
        /// Seconds the holder has stayed without a break in the truck, an extraction point or a
        /// room for which InSafeRoom holds; it resets to zero as soon as they step out.
        /// </summary>
        private float purifyTimer;
        private float pathTimer;
        private float grabTimer;
        private float pauseTimer;
        private float touchReady;
        private float teleportTry;
        /// <summary>
        /// Respawn delay handed to Leave, used as DespawnedTimer once the Leave animation finishes.
        /// </summary>
        private float leaveTime;
        private bool thrown;
        /// <summary>
        /// False until the victim has been brought within 3 m of VictimSpot. Until then
        /// CeremonyTick only teleports them, and rescue checks and heavy hits do not end the
        /// ceremony.
        /// </summary>
        private bool victimPlaced;
        private Cer cer = Cer.Arrive;
        private float cerTime;
        private float aisleSpeed;
        private float aisleTime;
        /// <summary>
        /// Counts the five kiss damage ticks already dealt in this Kiss phase, so a long frame can
        /// catch up without paying any tick twice.
        /// </summary>
        private int kissTicks;
        private Vector3 aisleStop;
        private Vector3 aisleStart;
        private Vector3 lastKnown;
        private Vector3 wanderPoint;
        private float wanderTimer;
        private PlayerAvatar tracked;
        private Vector3 lastChosenPos;
        /// <summary>
        /// Static and shared by all brides: after one marriage, no bouquet can marry another enemy
        /// until LevelGenerator.Instance changes.
        /// </summary>
        private static LevelGenerator marriedLevel;
        /// <summary>
        /// Gravity, used both by the master's Euler step in BouquetTick and by the closed-form
        /// throw solution and client extrapolation.
        /// </summary>
        private static readonly Vector3 G = new Vector3(0f, -9.81f, 0f);

        // ---------------- the chapel ----------------

        private static LevelGenerator chapelLevel;
        /// <summary>
        /// The chapel frame: chPos is the altar end on the floor, and chFwd points from the altar
        /// down the aisle toward the entrance.
        /// </summary>
        private static Vector3 chPos, chFwd;
        private static float chLen, chHalf, chCeil;
        private static string[] chClear = new string[0];

        private GameObject bouquetGo, bindGo;
        private LineRenderer ribbon;
        private Light bouquetLight;
        /// <summary>
        /// t is a running clock used for idle sways and light flicker; bodySpeed is the damped
        /// visual ground speed used to blend the walk pose.
        /// </summary>
        private float t, bodySpeed, sobTimer, reminderTimer;
        private Vector3 lastVisPos;
        private float headYaw, headPitch;
        /// <summary>
        /// Rebuilt each frame in Animate: SetPose writes base joint angles, Blend mixes overlays on
        /// top, and the result is applied as local Euler rotations.
        /// </summary>
        private readonly Dictionary<string, Vector3> pose = new Dictionary<string, Vector3>();
        /// <summary>
        /// Runs from 0 to 1 during Leave and lowers the model and dims her light; OnEnable and
        /// OnSpawn reset it.
        /// </summary>
        private float sink;

        /// <summary>The events that MarieeEventRPC plays on every client.</summary>
        private const int EV_CHIME = 1, EV_THROW = 2, EV_PURIFY = 3, EV_TOUCH = 5, EV_MARRY = 6, EV_RETRIEVE = 7, EV_WAIL = 8, EV_FREED = 9, EV_GIVEUP = 10;

        /// <summary>
        /// Tests the floor of a candidate chapel on a 0.5 m grid along and across the aisle frame.
        /// Length is clamped to between 3 and 8 m and half-width is half minus 0.15, at least 0.3.
        /// Example: half 2 gives w 1.85 and columns -1.85 to 1.65, so only the -1.85 column can
        /// count holes; the others lie in the strip.
        /// </summary>
        private int FloorHoles(Vector3 altar, Vector3 fwd, float len, float half, float floorY, out bool stripHole)
        {
            stripHole = false;
            Quaternion rot = Quaternion.LookRotation(fwd, Vector3.up);
            float l = Mathf.Clamp(len, 3f, 8f);
            float w = Mathf.Max(0.3f, half - 0.15f);
            int holes = 0;

            for (float z = 0f; z <= l + 0.01f; z += 0.5f)
                for (float x = -w; x <= w + 0.01f; x += 0.5f)
                    if (!Solid(altar + rot * new Vector3(x, 0f, z), floorY))
                    {
                        // Any gap inside the strip from x -1.5 to 1.7, where the aisle and the
                        // ceremony positions lie, rejects the spot at once. Gaps outside it only
                        // add to the penalty count.
                        if (x >= -1.5f && x <= 1.7f) { stripHole = true; return holes; }
                        holes++;
                    }

            // Single probes at fixed local spots near the altar and the entrance end, close to the
            // offsets StartCeremony uses for the altar and aisleStart; a gap at any of them also
            // rejects the spot.
            Vector3[] essential = { new Vector3(0f, 0f, 0.6f), new Vector3(-0.3f, 0f, l - 0.45f), new Vector3(0.45f, 0f, l - 0.45f), new Vector3(0.45f, 0f, 1.2f) };
            foreach (Vector3 p in essential)
                if (!Solid(altar + rot * p, floorY)) { stripHole = true; return holes; }
            return holes;
        }

        private bool Solid(Vector3 q, float floorY)
        {
            // Casts 1.6 m down from 1 m above floorY, so only surfaces between 0.6 m below and 1 m
            // above the expected floor can be hit.
            int n = Physics.RaycastNonAlloc(new Vector3(q.x, floorY + 1f, q.z), Vector3.down, floorHits, 1.6f, worldMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
                if (Mathf.Abs(floorHits[i].point.y - floorY) < 0.4f && floorHits[i].normal.y > 0.7f) return true;
            return false;
        }
        /// <summary>
        /// Shared buffer of eight hits for every Solid call, so the grid sampling allocates
        /// nothing.
        /// </summary>
        private static readonly RaycastHit[] floorHits = new RaycastHit[8];

        /// <summary>
        /// Finds the chapel room once per level, then sends the stored geometry to all clients
        /// every time it is called, including when the plan already exists.
        /// </summary>
        private void EnsureChapel()
        {
            LevelGenerator lvl = LevelGenerator.Instance;
            bool planned = chapelLevel == lvl && lvl != null;
            if (!planned)
            {
                List<LevelPoint> points = lvl ? lvl.LevelPathPoints : null;
                // With no level path points there is nothing to sample, and chapelLevel stays
                // unset, so a later call tries again.
                if (points == null || points.Count == 0) return;

                Vector3 truck = U.TruckPos();
                float best = float.MinValue;
                int bestObstacles = 0, bestPieces = 0, rejStrip = 0;
                float[] rays = new float[16];

                // Random search: 90 path points (truck points skipped), eight axis pairs each, and
                // the best score so far is kept.
                for (int attempt = 0; attempt < 90; attempt++)
                {
                    LevelPoint lp = points[UnityEngine.Random.Range(0, points.Count)];
                    if (!lp || lp.Truck) continue;

                    Vector3 center = lp.transform.position;
                    Vector3 floor;
                    NavMeshHit hit;
                    // The floor point is found on the NavMesh within 1.5 m if possible, otherwise
                    // by a 3 m downward raycast; if both fail the point is skipped.
                    if (NavMesh.SamplePosition(center, out hit, 1.5f, NavMesh.AllAreas)) floor = hit.position;
                    else if (U.Raycast(center + Vector3.up * 1f, Vector3.down, 3f, worldMask, out RaycastHit onFloor)) floor = onFloor.point;
                    else continue;

                    // Sixteen horizontal rays 22.5 degrees apart at 1 m height, each capped at 12
                    // m; rays[i] and rays[i + 8] point in opposite directions.
                    for (int i = 0; i < 16; i++)
                    {
                        Vector3 d = Quaternion.Euler(0f, i * 22.5f, 0f) * Vector3.forward;
                        rays[i] = U.Raycast(floor + Vector3.up * 1f, d, 12f, worldMask, out RaycastHit h) ? h.distance : 12f;
                    }
                    // Ceiling height; with no ceiling within 8 m it is taken as 2.9, which still
                    // earns the headroom bonus below.
                    float headroom = U.Raycast(floor + Vector3.up * 0.2f, Vector3.up, 8f, worldMask, out RaycastHit hu) ? hu.distance + 0.2f : 2.9f;

                    for (int i = 0; i < 8; i++)
                    {
                        // Length is the sum of two opposite rays, and the half-width is the
                        // shorter of the two rays at right angles. Example: forward 5 and back 4
                        // give len 9, and sides of 1.5 and 2 give half 1.5.
                        float len = rays[i] + rays[i + 8];
                        float half = Mathf.Min(rays[(i + 4) % 16], rays[(i + 12) % 16]);
                        if (len < 4.5f || half < 1.2f) continue;

                        // Prefers spots far from the truck (capped at 70 m), long and wide rooms,
                        // and headroom of at least 2.6 m, plus up to 4 of noise. Example: truck 40
                        // m, len 9, half 1.5, headroom 3 gives 20 + 18 + 4.5 + 3 = 45.5, plus the
                        // random part.
                        float score = Mathf.Min(Vector3.Distance(center, truck), 70f) * 0.5f
                                    + Mathf.Min(len, 9f) * 2f
                                    + Mathf.Min(half, 2.6f) * 3f
                                    + (headroom >= 2.6f ? 3f : 0f)
                                    + UnityEngine.Random.Range(0f, 4f);
                        // Checked again after each penalty, so the costlier floor grid and
                        // furniture survey run only for candidates that can still beat the best.
                        if (score <= best) continue;

                        // The altar goes at the far end of the longer side.
                        int far = rays[i] >= rays[i + 8] ? i : i + 8;
                        Vector3 fwd = Quaternion.Euler(0f, far * 22.5f, 0f) * Vector3.forward;
                        bool stripHole;
                        // The altar sits 0.6 m short of the far wall and faces back along the
                        // axis; the aisle is the room length minus 0.9 m.
                        int holes = FloorHoles(floor + fwd * (rays[far] - 0.6f), -fwd, len - 0.9f, half, floor.y, out stripHole);
                        if (stripHole) { rejStrip++; continue; }
                        score -= holes * 3f;
                        if (score <= best) continue;

                        int pieces = ChapelRoom.Survey(floor + fwd * (rays[far] - 0.6f), -fwd, len - 0.9f, half, headroom, out int obstacles);
                        // Fixed obstacles cost far more than movable pieces (12 against 1.5 each),
                        // so rooms with things that cannot be cleared lose.
                        score -= obstacles * 12f + pieces * 1.5f;
                        if (score <= best) continue;
                        best = score;
                        bestObstacles = obstacles;
                        bestPieces = pieces;
                        chPos = floor + fwd * (rays[far] - 0.6f);
                        chFwd = -fwd;
                        chLen = len - 0.9f;
                        chHalf = half;
                        chCeil = headroom;
                    }
                }
                if (rejStrip > 0) Plugin.Log.LogInfo("[Mariee] " + rejStrip + " chapel spots rejected: hole in the floor near the aisle.");
                if (best == float.MinValue) { Plugin.Log.LogWarning("[Mariee] No room for the chapel."); return; }

                int leftover;
                // Plan works only on the winning spot and returns the names of the furniture to
                // hide; the same array is sent to every client.
                chClear = ChapelRoom.Plan(chPos, chFwd, chLen, chHalf, chCeil, out leftover);
                Plugin.Log.LogInfo("[Mariee] Chapel room chosen (" + chClear.Length + " pieces of furniture to clear, " + leftover + " fixed obstacles; survey " + bestPieces + "/" + bestObstacles + ").");
                // Marked as planned only after a spot was found, so a failed search is repeated on
                // the next call.
                chapelLevel = lvl;
            }

            // When U.MP holds the geometry goes to all clients including this one; otherwise the
            // handler is called directly. The handler ignores repeats that land within 0.1 m of an
            // existing chapel.
            if (U.MP) photonView.RPC("MarieeChapelRPC", RpcTarget.All, chPos, chFwd, chLen, chHalf, chCeil, chClear);
            else MarieeChapelRPC(chPos, chFwd, chLen, chHalf, chCeil, chClear);
        }

        /// <summary>Clears the room everywhere and puts up the chapel.</summary>
        [PunRPC]
        private void MarieeChapelRPC(Vector3 pos, Vector3 fwd, float len, float half, float ceil, string[] clear, PhotonMessageInfo info = default(PhotonMessageInfo))
        {
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            // A chapel already built at this position means the call is a repeat from
            // EnsureChapel, so nothing is cleared or built twice.
            if (Chapel.Built && Vector3.Distance(Chapel.Root.transform.position, pos) < 0.1f) return;
            try
            {
                int hid = ChapelRoom.Apply(clear);
                Chapel.Build(pos, fwd, len, half, ceil);
                // Only where U.Master holds are loose objects moved out of the room; other clients
                // only hide furniture and build the chapel.
                int moved = U.Master ? ChapelRoom.MoveLoose(pos, fwd, len, half, ceil) : 0;
                Plugin.Log.LogInfo("[Mariee] Room cleared for the chapel: " + hid + " pieces of furniture hidden" + (U.Master ? ", " + moved + " loose objects set aside." : "."));
            }
            catch (Exception e) { Plugin.Log.LogError("[Mariee] Chapel build failed: " + e); }
        }

        // ---------------- the bouquet ----------------

        private void BouquetTick(float dt)
        {
            // Runs only on the master, once per MasterLogic tick, and advances the bouquet
            // according to where it is.
            switch (bq)
            {
                case Bq.Held:
                    // If the holder left or became invalid, the bouquet drops at their last
                    // recorded position and its idle clock starts now.
                    if (!U.Valid(chosen))
                    {
                        Plugin.Log.LogInfo("[Mariee] The chosen one is gone: the bouquet falls.");
                        chosen = null;
                        bqIdleSince = Time.time;
                        Land(lastChosenPos + Vector3.up * 0.1f);
                        break;
                    }
                    lastChosenPos = chosen.transform.position;
                    bool safe = (chosen.RoomVolumeCheck && (chosen.RoomVolumeCheck.inTruck || chosen.RoomVolumeCheck.inExtractionPoint))
                                || U.InSafeRoom(chosen.transform.position + Vector3.up * 0.5f);
                    // Any step out of the truck, extraction point or a room for which InSafeRoom
                    // holds resets the timer, so purification needs 1.5 s without a break.
                    purifyTimer = safe ? purifyTimer + dt : 0f;
                    if (purifyTimer >= 1.5f) Purify(chosen.transform.position + Vector3.up);
                    break;

                case Bq.Flying:
                    Vector3 cur = bqPos;
                    // Semi-implicit Euler step: velocity takes gravity first, then the position
                    // moves with the new velocity.
                    bqVel += G * dt;
                    Vector3 nxt = cur + bqVel * dt;
                    float air = Time.time - bqLaunch;
                    // No player can catch it during the first 0.12 s of flight. Players who are
                    // immune, such as the one who threw it, are skipped at any time.
                    if (air > 0.12f)
                        foreach (PlayerAvatar p in U.Players())
                        {
                            if (!U.Valid(p) || Immune(p)) continue;
                            Vector3 body = U.Body(p);
                            // Two spheres per player: 0.65 m around the body point, and 0.55 m
                            // around a point 0.5 m higher.
                            if (Vector3.Distance(body, nxt) < 0.65f || Vector3.Distance(body + Vector3.up * 0.5f, nxt) < 0.55f)
                            {
                                Catch(p);
                                return;
                            }
                        }
                    // An enemy other than herself within 0.95 m of the next position is married,
                    // unless a marriage already happened in this level.
                    if (marriedLevel != LevelGenerator.Instance && EnemyDirector.instance != null && air > 0.1f)
                        foreach (EnemyParent ep in EnemyDirector.instance.enemiesSpawned)
                        {
                            if (!ep || !ep.Spawned || !ep.Enemy || ep.Enemy == enemy) continue;
                            Vector3 pos = ep.Enemy.CenterTransform ? ep.Enemy.CenterTransform.position : ep.Enemy.transform.position;
                            if (Vector3.Distance(pos, nxt) < 0.95f)
                            {
                                Marry(ep);
                                return;
                            }
                        }
                    RaycastHit rh;
                    // The segment from the current to the next position is tested against world
                    // geometry, so fast throws cannot pass through thin walls.
                    if (U.Linecast(cur, nxt, worldMask, out rh))
                    {
                        // Surfaces facing mostly up (normal.y above 0.55) stop the bouquet;
                        // steeper ones bounce it.
                        if (rh.normal.y > 0.55f) Land(rh.point);
                        else
                        {
                            // The bounce pushes the bouquet 6 cm off the wall and keeps 35% of the
                            // reflected speed. bqLaunch is set 0.2 s back, so the catch and marry
                            // grace periods are already over and the four-second air limit starts
                            // again.
                            bqPos = rh.point + rh.normal * 0.06f;
                            bqVel = Vector3.Reflect(bqVel, rh.normal) * 0.35f;
                            bqLaunch = Time.time - 0.2f;
                            SyncBouquet();
                        }
                        break;
                    }
                    bqPos = nxt;
                    // A throw still airborne after 4 s (air time since launch or last bounce) is
                    // put straight onto the floor below.
                    if (air > 4f) Land(FloorBelow(bqPos));
                    break;

                case Bq.Lying:
                    foreach (PlayerAvatar p in U.Players())
                    {
                        if (!U.Valid(p) || Immune(p)) continue;
                        Vector3 d = p.transform.position - bqPos;
                        // Pickup uses a horizontal radius of CfgPickup and a height gap below 1.6
                        // m, so players on another floor above or below do not take it.
                        if (U.Flat(d).magnitude < Plugin.CfgPickup.Value && Mathf.Abs(d.y) < 1.6f)
                        {
                            Catch(p);
                            return;
                        }
                    }
                    // Example: with CfgIdle 30, a throw that flew for 2 s and then lay for 28 s is
                    // taken back. She keeps it where it lies during the ceremony and while
                    // leaving.
                    if (Time.time - bqIdleSince >= Plugin.CfgIdle.Value && state != State.Ceremony && state != State.Leave)
                    {
                        Plugin.Log.LogInfo("[Mariee] Nobody touched the bouquet: she takes it back.");
                        Event(EV_RETRIEVE, -1);
                        bq = Bq.Bride;
                        SyncBouquet();
                    }
                    break;
            }
        }

        private Vector3 FloorBelow(Vector3 p)
        {
            RaycastHit h;
            // Starts 0.3 m above the point so a bouquet resting on a surface still finds it, and
            // falls back to the point itself if nothing lies within 20 m below.
            return U.Raycast(p + Vector3.up * 0.3f, Vector3.down, 20f, worldMask, out h) ? h.point : p;
        }

        private void Land(Vector3 pos)
        {
            bq = Bq.Lying;
            bqPos = pos;
            bqVel = Vector3.zero;
            // A bouquet landing in a room where InSafeRoom holds is purified at once. Purify
            // reaches SyncBouquet through Leave, so no sync is needed on that path.
            if (U.InSafeRoom(pos + Vector3.up * 0.3f))
            {
                Purify(pos);
                return;
            }
            SyncBouquet();
        }

        private void Catch(PlayerAvatar p)
        {
            // catchTime and prevChosen change only when the holder changes, so catching one's own
            // bouquet again does not restart the catch delay.
            if (p != chosen)
            {
                prevChosen = chosen;
                catchTime = Time.time;
            }
            chosen = p;
            bq = Bq.Held;
            purifyTimer = 0f;
            Plugin.Log.LogInfo("[Mariee] " + p.playerName + " touched the bouquet: chosen.");
            SyncBouquet();
            Event(EV_CHIME, U.Id(p));
        }


        /// <summary>
        /// Picks the nearest valid, visible, non-immune player other than exclude. bd starts at
        /// CfgThrowRange, so the range limit and the nearest-player test happen in one pass.
        /// </summary>
        private PlayerAvatar ThrowCandidate(PlayerAvatar exclude)
        {
            PlayerAvatar best = null;
            float bd = Plugin.CfgThrowRange.Value;
            foreach (PlayerAvatar p in U.Players())
            {
                if (!U.Valid(p) || p == exclude || Immune(p)) continue;
                float d = Vector3.Distance(p.transform.position, erb.transform.position);
                // The distance is checked before Sees, so the line-of-sight cast runs only for
                // players who would beat the current best.
                if (d >= bd || !Sees(p)) continue;
                bd = d;
                best = p;
            }
            return best;
        }

        /// <summary>
        /// Every launch, whether by her or by a player, resets the idle clock and plays the throw
        /// event on every client.
        /// </summary>
        private void Launch(Vector3 pos, Vector3 vel)
        {
            bq = Bq.Flying;
            bqPos = pos;
            bqVel = vel;
            bqLaunch = Time.time;
            bqIdleSince = Time.time;
            SyncBouquet();
            Event(EV_THROW, -1);
        }

        /// <summary>
        /// Aims from her right hand with a flight time of the distance divided by 9, kept between
        /// 0.45 and 1.3 s. The velocity is solved so that position plus vel·t plus ½G·t² hits the
        /// target. Example: 4.5 m gives t 0.5 s and adds about 2.45 m/s upward.
        /// </summary>
        private void BrideThrow(PlayerAvatar target)
        {
            Vector3 hand = bones["hand_r"].position;
            Vector3 tgt = U.Body(target) + Vector3.up * 0.2f;
            float dist = Vector3.Distance(hand, tgt);
            float t = Mathf.Clamp(dist / 9f, 0.45f, 1.3f);
            Vector3 vel = (tgt - hand) / t - 0.5f * G * t;
            Plugin.Log.LogInfo("[Mariee] Throws her bouquet at " + target.playerName);
            Launch(hand, vel);
        }

        /// <summary>
        /// Sent by the local holder from LocalChosen and acted on only where U.Master holds; any
        /// other caller or bouquet state is ignored.
        /// </summary>
        [PunRPC]
        private void MarieeThrowRPC(Vector3 origin, Vector3 dir, PhotonMessageInfo info = default(PhotonMessageInfo))
        {
            if (!U.Master || bq != Bq.Held || !U.Valid(chosen)) return;

            // With U.MP, only the client owning the chosen player's PhotonView may throw, so no
            // other player can throw on the holder's behalf.
            if (U.MP && (chosen.photonView.Owner == null || info.Sender == null
                         || chosen.photonView.Owner.ActorNumber != info.Sender.ActorNumber))
                return;
            // The 0.1 s slack allows for the holder's throwReadyAt having been computed from a
            // delay sent over the network.
            if (Time.time < catchTime + Plugin.CfgCatchDelay.Value - 0.1f) return;

            // The thrower becomes immune for CfgImmune seconds, which stops the bouquet from
            // catching them again as soon as it is in the air.
            immuneUntil[U.Id(chosen)] = Time.time + Plugin.CfgImmune.Value;
            // A near-zero direction is replaced by the holder's facing, and any other is
            // normalised so that CfgThrowSpeed alone sets the speed.
            dir = dir.sqrMagnitude > 0.01f ? dir.normalized : chosen.transform.forward;
            // An origin more than 3 m from the holder is replaced by a point 1.5 m above them.
            if (Vector3.Distance(origin, chosen.transform.position) > 3f)
                origin = chosen.transform.position + Vector3.up * 1.5f;

            Plugin.Log.LogInfo("[Mariee] " + chosen.playerName + " throws the bouquet.");
            // Starts 0.45 m ahead of the origin and adds 1.2 m/s upward to the aimed speed, so
            // even a level throw arcs.
            Launch(origin + dir * 0.45f, dir * Plugin.CfgThrowSpeed.Value + Vector3.up * 1.2f);
        }

        private void Purify(Vector3 where)
        {
            Plugin.Log.LogInfo("[Mariee] The bouquet is safe: she vanishes.");
            bq = Bq.Gone;
            bqPos = where;
            Event(EV_PURIFY, -1);
            // Gone is set before Leave, which keeps Gone rather than handing the bouquet back, so
            // she leaves without it.
            Leave(Plugin.CfgPurify.Value);
        }

        private void Marry(EnemyParent other)
        {
            marriedLevel = LevelGenerator.Instance;
            string who = string.IsNullOrEmpty(other.enemyName) ? other.name : other.enemyName;
            Plugin.Log.LogInfo("[Mariee] Married " + who + ": both vanish.");
            other.Despawn();
            // The other enemy stays away for at least one second, whatever CfgMarry holds.
            other.DespawnedTimer = Mathf.Max(1f, Plugin.CfgMarry.Value);
            bq = Bq.Gone;
            // Zero is sent when the other enemy has no PhotonView; LocalName treats zero as no
            // view and uses the name sent along.
            int view = other.photonView ? other.photonView.ViewID : 0;
            if (U.MP) photonView.RPC("MarieeMarryRPC", RpcTarget.All, view, who);
            else MarieeMarryRPC(view, who);
            Leave(Plugin.CfgMarry.Value);
        }

        /// <summary>
        /// Sends the bouquet to the other clients together with the catch delay still left.
        /// Example: caught at 10 s with CfgCatchDelay 2, a sync at 10.5 s sends 1.5.
        /// </summary>
        private void SyncBouquet()
        {
            float delay = Mathf.Max(0f, catchTime + Plugin.CfgCatchDelay.Value - Time.time);
            if (U.MP) photonView.RPC("MarieeBouquetRPC", RpcTarget.Others, (int)bq, U.Id(chosen), bqPos, bqVel, delay);
            // The master sets its own throw gate here, because the RPC is sent only to the others.
            if (bq == Bq.Held) throwReadyAt = Time.time + delay;
        }

        [PunRPC]
        private void MarieeBouquetRPC(int b, int chosenId, Vector3 pos, Vector3 vel, float throwDelay, PhotonMessageInfo info = default(PhotonMessageInfo))
        {
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            bq = (Bq)b;
            chosen = U.Find(chosenId);
            bqPos = pos;
            bqVel = vel;
            // The flight clock restarts at receipt, so clients extrapolate from the received
            // position and velocity starting now.
            if (bq == Bq.Flying) bqLaunch = Time.time;
            throwReadyAt = Time.time + throwDelay;
        }

        // ---------------- the ceremony ----------------

        private void StartCeremony(PlayerAvatar p)
        {
            // Called before the chapel is used, so a chapel missing for this level is searched for
            // first.
            EnsureChapel();
            U.Hurt(p, Plugin.CfgTouch.Value, enemy);
            Event(EV_TOUCH, U.Id(p));
            // Blocks TouchCheck for three seconds, so one contact cannot start a second ceremony
            // at once.
            touchReady = Time.time + 3f;

            // Without a chapel the touch is only damage plus a push of 5 m/s away from her and 2
            // m/s up.
            if (!Chapel.Hold)
            {
                Plugin.Log.LogWarning("[Mariee] No chapel: plain hit.");
                p.ForceImpulse(U.Flat(p.transform.position - erb.transform.position).normalized * 5f + Vector3.up * 2f);
                return;
            }

            victim = p;
            if (p.tumble)
            {
                p.tumble.TumbleRequest(true, false);
                p.tumble.TumbleOverrideTime(3f);
            }
            // The bouquet goes back to her and both holders are cleared, so the chase ends while
            // the ceremony runs.
            bq = Bq.Bride;
            chosen = null;
            prevChosen = null;
            SyncBouquet();

            Transform room = Chapel.Root.transform;
            // She enters at the far end of the aisle, 0.3 m left of centre and 0.1 m up, and walks
            // to the altar 1.3 m in.
            aisleStart = room.TransformPoint(new Vector3(-0.3f, 0.1f, Chapel.AisleLen - 0.45f));
            Vector3 arrive = aisleStart;
            Vector3 altar = room.TransformPoint(new Vector3(-0.3f, 0f, 1.3f));
            aisleStop = altar;

            enemy.EnemyTeleported(arrive);
            transform.rotation = Quaternion.LookRotation(-room.forward, Vector3.up);

            Vector3 d = altar - arrive;
            d.y = 0f;
            float dist = d.magnitude;
            // The walk takes at least six seconds, since the speed is capped by distance over 6,
            // and it never drops below 0.2 m/s. Example: 4.8 m with CfgAisleSpeed 1 gives 0.8 m/s
            // and an aisleTime of 6 s.
            aisleSpeed = Mathf.Max(0.2f, Mathf.Min(Plugin.CfgAisleSpeed.Value, dist / 6f));
            aisleTime = dist / aisleSpeed;
            Plugin.Log.LogInfo($"[Mariee] Takes {p.playerName} to her chapel: {dist:0.0} m of aisle at {aisleSpeed:0.00} m/s.");

            // SetState comes first, so the Ceremony entry in MasterLogic resets victimPlaced on
            // its next tick; SetCer(Arrive) runs again once the victim is in place.
            SetState(State.Ceremony);
            SetCer(Cer.Arrive);
            if (U.MP) photonView.RPC("MarieeCeremonyRPC", RpcTarget.All, U.Id(p), true);
            else MarieeCeremonyRPC(U.Id(p), true);
        }

        /// <summary>Where the victim should be held beside her.</summary>
        private Vector3 VictimSpot()
        {
            Transform room = Chapel.Root.transform;
            // Until the victim is placed, and while arriving, the spot is fixed at aisleStart;
            // after that it follows her down the aisle.
            Vector3 along = (cer == Cer.Arrive || !victimPlaced) ? aisleStart : erb.transform.position;
            // Height is taken from the chapel root, so the offsets below are measured from the
            // chapel floor and not from her current height.
            along.y = room.position.y;
            switch (cer)
            {
                case Cer.Vows:  return along + room.right * 0.75f + Vector3.up * 1.00f;
                case Cer.Kiss:  return along + room.right * 0.50f + Vector3.up * 1.15f;
                default:        return along + room.right * 0.60f + Vector3.up * 0.95f;
            }
        }

        /// <summary>Master side of the ceremony: carry the victim in, walk the aisle, vows, marry kiss.</summary>
        private void CeremonyTick(float dt)
        {
            // This counts time in the current phase only; SetCer sets it back to zero.
            cerTime += dt;
            // The ceremony ends unrescued if the victim, their tumble component or the chapel has
            // gone.
            if (!U.Valid(victim) || !victim.tumble || !Chapel.Root)
            {
                EndCeremony(false);
                return;
            }
            PlayerTumble tu = victim.tumble;
            Transform room = Chapel.Root.transform;

            if (!victimPlaced)
            {
                Halt();
                Face(-room.forward, dt, 8f);
                // The teleport is tried every half second and only while the victim is tumbling,
                // because it acts on the tumble body.
                if (tu.isTumbling && Time.time >= teleportTry)
                {
                    teleportTry = Time.time + 0.5f;
                    tu.physGrabObject.Teleport(VictimSpot(), room.rotation);
                }
                if (Vector3.Distance(tu.transform.position, VictimSpot()) < 3f)
                {
                    victimPlaced = true;
                    SetCer(Cer.Arrive);
                }
                // stateTime counts from entering Ceremony, so the victim must be placed within
                // four seconds or the ceremony ends.
                if (stateTime > 4f && !victimPlaced)
                {
                    Plugin.Log.LogWarning("[Mariee] Could not move the victim to the chapel.");
                    EndCeremony(false);
                }
                return;
            }

            // Any other player whose point 0.9 m above their feet comes within CfgRescue of the
            // victim ends the ceremony as a rescue.
            foreach (PlayerAvatar p in U.Players())
            {
                if (!U.Valid(p) || p == victim) continue;
                if (Vector3.Distance(p.transform.position + Vector3.up * 0.9f, tu.transform.position) < Plugin.CfgRescue.Value)
                {
                    EndCeremony(true);
                    return;
                }
            }

            switch (cer)
            {
                case Cer.Arrive:
                    Halt();
                    Face(-room.forward, dt, 8f);
                    if (cerTime >= 1.2f)
                    {
                        // If she is more than 2 m from the aisle start after the pause, she is
                        // snapped there before walking.
                        if (U.Flat(erb.transform.position - aisleStart).magnitude > 2f) enemy.EnemyTeleported(aisleStart);
                        SetCer(Cer.Aisle);
                    }
                    break;

                case Cer.Aisle:
                    GoTo(aisleStop, dt, aisleSpeed);
                    Face(-room.forward, dt, 4f);
                    // The walk also ends five seconds past the expected aisle time, so a blocked
                    // path cannot stop the ceremony.
                    if (U.Flat(aisleStop - erb.transform.position).magnitude < 0.35f || cerTime > aisleTime + 5f)
                        SetCer(Cer.Vows);
                    break;

                case Cer.Vows:
                    Halt();
                    Face(room.right, dt, 3f);
                    if (cerTime >= Plugin.CfgVows.Value)
                    {
                        SetCer(Cer.Kiss);
                        kissTicks = 0;
                    }
                    break;

                case Cer.Kiss:
                    Halt();
                    Face(room.right, dt, 6f);
                    float total = Plugin.CfgKissTime.Value;
                    int dmg = Plugin.CfgKiss.Value;
                    // Damage comes in five ticks at 10, 30, 50, 70 and 90% of CfgKissTime.
                    // Differences of integer-divided totals make the ticks sum exactly to the
                    // damage. Example: 12 splits into 2, 2, 3, 2, 3.
                    while (kissTicks < 5 && cerTime >= total * (kissTicks + 0.5f) / 5f)
                    {
                        int part = dmg * (kissTicks + 1) / 5 - dmg * kissTicks / 5;
                        kissTicks++;
                        if (part <= 0) continue;
                        if (U.MP) photonView.RPC("MarieeKissRPC", RpcTarget.All, U.Id(victim), part);
                        else MarieeKissRPC(U.Id(victim), part);
                    }
                    // After a full kiss the ceremony ends as not rescued, and she leaves for
                    // CfgReturn seconds.
                    if (cerTime >= total) EndCeremony(false);
                    break;
            }
        }

        private void SetCer(Cer c)
        {
            cer = c;
            cerTime = 0f;
            // The master sends the phase to the others and plays its own cue directly, so each
            // client plays the cue once.
            if (U.MP) photonView.RPC("MarieeCerRPC", RpcTarget.Others, (int)c);
            CerStarted(c);
        }

        [PunRPC]
        private void MarieeCerRPC(int c, PhotonMessageInfo info = default(PhotonMessageInfo))
        {
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            cer = (Cer)c;
            cerTime = 0f;
            CerStarted(cer);
        }

        private void CerStarted(Cer c)
        {
            // Phase sounds play on every client where the phase starts: the kiss sound for Kiss
            // and a sob for Vows.
            if (c == Cer.Kiss) Snd.Play(Sounds.Kiss, erb.transform.position + Vector3.up * 1.5f, 1f, 1f);
            if (c == Cer.Vows) Snd.Play(Sounds.Sob, erb.transform.position + Vector3.up * 1.5f, 0.8f, 0.85f);
        }

        [PunRPC]
        private void MarieeKissRPC(int victimId, int dmg, PhotonMessageInfo info = default(PhotonMessageInfo))
        {
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            PlayerAvatar p = U.Find(victimId);
            // Damage is applied only on the client that owns the victim, since only the local
            // player's health is changed here.
            if (!p || !p.isLocal || !p.playerHealth) return;
            // The kiss can never kill: it is capped at health minus one. Example: health 5 and 8
            // damage deal 4; health 1 deals nothing.
            int dd = Mathf.Min(dmg, p.playerHealth.health - 1);
            if (dd > 0) p.playerHealth.Hurt(dd, false, SemiFunc.EnemyGetIndex(enemy), false);
        }

        private void EndCeremony(bool rescued)
        {
            // The victim is kept in a local first because ReleaseVictim clears it, and the freed
            // event needs their id.
            PlayerAvatar v = victim;
            Plugin.Log.LogInfo(rescued ? "[Mariee] The victim was rescued." : "[Mariee] The ceremony is over.");
            ReleaseVictim();
            if (rescued) Event(EV_FREED, U.Id(v));
            Leave(Plugin.CfgReturn.Value);
        }

        private void ReleaseVictim()
        {
            // The id is read before victim is cleared; the ceremony-off RPC is sent only for a
            // non-negative id.
            int id = U.Id(victim);
            // The forced tumble is cut to half a second, so the player soon gets control back.
            if (victim && victim.tumble) victim.tumble.TumbleOverrideTime(0.5f);
            victim = null;
            if (id >= 0)
            {
                if (U.MP) photonView.RPC("MarieeCeremonyRPC", RpcTarget.All, id, false);
                else MarieeCeremonyRPC(id, false);
            }
        }

        [PunRPC]
        private void MarieeCeremonyRPC(int victimId, bool on, PhotonMessageInfo info = default(PhotonMessageInfo))
        {
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            PlayerAvatar p = U.Find(victimId);
            // Set on every client including the master; the static flag is shared by all brides on
            // this client.
            CeremonyActive = on;
            // The master keeps its own victim field; clients copy it from here so BindVisual and
            // the head look can find the victim.
            if (!U.Master) victim = on ? p : null;
            if (on && p)
            {
                if (p.isLocal) SemiFunc.UIFocusText(Lang.M("victim"), Color.white, new Color(0.6f, 0.8f, 1f), 4f);
                else SemiFunc.UIFocusText(Lang.M("others", p.playerName), Color.white, new Color(0.6f, 0.8f, 1f), 4f);
            }
        }

        // ---------------- master movement ----------------

        private PlayerAvatar PursuitTarget()
        {
            // During the catch delay she keeps chasing the previous holder, as long as they are
            // valid.
            if (Time.time - catchTime < Plugin.CfgCatchDelay.Value && U.Valid(prevChosen)) return prevChosen;
            return chosen;
        }

        private PlayerAvatar Nearest(bool needSight, out float dist)
        {
            PlayerAvatar best = null;
            dist = float.MaxValue;
            foreach (PlayerAvatar p in U.Players())
            {
                if (!U.Valid(p)) continue;
                float d = Vector3.Distance(p.transform.position, erb.transform.position);
                // The distance is checked before the sight test, so line casts run only for
                // players who would beat the current best.
                if (d >= dist) continue;
                if (needSight && !Sees(p)) continue;
                dist = d;
                best = p;
            }
            return best;
        }

        private bool Immune(PlayerAvatar p)
        {
            float untilT;
            // A player with no entry, or whose time has passed, is not immune.
            return immuneUntil.TryGetValue(U.Id(p), out untilT) && Time.time < untilT;
        }

        private bool Near(PlayerAvatar p, float r)
        {
            return U.Valid(p) && Vector3.Distance(p.transform.position, erb.transform.position) <= r;
        }

        /// <summary>Whether she notices the player: always when very close (unless crawling),
        /// otherwise within a sight range shortened for crouching and crawling, with a clear line.</summary>
        private bool Perceives(PlayerAvatar p)
        {
            if (!U.Valid(p)) return false;
            Vector3 eye = erb.transform.position + Vector3.up * 1.2f;
            // A tumbling player is judged at their tumble body; otherwise the eye target is lower
            // for crouching (0.6 m) and crawling (0.3 m) than for standing (1.1 m).
            Vector3 body = p.tumble && p.tumble.isTumbling
                ? p.tumble.transform.position
                : p.transform.position + Vector3.up * (p.isCrawling ? 0.3f : p.isCrouching ? 0.6f : 1.1f);
            float d = Vector3.Distance(eye, body);
            // Within 2 m she notices a standing or crouching player even through obstacles; a
            // crawling player always needs range and a clear line.
            if (d < 2f && !p.isCrawling) return true;
            // Example: with CfgSight 20, crouching players are seen up to 10 m and crawling ones
            // up to 5 m.
            float range = Plugin.CfgSight.Value * (p.isCrawling ? 0.25f : p.isCrouching ? 0.5f : 1f);
            return d <= range && !U.Blocked(eye, body, losMask);
        }

        /// <summary>True while she has lost sight of the tracked player.</summary>
        private bool Lost { get { return lostSince >= 0f; } }

        /// <summary>Tracking memory (master side): noticing is immediate, losing sight forgives a
        /// few seconds before she believes it. Returns false once she truly lost them.</summary>
        private bool Track(PlayerAvatar p)
        {
            // Switching targets clears the lost state and seeds lastKnown with the new target's
            // position.
            if (p != tracked)
            {
                tracked = p;
                lostSince = -1f;
                if (p) lastKnown = p.transform.position;
            }
            if (Perceives(p))
            {
                lastKnown = p.transform.position;
                lostSince = -1f;
                return true;
            }
            // lostSince is set only on the first unseen tick, so later unseen ticks measure from
            // when sight was first lost.
            if (lostSince < 0f) lostSince = Time.time;
            float since = Time.time - lostSince;
            if (since < Plugin.CfgLoseSight.Value) return true;
            // After the grace period she keeps searching only while lastKnown is still 1.5 m away
            // and the search window lasts. Example: LoseSight 3 and Search 5 give true for 3 s,
            // then up to 8 s unless she reaches the last known spot.
            return U.Flat(lastKnown - erb.transform.position).magnitude >= 1.5f && since < Plugin.CfgLoseSight.Value + Plugin.CfgSearch.Value;
        }

        /// <summary>She roams the level while she senses nobody: hops from point to point.</summary>
        private void Wander(float dt, float speed)
        {
            // A new wander point is picked every 20 seconds or on arrival within 1.5 m.
            if ((wanderTimer -= dt) <= 0f || U.Flat(wanderPoint - erb.transform.position).magnitude < 1.5f)
            {
                wanderTimer = 20f;
                // If none of ten random non-truck points lies more than 8 m away, the point stays
                // at her own position and she waits for the next pick.
                wanderPoint = erb.transform.position;
                List<LevelPoint> pts = LevelGenerator.Instance ? LevelGenerator.Instance.LevelPathPoints : null;
                if (pts != null && pts.Count > 0)
                    for (int i = 0; i < 10; i++)
                    {
                        LevelPoint lp = pts[UnityEngine.Random.Range(0, pts.Count)];
                        if (lp && !lp.Truck && Vector3.Distance(lp.transform.position, erb.transform.position) > 8f)
                        {
                            wanderPoint = lp.transform.position;
                            break;
                        }
                    }
            }
            GoTo(wanderPoint, dt, speed);
            FaceMove(dt);
        }

        /// <summary>Clear line of sight from her head to the player.</summary>
        private bool Sees(PlayerAvatar p)
        {
            // No distance limit here, unlike Perceives; only obstructions in losMask block the
            // line from head height to 0.4 m above the body point.
            Vector3 hp = erb.transform.position + Vector3.up * 1.2f;
            return !U.Blocked(hp, U.Body(p) + Vector3.up * 0.4f, losMask);
        }

        private PlayerAvatar NearestPerceived()
        {
            PlayerAvatar best = null;
            float bd = float.MaxValue;
            foreach (PlayerAvatar p in U.Players())
            {
                if (!U.Valid(p)) continue;
                float d = Vector3.Distance(p.transform.position, erb.transform.position);
                // Perceives, with its raycast, runs only for players closer than the current best.
                if (d >= bd || !Perceives(p)) continue;
                bd = d;
                best = p;
            }
            return best;
        }

        /// <summary>Close enough to the chosen one: the ceremony begins.</summary>
        private void TouchCheck(PlayerAvatar tgt)
        {
            // Only the current holder can be touched; the previous holder, still chased during the
            // catch delay, cannot.
            if (tgt != chosen || !U.Valid(tgt) || Time.time < touchReady) return;
            Vector3 d = tgt.transform.position - erb.transform.position;
            // Needs under 1.15 m horizontally and a height gap (d.y) between -2.1 and 1.1 m, plus
            // Reach.CanStrike from 0.7 m above her with a 1.9 m reach.
            if (U.Flat(d).magnitude < 1.15f && Mathf.Abs(d.y + 0.5f) < 1.6f && Reach.CanStrike(erb.transform.position + Vector3.up * 0.7f, tgt, 1.9f, null))
                StartCeremony(tgt);
        }

        private void GoTo(Vector3 p, float dt, float speed)
        {
            // The path is recomputed at most every 0.3 s, with the goal snapped to the NavMesh
            // within 2 m; the speed override is set again on every call.
            if ((pathTimer -= dt) <= 0f)
            {
                pathTimer = 0.3f;
                NavMeshHit hit;
                if (NavMesh.SamplePosition(p, out hit, 2f, NavMesh.AllAreas)) p = hit.position;
                enemy.NavMeshAgent.SetDestination(p);
            }
            enemy.NavMeshAgent.OverrideAgent(speed, 10f, 0.4f);
        }

        private void Halt() { enemy.NavMeshAgent.Stop(0.2f); }

        private void FaceMove(float dt)
        {
            Vector3 v = enemy.NavMeshAgent.AgentVelocity;
            // Turning waits for a real velocity (above 0.2 m/s), so she does not spin toward noise
            // while standing still.
            if (v.sqrMagnitude > 0.04f) Face(v, dt, 4f);
        }

        private void Face(Vector3 dir, float dt, float speed)
        {
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.0001f) return;
            // The weight 1 - exp(-speed·dt) makes turning the same at any frame rate. Example:
            // speed 8 at 60 fps turns about 12.5% of the remaining angle per frame.
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(dir.normalized, Vector3.up), 1f - Mathf.Exp(-speed * dt));
        }

        private void Leave(float time)
        {
            leaveTime = time;
            if (victim) ReleaseVictim();
            chosen = null;
            prevChosen = null;
            // A Gone bouquet stays gone; any other state gives it back to her.
            if (bq != Bq.Gone) bq = Bq.Bride;
            SyncBouquet();
            SetState(State.Leave);
        }

        public void HeavyHit(PhysGrabObject by, float speed, Vector3 point)
        {
            // Once the victim is placed, any heavy hit during the ceremony frees them, even when
            // stuns are turned off.
            if (state == State.Ceremony && victimPlaced)
            {
                Plugin.Log.LogInfo("[Mariee] Hit by " + by.name + " during the ceremony: the victim is free.");
                EndCeremony(true);
                return;
            }
            // Stuns are ignored when the enemy has no stun state or is already stunned, during
            // Spawn, Ceremony or Leave, and when CfgStunTime is zero or less.
            if (!enemy.HasStateStunned || enemy.IsStunned() || state == State.Spawn || state == State.Ceremony || state == State.Leave || Plugin.CfgStunTime.Value <= 0f)
                return;
            enemy.StateStunned.Set(Plugin.CfgStunTime.Value);
            Plugin.Log.LogInfo($"[Mariee] Stunned by {by.name} ({by.rb.mass:0.0} kg at {speed:0.0} m/s).");
        }

        // ---------------- state machine ----------------

        private void MasterLogic(float dt)
        {
            // Counts up here for every state, including the Throw release and the Leave despawn
            // timings.
            stateTime += dt;

            // A stun from any source sends her to Stunned unless she is in a ceremony or leaving.
            if (enemy.IsStunned() && state != State.Stunned && state != State.Ceremony && state != State.Leave)
                SetState(State.Stunned);

            if ((grabTimer -= dt) <= 0f)
            {
                grabTimer = 0.25f;
                // Every quarter second any grab on her body is broken.
                U.BreakGrabs(erb.physGrabObject);
            }
            if ((pauseTimer -= dt) <= 0f)
            {
                pauseTimer = 1f;
                // While a chase, thrown bouquet or ceremony is under way, the spawned timer is
                // paused for 3 s, refreshed every second, so she is not despawned mid-chase.
                if (chosen || bq != Bq.Bride || state == State.Ceremony) enemy.EnemyParent.SpawnedTimerPause(3f);
            }

            // The bouquet moves before the target is chosen, so a catch this tick already changes
            // whom she pursues.
            BouquetTick(dt);

            // During the catch delay this can be the previous holder and not chosen.
            PlayerAvatar tgt = PursuitTarget();

            switch (state)
            {
                case State.Spawn:
                    if (stateImpulse)
                    {
                        stateImpulse = false;
                        // She stands still for two seconds after spawning, while Animate raises
                        // her out of the floor.
                        stateTimer = 2f;
                    }
                    Halt();
                    if ((stateTimer -= dt) <= 0f) SetState(State.Seek);
                    break;

                case State.Seek:
                    if (stateImpulse) stateImpulse = false;
                    // Seek switches to Pursue once anyone holds the bouquet, including a holder
                    // set by a catch inside BouquetTick.
                    if (chosen)
                    {
                        SetState(State.Pursue);
                        break;
                    }
                    // She follows the nearest player she perceives, otherwise she wanders.
                    PlayerAvatar near = NearestPerceived();
                    if (near)
                    {
                        GoTo(near.transform.position, dt, Plugin.CfgSpeed.Value);
                        FaceMove(dt);
                    }
                    else Wander(dt, Plugin.CfgSpeed.Value * 0.7f);

                    // The throw target is stored as a side effect of the test, and is used by
                    // Throw and Animate.
                    if (bq == Bq.Bride && (throwTarget = ThrowCandidate(null)) != null)
                        SetState(State.Throw);
                    break;

                case State.Throw:
                    if (stateImpulse)
                    {
                        stateImpulse = false;
                        thrown = false;
                    }
                    Halt();
                    if (U.Valid(throwTarget)) Face(throwTarget.transform.position - erb.transform.position, dt, 10f);
                    // The release comes 0.45 s into Throw, between the wind-up and swing windows
                    // in Animate; she throws only if she still has the bouquet and the target is
                    // valid.
                    if (!thrown && stateTime >= 0.45f)
                    {
                        thrown = true;
                        if (bq == Bq.Bride && U.Valid(throwTarget)) BrideThrow(throwTarget);
                    }
                    // At 0.9 s she leaves Throw; she pursues only if someone has already caught
                    // it.
                    if (stateTime >= 0.9f) SetState(chosen ? State.Pursue : State.Seek);
                    break;

                case State.Pursue:
                    if (stateImpulse) stateImpulse = false;
                    // A holder who has gone drops out of the chase; BouquetTick has already let
                    // the bouquet fall.
                    if (!U.Valid(chosen))
                    {
                        chosen = null;
                        SyncBouquet();
                        SetState(State.Seek);
                        break;
                    }
                    // The whole chase is time-limited across states, and giving up sends her away
                    // for CfgGiveUp seconds.
                    if ((pursuitTime += dt) > Plugin.CfgPursuit.Value)
                    {
                        Plugin.Log.LogInfo("[Mariee] Gives up the chase.");
                        Event(EV_GIVEUP, -1);
                        Leave(Plugin.CfgGiveUp.Value);
                        break;
                    }
                    // tgt may be the previous holder, so losing them during the catch delay also
                    // ends the chase.
                    if (!Track(tgt))
                    {
                        Plugin.Log.LogInfo("[Mariee] Lost " + tgt.playerName + " (hidden): gives up.");
                        Event(EV_GIVEUP, -1);
                        Leave(Plugin.CfgGiveUp.Value);
                        break;
                    }
                    // While sight is lost she heads for the last known position, not the player's
                    // actual one.
                    GoTo(Lost ? lastKnown : tgt.transform.position, dt, Plugin.CfgSpeed.Value);
                    FaceMove(dt);
                    // If the bouquet is back in her hands, she throws it at another visible player
                    // and skips the holder.
                    if (bq == Bq.Bride && (throwTarget = ThrowCandidate(chosen)) != null)
                    {
                        SetState(State.Throw);
                        break;
                    }
                    // She wails only at the current holder, once the cooldown is over, within
                    // CfgWailRange and in plain sight.
                    if (Time.time >= wailReady && tgt == chosen && Near(tgt, Plugin.CfgWailRange.Value) && !Lost && Sees(tgt))
                    {
                        SetState(State.Wail);
                        break;
                    }
                    TouchCheck(tgt);
                    break;

                case State.Wail:
                    if (stateImpulse)
                    {
                        stateImpulse = false;
                        Event(EV_WAIL, -1);
                    }
                    Halt();
                    pursuitTime += dt;
                    // If sight breaks, she returns to Pursue without setting wailReady, so she may
                    // wail again as soon as she sees them.
                    if (!Track(tgt) || Lost) SetState(State.Pursue);
                    else
                    {
                        if (U.Valid(tgt)) Face(tgt.transform.position - erb.transform.position, dt, 8f);
                        // After CfgWailTime seconds of wailing at a visible target, she rushes.
                        if (stateTime >= Plugin.CfgWailTime.Value) SetState(State.Rush);
                    }
                    break;

                case State.Rush:
                    if (stateImpulse) stateImpulse = false;
                    pursuitTime += dt;
                    // Every way out of Rush sets the wail cooldown, so a rush cannot be followed
                    // straight away by another wail.
                    if (!U.Valid(chosen))
                    {
                        wailReady = Time.time + Plugin.CfgWailCooldown.Value;
                        SetState(State.Seek);
                    }
                    else if (!Track(tgt) || Lost)
                    {
                        wailReady = Time.time + Plugin.CfgWailCooldown.Value;
                        SetState(State.Pursue);
                    }
                    else
                    {
                        GoTo(tgt.transform.position, dt, Plugin.CfgRushSpeed.Value);
                        Face(tgt.transform.position - erb.transform.position, dt, 10f);
                        TouchCheck(tgt);
                        // The state is checked again because TouchCheck may already have moved her
                        // into Ceremony.
                        if (state == State.Rush && stateTime >= Plugin.CfgRushTime.Value)
                        {
                            wailReady = Time.time + Plugin.CfgWailCooldown.Value;
                            SetState(State.Pursue);
                        }
                    }
                    break;

                case State.Ceremony:
                    if (stateImpulse)
                    {
                        stateImpulse = false;
                        // Entry reset for the ceremony: the victim must be placed again, and the
                        // first teleport may happen at once.
                        victimPlaced = false;
                        teleportTry = 0f;
                    }
                    CeremonyTick(dt);
                    break;

                case State.Stunned:
                    if (stateImpulse) stateImpulse = false;
                    Halt();
                    // When the stun ends she resumes the chase if someone still holds the bouquet,
                    // otherwise she seeks.
                    if (!enemy.IsStunned()) SetState(chosen ? State.Pursue : State.Seek);
                    break;

                case State.Leave:
                    if (stateImpulse) stateImpulse = false;
                    Halt();
                    // 1.4 s lets the 1.3 s sink animation finish before the despawn.
                    if (stateTime >= 1.4f)
                    {
                        EnemyParent ep = enemy.EnemyParent;
                        ep.Despawn();
                        ep.DespawnedTimer = Mathf.Max(1f, leaveTime);
                        Plugin.Log.LogInfo($"[Mariee] Vanished for {leaveTime:0} s.");
                        // Clearing the timers starts the 1.4 s wait again, so Despawn is not
                        // repeated every frame while this object stays active.
                        stateImpulse = true;
                        stateTime = 0f;
                    }
                    break;
            }
        }

        // ---------------- state sync ----------------

        private void SetState(State s)
        {
            // Entering the same state again is ignored, so entry timers are not reset by accident;
            // OnSpawn restarts Spawn by hand.
            if (s == state) return;
            ApplyState(s);
            SyncState();
        }

        private void SyncState()
        {
            // When U.MP holds, only the others receive it, since ApplyState has already run here.
            if (U.MP) photonView.RPC("MarieeStateRPC", RpcTarget.Others, (int)state);
        }

        [PunRPC]
        private void MarieeStateRPC(int s, PhotonMessageInfo info = default(PhotonMessageInfo))
        {
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            // A repeated Spawn is applied anyway, so a respawn restarts the client timers and the
            // rise animation.
            if (s != (int)state || s == (int)State.Spawn) ApplyState((State)s);
        }

        private void ApplyState(State s)
        {
            State old = state;
            state = s;
            stateImpulse = true;
            stateTimer = 0f;
            stateTime = 0f;
            // Runs on every client; only where U.Master holds is the change logged.
            if (U.Master) Plugin.Log.LogInfo($"[Mariee] {old} -> {s}");

            // Sounds for entering a state play on every client at her upper body.
            Vector3 c = erb.transform.position + Vector3.up * 1.4f;
            switch (s)
            {
                case State.Stunned:
                    Snd.Play(Sounds.Stun, c, 1f, 1f);
                    break;
                case State.Leave:
                    Snd.Play(Sounds.Vanish, c, 1f, 1f);
                    break;
                case State.Throw:
                    Snd.Play(Sounds.Sob, c, 0.5f, 1.2f);
                    break;
            }
        }

        // ---------------- events ----------------

        private void Event(int ev, int viewId)
        {
            // When U.MP holds, the event goes to every client including this one; otherwise the
            // handler runs directly.
            if (U.MP) photonView.RPC("MarieeEventRPC", RpcTarget.All, ev, viewId);
            else MarieeEventRPC(ev, viewId);
        }

        [PunRPC]
        private void MarieeEventRPC(int ev, int viewId, PhotonMessageInfo info = default(PhotonMessageInfo))
        {
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            Vector3 mid = erb.transform.position + Vector3.up * 1.4f;
            // The player may be missing (for example viewId -1), and sounds then fall back to her
            // own position.
            PlayerAvatar pl = U.Find(viewId);
            Color paleBlue = new Color(0.6f, 0.8f, 1f);
            switch (ev)
            {
                case EV_CHIME:
                    Snd.Play(Sounds.Chime, pl ? pl.transform.position + Vector3.up * 1f : mid, 1f, 1f);
                    if (pl && pl.isLocal)
                    {
                        SemiFunc.UIFocusText(Lang.M("chosen", Plugin.CfgThrowKey.Value), Color.white, paleBlue, 4f);
                        // The holder gets the full throw hint at once, and the reminder timer
                        // starts again so the next reminder waits 20 seconds.
                        reminderTimer = 20f;
                    }
                    break;
                case EV_THROW: Snd.Play(Sounds.Throw, bqPos, 0.8f, 1f); break;
                case EV_RETRIEVE:
                    Snd.Play(Sounds.Vanish, bqPos, 0.5f, 1.4f);
                    Snd.Play(Sounds.Chime, mid, 0.5f, 0.8f);
                    break;
                case EV_PURIFY:
                    Snd.Play(Sounds.Purify, bqPos, 1f, 1f);
                    SemiFunc.UIFocusText(Lang.M("purify"), Color.white, paleBlue, 4f);
                    break;
                case EV_TOUCH:
                    Snd.Play(Sounds.Touch, pl ? pl.transform.position + Vector3.up * 1f : mid, 1f, 1f);
                    if (pl && pl.isLocal) U.Shake(pl.transform.position, 8f, 0.6f, 0f, 5f);
                    break;
                case EV_WAIL:
                    Snd.Play(Sounds.Wail, mid, 1f, 1f);
                    // The screen shake lasts exactly as long as the wail.
                    U.Shake(mid, 4f, Plugin.CfgWailTime.Value, 3f, 16f);
                    break;
                case EV_FREED:
                    Snd.Play(Sounds.Chime, pl ? pl.transform.position : mid, 0.8f, 1.3f);
                    if (pl) SemiFunc.UIFocusText(Lang.M("freed", pl.playerName), Color.white, paleBlue, 3f);
                    break;
                case EV_GIVEUP:
                    Snd.Play(Sounds.Sob, mid, 1f, 0.9f);
                    break;
            }
        }

        [PunRPC]
        private void MarieeMarryRPC(int otherView, string fallback, PhotonMessageInfo info = default(PhotonMessageInfo))
        {
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            Snd.Play(Sounds.Purify, erb.transform.position + Vector3.up * 1f, 1f, 1.1f);
            // Each client shows the other enemy's name in its own language where it can.
            SemiFunc.UIFocusText(Lang.M("marry", LocalName(otherView, fallback)), Color.white, new Color(1f, 0.8f, 0.9f), 4f);
        }

        /// <summary>The other enemy's name as this client shows it, localized where possible.
        /// Falls back to the name sent by the master.</summary>
        private static string LocalName(int view, string fallback)
        {
            try
            {
                // The PhotonView lookup may find nothing, for example after the other enemy has
                // despawned; the name from the master is then used.
                PhotonView pv = view != 0 ? PhotonView.Find(view) : null;
                EnemyParent npc = pv ? pv.GetComponent<EnemyParent>() : null;
                if (npc)
                {
                    if (npc.enemyNameLocalized)
                    {
                        string t = npc.enemyNameLocalized.GetLocalizedString(UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocale);
                        if (!string.IsNullOrEmpty(t)) return t;
                    }
                    if (!string.IsNullOrEmpty(npc.enemyName)) return npc.enemyName;
                }
            }
            catch (Exception) { }
            // Also reached when the lookup or localisation throws, since the empty catch above
            // ignores the error.
            return fallback;
        }

        // ---------------- lifecycle ----------------

        private void Awake()
        {
            // Expects a fixed hierarchy: Rigidbody and Visuals under the parent, and Particles
            // under the grandparent.
            enemy = GetComponent<Enemy>();
            OrbRescue.Attach(enemy);
            photonView = GetComponent<PhotonView>();
            health = GetComponent<EnemyHealth>();
            Transform root = transform.parent;
            erb = root.Find("Rigidbody").GetComponent<EnemyRigidbody>();
            visuals = root.Find("Visuals");
            model = visuals ? visuals.Find("BrideModel") : null;
            particles = root.parent.Find("Particles");
            if (model)
            {
                foreach (Transform o in model.GetComponentsInChildren<Transform>(true))
                    if (Array.IndexOf(ModelLayout.Parts, o.name) >= 0) bones[o.name] = o;
                ghostLight = model.GetComponentInChildren<Light>(true);
                Transform ws = model.Find("Bride Whisper");
                whisperSrc = ws ? ws.GetComponent<AudioSource>() : null;
                whisper = Snd.Loop(Sounds.Whisper, whisperSrc, 0.5f);
            }
            HeavyImpact impact = erb.GetComponent<HeavyImpact>();
            // Lets the rigidbody's HeavyImpact component call HeavyHit on this bride.
            if (impact) impact.ai = this;
            EnemyStateSpawn spawn = GetComponent<EnemyStateSpawn>();
            if (spawn) spawn.OnSpawn.AddListener(OnSpawn);
            if (health)
            {
                health.onHurt.AddListener(OnHurt);
                health.onDeath.AddListener(OnDeath);
            }
            // Gathers every layer her own colliders use, so her body never blocks her own sight or
            // bouquet lines.
            int own = 1 << erb.gameObject.layer;
            foreach (Collider c in erb.GetComponentsInChildren<Collider>(true))
                own |= 1 << c.gameObject.layer;
            int props = LayerMask.GetMask("Player", "PhysGrabObject", "PhysGrabObjectCart", "PhysGrabObjectHinge", "Enemy", "Ragdoll", "Triggers");
            // Default is left out of her own layers, so the masks still include level geometry on
            // Default even if her colliders use it.
            int self = own & ~LayerMask.GetMask("Default");
            losMask = SemiFunc.LayerMaskGetVisionObstruct() & ~self & ~LayerMask.GetMask("Player", "PhysGrabObject", "Enemy");
            worldMask = SemiFunc.LayerMaskGetVisionObstruct() & ~self & ~props;
            ready = model && erb && bones.Count >= 10;
            if (!ready) Plugin.Log.LogError("MarieeAI: hierarchy incomplete, behaviour disabled.");
            // She is registered even when not ready; OnDestroy removes her again.
            All.Add(this);
        }

        private void Start()
        {
            Snd.Route(whisperSrc);
        }

        private void OnEnable()
        {
            // lastVisPos is reset so the first Animate after enabling does not read the jump as a
            // burst of speed.
            if (erb) lastVisPos = erb.transform.position;
            sink = 0f;
        }

        private void OnDisable()
        {
            // On the master an active victim is released everywhere; on every client the shared
            // ceremony flag is cleared and the bouquet prop is hidden.
            if (U.Master && victim) ReleaseVictim();
            CeremonyActive = false;
            victim = null;
            chosen = null;
            prevChosen = null;
            bq = Bq.Bride;
            if (bouquetGo)
            {
                // The prop is unparented first, since BouquetVisual may have attached it to the
                // local camera.
                bouquetGo.transform.SetParent(null, true);
                bouquetGo.SetActive(false);
            }
            if (bindGo) bindGo.SetActive(false);
        }

        private void OnDestroy()
        {
            All.Remove(this);
            // The bouquet, the ribbons and the ribbon line are separate objects, so they are
            // destroyed here with the bride.
            if (bouquetGo) Destroy(bouquetGo);
            if (bindGo) Destroy(bindGo);
            if (ribbon) Destroy(ribbon.gameObject);
        }

        private void OnSpawn()
        {
            // Visual resets happen on every client; the rest of the spawn logic runs only where
            // U.Master holds.
            if (erb) lastVisPos = erb.transform.position;
            sink = 0f;
            if (!U.Master) return;
            // A debug bring right before this spawn already placed her: keep that position once.
            bool skip = Time.time < SkipTeleportUntil;
            // The debug window is used once, so a later normal spawn teleports as usual.
            if (skip) SkipTeleportUntil = 0f;
            Vector3 q;
            if (!skip && Plugin.TryQuietPoint(Vector3.zero, 0f, 999f, out q))
            {
                enemy.EnemyTeleported(q);
                skip = true;
            }
            // Without a debug position or a quiet point, the spawn goes through
            // SemiFunc.EnemySpawn, and if that fails she stays uninitialised.
            if (!skip && !SemiFunc.EnemySpawn(enemy)) return;

            chosen = null;
            prevChosen = null;
            victim = null;
            bq = Bq.Bride;
            pursuitTime = 0f;
            // No wail in the first eight seconds after spawning.
            wailReady = Time.time + 8f;

            catchTime = -99f;
            immuneUntil.Clear();
            EnsureChapel();
            SyncBouquet();
            Plugin.Log.LogInfo("[Mariee] Spawned at " + erb.transform.position);

            // SetState ignores a repeat of Spawn, so when already in Spawn the timers are reset
            // here and the state is sent again; MarieeStateRPC accepts a repeated Spawn.
            if (state == State.Spawn)
            {
                stateImpulse = true;
                stateTimer = 0f;
                stateTime = 0f;
                SyncState();
            }
            else SetState(State.Spawn);
        }

        /// <summary>Debug: spawns this bride if needed and brings her to the given position.</summary>
        internal void DebugBring(Vector3 pos)
        {
            EnemyParent ep = enemy.EnemyParent;
            if (ep && !ep.Spawned)
            {
                // The next OnSpawn within five seconds keeps the position set below and skips its
                // own teleport.
                SkipTeleportUntil = Time.time + 5f;
                ep.Spawn();
            }
            enemy.EnemyTeleported(pos);
            if (victim) ReleaseVictim();
            chosen = null;
            prevChosen = null;
            bq = Bq.Bride;
            pursuitTime = 0f;
            EnsureChapel();
            SyncBouquet();
            // Brings her back to Spawn, so she pauses two seconds at the new position before
            // seeking.
            SetState(State.Spawn);
        }

        /// <summary>Until when the next spawn keeps the position set by DebugBring.</summary>
        internal static float SkipTeleportUntil;

        private void OnHurt()
        {
            Snd.Play(Sounds.Hurt, erb.transform.position + Vector3.up * 1.4f, 0.9f, 1f);
        }

        private void OnDeath()
        {
            Vector3 pos = erb.transform.position;
            Snd.Play(Sounds.Death, pos + Vector3.up, 1f, 1f);
            // Death particles are moved to her body and played on every client.
            if (particles)
            {
                particles.position = pos + Vector3.up;
                foreach (ParticleSystem ps in particles.GetComponentsInChildren<ParticleSystem>(true))
                    ps.Play(true);
            }
            // Only the master clears the bouquet and victim and despawns her; clients receive the
            // results by RPC.
            if (!U.Master) return;
            if (victim) ReleaseVictim();
            chosen = null;
            bq = Bq.Bride;
            SyncBouquet();
            enemy.EnemyParent.Despawn();
        }

        private void Update()
        {
            if (!ready) return;
            float dt = Time.deltaTime;
            t += dt;

            // Only the master runs the logic; clients just advance the timers that Animate reads.
            if (U.Master) MasterLogic(dt);
            else
            {
                stateTime += dt;
                cerTime += dt;
            }

            // Runs on every client, including the master, because the holder may be on any of
            // them.
            LocalChosen(dt);

            // The whisper loop plays except while leaving or dead, slightly higher in pitch during
            // Rush.
            Snd.PlayLoop(whisper, state != State.Leave && !health.dead, 2f, 1f, state == State.Rush ? 1.15f : 1f, 1f);

            if (state == State.Seek)
            {
                if ((sobTimer -= dt) <= 0f)
                {
                    // While seeking she sobs every 8 to 15 seconds.
                    sobTimer = UnityEngine.Random.Range(8f, 15f);
                    Snd.Play(Sounds.Sob, erb.transform.position + Vector3.up * 1.5f, 0.7f, 1f);
                }
            }
        }

        /// <summary>The local chosen player: a rare reminder and the throw key.</summary>
        private void LocalChosen(float dt)
        {
            // Only the client whose local player holds the bouquet goes further.
            if (bq != Bq.Held || !chosen || !chosen.isLocal) return;
            if ((reminderTimer -= dt) <= 0f)
            {
                reminderTimer = 20f;
                SemiFunc.UIFocusText(Lang.M("remind", Plugin.CfgThrowKey.Value), Color.white, new Color(0.6f, 0.8f, 1f), 3f);
            }
            // A press counts only after the catch delay and while no text input is active.
            if (!Input.GetKeyDown(Plugin.CfgThrowKey.Value) || Time.time < throwReadyAt || !SemiFunc.NoTextInputsActive()) return;


            Camera cam = Camera.main;
            // The throw follows the camera where there is one, otherwise the player's body and
            // facing.
            Vector3 origin = cam ? cam.transform.position : chosen.transform.position + Vector3.up * 1.5f;
            Vector3 dir = cam ? cam.transform.forward : chosen.transform.forward;
            // A half-second local lockout stops repeated presses while the master has not yet
            // answered.
            throwReadyAt = Time.time + 0.5f;
            // When U.MP holds the request goes to the master client; otherwise it is handled here.
            if (U.MP) photonView.RPC("MarieeThrowRPC", RpcTarget.MasterClient, origin, dir);
            else MarieeThrowRPC(origin, dir);
        }

        private void LateUpdate()
        {
            if (!ready) return;
            // The visuals follow the physics body after all movement, so the model never lags a
            // frame behind.
            visuals.position = erb.transform.position;
            visuals.rotation = erb.transform.rotation;
            Animate(Time.deltaTime);
            BouquetVisual(Time.deltaTime);
            BindVisual();
        }

        private void FixedUpdate()
        {
            if (!ready) return;

            if (U.Master)
            {
                Rigidbody rb = erb.rb;
                if (rb && !rb.isKinematic && !enemy.IsStunned())
                {
                    Vector3 up = rb.transform.up;
                    // The cross product of her up axis with world up gives the axis that tilts her
                    // back upright; spin about x and z is damped, so only tilting is resisted and
                    // yaw is left free.
                    Vector3 want = Vector3.Cross(up, Vector3.up);
                    Vector3 spin = rb.angularVelocity;
                    rb.AddTorque(want * 60f - new Vector3(spin.x, 0f, spin.z) * 10f, ForceMode.Acceleration);
                }
                // The tumble and the overrides last only fractions of a second, so they are
                // renewed every physics step while the ceremony runs.
                if (state == State.Ceremony && U.Valid(victim) && victim.tumble && Chapel.Root)
                {
                    PlayerTumble tu = victim.tumble;
                    if (!tu.isTumbling) tu.TumbleRequest(true, false);
                    tu.TumbleOverrideTime(1f);
                    victim.FallDamageResetSet(0.1f);
                    Vector3 spot = VictimSpot();
                    // The victim is pulled only after placement and only within 4 m of the spot;
                    // farther away the pull stops rather than dragging them through walls.
                    if (victimPlaced && Vector3.Distance(tu.transform.position, spot) <= 4f)
                    {
                        tu.physGrabObject.OverrideMass(1f, 0.1f);
                        tu.physGrabObject.OverrideAngularDrag(2f, 0.1f);
                        tu.physGrabObject.OverrideDrag(1f, 0.1f);
                        tu.OverrideEnemyHurt(0.1f);
                        Vector3 f = SemiFunc.PhysFollowPosition(tu.transform.position, spot, tu.rb.linearVelocity, 10f);
                        // The follow force from PhysFollowPosition is applied as an impulse scaled
                        // by 10 times the fixed step, so the pull strength does not change with
                        // the physics rate.
                        tu.rb.AddForce(f * (10f * Time.fixedDeltaTime), ForceMode.Impulse);
                    }
                }
            }
        }

        private void EnsureBouquet()
        {
            Part pr;
            // The prop is built once; if no bouquet part exists nothing is shown.
            if (bouquetGo || !PrefabBuilder.Props.TryGetValue("bouquet", out pr)) return;
            bouquetGo = Kit.Prop("Mariee Bouquet", pr, Vector3.zero, Quaternion.identity, 1f);
            GameObject lg = new GameObject("Glow");
            lg.transform.SetParent(bouquetGo.transform, false);
            bouquetLight = lg.AddComponent<Light>();
            bouquetLight.type = LightType.Point;
            bouquetLight.color = new Color(0.7f, 0.85f, 1f);
            bouquetLight.range = 2.2f;
            bouquetLight.intensity = 0.8f;
            bouquetLight.shadows = LightShadows.None;
        }

        private void BouquetVisual(float dt)
        {
            EnsureBouquet();
            if (!bouquetGo) return;
            Transform bt = bouquetGo.transform;
            // Hidden when gone or while she leaves; a hidden prop is unparented, so it never stays
            // on a camera.
            bool show = bq != Bq.Gone && state != State.Leave;
            if (bouquetGo.activeSelf != show) bouquetGo.SetActive(show);
            if (!show)
            {
                if (bt.parent) bt.SetParent(null, true);
                return;
            }

            Camera cam = Camera.main;
            // The local holder sees the bouquet fixed to the camera, lower right, with a small
            // bob, and its light off so it does not light the view.
            if (bq == Bq.Held && chosen && chosen.isLocal && cam)
            {
                if (bt.parent != cam.transform) bt.SetParent(cam.transform, false);
                bt.localPosition = new Vector3(0.24f, -0.26f, 0.5f) + new Vector3(0f, 0.01f * Mathf.Sin(t * 2f), 0f);
                bt.localRotation = Quaternion.Euler(-70f, 15f, 10f);
                bt.localScale = Vector3.one * 0.8f;
                bouquetLight.enabled = false;
                return;
            }
            if (bt.parent) bt.SetParent(null, true);
            bt.localScale = Vector3.one;
            // The glow is on only while the bouquet is flying or lying free.
            bouquetLight.enabled = bq == Bq.Lying || bq == Bq.Flying;

            Transform hand;
            switch (bq)
            {
                case Bq.Bride:
                    if (bones.TryGetValue("hand_r", out hand))
                    {
                        bt.position = hand.TransformPoint(new Vector3(0f, -0.085f, 0.03f));
                        bt.rotation = hand.rotation * Quaternion.Euler(90f, 0f, 0f);
                    }
                    break;
                case Bq.Held:
                    if (U.Valid(chosen))
                    {
                        Transform hd = chosen.transform;
                        bt.position = hd.position + Vector3.up * 1.05f + hd.right * 0.3f + hd.forward * 0.25f;
                        bt.rotation = hd.rotation * Quaternion.Euler(-70f, 0f, 0f);
                    }
                    break;
                case Bq.Flying:
                    float air = Time.time - bqLaunch;
                    // Clients extrapolate the arc from the last synced position and velocity,
                    // stopping at the first wall hit; the master shows its simulated position
                    // instead.
                    Vector3 pos = bqPos + bqVel * air + 0.5f * G * air * air;
                    RaycastHit h;
                    if (!U.Master && U.Linecast(bt.position, pos, worldMask, out h)) pos = h.point;
                    if (U.Master) pos = bqPos;
                    bt.position = pos;
                    bt.rotation = Quaternion.Euler(t * 400f, t * 170f, 0f);
                    break;
                case Bq.Lying:
                    bt.position = bqPos + Vector3.up * 0.09f;
                    // The yaw comes from the landing position. Since bqPos is synced, every client
                    // shows the same turn. Example: x 2, z 3 gives 74 + 33 = 107 degrees.
                    bt.rotation = Quaternion.Euler(90f, (bqPos.x * 37f + bqPos.z * 11f) % 360f, 0f);
                    bouquetLight.intensity = 0.6f + 0.25f * Mathf.Sin(t * 3f);
                    break;
            }
        }

        private void BindVisual()
        {
            // victim is mirrored by MarieeCeremonyRPC, so clients also show the bindings.
            bool show = CeremonyActive && victim;

            Part bd;
            if (show && !bindGo && PrefabBuilder.Props.TryGetValue("bind", out bd))
                bindGo = Kit.Prop("Mariee Ribbons", bd, Vector3.zero, Quaternion.identity, 1f);
            // The ribbon line is created once, when it is first needed and the kit materials
            // exist.
            if (show && !ribbon && Kit.Materials != null)
            {
                GameObject lg = new GameObject("Mariee Ribbon");
                ribbon = lg.AddComponent<LineRenderer>();
                ribbon.sharedMaterial = Kit.Materials[PrefabBuilder.M_GHOST];
                ribbon.positionCount = 12;
                ribbon.widthMultiplier = 0.035f;
                ribbon.numCapVertices = 2;
                ribbon.shadowCastingMode = ShadowCastingMode.Off;
                ribbon.receiveShadows = false;
            }
            if (ribbon && ribbon.gameObject.activeSelf != show) ribbon.gameObject.SetActive(show);
            if (!bindGo) return;
            if (bindGo.activeSelf != show) bindGo.SetActive(show);
            if (!show) return;

            // Tumbling victims are bound at their tumble body, others 0.9 m above their feet.
            Vector3 vp = victim.tumble && victim.tumble.isTumbling ? victim.tumble.transform.position : victim.transform.position + Vector3.up * 0.9f;
            bindGo.transform.position = vp - Vector3.up * 0.95f;
            bindGo.transform.rotation = Quaternion.Euler(0f, t * 25f, 0f);

            Transform from;
            if (ribbon && bones.TryGetValue("hand_l", out from))
            {
                Vector3 a = from.position;
                Vector3 b = vp;
                for (int i = 0; i < 12; i++)
                {
                    float f = i / 11f;
                    // Twelve points from her left hand to the victim, sagging up to 0.18 m in the
                    // middle along sin(pi·f), plus a small moving ripple.
                    ribbon.SetPosition(i, Vector3.Lerp(a, b, f) + Vector3.down * (0.18f * Mathf.Sin(Mathf.PI * f)) + Vector3.up * (0.03f * Mathf.Sin(t * 3f + f * 9f)));
                }
            }
        }

        // ---------------- animation ----------------

        private void SetPose(string j, float x, float y = 0f, float z = 0f)
        {
            pose[j] = new Vector3(x, y, z);
        }

        private void Blend(string j, float x, float y, float z, float w)
        {
            // A joint with no base pose blends from zero rotation.
            Vector3 cur = pose.TryGetValue(j, out Vector3 v) ? v : Vector3.zero;
            pose[j] = Vector3.Lerp(cur, new Vector3(x, y, z), w);
        }

        private void Animate(float dt)
        {
            if (dt <= 0f) return;
            Vector3 pos = erb.transform.position;
            // Speed is measured from the visual position and not from the agent, so clients get
            // the same walk blend as the master.
            float spd = U.Flat(pos - lastVisPos).magnitude / dt;
            lastVisPos = pos;
            // Jumps above 15 m/s, such as teleports, count as standing still and do not start the
            // walk pose.
            if (spd > 15f) spd = 0f;
            bodySpeed = U.Damp(bodySpeed, spd, 5f, dt);
            // Full walk pose at a damped speed of 2 m/s.
            float walk = Mathf.Clamp01(bodySpeed / 2f);
            float s = stateTime;

            // The pose is rebuilt from scratch each frame: base angles first, then state overlays
            // blended over them in order.
            pose.Clear();
            SetPose("body", 4f + 10f * walk, 0f, 3f * Mathf.Sin(t * 0.7f));
            SetPose("upperarm_l", -38f - 10f * walk + 4f * Mathf.Sin(t * 1.1f), 0f, 14f);
            SetPose("forearm_l", -40f, 0f, 0f);
            SetPose("hand_l", -10f, 0f, 0f);
            SetPose("upperarm_r", -52f - 8f * walk + 4f * Mathf.Sin(t * 1.3f + 1f), 0f, -6f);
            SetPose("forearm_r", -34f, 0f, 0f);
            SetPose("hand_r", 10f, 0f, 0f);
            SetPose("veil", -6f * walk, 0f, 4f * Mathf.Sin(t * 0.9f));
            float jaw = 4f + 3f * Mathf.Abs(Mathf.Sin(t * 1.7f));

            // She looks at the throw target in Throw, at the victim in a ceremony, otherwise at
            // the holder.
            PlayerAvatar lookAt = state == State.Throw ? throwTarget : (state == State.Ceremony ? victim : chosen);
            float wantYaw = 12f * Mathf.Sin(t * 0.4f);
            float wantPitch = 10f;
            Transform hd;
            if (U.Valid(lookAt) && bones.TryGetValue("head", out hd))
            {
                // The direction is taken in the visuals' local space; yaw is limited to ±60
                // degrees and pitch to between -30 and 35.
                Vector3 loc = visuals.InverseTransformDirection(U.Body(lookAt) + Vector3.up * 0.5f - hd.position);
                wantYaw = Mathf.Clamp(Mathf.Atan2(loc.x, loc.z) * Mathf.Rad2Deg, -60f, 60f);
                wantPitch = Mathf.Clamp(-Mathf.Atan2(loc.y, new Vector2(loc.x, loc.z).magnitude) * Mathf.Rad2Deg, -30f, 35f);
            }
            headYaw = U.Damp(headYaw, wantYaw, 4f, dt);
            headPitch = U.Damp(headPitch, wantPitch, 4f, dt);
            SetPose("head", headPitch, headYaw, 8f * Mathf.Sin(t * 0.5f));
            if (chosen && state == State.Pursue)
            {
                Blend("upperarm_l", -75f, 0f, 10f, 0.7f);
                Blend("upperarm_r", -80f, 0f, -8f, 0.7f);
                Blend("forearm_l", -15f, 0f, 0f, 0.7f);
                Blend("forearm_r", -12f, 0f, 0f, 0.7f);
            }

            float dy = 0.05f * Mathf.Sin(t * 1.4f);
            switch (state)
            {
                case State.Throw:
                    // Throw timing matches MasterLogic: the wind-up peaks by 0.35 s, the swing
                    // runs from 0.38 to 0.9 s, and the release is at 0.45 s.
                    float raise = U.Smooth(0f, 0.35f, s) * (1f - U.Smooth(0.38f, 0.5f, s));
                    float back = U.Smooth(0.38f, 0.5f, s) * (1f - U.Smooth(0.7f, 0.9f, s));
                    Blend("upperarm_r", -150f, 0f, -20f, raise);
                    Blend("forearm_r", -50f, 0f, 0f, raise);
                    Blend("body", -6f, -15f, 0f, raise);
                    Blend("upperarm_r", -95f, 0f, 0f, back);
                    Blend("forearm_r", -5f, 0f, 0f, back);
                    Blend("body", 12f, 15f, 0f, back);
                    break;
                case State.Wail:
                    // The wail pose fades in over 0.3 s and out around CfgWailTime, so it ends as
                    // Rush begins.
                    float w = U.Smooth(0f, 0.3f, s) * (1f - U.Smooth(Plugin.CfgWailTime.Value - 0.2f, Plugin.CfgWailTime.Value + 0.2f, s));
                    Blend("body", -6f, 0f, 0f, w);
                    Blend("head", -16f + 4f * Mathf.Sin(t * 30f), 0f, 0f, w);
                    Blend("veil", 8f, 0f, 0f, w);
                    Blend("upperarm_l", -20f, 0f, 62f, w);
                    Blend("forearm_l", -25f, 0f, 0f, w);
                    Blend("hand_l", 0f, 0f, -10f, w);
                    Blend("upperarm_r", -20f, 0f, -62f, w);
                    Blend("forearm_r", -25f, 0f, 0f, w);
                    Blend("hand_r", 0f, 0f, 10f, w);
                    jaw = Mathf.Lerp(jaw, 30f, w);
                    dy += 0.12f * w;
                    break;
                case State.Rush:
                    Blend("body", 22f, 0f, 0f, 1f);
                    Blend("upperarm_l", -95f, 0f, 8f, 1f);
                    Blend("upperarm_r", -95f, 0f, -8f, 1f);
                    Blend("forearm_l", -5f, 0f, 0f, 1f);
                    Blend("forearm_r", -5f, 0f, 0f, 1f);
                    Blend("veil", -20f, 0f, 0f, 1f);
                    jaw = 18f;
                    break;
                case State.Ceremony:
                    float cs = cerTime;
                    if (cer == Cer.Arrive || cer == Cer.Aisle)
                    {
                        Blend("upperarm_l", -28f, 0f, 38f, 1f);
                        Blend("forearm_l", -18f, 0f, 0f, 1f);
                        Blend("hand_l", 0f, 0f, -15f, 1f);
                        Blend("upperarm_r", -45f, 0f, -12f, 1f);
                        Blend("forearm_r", -70f, 0f, 0f, 1f);
                        Blend("body", 3f, 0f, 4f * Mathf.Sin(t * 2.2f), 1f);
                        dy += 0.03f * Mathf.Abs(Mathf.Sin(t * 2.2f));
                    }
                    else if (cer == Cer.Vows)
                    {
                        // During Vows the veil lifts between 0.2 and 1.4 s, while the arms rise
                        // and then lower.
                        float lift = U.Smooth(0.2f, 1.4f, cs);
                        Blend("veil", -75f, 0f, 0f, lift);
                        Blend("upperarm_l", -125f, 0f, 20f, U.Smooth(0f, 0.6f, cs) * (1f - U.Smooth(1.4f, 1.9f, cs)));
                        Blend("upperarm_r", -125f, 0f, -20f, U.Smooth(0f, 0.6f, cs) * (1f - U.Smooth(1.4f, 1.9f, cs)));
                        Blend("upperarm_l", -70f, 0f, 12f, U.Smooth(1.4f, 1.9f, cs));
                        Blend("upperarm_r", -70f, 0f, -12f, U.Smooth(1.4f, 1.9f, cs));
                        Blend("forearm_l", -40f, 0f, 0f, 1f);
                        Blend("forearm_r", -40f, 0f, 0f, 1f);
                        Blend("head", 6f, 0f, 14f, 0.6f);
                        jaw = Mathf.Lerp(jaw, 10f, lift);
                    }
                    else
                    {
                        // The kiss pose fades in over 0.4 s and out in the last 0.3 s of
                        // CfgKissTime.
                        float k = U.Smooth(0f, 0.4f, cs) * (1f - U.Smooth(Plugin.CfgKissTime.Value - 0.3f, Plugin.CfgKissTime.Value, cs));
                        Blend("veil", -75f, 0f, 0f, 1f);
                        Blend("body", 20f, 0f, 0f, k);
                        Blend("head", 18f, 0f, 10f + 3f * Mathf.Sin(t * 20f), k);
                        Blend("upperarm_l", -80f, 0f, 30f, k);
                        Blend("upperarm_r", -80f, 0f, -30f, k);
                        Blend("forearm_l", -70f, 0f, 0f, k);
                        Blend("forearm_r", -70f, 0f, 0f, k);
                        jaw = Mathf.Lerp(jaw, 34f, k);
                        dy += 0.18f * k;
                    }
                    break;
                case State.Stunned:
                    float f = U.Smooth(0f, 0.3f, s);
                    Blend("body", 24f, 8f * Mathf.Sin(t * 3f), 10f * Mathf.Sin(t * 2.3f), f);
                    Blend("head", 35f, 20f * Mathf.Sin(t * 2f), 15f * Mathf.Sin(t * 3.7f), f);
                    Blend("upperarm_l", -5f, 0f, 8f, f);
                    Blend("upperarm_r", -5f, 0f, -8f, f);
                    dy -= 0.12f * f;
                    break;
                case State.Spawn:
                    // On spawning she starts 1.4 m below her position and rises over 1.8 s.
                    dy -= 1.4f * (1f - U.Smooth(0f, 1.8f, s));
                    break;
            }

            SetPose("jaw", jaw, 0f, 0f);

            // Leaving: she sinks into the ground over 1.3 s while her light fades.
            sink = state == State.Leave ? Mathf.MoveTowards(sink, 1f, dt / 1.3f) : 0f;
            // The sink is squared, so it starts slowly and speeds up. Example: halfway through
            // (sink 0.5) she is 0.4 m lower.
            dy -= 1.6f * sink * sink;

            foreach (KeyValuePair<string, Vector3> kv in pose)
            {
                Transform bone;
                // Joints without a matching bone are skipped.
                if (bones.TryGetValue(kv.Key, out bone)) bone.localRotation = Quaternion.Euler(kv.Value);
            }
            // The model sits 0.18 m below the body origin, plus the bob and sink offsets.
            model.localPosition = new Vector3(0f, -0.18f + dy, 0f);
            if (ghostLight)
            {
                bool kiss = state == State.Ceremony && cer == Cer.Kiss;
                // Her light is brightest and flickers fast during the kiss and is stronger in Wail
                // and Rush; it fades out as she sinks.
                ghostLight.intensity = (kiss ? 2.4f + 0.8f * Mathf.Sin(t * 14f)
                                             : (state == State.Wail || state == State.Rush ? 1.6f : 0.9f))
                                       * (0.85f + 0.15f * Mathf.Sin(t * 2.3f))
                                       * (1f - sink);
            }
        }
    }
}
