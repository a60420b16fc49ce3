using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using REPOLib;
using REPOLib.Modules;
using REPOLib.Objects.Sdk;
using UnityEngine;
using UnityEngine.AI;

namespace Mariee
{
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "modder.repo.mariee";
        public const string NAME = "Mariee";
        public const string VERSION = "1.1.3";

        internal const int DefaultTier = 2;
        internal const KeyCode DefaultKey = KeyCode.F3;

        // Personality.
        internal static ConfigEntry<int> CfgHealth;
        internal static ConfigEntry<int> CfgTouch;
        internal static ConfigEntry<int> CfgKiss;
        private const int BalanceVersion = 1; // bump when a shipped default becomes too harsh

        /// <summary>Lets an update move the old default values of an entry to the new
        /// ones: a value still equal to the previous default is set back to the shipping default,
        /// anything else is the user's choice and untouched. Changes values only, never defaults.</summary>
        private static ConfigEntry<int> balance;
        // Pursuit.
        internal static ConfigEntry<float> CfgSight, CfgLoseSight, CfgSearch, CfgSpeed, CfgRushSpeed, CfgWailRange, CfgWailTime, CfgRushTime, CfgWailCooldown;
        // Ceremony.
        internal static ConfigEntry<float> CfgAisleSpeed, CfgVows, CfgKissTime, CfgRescue, CfgPursuit, CfgGiveUp, CfgPurify, CfgMarry, CfgReturn, CfgIdle;
        // Bouquet and counterplay.
        internal static ConfigEntry<float> CfgThrowSpeed, CfgImmune, CfgCatchDelay, CfgPickup, CfgThrowRange;
        internal static ConfigEntry<float> CfgStunTime, CfgHeavyMass, CfgHeavySpeed;
        // Controls.
        internal static ConfigEntry<KeyCode> CfgThrowKey;

        internal static Plugin Instance;
        internal static ManualLogSource Log;

        internal static ConfigEntry<int> CfgPoolWeight;
        internal static ConfigEntry<int> CfgSpawnChance;
        internal static ConfigEntry<int> CfgDifficulty;

        // ----- debug: the host can bring/spawn the Mariee near the player (disabled by default) -----
        internal static ConfigEntry<bool> CfgDebugSpawn;
        internal static ConfigEntry<KeyCode> CfgDebugSpawnKey;
        private float lastDebugSpawn = -10f;

        // ---------------------------------------------------------------

