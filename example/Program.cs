// The example host: it does the game's and the mod loader's part and no more. It loads the plug-in
// through the BepInEx Chainloader stand-in, builds levels from a level file, and runs the game loop on
// commands read from standard input (one a line, each echoed).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using Mariee;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using Object = UnityEngine.Object;

/// <summary>
/// Reads the level file named by the first argument, or level.txt beside the executable when there
/// is none, then passes each line of standard input to Host.Run until the input ends.
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        var host = new Host(File.ReadAllText(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "level.txt")));
        string line;
        while ((line = Console.ReadLine()) != null) host.Run(line);
    }
}

/// <summary>
/// Holds one game session. Players are kept by name, and the level lines are only read here; they
/// are built into objects each time the "level" command runs.
/// </summary>
public class Host
{
    /// <summary>
    /// The fixed time step. Wait and Push advance the engine in steps of this size, so "wait 1"
    /// runs 50 steps.
    /// </summary>
    private const float Frame = 0.02f;
    private readonly string[] level;
    /// <summary>
    /// Names are matched without regard to case, so "player Ann" followed by "move ann" finds the
    /// same avatar. A second join under a name already used replaces the entry, but the earlier
    /// objects stay in the scene.
    /// </summary>
    private readonly Dictionary<string, PlayerAvatar> players = new Dictionary<string, PlayerAvatar>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One mesh with unit bounds, shared by every prop. Each prop's localScale stretches it to the
    /// size given in its line.
    /// </summary>
    private readonly Mesh cube = new Mesh { bounds = new Bounds(Vector3.zero, Vector3.one) };

    /// <summary>A fresh game with the plug-in loaded; the level file is read, not yet generated.</summary>
    public Host(string levelFile, int seed = 1)
    {
        // The engine is reset before anything is created, so the objects made below belong to the
        // fresh game. The session starts offline, with player 1 as both the local player and the
        // master client.
        Engine.Reset(seed);
        NavMesh.RemoveAllNavMeshData();
        PhotonNetwork.InRoom = false;
        PhotonNetwork.IsMasterClient = true;
        PhotonNetwork.LocalPlayer = PhotonNetwork.MasterClient = new Player(1);
        LocalizationSettings.SelectedLocale = Locale.CreateLocale("en");
        // Cleared so that the first player to join becomes the instance.
        PlayerAvatar.instance = null;
        // The file is split on '\n' only. A '\r' left by Windows line endings is removed by the
        // Trim in Generate.
        level = levelFile.Split('\n');
        var game = new GameObject("Game");
        Object.DontDestroyOnLoad(game);
        // The director and the audio manager sit on a persistent object and are added before the
        // plug-in is loaded, so they already exist when its components are added.
        game.AddComponent<EnemyDirector>();
        game.AddComponent<AudioManager>();
        Chainloader.Load(Path.Combine(AppContext.BaseDirectory, "Mariee.dll"));
    }

