using System.Collections.Generic;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace Mariee
{
    /// <summary>
    /// Builds the bride's enemy prefab. Build hands Props to Kit.Build, and Chapel.Place later
    /// looks it up by name, placing nothing for a name that is missing.
    /// </summary>
    internal static class PrefabBuilder
    {
        internal static Dictionary<string, Part> Props = new Dictionary<string, Part>();

        // Material order: dress, skin, dark, eye, hair, ghost, flower, wood,
        // stone, carpet, wax, flame, iron, cloth, web, keys, dimmed ghost
        internal const int M_DRESS = 0, M_SKIN = 1, M_DARK = 2, M_EYE = 3, M_HAIR = 4, M_GHOST = 5,
                           M_FLOWER = 6, M_WOOD = 7, M_STONE = 8, M_CARPET = 9, M_WAX = 10,
                           M_FLAME = 11, M_IRON = 12, M_CLOTH = 13, M_WEB = 14, M_KEYS = 15,
                           M_GHOST_DIM = 16;

        internal const float Hover = 0.32f;

        // ------------------------------------------------------------------ build

        public static GameObject Build()
        {
            Shell s = Shell.Make("Mariee");
            CollectSounds();

            // Spawn and respawn timing: long stays, short gaps.
            s.Parent.SpawnedTimeMin = 300f;
            s.Parent.SpawnedTimeMax = 420f;
            s.Parent.DespawnedTimeMin = 60f;
            s.Parent.DespawnedTimeMax = 120f;

            s.Enemy.Type = EnemyType.Medium;
            // Health comes from the config each time a prefab is built.
            s.Health.health = Plugin.CfgHealth.Value;
            s.Health.objectHurtStun = false;
            s.Erb.grabStun = false;

            // Slow to move and slow to turn, idle and chasing alike.
            s.Erb.positionSpeedIdle = 5f;   s.Erb.positionSpeedChase = 5f;
            s.Erb.distanceWarpIdle = 1.5f;  s.Erb.distanceWarpChase = 1.5f;
            s.Erb.rotationSpeedIdle = 0.5f; s.Erb.rotationSpeedChase = 0.5f;

            // body capsule: r 0.28, height 1.75
            s.Body(0.28f, 0f, 1.75f, 0.9f);
            s.ParticleColors(new Color(0.85f, 0.92f, 1f), new Color(0.55f, 0.6f, 0.75f));

            // Model. Parts are looked up by name, so their order in the file does not matter.
            Dictionary<string, Part> parts = Kit.LoadMeshes(Resource.Embedded("Mariee.mariee.mesh"));

            // Material slots follow the M_ indices above.
            Color bodyWhite = new Color(0.41f, 0.48f, 0.55f);
            // The array order must match the M_ indices, because Chapel swaps M_GHOST for
            // M_GHOST_DIM by index. Inserting a material anywhere but the end shifts every slot
            // after it.
            Kit.Materials = new Material[]
            {
                Kit.Mat("Dress",  0.25f, 0f, new Color(0.12f, 0.13f, 0.15f), 0.93f),
                Kit.Mat("Skin",   0.40f, 0f, Color.black, 1f),
                Kit.Mat("Dark",   0.40f, 0f, Color.black, 1f),
                Kit.Mat("Eye",    0.80f, 0f, new Color(3.2f, 3.6f, 4f), 1f),
                Kit.Mat("Hair",   0.70f, 0f, Color.black, 1f),
                Kit.Mat("Ghost",  0.70f, 0f, bodyWhite, 0.3f),
                Kit.Mat("Flower", 0.30f, 0f, Color.black, 1f),
                Kit.Mat("Wood",   0.40f, 0f, Color.black, 1f),
                Kit.Mat("Stone",  0.15f, 0f, Color.black, 1f),
                Kit.Mat("Carpet", 0.05f, 0f, Color.black, 1f),
                Kit.Mat("Wax",    0.50f, 0f, new Color(0.08f, 0.06f, 0.04f), 1f),
                Kit.Mat("Flame",  0.50f, 0f, new Color(4f, 2.6f, 1.20f), 1f),
                Kit.Mat("Iron",   0.60f, 0.8f, Color.black, 1f),
                Kit.Mat("Cloth",  0.15f, 0f, Color.black, 1f),
                Kit.Mat("Web",    0.50f, 0f, Color.black, 0.45f),
                Kit.Mat("Keys",   0.60f, 0f, Color.black, 1f),

                // Ghost, dimmed: used where the ghostly glow should be muted.
                Kit.Mat("GhostDim", 0.70f, 0f, bodyWhite * 0.35f, 0.3f),
            };

            // Lowered a little under the visuals root so her feet reach the floor.
            Transform model = new GameObject("BrideModel").transform;
            model.SetParent(s.Visuals, false);
            // Moving the model down 0.18 m shifts every bone pivot by the same amount. For
            // example, the head pivot built at y 1.50 ends up 1.32 above the visuals root.
            model.localPosition = new Vector3(0f, -0.18f, 0f);

            // Kit.Build fills Props as well, so the chapel can only be built after this line has
            // run.
            Dictionary<string, Transform> bone = Kit.Build(model, parts, Props);

            // Health is pointed at the model tree, not at the whole visuals root.
            s.Health.meshParent = model;

            // Vision point at her eyes.
            if (s.VisionT)
            {
                s.VisionT.localPosition = new Vector3(0f, 1.32f, 0.1f);
                s.VisionT.localRotation = Quaternion.identity;
            }

            // Soft light on the head bone.
            GameObject glow = new GameObject("GhostLight");
            // The light is parented to the head bone, so it follows her head when the head turns.
            glow.transform.SetParent(bone["head"], false);
            glow.transform.localPosition = new Vector3(0f, -0.1f, 0.25f);   // sits just in front of her face
            Light gl = glow.AddComponent<Light>();
            gl.type = LightType.Point;
            gl.color = new Color(0.7f, 0.85f, 1f);
            gl.range = 4f;
            gl.intensity = 0.9f;
            gl.shadows = LightShadows.None;

            Snd.Source(model, "Bride Whisper", 2f, 14f);   // she whispers when you are near her

            // Brain
            s.Controller.gameObject.AddComponent<MarieeAI>();

            // reacts to heavy props hitting her
            s.Rigidbody.gameObject.AddComponent<HeavyImpact>();

            return s.Prefab;
        }

        /// All her sounds. The two sobs are one group, picked at random.
        /// A file that is not there simply stays silent.
        private static void CollectSounds()
        {
            // A throw from one Snd.Make skips every call after it, so only the sounds made before
            // the failure get set and the rest stay null.
            try
            {
                Sounds.Wail     = Snd.Make("Wail",    1f,   1f, 0.03f, "wail");
                Sounds.Whisper  = Snd.Make("Whisper", 0.5f, 1f, 0f,     "whisper");
                Sounds.Organ    = Snd.Make("Organ",   0.8f, 1f, 0f,     "organ");
                Sounds.Chime    = Snd.Make("Chime",   0.9f, 1f, 0.03f, "chime");
                Sounds.Throw    = Snd.Make("Throw",   0.7f, 1f, 0.08f, "throw");
                Sounds.Purify   = Snd.Make("Purify",  1f,   0.6f, 0f,     "purify");
                Sounds.Vanish   = Snd.Make("Vanish",  1f,   1f, 0f,     "vanish");
                Sounds.Touch    = Snd.Make("Touch",   1f,   1f, 0.05f, "touch");
                Sounds.Hurt     = Snd.Make("Hurt",    0.9f, 1f, 0.1f, "hurt");
                Sounds.Death    = Snd.Make("Death",   1f,   1f, 0f,     "death");
                Sounds.Stun     = Snd.Make("Stun",    0.9f,   1f, 0.05f, "stun");
                // Two files in one group; one of them is picked at random each time the sound
                // plays.
                Sounds.Sob      = Snd.Make("Sob",     0.6f, 1f, 0.1f, "sob_1", "sob_2");
                Sounds.Kiss     = Snd.Make("Kiss",    1f,   1f, 0f,     "kiss");
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("Could not prepare sounds: " + ex.Message);
            }
        }
    }

    /// One piece of the model: its mesh, and for each submesh the index of the shared material it uses.
    internal struct Part
    {
        public Mesh Mesh;
        public int[] MatIds;
    }

    /// Her voice.
    internal static class Sounds
    {
        public static Sound Wail, Whisper, Organ, Chime, Throw, Purify, Vanish, Touch, Hurt, Death, Stun, Sob, Kiss;
    }
}
