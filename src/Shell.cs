using Photon.Pun;
using UnityEngine;

namespace Mariee
{
    /// The enemy's frame as the game expects it, built under Plugin.Holder (inactive, so nothing
    /// wakes on the prefab itself):
    ///   root        EnemyParent, PhotonView
    ///     Particles   her death particles
    ///     Enable      switched off while she is despawned
    ///       Controller  Enemy, PhotonView, EnemyHealth, EnemyStateSpawn, EnemyStateStunned, EnemyNavMeshAgent
    ///       Rigidbody   EnemyRigidbody, Rigidbody, PhysGrabObject (and her collider, from Body)
    ///       Visuals     the model goes here
    internal class Shell
    {
        internal GameObject Prefab;
        internal EnemyParent Parent;
        internal Enemy Enemy;
        internal EnemyHealth Health;
        internal EnemyRigidbody Erb;
        internal Rigidbody Rigidbody;
        internal Transform Controller, Visuals, VisionT;
        private ParticleSystem particles;

        internal static Shell Make(string name)
        {
            var s = new Shell();
            s.Prefab = new GameObject(name);
            s.Prefab.transform.SetParent(Plugin.Holder.transform, false);
            s.Parent = s.Prefab.AddComponent<EnemyParent>();
            s.Prefab.AddComponent<PhotonView>();
            s.Parent.enemyName = name;
            // The tier is the size of the orb she drops.
            s.Parent.difficulty = (EnemyParent.Difficulty)(Plugin.CfgDifficulty.Value - 1);
            s.particles = Child("Particles", s.Prefab.transform).AddComponent<ParticleSystem>();
            Transform enable = Child("Enable", s.Prefab.transform).transform;

            GameObject ctrl = Child("Controller", enable);
            s.Controller = ctrl.transform;
            s.Enemy = ctrl.AddComponent<Enemy>();
            ctrl.AddComponent<PhotonView>();
            s.Health = ctrl.AddComponent<EnemyHealth>();
            ctrl.AddComponent<EnemyStateSpawn>();
            ctrl.AddComponent<EnemyStateStunned>();
            ctrl.AddComponent<EnemyNavMeshAgent>();
            s.VisionT = Child("Vision", s.Controller).transform;

            GameObject body = Child("Rigidbody", enable);
            body.layer = LayerMask.NameToLayer("Enemy");
            s.Erb = body.AddComponent<EnemyRigidbody>();
            s.Rigidbody = body.AddComponent<Rigidbody>();
            body.AddComponent<PhysGrabObject>().isEnemy = true;

            s.Visuals = Child("Visuals", enable).transform;
            return s;
        }

        private static GameObject Child(string name, Transform parent)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            return go;
        }

        /// Her capsule on the rigidbody, and her centre at its middle.
        internal void Body(float radius, float forward, float height, float centerY)
        {
            CapsuleCollider c = Rigidbody.gameObject.AddComponent<CapsuleCollider>();
            c.radius = radius;
            c.height = height;
            c.center = new Vector3(0f, centerY, forward);
            Enemy.CenterTransform = Child("Center", Rigidbody.transform).transform;
            Enemy.CenterTransform.localPosition = c.center;
        }

        internal void ParticleColors(Color a, Color b)
        {
            ParticleSystem.MainModule main = particles.main;
            main.startColor = new ParticleSystem.MinMaxGradient(a, b);
        }
    }
}
