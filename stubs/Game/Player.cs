// Stand-in for the game's players and grab objects: a player's avatar with health, crouching and
// crawling, the tumble body that carries the avatar while tumbling, its room check, and the grab
// objects and grabbers.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

public class PlayerAvatar : MonoBehaviour
{
    /// <summary>This machine's player.</summary>
    public static PlayerAvatar instance;
    public string playerName = "Player";
    public bool isLocal, isDisabled, isCrouching, isCrawling;
    public PlayerTumble tumble;
    public PhotonView photonView;
    public PlayerHealth playerHealth;
    public RoomVolumeCheck RoomVolumeCheck;
    public Camera localCamera;
    public Vector3 clientCameraPosition;

    /// <summary>A knock: the player is pushed a tenth of the impulse along the floor.</summary>
    public void ForceImpulse(Vector3 force) { transform.position += new Vector3(force.x, 0f, force.z) * 0.1f; }

    public void FallDamageResetSet(float time) { }
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100;

    public void Hurt(int damage, bool savingGrace, int enemyIndex = -1, bool hurtEffect = true)
    {
        if (damage <= 0 || health <= 0) return;
        health = Mathf.Max(0, health - damage);
        if (health == 0) GetComponent<PlayerAvatar>().isDisabled = true;
    }

    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex = -1)
    {
        Hurt(damage, savingGrace, enemyIndex);
    }
}

/// <summary>The player's body while tumbling: it carries the avatar; otherwise it follows it. The
/// player gets up when the tumble time runs out.</summary>
public class PlayerTumble : MonoBehaviour
{
    public bool isTumbling;
    public PlayerAvatar playerAvatar;
    public PhysGrabObject physGrabObject;
    public Rigidbody rb;
    private float overrideTime;

    public void TumbleRequest(bool tumble, bool playerInput) { isTumbling = tumble; }
    public void TumbleOverrideTime(float time) { overrideTime = time; }
    public void OverrideEnemyHurt(float time) { }

    private void Update()
    {
        if (isTumbling && (overrideTime -= Time.deltaTime) <= 0f) isTumbling = false;
        if (isTumbling)
        {
            Vector3 p = transform.position;
            playerAvatar.transform.position = NavMesh.SamplePosition(p, out NavMeshHit h, 2f, NavMesh.AllAreas) ? h.position : p - Vector3.up * 0.5f;
            return;
        }
        transform.position = playerAvatar.transform.position + Vector3.up * 0.5f;
        rb.linearVelocity = Vector3.zero;
    }
}

public class RoomVolumeCheck : MonoBehaviour
{
    public bool inTruck, inExtractionPoint;
    private readonly Collider[] found = new Collider[8];

    private void Update()
    {
        inTruck = inExtractionPoint = false;
        int n = Physics.OverlapBoxNonAlloc(transform.position + Vector3.up * 0.5f, Vector3.one * 0.1f, found, Quaternion.identity,
            LayerMask.GetMask("RoomVolume"), QueryTriggerInteraction.Collide);
        for (int i = 0; i < n; i++)
        {
            RoomVolume v = found[i].GetComponent<RoomVolume>();
            if (!v) continue;
            inTruck |= v.Truck;
            inExtractionPoint |= v.Extraction;
        }
    }
}

public class PhysGrabObject : MonoBehaviour
{
    public Rigidbody rb;
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    public bool isEnemy, isPlayer, isCart, grabbed;
    public PhysGrabObjectImpactDetector impactDetector;

    private void Awake()
    {
        rb = GetComponent<Rigidbody>();
        impactDetector = GetComponent<PhysGrabObjectImpactDetector>();
    }

    public void Teleport(Vector3 position, Quaternion rotation)
    {
        transform.SetPositionAndRotation(position, rotation);
        if (rb) rb.linearVelocity = Vector3.zero;
    }

    public void OverrideIndestructible(float time) { }
    /// <summary>
    /// These three ignore the time argument and set the rigidbody's value until something changes
    /// it again, whereas the game's overrides hold only for the given time.
    /// </summary>
    public void OverrideMass(float value, float time) { rb.mass = value; }
    public void OverrideDrag(float value, float time) { rb.linearDamping = value; }
    public void OverrideAngularDrag(float value, float time) { rb.angularDamping = value; }
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public bool inCart;
}

public class PhysGrabber : MonoBehaviour
{
    public PhysGrabObject grabbedObject;

    public void ReleaseObject()
    {
        if (grabbedObject)
        {
            grabbedObject.playerGrabbing.Remove(this);
            grabbedObject.grabbed = grabbedObject.playerGrabbing.Count > 0;
        }
        grabbedObject = null;
    }
}