        /// <summary>Binds the gameplay settings of the bride, each with its allowed range.</summary>
        private static void BindModConfig(ConfigFile c)
        {
            CfgHealth = c.Bind("Bride", "Health", 200, new ConfigDescription("Hit points.",
                new AcceptableValueRange<int>(10, 3000)));
            CfgSpeed = c.Bind("Bride", "Speed", 1.6f, new ConfigDescription(
                "Speed of her pursuit (m/s). She always knows where the chosen one is.",
                new AcceptableValueRange<float>(0.3f, 8f)));
            CfgWailRange = c.Bind("Wail", "Range", 12f, new ConfigDescription(
                "Within this range of the chosen one (in sight) she wails...",
                new AcceptableValueRange<float>(2f, 40f)));
            CfgWailTime = c.Bind("Wail", "Duration", 2f, new ConfigDescription(
                "...this long (s)...", new AcceptableValueRange<float>(0.2f, 10f)));
            CfgRushSpeed = c.Bind("Wail", "RushSpeed", 3.5f, new ConfigDescription(
                "...then rushes at this speed (m/s)...", new AcceptableValueRange<float>(0.5f, 12f)));
            CfgRushTime = c.Bind("Wail", "RushTime", 4f, new ConfigDescription(
                "...for this long (s).", new AcceptableValueRange<float>(0.5f, 20f)));
            CfgWailCooldown = c.Bind("Wail", "Cooldown", 15f, new ConfigDescription(
                "Seconds between two wails.", new AcceptableValueRange<float>(0f, 120f)));
            CfgTouch = c.Bind("Ceremony", "TouchDamage", 10, new ConfigDescription(
                "Damage when she touches the chosen one, who is then taken with her to the bottom of her chapel's aisle...",
                new AcceptableValueRange<int>(0, 200)));
            CfgAisleSpeed = c.Bind("Ceremony", "AisleSpeed", 0.8f, new ConfigDescription(
                "...walked up the aisle bound to her at this speed (m/s; slower on a short aisle, so the walk lasts at least 6 s)...",
                new AcceptableValueRange<float>(0.2f, 5f)));
            CfgVows = c.Bind("Ceremony", "VowsTime", 2.5f, new ConfigDescription(
                "...at the altar she faces them and lifts her veil this long (s)...",
                new AcceptableValueRange<float>(0f, 20f)));
            CfgKissTime = c.Bind("Ceremony", "KissTime", 2.5f, new ConfigDescription(
                "...then kisses them this long (s)...", new AcceptableValueRange<float>(0.5f, 20f)));
            CfgKiss = c.Bind("Ceremony", "KissDamage", 40, new ConfigDescription(
                "...draining this much health over the kiss. Never deadly: it stops at 1 HP.",
                new AcceptableValueRange<int>(0, 200)));
            CfgRescue = c.Bind("Ceremony", "RescueRange", 2f, new ConfigDescription(
                "A teammate coming within this range of the victim (m), or a heavy hit on her, stops the ceremony.",
                new AcceptableValueRange<float>(0.5f, 6f)));
            CfgReturn = c.Bind("Ceremony", "VanishAfter", 90f, new ConfigDescription(
                "After a ceremony she vanishes this long (s).", new AcceptableValueRange<float>(5f, 600f)));
            CfgSight = c.Bind("Pursuit", "SightRange", 25f, new ConfigDescription(
                "She sees players this far (m) with a clear line of sight; half as far when they crouch, a quarter when they crawl. Within 2 m she feels them (not crawling).",
                new AcceptableValueRange<float>(5f, 100f)));
            CfgLoseSight = c.Bind("Pursuit", "LoseSightTime", 4f, new ConfigDescription(
                "Like the vanilla monsters, she does not know where a hidden player is: unseen this long (s), she goes to where she last saw them...",
                new AcceptableValueRange<float>(1f, 60f)));
            CfgSearch = c.Bind("Pursuit", "SearchTime", 6f, new ConfigDescription(
                "...and gives up (vanishes for GiveUpTime) on arriving there, or after searching this much longer (s).",
                new AcceptableValueRange<float>(0f, 60f)));
            CfgPursuit = c.Bind("Pursuit", "GiveUpAfter", 120f, new ConfigDescription(
                "After this long chasing (s)...", new AcceptableValueRange<float>(10f, 900f)));
            CfgGiveUp = c.Bind("Pursuit", "GiveUpTime", 60f, new ConfigDescription(
                "...she gives up and vanishes this long (s).", new AcceptableValueRange<float>(5f, 600f)));
            CfgPurify = c.Bind("Bouquet", "PurifyTime", 120f, new ConfigDescription(
                "Bouquet brought into the truck or an extraction point: she vanishes this long (s).",
                new AcceptableValueRange<float>(5f, 900f)));
            CfgMarry = c.Bind("Bouquet", "MarryTime", 120f, new ConfigDescription(
                "Bouquet thrown on another monster: she marries it, both vanish this long (s), once per level.",
                new AcceptableValueRange<float>(5f, 900f)));
            CfgIdle = c.Bind("Bouquet", "IdleTime", 10f, new ConfigDescription(
                "Nobody touches the bouquet this long: she takes it back and throws it again (s).",
                new AcceptableValueRange<float>(2f, 120f)));
            CfgThrowKey = c.Bind("Bouquet", "ThrowKey", KeyCode.G, "Key to throw the bouquet (the chosen one).");
            CfgThrowSpeed = c.Bind("Bouquet", "ThrowSpeed", 11f, new ConfigDescription(
                "Speed of a player's throw (m/s).", new AcceptableValueRange<float>(2f, 30f)));
            CfgImmune = c.Bind("Bouquet", "ThrowerImmunity", 10f, new ConfigDescription(
                "The thrower cannot be chosen again for this long (s).", new AcceptableValueRange<float>(0f, 60f)));
            CfgCatchDelay = c.Bind("Bouquet", "CatchDelay", 1f, new ConfigDescription(
                "A new chosen one cannot throw it during this time, and she switches to them only after it (s).",
                new AcceptableValueRange<float>(0f, 10f)));
            CfgPickup = c.Bind("Bouquet", "PickupRadius", 1f, new ConfigDescription(
                "Walking this close to a bouquet on the floor touches it (m).", new AcceptableValueRange<float>(0.3f, 3f)));
            CfgThrowRange = c.Bind("Bouquet", "BrideThrowRange", 12f, new ConfigDescription(
                "She throws the bouquet at a player in sight within this range (m).",
                new AcceptableValueRange<float>(3f, 30f)));
            CfgStunTime = c.Bind("Counterplay", "StunTime", 5f, new ConfigDescription(
                "A heavy hit stuns her this long (s).", new AcceptableValueRange<float>(0f, 30f)));
            CfgHeavyMass = c.Bind("Counterplay", "HeavyMass", 2f, new ConfigDescription(
                "A heavy hit = a thrown or swung object of at least this mass (kg)...",
                new AcceptableValueRange<float>(0.1f, 50f)));
            CfgHeavySpeed = c.Bind("Counterplay", "HeavySpeed", 4f, new ConfigDescription(
                "...hitting her at least this fast (m/s).", new AcceptableValueRange<float>(0.5f, 30f)));

            balance = c.Bind("Internal", "BalanceVersion", 0, new ConfigDescription(
                "Do not edit: lets an update move the values you never changed to its new defaults.",
                null));
            if (balance.Value < BalanceVersion)
            {
                Rebalance(CfgTouch, 50);
                balance.Value = BalanceVersion;
            }

            HeavyImpact.MinMass = CfgHeavyMass.Value;
            HeavyImpact.MinSpeed = CfgHeavySpeed.Value;
        }

