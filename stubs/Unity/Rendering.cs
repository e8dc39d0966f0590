// Stand-in for the Unity engine's rendering types (UnityEngine, UnityEngine.Rendering): meshes, shaders,
// materials, textures (PNG/JPEG decoded by StbImageSharp) and renderers. Plain code written from the plug-in's callers.
using System;
using System.Collections.Generic;
using StbImageSharp;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        List<Vector3> verts = new(), norms = new();
        readonly List<Vector2>[] uvs = new List<Vector2>[8];
        readonly List<int[]> subs = new() { new int[0] };

        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public int vertexCount => verts.Count;
        public Vector3[] vertices => verts.ToArray();
        public Vector3[] normals => norms.ToArray();
        public Vector2[] uv => uvs[0]?.ToArray() ?? new Vector2[0];

        public int subMeshCount
        {
            get => subs.Count;
            set
            {
                while (subs.Count < value) subs.Add(new int[0]);
                subs.RemoveRange(value, subs.Count - value);
            }
        }

        public void SetVertices(List<Vector3> v)
        {
            // 16-bit indices can't reach past vertex 65535.
            if (indexFormat == IndexFormat.UInt16 && v.Count > 65535)
                throw new ArgumentException($"Mesh '{name}': {v.Count} vertices need IndexFormat.UInt32");
            verts = new List<Vector3>(v);
        }

        public void SetNormals(List<Vector3> n) => norms = new List<Vector3>(n);
        public void SetUVs(int channel, List<Vector2> uv) => uvs[channel] = new List<Vector2>(uv);
        public void SetUVs(int channel, Vector2[] uv) => uvs[channel] = new List<Vector2>(uv);
        /// <summary>
        /// Unity refuses triangle indices past the vertex count. This stub stores them unchecked,
        /// so a bad index throws only later, in RecalculateNormals.
        /// </summary>
        public int[] GetTriangles(int submesh) => (int[])subs[submesh].Clone();

        public void SetTriangles(List<int> triangles, int submesh)
        {
            subs[submesh] = triangles.ToArray();
            RecalculateBounds(); // as Unity does by default
        }

        public void RecalculateBounds()
        {
            if (verts.Count == 0) { bounds = default; return; }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (var v in verts) b.Encapsulate(v);
            bounds = b;
        }

        // Each vertex gets the normalised sum of its triangles' face normals. Clockwise triangles
        // face the viewer in Unity's left-handed space, so the face normal is Cross(b - a, c - a).
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Count];
            foreach (var t in subs)
            {
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 a = verts[t[i]], f = Vector3.Cross(verts[t[i + 1]] - a, verts[t[i + 2]] - a).normalized;
                    n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
                }
            }
            norms = new List<Vector3>(n.Length);
            foreach (var v in n) norms.Add(v.normalized);
        }
    }

    public sealed class Shader : Object
    {
        static Shader standard;
        readonly (string name, ShaderPropertyType type)[] props;

        public Shader(string name, params (string, ShaderPropertyType)[] properties) { this.name = name; props = properties; }

        // Only the game's own shader exists here.
        public static Shader Find(string name) => name == "W/Peak_Standard"
            ? standard ??= new Shader(name, ("_BaseMap", ShaderPropertyType.Texture), ("_BaseColor", ShaderPropertyType.Color))
            : null;

        public int GetPropertyCount() => props.Length;
        public string GetPropertyName(int i) => props[i].name;
        public ShaderPropertyType GetPropertyType(int i) => props[i].type;
        internal bool Has(string property) => Array.Exists(props, p => p.name == property);
    }

    public class Material : Object
    {
        // Colours and textures by property name; texture scale and offset under "name/scale" and "name/offset".
        readonly Dictionary<string, object> values = new();

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; name = source.name; values = new(source.values); }

        public Shader shader { get; set; }
        public bool HasProperty(string name) => shader != null && shader.Has(name);
        public void SetColor(string name, Color value) => values[name] = value;
        public Color GetColor(string name) => Get(name, Color.white);
        public void SetTexture(string name, Texture value) => values[name] = value;
        public Texture GetTexture(string name) => Get<Texture>(name, null);
        public void SetTextureScale(string name, Vector2 value) => values[name + "/scale"] = value;
        public void SetTextureOffset(string name, Vector2 value) => values[name + "/offset"] = value;
        T Get<T>(string key, T fallback) => values.TryGetValue(key, out var v) && v is T t ? t : fallback;
    }

    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        static Texture2D white;
        Color32[] pixels;

        /// <summary>
        /// The format and mipChain arguments are ignored here. Unity creates the texture in that
        /// format, with mip levels if asked.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) => SetPixels(width, height, new Color32[width * height]);

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    for (int i = 0; i < 16; i++) white.pixels[i] = new Color32(255, 255, 255, 255);
                }
                return white;
            }
        }

        public Color32[] GetPixels32() => (Color32[])pixels.Clone();

        // Rows run bottom-up: pixel 0 is the bottom-left.
        internal void SetPixels(int w, int h, Color32[] px) { width = w; height = h; pixels = px; }
    }

    public static class ImageConversion
    {
        // Decodes PNG or JPEG bytes into the texture, resizing it; false (texture unchanged) if no image.
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            ImageResult img;
            try { img = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            int w = img.Width, h = img.Height;
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // The decoder's rows run top-down, Unity's bottom-up.
                    int s = ((h - 1 - y) * w + x) * 4;
                    px[y * w + x] = new Color32(img.Data[s], img.Data[s + 1], img.Data[s + 2], img.Data[s + 3]);
                }
            }
            tex.SetPixels(w, h, px);
            return true;
        }
    }

    public sealed class MaterialPropertyBlock
    {
        Dictionary<string, Color> colors = new();

        public void SetColor(string name, Color value) => colors[name] = value;
        public Color GetColor(string name) => colors.TryGetValue(name, out var c) ? c : default;
        internal void CopyFrom(MaterialPropertyBlock other) => colors = other == null ? new() : new(other.colors);
    }

    public class Renderer : Component
    {
        Material[] materials = new Material[0];
        MaterialPropertyBlock block;

        public bool enabled { get; set; } = true;

        public Material sharedMaterial
        {
            get => materials.Length > 0 ? materials[0] : null;
            set
            {
                // A new array, since a copied renderer may share the old one.
                var m = materials.Length == 0 ? new Material[1] : (Material[])materials.Clone();
                m[0] = value;
                materials = m;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])materials.Clone();
            set => materials = (Material[])value.Clone();
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest) => dest.CopyFrom(block);

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            block = new MaterialPropertyBlock();
            block.CopyFrom(properties);
        }

        internal virtual Mesh DrawnMesh => null;

        // World-space box around the mesh's local bounds.
        public Bounds bounds
        {
            get
            {
                var mesh = DrawnMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                Bounds b = mesh.bounds, r = default;
                var m = transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    var p = m.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
                    if (i == 0) r = new Bounds(p, Vector3.zero);
                    else r.Encapsulate(p);
                }
                return r;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Mesh DrawnMesh => TryGetComponent<MeshFilter>(out var f) ? f.sharedMesh : null;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        internal override Mesh DrawnMesh => sharedMesh;
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture }
}
