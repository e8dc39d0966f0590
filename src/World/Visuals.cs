using System.Collections.Generic;
using UnityEngine;

namespace NightCamp.World;

/// <summary>
/// Helpers for the hand-built visuals: tinting materials, measuring and copying
/// mesh hierarchies, and building simple meshes.
/// </summary>
internal static class Visuals
{
    #region colour

    /// <summary>
    /// These are the colour property names that differ between shaders. Every one present is set.
    /// </summary>
    private static readonly string[] ColorProps = { "_BaseColor", "_Color", "_Tint", "_MainColor" };

    public static void Tint(GameObject root, Color color)
    {
        foreach (var r in root.GetComponentsInChildren<Renderer>(true))
        {
            // The array is a copy, so it has to be assigned back to take effect.
            var mats = r.sharedMaterials;
            for (var i = 0; i < mats.Length; i++)
                if (mats[i] != null) mats[i] = Tinted(mats[i], color);
            r.sharedMaterials = mats;
        }
    }

    /// <summary>
    /// Copies a material and sets every known colour property on the copy.
    /// </summary>
    /// <param name="source">Material to copy.</param>
    /// <param name="color">Replacement colour.</param>
    public static Material Tinted(Material source, Color color)
    {
        // a shader without any of these properties gets an untinted copy
        var m = new Material(source);
        foreach (var prop in ColorProps)
            if (m.HasProperty(prop)) m.SetColor(prop, color);
        return m;
    }

    #endregion


    /// <summary>Bounds of a whole hierarchy's meshes measured in root-local space.</summary>
    public static Bounds LocalBounds(Transform root)
    {
        var any = false;
        // A hierarchy with no meshes returns zero-size bounds at the origin.
        var bounds = new Bounds(Vector3.zero, Vector3.zero);
        foreach (var r in root.GetComponentsInChildren<Renderer>(true))
        {
            var mesh = r switch
            {
                MeshRenderer mr when mr.TryGetComponent<MeshFilter>(out var mf) => mf.sharedMesh,
                SkinnedMeshRenderer sm => sm.sharedMesh,
                _ => null
            };
            if (mesh == null) continue;

            var b = mesh.bounds;
            // Maps the renderer's mesh space into root space, so rotation and scale along the way
            // are taken into account.
            var t = root.worldToLocalMatrix * r.transform.localToWorldMatrix;
            for (var i = 0; i < 8; i++)
            {
                // The bits of i pick the sign on each axis, giving all 8 corners.
                var corner = b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                var p = t.MultiplyPoint3x4(corner);
                if (!any) { bounds = new Bounds(p, Vector3.zero); any = true; }
                else bounds.Encapsulate(p);
            }
        }
        return bounds;
    }

    #region geometry helpers

    public static GameObject MeshObject(Transform parent, string name, Mesh mesh, Material material)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = material;
        return go;
    }

    /// <summary>A triangular prism tent. Flat-shaded (duplicated verts) so each face takes its own lighting and it reads as cloth, not as a lit wedge.</summary>
    public static Mesh TentMesh(float width, float length, float height)
    {
        var hw = width / 2f;
        var hl = length / 2f;
        var a = new Vector3(-hw, 0, -hl);
        var b = new Vector3(hw, 0, -hl);
        var c = new Vector3(-hw, 0, hl);
        var d = new Vector3(hw, 0, hl);
        var apex1 = new Vector3(0, height, -hl);
        var apex2 = new Vector3(0, height, hl);

        var m = new MeshBuilder();
        m.Quad(a, c, apex2, apex1);  // left slope
        m.Quad(d, b, apex1, apex2);  // right slope
        m.Tri(c, d, apex2);          // front gable
        m.Tri(b, a, apex1);          // back gable
        return m.Build("NC_TentMesh");
    }

    public static Mesh TriangleMesh(Vector3 a, Vector3 b, Vector3 c)
    {
        var m = new MeshBuilder();
        m.Tri(a, b, c);
        return m.Build("NC_Triangle");
    }

    /// <summary>Copies a mesh hierarchy under a fresh root, preserving each part's transform relative to the source root.</summary>
    public static GameObject CopyMeshes(GameObject src, Transform parent, string name)
    {
        var root = new GameObject(name);
        root.transform.SetParent(parent, false);
        var srcInverse = src.transform.worldToLocalMatrix;
        foreach (var r in src.GetComponentsInChildren<Renderer>(true))
        {
            var mesh = r switch
            {
                MeshRenderer mr when mr.TryGetComponent<MeshFilter>(out var mf) => mf.sharedMesh,
                SkinnedMeshRenderer sm => sm.sharedMesh,
                _ => null
            };
            if (mesh == null) continue;

            var part = new GameObject(r.name);
            part.transform.SetParent(root.transform, false);
            var local = srcInverse * r.transform.localToWorldMatrix;
            part.transform.localPosition = local.GetColumn(3);
            part.transform.localRotation = local.rotation;
            // lossyScale on a matrix holding shear only approximates the scale.
            part.transform.localScale = local.lossyScale;
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            part.AddComponent<MeshRenderer>().sharedMaterials = r.sharedMaterials;
        }
        return root;
    }

    private sealed class MeshBuilder
    {
        private readonly List<Vector3> verts = new();
        private readonly List<int> tris = new();

        public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            Tri(a, b, c);
            Tri(a, c, d);
        }

        public void Tri(Vector3 a, Vector3 b, Vector3 c)
        {
            Add(a, b, c);
            Add(a, c, b); // both sides - walking around the inside of the tent shouldn't show daylight through it
        }

        private void Add(Vector3 a, Vector3 b, Vector3 c)
        {
            var i = verts.Count;
            verts.Add(a); verts.Add(b); verts.Add(c);
            tris.Add(i); tris.Add(i + 1); tris.Add(i + 2);
        }

        public Mesh Build(string name)
        {
            var mesh = new Mesh { name = name };
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            // Zero UVs, so every vertex samples a single texel of the texture.
            mesh.SetUVs(0, new Vector2[verts.Count]); // an empty UV channel for shaders that read one
            // Run after SetTriangles. Because the vertices aren't shared, each face gets its own
            // flat normal.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }

    #endregion
}