        /// <summary>Sets the shipped default back when the entry still holds its previous default.</summary>
        private static void Rebalance<T>(ConfigEntry<T> e, T oldDefault)
        {
            if (EqualityComparer<T>.Default.Equals(e.Value, oldDefault))
                e.Value = (T)e.DefaultValue;
        }

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            CfgSpawnChance = Config.Bind("Spawn", "BonusChance", 0, new ConfigDescription("Optional extra copy ON TOP of the level's monsters: chance (%) per level, only if the normal draw did not pick it. 0 = off.", new AcceptableValueRange<int>(0, 100)));
            CfgPoolWeight = Config.Bind("Spawn", "PoolWeight", 100, new ConfigDescription(
                "Weight in the game's normal monster draw: it takes the place of a vanilla pick, never adds one. 100 = as likely as a standard vanilla monster, 0 = never drawn. Needs a restart.",
                new AcceptableValueRange<int>(0, 300)));
            CfgDifficulty = Config.Bind("Spawn", "DifficultyTier", DefaultTier,
                new ConfigDescription("Enemy tier (1-3): size of the orb it drops. Needs a restart.", new AcceptableValueRange<int>(1, 3)));

            CfgDebugSpawn = Config.Bind("Debug", "EnableSpawnKey", false,
                "Host only: the key brings the Mariee 4 m in front of you (or spawns it).");
            CfgDebugSpawnKey = Config.Bind("Debug", "SpawnKey", DefaultKey, "Debug spawn key.");

