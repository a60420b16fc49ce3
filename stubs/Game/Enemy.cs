// Stand-in for the game's enemy classes: an enemy's parent with its spawn and despawn timers, the enemy
// with its health, stun, spawn event, rigidbody and navigation agent, and the director that draws the
// registered enemies on a new level and spawns them.
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using UnityEngine.Localization;

public enum EnemyType { VeryLight, Light, Medium, Heavy, VeryHeavy }

public class EnemyParent : MonoBehaviour
{
    public enum Difficulty { Difficulty1, Difficulty2, Difficulty3 }

    public string enemyName = "";
    public LocalizedString enemyNameLocalized;
    public Difficulty difficulty;
    public float SpawnedTimeMin = 60f, SpawnedTimeMax = 120f, DespawnedTimeMin = 30f, DespawnedTimeMax = 60f;
    public float SpawnedTimer, DespawnedTimer;
    public bool Spawned;
    public Enemy Enemy;
    public PhotonView photonView;
    private GameObject enable;
    private float pause;

    private void Awake()
    {
        Enemy = GetComponentInChildren<Enemy>(true);
        photonView = GetComponent<PhotonView>();
        Transform e = transform.Find("Enable");
        enable = e ? e.gameObject : null;
    }

    private void Update()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (!Spawned)
        {
            if ((DespawnedTimer -= Time.deltaTime) <= 0f) Spawn();
        }
        else if (pause > 0f) pause -= Time.deltaTime;
        else if ((SpawnedTimer -= Time.deltaTime) <= 0f) Despawn();
    }

    public void Spawn()
    {
        Spawned = true;
        SpawnedTimer = UnityEngine.Random.Range(SpawnedTimeMin, SpawnedTimeMax);
        if (enable) enable.SetActive(true);
        EnemyStateSpawn s = Enemy ? Enemy.GetComponent<EnemyStateSpawn>() : null;
        if (s) s.OnSpawn.Invoke();
    }

    public void Despawn()
    {
        Spawned = false;
        DespawnedTimer = UnityEngine.Random.Range(DespawnedTimeMin, DespawnedTimeMax);
        if (enable) enable.SetActive(false);
    }

    public void SpawnedTimerPause(float time) { pause = Mathf.Max(pause, time); }
}

public class Enemy : MonoBehaviour
{
    public EnemyType Type = EnemyType.Medium;
    public Transform CenterTransform, CustomValuableSpawnTransform;
    public EnemyParent EnemyParent;
    public EnemyRigidbody Rigidbody;
    public EnemyHealth Health;
    public EnemyNavMeshAgent NavMeshAgent;
    public EnemyStateStunned StateStunned;
    public bool HasRigidbody { get { return Rigidbody; } }
    public bool HasHealth { get { return Health; } }
    public bool HasStateStunned { get { return StateStunned; } }

    private void Awake()
    {
        EnemyParent = GetComponentInParent<EnemyParent>(true);
        Rigidbody = EnemyParent.GetComponentInChildren<EnemyRigidbody>(true);
        Health = GetComponent<EnemyHealth>();
        NavMeshAgent = GetComponent<EnemyNavMeshAgent>();
        StateStunned = GetComponent<EnemyStateStunned>();
    }

    public bool IsStunned() { return StateStunned && StateStunned.stunTimer > 0f; }

    public void EnemyTeleported(Vector3 position)
    {
        transform.position = position;
        if (!Rigidbody) return;
        Rigidbody.transform.position = position;
        Rigidbody.rb.linearVelocity = Vector3.zero;
    }
}

public class EnemyHealth : MonoBehaviour
{
    public int health = 100, healthCurrent;
    public bool dead, objectHurtStun = true;
    public Transform meshParent;
    public UnityEvent onHurt = new UnityEvent(), onDeath = new UnityEvent();

    private void OnEnable()
    {
        healthCurrent = health;
        dead = false;
    }

    public void Hurt(int damage, Vector3 hurtDirection)
    {
        if (dead || damage <= 0) return;
        healthCurrent -= damage;
        onHurt.Invoke();
        if (healthCurrent > 0) return;
        dead = true;
        onDeath.Invoke();
        // The game drops the enemy's orb where the enemy asks for it, else at its centre.
        Enemy e = GetComponent<Enemy>();
        Transform at = e.CustomValuableSpawnTransform ? e.CustomValuableSpawnTransform : e.CenterTransform ? e.CenterTransform : e.transform;
        // Only logs the drop, with its tier and position; unlike the game, which drops the orb
        // there, this stub makes no orb object.
        Console.WriteLine("[orb] tier " + ((int)e.EnemyParent.difficulty + 1) + " at " + at.position);
    }
}

