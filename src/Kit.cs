using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace Mariee
{
    /// Her model kit: the meshes read from the embedded model file, the shared materials, the
    /// skeleton built after ModelLayout, and standalone props.
    internal static class Kit
    {
        /// Shared materials, in the order of the PrefabBuilder.M_ indices.
        internal static Material[] Materials;

        private static Shader shader;

        internal static void Init()
        {
            shader = Shader.Find("Standard");
        }

        internal static Material Mat(string name, float smoothness, float metallic, Color emission, float alpha)
        {
            var m = new Material(shader) { name = "Mariee " + name, color = new Color(1f, 1f, 1f, alpha) };
            m.SetFloat("_Glossiness", smoothness);
            m.SetFloat("_Metallic", metallic);
            m.SetColor("_EmissionColor", emission);
            if (emission.r + emission.g + emission.b > 0f) m.EnableKeyword("_EMISSION");
            return m;
        }

        /// Reads the model file: Wavefront OBJ text, one object ("o NAME") a part, "v x y z"
        /// vertices, and a submesh for each "usemtl N", N being the index of its shared material.
        /// Faces ("f a b c ...") number the vertices from 1 across the whole file.
        internal static Dictionary<string, Part> LoadMeshes(byte[] data)
        {
            var parts = new Dictionary<string, Part>();
            var verts = new List<Vector3>();
            var subs = new List<List<int>>();
            var mats = new List<int>();
            string name = null;
            int first = 0;

            void Close()
            {
                if (name == null) return;
                var mesh = new Mesh { name = name, vertices = verts.GetRange(first, verts.Count - first).ToArray(), subMeshCount = subs.Count };
                for (int i = 0; i < subs.Count; i++) mesh.SetTriangles(subs[i].ToArray(), i);
                mesh.RecalculateBounds();
                parts[name] = new Part { Mesh = mesh, MatIds = mats.ToArray() };
            }

            foreach (string line in Encoding.UTF8.GetString(data).Split('\n'))
            {
                string[] w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 0) continue;
                switch (w[0])
                {
                    case "o":
                        Close();
                        name = w[1];
                        first = verts.Count;
                        subs = new List<List<int>>();
                        mats = new List<int>();
                        break;
                    case "v":
                        verts.Add(new Vector3(ParseFloat(w[1]), ParseFloat(w[2]), ParseFloat(w[3])));
                        break;
                    case "usemtl":
                        mats.Add(int.Parse(w[1], CultureInfo.InvariantCulture));
                        subs.Add(new List<int>());
                        break;
                    case "f":
                        // A polygon is a fan of triangles around its first corner.
                        for (int i = 2; i + 1 < w.Length; i++)
                            subs[subs.Count - 1].AddRange(new[] { VertexIndex(w[1]) - first, VertexIndex(w[i]) - first, VertexIndex(w[i + 1]) - first });
                        break;
                }
            }
            Close();
            return parts;
        }

        private static float ParseFloat(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        private static int VertexIndex(string s) => int.Parse(s.Split('/')[0], CultureInfo.InvariantCulture) - 1;

        /// Her skeleton under `model`: each body part a transform named after it at its pivot, with
        /// its mesh hung below so that at rest it stands as built. The detached parts go to `props`.
        internal static Dictionary<string, Transform> Build(Transform model, Dictionary<string, Part> parts, Dictionary<string, Part> props)
        {
            var bones = new Dictionary<string, Transform>();
            for (int i = 0; i < ModelLayout.Parts.Length; i++)
            {
                string name = ModelLayout.Parts[i];
                bool has = parts.TryGetValue(name, out Part part);
                if (Array.IndexOf(ModelLayout.Detached, name) >= 0)
                {
                    if (has) props[name] = part;
                    continue;
                }
                string up = ModelLayout.Parents[i];
                Transform bone = new GameObject(name).transform;
                bone.SetParent(up.Length == 0 ? model : bones[up], false);
                bone.localPosition = ModelLayout.Pivots[i] - (up.Length == 0 ? Vector3.zero : ModelLayout.Pivots[Array.IndexOf(ModelLayout.Parts, up)]);
                if (has)
                {
                    Transform mesh = Prop(name + " mesh", part, Vector3.zero, Quaternion.identity, 1f).transform;
                    mesh.SetParent(bone, false);
                    mesh.localPosition = -ModelLayout.Pivots[i];
                }
                bones[name] = bone;
            }
            return bones;
        }

        /// A standalone object showing the part, its submeshes drawn with the shared materials.
        internal static GameObject Prop(string name, Part p, Vector3 pos, Quaternion rot, float scale)
        {
            GameObject go = new GameObject(name);
            go.transform.SetPositionAndRotation(pos, rot);
            go.transform.localScale = Vector3.one * scale;
            go.AddComponent<MeshFilter>().sharedMesh = p.Mesh;
            var mats = new Material[p.MatIds.Length];
            for (int i = 0; i < mats.Length; i++) mats[i] = Materials[p.MatIds[i]];
            go.AddComponent<MeshRenderer>().sharedMaterials = mats;
            return go;
        }
    }
}