            BindModConfig(Config);
            Lang.Bind(Config);

            // Register patches before building the prefab, so nothing it touches misses our hooks.
            harmony = new Harmony(GUID);
            harmony.PatchAll(typeof(Plugin).Assembly);

            try
            {
                Kit.Init();
                Prefab = PrefabBuilder.Build();
                Register();
                Log.LogInfo(NAME + " v" + VERSION + " loaded: enemy prefab built and registered with REPOLib.");
            }
            catch (Exception e)
            {
                Log.LogError("Failed to build/register the " + NAME + ": " + e);
            }
        }

        private static void Register()
        {
            Setup = ScriptableObject.CreateInstance<EnemySetup>();
            Setup.name = "Enemy - " + NAME;
            Setup.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Setup.status = EnemySetup.Status.Active;
            Setup.spawnObjects = new List<PrefabRef>();
            Setup.levelsCompletedCondition = false; // appears from the first level
            Setup.levelsCompletedMin = 0;
            Setup.levelsCompletedMax = 10;

            RarityPreset rare = ScriptableObject.CreateInstance<RarityPreset>();
            rare.name = NAME + " Rarity";
            rare.chance = CfgPoolWeight.Value;
            rare.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Setup.rarityPreset = rare;

            EnemyContent content = ScriptableObject.CreateInstance<EnemyContent>();
            content.name = NAME;
            content.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // EnemyContent.Setup/SpawnObjects are internal in REPOLib: wire them with reflection.
            AccessTools.Field(typeof(EnemyContent), "_setup").SetValue(content, Setup);
            AccessTools.Field(typeof(EnemyContent), "_spawnObjects").SetValue(content, new List<GameObject> { Prefab });

            REPOLib.Modules.Enemies.RegisterEnemy(content);
        }

        internal static GameObject Prefab;

        private static GameObject holder;
        internal static GameObject Holder
        {
            get
            {
                if (holder == null)
                {
                    holder = new GameObject("MarieePrefabHolder");
                    holder.SetActive(false);
                    holder.hideFlags = HideFlags.HideAndDontSave;
                    DontDestroyOnLoad(holder);
                }
                return holder;
            }
        }

        // ---- bonus spawn at level start (disabled by default; optional in settings) ----

        private Harmony harmony;
        private LevelGenerator handledLevel;
        private float levelReadyTime = -1f;
        private float nextSpawnTry;
        private bool rolled;
        internal const float MinPlayerDistance = 15f;

        internal static EnemySetup Setup;

        private void Update()
        {
            BonusSpawnTick();
            DebugKeyTick();
            Lang.Tick();
        }

        /// <summary>Host only, once the level is generated: chance to add ONE extra copy at a free
        /// spot, 4 s in (the vanilla spawns have happened by then).</summary>
        private void BonusSpawnTick()
        {
            if (Setup == null) return;
            LevelGenerator lg = LevelGenerator.Instance;
            if (lg == null || !lg.Generated)
            {
                levelReadyTime = -1f;
                return;
            }
            if (lg == handledLevel) return;

            try
            {
                if (!SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.RunIsLevel())
                {
                    handledLevel = lg;
                    return;
                }
                if (levelReadyTime < 0f)
                {
                    levelReadyTime = Time.time;
                    rolled = false;
                    nextSpawnTry = 0f;
                    return;
                }
                float since = Time.time - levelReadyTime;
                if (since < 4f || Time.time < nextSpawnTry) return;

                nextSpawnTry = Time.time + 1f; // retry if no spot (players too close)
                if (MarieeAI.Existing() != null) { handledLevel = lg; return; }

                if (!rolled)
                {
                    rolled = true;
                    if (UnityEngine.Random.Range(0, 100) >= CfgSpawnChance.Value) { handledLevel = lg; return; }
                }

                Vector3 pos;
                if (!TryQuietPoint(Vector3.zero, 0f, 999f, out pos))
                {
                    if (since < 29f) return;
                    handledLevel = lg; // gave up this level
                    return;
                }
                handledLevel = lg;
                MarieeAI.SkipTeleportUntil = Time.time + 5f; // OUR bonus copy, not a leftover
                REPOLib.Modules.Enemies.SpawnEnemy(Setup, pos, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f), false);
                Log.LogInfo("[" + NAME + "] Bonus copy spawned at " + pos + ".");
            }
            catch (Exception e) { handledLevel = lg; Log.LogError("[Mariee] Level spawn failed: " + e); }
        }

        /// <summary>A level path point in [minD, maxD] of "from" (from == zero skips the distance test),
        /// preferring one away from every player, like the vanilla enemy spawns.</summary>
        internal static bool TryQuietPoint(Vector3 from, float minD, float maxD, out Vector3 pos)
        {
            pos = Vector3.zero;
            List<LevelPoint> points = LevelGenerator.Instance ? LevelGenerator.Instance.LevelPathPoints : null;
            if (points == null || points.Count == 0) return false;
            List<PlayerAvatar> players = SemiFunc.PlayerGetList();
            for (int attempt = 0; attempt < 60; attempt++)
            {
                LevelPoint lp = points[UnityEngine.Random.Range(0, points.Count)];
                if (lp == null || lp.Truck) continue;
                Vector3 p = lp.transform.position;
                if (from != Vector3.zero)
                {
                    float d = Vector3.Distance(from, p);
                    if (d < minD || d > maxD) continue;
                }
                bool quiet = true;
                if (players != null)
                    foreach (PlayerAvatar pl in players)
                        if (pl && !pl.isDisabled && Vector3.Distance(pl.transform.position, p) < MinPlayerDistance) { quiet = false; break; }
                if (quiet || attempt >= 45)
                {
                    pos = p + Vector3.up * 0.1f;
                    return true;
                }
            }
            return false;
        }

        // ---- debug spawn (host only, in a level) ----

        private void DebugKeyTick()
        {
            if (!CfgDebugSpawn.Value || Setup == null) return;
            if (!Input.GetKeyDown(CfgDebugSpawnKey.Value)) return;
            if (Time.unscaledTime - lastDebugSpawn < 0.75f) return;
            lastDebugSpawn = Time.unscaledTime;

            try
            {
                if (!SemiFunc.IsMasterClientOrSingleplayer())
                {
                    Log.LogInfo("[Debug] Only the host can spawn the " + NAME + ".");
                    return;
                }
                if (!SemiFunc.RunIsLevel() || PlayerAvatar.instance == null)
                {
                    Log.LogInfo("[Debug] Spawn key only works inside a level.");
                    return;
                }

                Transform player = PlayerAvatar.instance.transform;
                Vector3 forward = Vector3.ProjectOnPlane(player.forward, Vector3.up).normalized;
                Vector3 target = player.position + forward * 4f + Vector3.up * 0.2f;
                NavMeshHit hit;
                if (NavMesh.SamplePosition(target, out hit, 3f, NavMesh.AllAreas))
                    target = hit.position + Vector3.up * 0.1f;

                MarieeAI mon = MarieeAI.Existing();
                if (mon != null)
                {
                    mon.DebugBring(target);
                    Log.LogInfo("[Debug] " + NAME + " brought to " + target + ".");
                    return;
                }
                MarieeAI.SkipTeleportUntil = Time.time + 5f; // OUR spawn, not a leftover
                REPOLib.Modules.Enemies.SpawnEnemy(Setup, target, Quaternion.LookRotation(-forward), false);
                handledLevel = LevelGenerator.Instance; // no bonus spawn on top for this level
                Log.LogInfo("[Debug] " + NAME + " spawned at " + target + ".");
            }
            catch (Exception e)
            {
                Log.LogError("[Debug] Spawn failed: " + e);
            }
        }
    }
}
