// Stand-in for REPOLib: an enemy's content (its setup and prefabs, held privately) registered with the
// game's director, and spawning a registered enemy.
using System.Collections.Generic;
using REPOLib.Objects.Sdk;
using UnityEngine;

namespace REPOLib.Objects.Sdk
{
    public class EnemyContent : ScriptableObject
    {
        private EnemySetup _setup = null;
        private List<GameObject> _spawnObjects = null;
        internal EnemySetup Setup { get { return _setup; } }
        internal List<GameObject> SpawnObjects { get { return _spawnObjects; } }
    }
}

namespace REPOLib.Modules
{
    public static class Enemies
    {
        public static void RegisterEnemy(EnemyContent content)
        {
            foreach (GameObject prefab in content.SpawnObjects)
                content.Setup.spawnObjects.Add(new PrefabRef { Prefab = prefab });
            EnemyDirector.instance.enemies.Add(content.Setup);
        }

        public static List<EnemyParent> SpawnEnemy(EnemySetup setup, Vector3 position, Quaternion rotation, bool spawnDespawned = true)
        {
            return EnemyDirector.instance.Spawn(setup, position, rotation, spawnDespawned);
        }
    }
}