    /// <summary>
    /// Each line is trimmed and split on spaces. Blank lines and lines starting with '#' are
    /// skipped silently; the rest are echoed with single spaces and then run.
    /// </summary>
    public void Run(params string[] lines)
    {
        foreach (string line in lines)
        {
            string[] w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0 || w[0].StartsWith("#")) continue;
            Console.WriteLine("> " + string.Join(" ", w));
            // A bad number (FormatException), a missing word (IndexOutOfRangeException) or an
            // unknown key name (ArgumentException) prints "Cannot read" and moves on to the next
            // line. Any other exception is not caught here and ends the program.
            try { Command(w); }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException)
            {
                Console.WriteLine("Cannot read: " + string.Join(" ", w));
            }
        }
    }

    /// <summary>
    /// The invariant culture makes "1.5" read the same on every machine, whatever its locale.
    /// </summary>
    private static float N(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }
    /// <summary>
    /// Reads three consecutive words starting at index i. For example, "player Ann 1 0 2" with i =
    /// 2 gives (1, 0, 2).
    /// </summary>
    private static Vector3 V(string[] w, int i) { return new Vector3(N(w[i]), N(w[i + 1]), N(w[i + 2])); }

    private void Command(string[] w)
    {
        // Command words are matched without regard to case.
        switch (w[0].ToLowerInvariant())
        {
            case "player": Join(w[1], V(w, 2)); break;
            case "move": case "look": case "pose": Act(w); break;
            // The key name is matched without regard to case, so "key space" gives KeyCode.Space.
            case "key": Input.Press((KeyCode)Enum.Parse(typeof(KeyCode), w[1], true)); break;
            case "wait": Wait(N(w[1])); break;
            case "level": Generate(); break;
            case "enemy": Monster(w[1], V(w, 2)); break;
            case "hit": Hit(N(w[1]), N(w[2])); break;
            // The cast truncates toward zero, so "hurt 12.7" deals 12.
            case "hurt": Hurt((int)N(w[1])); break;
            case "push": Push(V(w, 1)); break;
            case "lang": LocalizationSettings.SelectedLocale = Locale.CreateLocale(w[1]); break;
            case "online": Online(); break;
            case "status": Status(); break;
            default: Console.WriteLine("Unknown command: " + w[0]); break;
        }
    }

    public void Wait(float seconds)
    {
        // The step count is the seconds divided by the frame, rounded. For example, 1 second gives
        // 50 steps, while 0.005 or any negative value gives none.
        for (int i = (int)Math.Round(seconds / Frame); i > 0; i--) Engine.Step(Frame);
    }

    // ---- players ----

    private void Join(string name, Vector3 pos)
    {
        // The first player to join is the local one: owned by the local player, given the camera
        // and made PlayerAvatar.instance. Later players get owners numbered by their position in
        // the join order; the third to join gets Player(3).
        bool local = players.Count == 0;
        var go = new GameObject("Player " + name) { layer = LayerMask.NameToLayer("Player") };
        Object.DontDestroyOnLoad(go);
        go.transform.position = pos;
        CapsuleCollider col = go.AddComponent<CapsuleCollider>();
        // A centre of 0.9 and a height of 1.8 place the capsule between 0 and 1.8 above the pivot,
        // so the given position is the player's feet.
        col.center = Vector3.up * 0.9f;
        col.height = 1.8f;
        col.radius = 0.3f;
        PlayerAvatar p = go.AddComponent<PlayerAvatar>();
        p.playerName = name;
        p.isLocal = local;
        p.photonView = go.AddComponent<PhotonView>();
        p.photonView.Owner = local ? PhotonNetwork.LocalPlayer : new Player(players.Count + 1);
        p.playerHealth = go.AddComponent<PlayerHealth>();
        p.RoomVolumeCheck = go.AddComponent<RoomVolumeCheck>();

        // The tumble body is a separate object, not a child of the player. It starts 0.5 above the
        // feet as a 60 kg rigidbody and is linked to the avatar only through the PlayerTumble
        // fields.
        var body = new GameObject(name + " Tumble") { layer = LayerMask.NameToLayer("PhysGrabObject") };
        Object.DontDestroyOnLoad(body);
        body.transform.position = pos + Vector3.up * 0.5f;
        body.AddComponent<SphereCollider>().radius = 0.4f;
        Rigidbody rb = body.AddComponent<Rigidbody>();
        rb.mass = 60f;
        PhysGrabObject grab = body.AddComponent<PhysGrabObject>();
        grab.isPlayer = true;
        p.tumble = body.AddComponent<PlayerTumble>();
        p.tumble.playerAvatar = p;
        p.tumble.physGrabObject = grab;
        p.tumble.rb = rb;
        if (local)
        {
            PlayerAvatar.instance = p;
            p.localCamera = new GameObject("Camera").AddComponent<Camera>();
            p.localCamera.transform.SetParent(go.transform, false);
            // The camera is a child at eye height 1.5, the same height that "pose stand" restores
            // in Act.
            p.localCamera.transform.localPosition = Vector3.up * 1.5f;
        }
        players[name] = p;
    }

    private void Act(string[] w)
    {
        // Every action names its player in the second word. An unknown name prints a message and
        // changes nothing.
        if (!players.TryGetValue(w[1], out PlayerAvatar p))
        {
            Console.WriteLine("No player " + w[1] + ".");
            return;
        }
        Transform cam = p.localCamera ? p.localCamera.transform : null;
        switch (w[0].ToLowerInvariant())
        {
            case "move":
                // Only the avatar's transform moves. The camera follows because it is a child, but
                // the separate tumble body stays where it was.
                p.transform.position = V(w, 2);
                break;
            case "look":
                Vector3 at = V(w, 2);
                // The body turns only about the vertical axis. When the target is straight above
                // or below the player, the flat direction is zero and the body keeps its rotation;
                // the camera still aims at the full point, pitch included.
                Vector3 flat = new Vector3(at.x - p.transform.position.x, 0f, at.z - p.transform.position.z);
                if (flat != Vector3.zero) p.transform.rotation = Quaternion.LookRotation(flat);
                if (cam) cam.rotation = Quaternion.LookRotation(at - cam.position);
                break;
            case "pose":
                string pose = w[2].ToLowerInvariant();
                // Any pose other than these three throws, so Run reports the line as unreadable.
                if (pose != "stand" && pose != "crouch" && pose != "crawl") throw new FormatException();
                p.isCrouching = pose == "crouch";
                p.isCrawling = pose == "crawl";
                // The camera heights are 0.4 for crawling, 0.9 for crouching and 1.5 for standing.
                // Remote players have no camera, so only their flags change.
                if (cam) cam.localPosition = Vector3.up * (p.isCrawling ? 0.4f : p.isCrouching ? 0.9f : 1.5f);
                break;
        }
    }

    private void Online()
    {
        // Going online is allowed only before anyone joins. Nothing here ever sets InRoom back to
        // false; only a new Host starts offline again.
        if (players.Count > 0)
        {
            Console.WriteLine("Host the room before anyone joins.");
            return;
        }
        PhotonNetwork.InRoom = true;
    }

    // ---- the level ----

    /// <summary>A new scene built from the level file, generated a frame later; the director then draws its enemies.</summary>
    private void Generate()
    {
        Engine.LoadScene();
        // The nav data is cleared so that each level holds only the surfaces of its own floors.
        NavMesh.RemoveAllNavMeshData();
        var root = new GameObject("Level");
        LevelGenerator lg = root.AddComponent<LevelGenerator>();
        Transform module = root.transform, walls = null, props = null;
        // Level words are matched with case. A "module" line opens a new container, and every
        // later line up to the next "module" goes under it. Lines before the first module go under
        // the root.
        foreach (string line in level)
        {
            string[] w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0 || w[0].StartsWith("#")) continue;
            switch (w[0])
            {
                case "module":
                    module = Make(w[1], root.transform, V(w, 2)).transform;
                    module.gameObject.AddComponent<Module>();
                    // Each module gets its own wall and prop groups, created only when its first
                    // wall or prop appears.
                    walls = props = null;
                    break;
                case "floor":
                    Box("Floor", module, w, 1);
                    // Format: "floor X Y Z SX SY SZ". The walkable surface lies on the box's top
                    // face. For example, "floor 0 0 0 10 0.2 10" gives a 10 by 10 surface at y
                    // 0.1.
                    NavMesh.AddSurface(new Bounds(V(w, 1) + Vector3.up * (N(w[5]) / 2f), new Vector3(N(w[4]), 0f, N(w[6]))));
                    break;
                case "wall":
                    Box("Wall", walls = walls ?? Make("-- Level walls --", module, module.position).transform, w, 1);
                    break;
                case "prop":
                    // Format: "prop NAME X Y Z SX SY SZ". The prop is drawn with the shared cube
                    // mesh.
                    GameObject prop = Box(w[1], props = props ?? Make("-- Props --", module, module.position).transform, w, 2);
                    prop.AddComponent<MeshFilter>().sharedMesh = cube;
                    prop.AddComponent<MeshRenderer>();
                    break;
                case "loose":
                    GameObject loose = Box(w[1], module, w, 2);
                    loose.layer = LayerMask.NameToLayer("PhysGrabObject");
                    // Format: "loose NAME X Y Z SX SY SZ MASS". The ninth word is the mass.
                    loose.AddComponent<Rigidbody>().mass = N(w[8]);
                    loose.AddComponent<PhysGrabObject>();
                    break;
                case "point":
                    Make("Level Point", module, V(w, 1)).AddComponent<LevelPoint>();
                    break;
                case "truck":
                case "extract":
                    GameObject vol = Box(w[0] == "truck" ? "Truck Volume" : "Extraction Volume", module, w, 1);
                    vol.layer = LayerMask.NameToLayer("RoomVolume");
                    vol.GetComponent<BoxCollider>().isTrigger = true;
                    RoomVolume rv = vol.AddComponent<RoomVolume>();
                    rv.Truck = w[0] == "truck";
                    rv.Extraction = !rv.Truck;
                    // A truck volume also gets a truck level point at the bottom centre of the
                    // box. For example, "truck 0 1 0 4 2 4" puts the point at (0, 0, 0). The
                    // director in this program skips truck points when it places enemies.
                    if (rv.Truck) Make("Truck Point", module, V(w, 1) - Vector3.up * (N(w[5]) / 2f)).AddComponent<LevelPoint>().Truck = true;
                    break;
                default:
                    // An unknown word is reported and skipped. A bad number, however, throws out
                    // of Generate, which leaves the level half built and never marked as
                    // generated.
                    Console.WriteLine("Unknown level line: " + line.Trim());
                    break;
            }
        }
        // Collects every level point under the root, truck points included, in hierarchy order.
        lg.LevelPathPoints.AddRange(root.GetComponentsInChildren<LevelPoint>());
        // As in the game, the new level shows one frame not yet generated.
        Engine.Step(Frame);
        lg.Generated = true;
    }

    private static GameObject Make(string name, Transform parent, Vector3 pos)
    {
        var go = new GameObject(name);
        // The parent is set first, and the position is then assigned in world space, so pos is
        // always a world position. The Box sizes come out as written because none of the parents
        // made here are scaled.
        go.transform.SetParent(parent, false);
        go.transform.position = pos;
        return go;
    }

    /// <summary>A box centred at the line's X Y Z (from index i), of its SX SY SZ.</summary>
    private static GameObject Box(string name, Transform parent, string[] w, int i)
    {
        GameObject go = Make(name, parent, V(w, i));
        go.transform.localScale = V(w, i + 3);
        go.AddComponent<BoxCollider>();
        return go;
    }

    /// <summary>Another monster of the game, spawned where it stands.</summary>
    private void Monster(string name, Vector3 pos)
    {
        var go = new GameObject(name);
        // The enemy is built while inactive and is activated only once its Enable, Controller and
        // Center children exist, so the components that look up their children on waking find
        // them. The Controller lies under Enable, which Spawn and Despawn switch on and off.
        go.SetActive(false);
        go.transform.position = pos;
        go.AddComponent<PhotonView>();
        EnemyParent ep = go.AddComponent<EnemyParent>();
        ep.enemyName = name;
        GameObject ctrl = Make("Controller", Make("Enable", go.transform, pos).transform, pos);
        Enemy e = ctrl.AddComponent<Enemy>();
        e.CenterTransform = Make("Center", ctrl.transform, pos + Vector3.up).transform;
        go.SetActive(true);
        // The enemy is added to the director's list before Spawn, so Bride and Status can find it.
        EnemyDirector.instance.enemiesSpawned.Add(ep);
        ep.Spawn();
    }

    // ---- her ----

    private static MarieeAI Bride()
    {
        // Returns the first listed enemy whose hierarchy holds a MarieeAI, inactive children
        // included. Destroyed entries are skipped; the result is null if there is none.
        foreach (EnemyParent ep in EnemyDirector.instance.enemiesSpawned)
        {
            MarieeAI ai = ep ? ep.GetComponentInChildren<MarieeAI>(true) : null;
            if (ai) return ai;
        }
        return null;
    }

    private static Enemy Here()
    {
        MarieeAI ai = Bride();
        // The bride also has to be spawned. A despawned bride prints "She is not here". The Enemy
        // returned is the one on the same object as her MarieeAI.
        if (ai && ai.GetComponentInParent<EnemyParent>(true).Spawned) return ai.GetComponent<Enemy>();
        Console.WriteLine("She is not here.");
        return null;
    }

    /// <summary>A prop of the mass strikes her body at the speed.</summary>
    private static void Hit(float mass, float speed)
    {
        Enemy e = Here();
        if (!e) return;
        // A throwaway prop one unit above her body, with the given mass, is handed to the body
        // object as a collision carrying speed along +z, then destroyed. For example, "hit 5 8" is
        // a 5 kg prop at 8.
        var prop = new GameObject("Prop") { layer = LayerMask.NameToLayer("PhysGrabObject") };
        prop.transform.position = e.Rigidbody.transform.position + Vector3.up;
        BoxCollider col = prop.AddComponent<BoxCollider>();
        prop.AddComponent<Rigidbody>().mass = mass;
        prop.AddComponent<PhysGrabObject>();
        e.Rigidbody.gameObject.SendMessage("OnCollisionEnter", new Collision(col, Vector3.forward * speed, prop.transform.position));
        Object.Destroy(prop);
    }

    private static void Hurt(int damage)
    {
        Enemy e = Here();
        // The hurt direction is always +z.
        if (e) e.Health.Hurt(damage, Vector3.forward);
    }

    /// <summary>The players carry her body there, at walking pace.</summary>
    private void Push(Vector3 to)
    {
        Enemy e = Here();
        if (!e) return;
        // Each frame moves her 0.04 toward the target, which is 2 m/s, and the engine steps after
        // each move. MoveTowards returns the target exactly on the last step, which ends the loop;
        // a 1 m push takes about 25 frames.
        for (Vector3 at = e.Rigidbody.transform.position; at != to;)
        {
            at = Vector3.MoveTowards(at, to, 2f * Frame);
            e.EnemyTeleported(at);
            Engine.Step(Frame);
        }
    }

    // ---- status ----

    private static object Field(object o, string name)
    {
        const BindingFlags any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        // Reads a field by name, whether private or static. Passing a Type reads that type's
        // static field instead of an instance field.
        return o is Type t ? t.GetField(name, any).GetValue(null) : o.GetType().GetField(name, any).GetValue(o);
    }

    /// <summary>
    /// Returns "-" for null, for anything that is not an avatar, and for a destroyed avatar, which
    /// tests false.
    /// </summary>
    private static string Name(object p) { return p is PlayerAvatar pa && pa ? pa.playerName : "-"; }

    private void Status()
    {
        MarieeAI ai = Bride();
        if (!ai) Console.WriteLine("status: no bride");
        else
        {
            EnemyParent ep = ai.GetComponentInParent<EnemyParent>(true);
            Transform body = ai.GetComponent<Enemy>().Rigidbody.transform;
            // The state is shown only while she is spawned; otherwise the line says "despawned".
            // The fields bq, chosen and victim are read directly from her AI.
            Console.WriteLine("status: " + ep.enemyName + " " + (ep.Spawned ? ai.state.ToString() : "despawned") + " at " + body.position
                + ", bouquet " + Field(ai, "bq") + ", chosen " + Name(Field(ai, "chosen")) + ", victim " + Name(Field(ai, "victim")));
            var bouquet = (GameObject)Field(ai, "bouquetGo");
            var bind = (GameObject)Field(ai, "bindGo");
            // The bouquet is shown as "hidden" when it is missing or inactive, as "in first
            // person" when its parent carries a Camera, and otherwise by its world position.
            Console.WriteLine("status: bouquet " + (!bouquet || !bouquet.activeInHierarchy ? "hidden"
                : bouquet.transform.parent && bouquet.transform.parent.GetComponent<Camera>() ? "in first person on the camera"
                : "drawn at " + bouquet.transform.position) + ", ribbons " + (bind && bind.activeInHierarchy ? "shown" : "hidden"));
        }
        foreach (PlayerAvatar p in players.Values)
            Console.WriteLine("status: player " + p.playerName + " at " + p.transform.position + ", health " + p.playerHealth.health
                + (p.tumble.isTumbling ? ", tumbling" : ""));
        // The chapel is found by type name in the plug-in's assembly. Root and AisleLen are static
        // fields of that type, and AisleLen has to be a float for the cast below to work.
        Type chapel = typeof(MarieeAI).Assembly.GetType("Mariee.Chapel");
        var root = (GameObject)Field(chapel, "Root");
        Console.WriteLine("status: " + (root ? "chapel at " + root.transform.position + ", aisle " + ((float)Field(chapel, "AisleLen")).ToString("0.0", CultureInfo.InvariantCulture) + " m" : "no chapel"));
    }
}