/// <summary>The enemy's body: it follows the enemy's controller.</summary>
public class EnemyRigidbody : MonoBehaviour
{
    public bool grabStun = true;
    public float positionSpeedIdle, positionSpeedChase, distanceWarpIdle, distanceWarpChase, rotationSpeedIdle, rotationSpeedChase;
    public Rigidbody rb;
    public PhysGrabObject physGrabObject;
    private Enemy enemy;

    private void Awake()
    {
        rb = GetComponent<Rigidbody>();
        physGrabObject = GetComponent<PhysGrabObject>();
        enemy = GetComponentInParent<EnemyParent>(true).Enemy;
    }

    private void FixedUpdate() { transform.SetPositionAndRotation(enemy.transform.position, enemy.transform.rotation); }
}

public class EnemyStateSpawn : MonoBehaviour
{
    public UnityEvent OnSpawn = new UnityEvent();
}

public class EnemyStateStunned : MonoBehaviour
{
    public float stunTimer;
    public void Set(float time) { stunTimer = time; }
    private void Update() { stunTimer -= Time.deltaTime; }
}

/// <summary>Walks straight to its destination along the floor, at the speed it is given.</summary>
public class EnemyNavMeshAgent : MonoBehaviour
{
    public float DefaultSpeed = 2f;
    public Vector3 AgentVelocity { get; private set; }
    private Vector3 destination;
    private bool moving;
    private float speed, overrideTime, stopTime;

    public void SetDestination(Vector3 p)
    {
        destination = p;
        moving = true;
    }

    /// <summary>
    /// The acceleration argument is ignored here, so the new speed applies at once for the given
    /// time; the game's agent speeds up towards it at that acceleration.
    /// </summary>
    public void OverrideAgent(float speed, float acceleration, float time)
    {
        this.speed = speed;
        overrideTime = time;
    }

    public void Stop(float time)
    {
        stopTime = time;
        moving = false;
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        overrideTime -= dt;
        stopTime -= dt;
        AgentVelocity = Vector3.zero;
        if (stopTime > 0f || !moving || dt <= 0f) return;
        Vector3 from = transform.position;
        Vector3 to = Vector3.MoveTowards(from, new Vector3(destination.x, from.y, destination.z), (overrideTime > 0f ? speed : DefaultSpeed) * dt);
        if (NavMesh.SamplePosition(to, out NavMeshHit h, 1f, NavMesh.AllAreas)) to.y = h.position.y;
        transform.position = to;
        AgentVelocity = (to - from) / dt;
    }
}

public class EnemySetup : ScriptableObject
{
    public enum Status { Active, Disabled }
    public Status status;
    public List<PrefabRef> spawnObjects = new List<PrefabRef>();
    public bool levelsCompletedCondition;
    public int levelsCompletedMin, levelsCompletedMax;
    public RarityPreset rarityPreset;
}

public class RarityPreset : ScriptableObject
{
    public float chance;
}

public class PrefabRef
{
    public GameObject Prefab;
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemySetup> enemies = new List<EnemySetup>();
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();
    private LevelGenerator drawn;

    private void Awake() { instance = this; }

    /// <summary>On a new level each registered enemy is drawn with its rarity chance (a
    /// percentage) and spawned at a level point.</summary>
    private void Update()
    {
        LevelGenerator lg = LevelGenerator.Instance;
        if (!lg || !lg.Generated || lg == drawn || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        drawn = lg;
        enemiesSpawned.RemoveAll(e => !e);
        List<LevelPoint> points = lg.LevelPathPoints.FindAll(p => p && !p.Truck);
        foreach (EnemySetup s in enemies)
            if (points.Count > 0 && UnityEngine.Random.Range(0f, 100f) < s.rarityPreset.chance)
                Spawn(s, points[UnityEngine.Random.Range(0, points.Count)].transform.position, Quaternion.identity, false);
    }

    public List<EnemyParent> Spawn(EnemySetup setup, Vector3 position, Quaternion rotation, bool despawned)
    {
        var made = new List<EnemyParent>();
        foreach (PrefabRef r in setup.spawnObjects)
        {
            EnemyParent ep = UnityEngine.Object.Instantiate(r.Prefab, position, rotation).GetComponent<EnemyParent>();
            enemiesSpawned.Add(ep);
            made.Add(ep);
            if (despawned) ep.Despawn(); else ep.Spawn();
        }
        return made;
    }
}
