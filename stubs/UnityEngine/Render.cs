// Stand-in for Unity's rendering, lights, cameras, particles, line renderers, audio and events: data
// holders, with renderer bounds from their meshes. An AudioSource that plays says so on the console.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction a) { listeners.Add(a); }
        public void Invoke() { foreach (UnityAction a in listeners.ToArray()) a(); }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    public class Mesh : Object
    {
        private readonly List<int[]> triangles = new List<int[]>();
        public Vector3[] vertices = new Vector3[0];
        public Bounds bounds;
        public int subMeshCount
        {
            get { return triangles.Count; }
            set { while (triangles.Count < value) triangles.Add(new int[0]); triangles.RemoveRange(value, triangles.Count - value); }
        }
        /// <summary>
        /// Bounds stay as they were, while Unity's SetTriangles recalculates them by default, so
        /// here RecalculateBounds must be called for renderer bounds to follow.
        /// </summary>
        public void SetTriangles(int[] t, int submesh) { triangles[submesh] = t; }

        public void RecalculateBounds()
        {
            bounds = new Bounds(vertices.Length > 0 ? vertices[0] : Vector3.zero, Vector3.zero);
            foreach (Vector3 v in vertices) bounds.Encapsulate(v);
        }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Any name gives a new shader here, while Unity's Shader.Find returns null for a shader it
        /// cannot find.
        /// </summary>
        public static Shader Find(string name) { return new Shader { name = name }; }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();
        /// <summary>
        /// The shader argument is dropped, while Unity's Material keeps it as its shader.
        /// </summary>
        public Material(Shader shader) { }
        public Color color = Color.white;
        public void SetFloat(string property, float v) { values[property] = v; }
        public void SetColor(string property, Color c) { values[property] = c; }
        public void EnableKeyword(string keyword) { keywords.Add(keyword); }
    }

    public class Renderer : Component
    {
        public bool enabled = true, receiveShadows = true;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        [SerializeField] private Material[] shared = new Material[0];
        public Material[] sharedMaterials { get { return (Material[])shared.Clone(); } set { shared = (Material[])value.Clone(); } }
        public Material sharedMaterial { get { return shared.Length > 0 ? shared[0] : null; } set { shared = new[] { value }; } }
        public virtual Bounds bounds { get { return new Bounds(transform.position, Vector3.zero); } }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class MeshRenderer : Renderer
    {
        public override Bounds bounds
        {
            get
            {
                MeshFilter f = GetComponent<MeshFilter>();
                return f && f.sharedMesh ? Physics.WorldBox(transform, f.sharedMesh.bounds) : base.bounds;
            }
        }
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] points = new Vector3[0];
        public float widthMultiplier = 1f;
        public int numCapVertices;
        public int positionCount { get { return points.Length; } set { Array.Resize(ref points, value); } }
        public void SetPosition(int index, Vector3 p) { points[index] = p; }
        public Vector3 GetPosition(int index) { return points[index]; }
    }

    public class ParticleSystemRenderer : Renderer { }

    public class ParticleSystem : Component
    {
        public MinMaxGradient startColor;
        public bool isPlaying { get; private set; }
        public MainModule main { get { return new MainModule(this); } }
        /// <summary>
        /// Play only raises the flag: nothing is emitted and isPlaying never returns to false,
        /// while Unity's system stops once a non-looping run ends.
        /// </summary>
        public void Play(bool withChildren = true) { isPlaying = true; }

        public struct MainModule
        {
            private readonly ParticleSystem system;
            public MainModule(ParticleSystem system) { this.system = system; }
            public MinMaxGradient startColor { get { return system.startColor; } set { system.startColor = value; } }
        }

        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; }
        }
    }

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float range = 10f, intensity = 1f;
        public LightShadows shadows;
    }

    public class Camera : Behaviour
    {
        /// <summary>The first enabled camera in the scene.</summary>
        public static Camera main
        {
            get
            {
                // Any enabled camera qualifies here, while Unity's Camera.main only takes an
                // enabled camera tagged MainCamera.
                foreach (Camera c in Object.FindObjectsOfType<Camera>())
                    if (c.enabled) return c;
                return null;
            }
        }
    }

    public class AudioClip : Object
    {
        private float[] data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        }

        public bool SetData(float[] values, int offsetSamples)
        {
            Array.Copy(values, 0, data, offsetSamples * channels, Math.Min(values.Length, data.Length - offsetSamples * channels));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool loop, playOnAwake = true;
        public float volume = 1f, pitch = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        public bool isPlaying { get; private set; }

        public void Play()
        {
            if (!clip || !isActiveAndEnabled) return;
            isPlaying = true;
            Console.WriteLine("[sound] " + clip.name + " at " + transform.position);
        }

        public void Stop() { isPlaying = false; }

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            if (clip) Console.WriteLine("[sound] " + clip.name + " at " + position);
        }
    }
}
